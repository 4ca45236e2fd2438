/*
 * Turns a command kind and its parameters into the single line of MI or CLI text sent to GDB, and
 * wraps that text in a Command together with the kind and any register map. Create reads each
 * parameter by key through CmdPara, where a missing key reads as "". It passes numbers through Hex
 * and free text through Quote before joining them. PrintValues inserts the optional print-values
 * argument ahead of a variable name. Nothing is sent from here; the Command is later checked
 * against GDB's reply according to its kind.
 */
using System;
using System.Collections.Generic;

namespace draleLia.iDebugger32.MICmd
{
    /// <summary>
    /// Builds the GDB text of each CmdKind from its parameters. Missing parameters are left out
    /// of the text, so GDB answers such a command with an error.
    /// </summary>
    public static class CmdGen
    {
        public static Command Create(CmdKind kind, CmdPara para)
        {
            // A null para is replaced by an empty one, so every GetString below reads "" instead
            // of failing; CK_exec_run then still gives "-exec-run ".
            if (para == null)
            {
                para = new CmdPara();
            }
            // A kind without a case below keeps "" as its text.
            String text = "";
            switch (kind)
            {
                case CmdKind.CK_break_insert:
                    // PT_FUNCLINE goes in unquoted, so a location holding spaces must arrive
                    // already quoted, as in "'file:line'".
                    text = "-break-insert " + para.GetString(ParaType.PT_FUNCLINE);
                    break;
                case CmdKind.CK_exec_run:
                    // The trailing space keeps a space after the command's name even when there
                    // are no arguments, as Command.Generate promises.
                    text = "-exec-run ";
                    break;
                case CmdKind.CK_stack_list_frames:
                    text = "-stack-list-frames ";
                    break;
                case CmdKind.CK_exec_step:
                    text = "-exec-step ";
                    break;
                case CmdKind.CK_exec_next:
                    text = "-exec-next ";
                    break;
                case CmdKind.CK_exec_finish:
                    text = "-exec-finish ";
                    break;
                case CmdKind.CK_exec_continue:
                    text = "-exec-continue ";
                    break;
                case CmdKind.CK_exec_interrupt:
                    text = "-exec-interrupt ";
                    break;
                case CmdKind.CK_data_read_memory_bytes:
                    // The address expression comes first, then the byte count; "0x20000000" and 4
                    // give "-data-read-memory-bytes 0x20000000 4".
                    text = "-data-read-memory-bytes " + para.GetString(ParaType.PT_exp) + " " + para.GetString(ParaType.PT_int);
                    break;
                case CmdKind.CK_data_write_memory_bytes:
                    // The contents are hex digit pairs, so "0a0b" writes two bytes starting at the
                    // address.
                    text = "-data-write-memory-bytes " + para.GetString(ParaType.PT_exp) + " " + para.GetString(ParaType.PT_hexstr);
                    break;
                case CmdKind.CK_var_create:
                    // "*" makes GDB take the frame current when the object is created.
                    text = "-var-create " + para.GetString(ParaType.PT_new_var) + " * " + Quote(para.GetString(ParaType.PT_exp));
                    break;
                case CmdKind.CK_var_list_children:
                    // With PT_print_values 2 and PT_var "symbol_3" this gives "-var-list-children
                    // 2 symbol_3"; without a choice, only the name follows.
                    text = "-var-list-children " + PrintValues(para, "") + para.GetString(ParaType.PT_var);
                    break;
                case CmdKind.CK_var_info_type:
                    text = "-var-info-type " + para.GetString(ParaType.PT_var);
                    break;
                case CmdKind.CK_var_update:
                    text = "-var-update " + PrintValues(para, "") + para.GetString(ParaType.PT_var);
                    break;
                case CmdKind.CK_var_evaluate_expression:
                    text = "-var-evaluate-expression " + para.GetString(ParaType.PT_var);
                    break;
                case CmdKind.CK_data_disassemble:
                    // Mode 2 gives each instruction's raw bytes.
                    text = "-data-disassemble -s " + Hex(para.Get(ParaType.PT_ASM_START_ADDRESS)) + " -e " + Hex(para.Get(ParaType.PT_ASM_END_ADDRESS)) + " -- 2";
                    break;
                case CmdKind.CK_info_line:
                    // An address wins over a function name, which wins over file and line; only
                    // the first one given is used.
                    if (para.Has(ParaType.PT_CURRENT_ADDRESS))
                    {
                        text = "info line *" + Hex(para.Get(ParaType.PT_CURRENT_ADDRESS));
                    }
                    else if (para.Has(ParaType.PT_FUNCTION_NAME))
                    {
                        text = "info line " + para.GetString(ParaType.PT_FUNCTION_NAME);
                    }
                    else
                    {
                        // The file is quoted so a path may hold spaces.
                        text = "info line \"" + para.GetString(ParaType.PT_FILE_NAME) + "\":" + para.GetString(ParaType.PT_LINE_NUM);
                    }
                    break;
                case CmdKind.CK_break_delete:
                    text = "-break-delete " + para.GetString(ParaType.PT_BKPNO);
                    break;
                case CmdKind.CK_exec_next_instruction:
                    text = "-exec-next-instruction ";
                    break;
                case CmdKind.CK_exec_step_instruction:
                    text = "-exec-step-instruction ";
                    break;
                case CmdKind.CK_var_assign:
                    text = "-var-assign " + para.GetString(ParaType.PT_var) + " " + Quote(para.GetString(ParaType.PT_str));
                    break;
                case CmdKind.CK_target_remote:
                    text = "-target-select remote 127.0.0.1:" + para.GetString(ParaType.PT_instr);
                    break;
                case CmdKind.CK_detach:
                    text = "-target-detach ";
                    break;
                case CmdKind.CK_set_async_on:
                    text = "-gdb-set mi-async on";
                    break;
                case CmdKind.CK_info_reg:
                    text = "info registers";
                    break;
                case CmdKind.CK_set_reg:
                    // PT_exp carries the whole assignment, e.g. "$r0 = 0x1", not only a register
                    // name.
                    text = "-gdb-set var " + para.GetString(ParaType.PT_exp);
                    break;
                case CmdKind.CK_break_list:
                    text = "-break-list ";
                    break;
                case CmdKind.CK_monitor:
                    text = "monitor " + para.GetString(ParaType.PT_monstr);
                    break;
                case CmdKind.CK_ptype:
                    text = "ptype " + para.GetString(ParaType.PT_str);
                    break;
                case CmdKind.CK_other:
                    text = para.GetString(ParaType.PT_str);
                    // A single-word CLI command gets a trailing space so the text still holds a
                    // space after its name.
                    if (text.IndexOf(' ') == -1)
                    {
                        // e.g. "disconnect"
                        text += " ";
                    }
                    break;
                case CmdKind.CK_target_download:
                    text = "-target-download ";
                    break;
                case CmdKind.CK_info_reg_ex:
                    // Trim drops the leading space that each register name carries in PT_regstr,
                    // so " r0 r1" gives "info registers r0 r1".
                    text = "info registers " + para.GetString(ParaType.PT_regstr).Trim();
                    break;
                case CmdKind.CK_stack_list_locals:
                    // When no choice was given the default "2 " asks for simple values; Trim
                    // removes the space PrintValues leaves at the end.
                    text = "-stack-list-locals " + PrintValues(para, "2 ").Trim();
                    break;
                case CmdKind.CK_info_variables:
                    text = "info variables";
                    break;
                case CmdKind.CK_var_set_g_format:
                    // The output radix (10 or 16) applies to every value GDB prints from then on.
                    text = "-gdb-set output-radix " + para.GetString(ParaType.PT_int);
                    break;
            }
            // PT_dic is handed on only when it really is a Dictionary<String, int>; any other
            // value, or none, gives null, which Command replaces with an empty map for
            // CK_info_reg_ex.
            return new Command(kind, text, para.Get(ParaType.PT_dic) as Dictionary<String, int>);
        }

