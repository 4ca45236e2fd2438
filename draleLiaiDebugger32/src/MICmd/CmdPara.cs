using System;
using System.Collections.Generic;

namespace draleLia.iDebugger32.MICmd
{
    /// <summary>
    /// Keys of a CmdPara. Some members are other names for the same key, so that adding one of
    /// them replaces a value added under another.
    /// </summary>
    public enum ParaType : uint
    {
        /// <summary>
        /// Text: the CLI command of CK_other sent as it is (e.g. "set logging on"), the new value
        /// of CK_var_assign, the type or expression of CK_ptype.
        /// </summary>
        PT_str = 1,
        PT_OtherCmd = PT_str,

        /// <summary>A number: byte count of a memory read, radix of CK_var_set_g_format.</summary>
        PT_int = 2,

        /// <summary>
        /// An expression: of a new variable object, a memory address ("0x20000000"), the
        /// assignment of CK_set_reg ("$r0 = 0x1").
        /// </summary>
        PT_exp = 3,
        PT_address = PT_exp,
        PT_expression = PT_exp,
        PT_reg_kind = PT_exp,
        PT_double = PT_exp,

        /// <summary>Name for a new variable object (CK_var_create).</summary>
        PT_new_var = 4,

        /// <summary>Name of an existing variable object.</summary>
        PT_var = 5,

        /// <summary>Memory contents, two hex digits a byte.</summary>
        PT_hexstr = 6,
        PT_content = PT_hexstr,
        PT_mem_contents = PT_hexstr,

        /// <summary>TCP port of the remote target on 127.0.0.1.</summary>
        PT_instr = 7,
        PT_tcp_port = PT_instr,
        PT_file_path = PT_instr,
        PT_PORT = PT_instr,

        /// <summary>Command for the probe's server (CK_monitor), e.g. "reset".</summary>
        PT_monstr = 8,
        PT_MonitorCmd = PT_monstr,
        PT_monitor_cmd = PT_monstr,

        /// <summary>Register names for CK_info_reg_ex, each after a space.</summary>
        PT_regstr = 9,

        /// <summary>The Dictionary&lt;String, int&gt; CK_info_reg_ex maps those names with.</summary>
        PT_dic = 10,

        /// <summary>Source file and line of CK_info_line.</summary>
        PT_FILE_NAME = 11,
        PT_LINE_NUM = 12,

        /// <summary>Code address (a number) for CK_info_line.</summary>
        PT_CURRENT_ADDRESS = 13,

        /// <summary>Function name for CK_info_line.</summary>
        PT_FUNCTION_NAME = 14,

        /// <summary>Address range (numbers) of CK_data_disassemble, end excluded.</summary>
        PT_ASM_START_ADDRESS = 15,
        PT_ASM_END_ADDRESS = 16,

        /// <summary>Location of CK_break_insert: "*0x..", a function, or "'file:line'".</summary>
        PT_FUNCLINE = 17,

        /// <summary>Breakpoint number for CK_break_delete.</summary>
        PT_BKPNO = 18,

        /// <summary>0 names only, 1 all values, 2 simple values.</summary>
        PT_print_values = 23,
    }

    /// <summary>
    /// Parameters for CmdGen.Create, one value per key. Adding a key again replaces its value.
    /// </summary>
    public class CmdPara
    {
        Dictionary<uint, Object> paras = new Dictionary<uint, Object>();

        public CmdPara()
        {
        }

        public CmdPara Add(uint key, Object value)
        {
            paras[key] = value;
            return this;
        }

        public CmdPara Add(ParaType key, Object value)
        {
            return Add((uint)key, value);
        }

        public void Clear()
        {
            paras.Clear();
        }

        internal bool Has(ParaType key)
        {
            return paras.ContainsKey((uint)key);
        }

        internal Object Get(ParaType key)
        {
            Object value = null;
            paras.TryGetValue((uint)key, out value);
            return value;
        }

        /// <summary>
        /// The value as text, "" when missing.
        /// </summary>
        internal String GetString(ParaType key)
        {
            Object value = Get(key);
            return value == null ? "" : Convert.ToString(value);
        }
    }
}