        /// <summary>
        /// The print-values choice followed by a space, or missing when it was not given.
        /// </summary>
        private static String PrintValues(CmdPara para, String missing)
        {
            if (para.Has(ParaType.PT_print_values))
            {
                // The trailing space lets the caller append the variable name directly.
                return para.GetString(ParaType.PT_print_values) + " ";
            }
            return missing;
        }

        /// <summary>
        /// A number as 32-bit hex, e.g. 0x20 gives "0x20" and -2 gives "0xfffffffe".
        /// </summary>
        private static String Hex(Object value)
        {
            long v = Convert.ToInt64(value);
            // Negative values are masked to their low 32 bits; positive values wider than 32 bits
            // are printed in full.
            if (v < 0)
            {
                v &= 0xFFFFFFFFL;
            }
            // Base-16 Convert.ToString gives lower-case digits with no leading zeros, so 32 gives
            // "0x20".
            return "0x" + Convert.ToString(v, 16);
        }

        /// <summary>
        /// An MI argument: text holding a space or a quote (or none at all) goes in a C string.
        /// </summary>
        private static String Quote(String arg)
        {
            // Text with no space or quote goes out bare; empty text still becomes "" so GDB sees
            // an argument.
            if (arg != "" && arg.IndexOf(' ') == -1 && arg.IndexOf('"') == -1)
            {
                return arg;
            }
            // Backslashes are doubled before quotes are escaped, otherwise the backslash added for
            // each quote would be doubled as well; a"b\ becomes "a\"b\\".
            return "\"" + arg.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }
    }
}
