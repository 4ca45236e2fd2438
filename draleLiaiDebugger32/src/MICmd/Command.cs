using System;
using System.Collections.Generic;
using draleLia.iDebugger32.MI;

namespace draleLia.iDebugger32.MICmd
{
    /// <summary>
    /// One command for GDB: its text, and the check of GDB's reply. After Check, my_mi_output
    /// holds the reply and my_mi_info its typed view for the command's kind.
    /// </summary>
    public class Command
    {
        public MIInfo my_mi_info = null;
        public MIOutput my_mi_output = null;

        private CmdKind kind;
        private String text;
        private Dictionary<String, int> reg_map;

        internal Command(CmdKind kind, String text, Dictionary<String, int> reg_map)
        {
            this.kind = kind;
            this.text = text;
            this.reg_map = reg_map;
        }

        /// <summary>
        /// The text without a token; it always holds a space, which ends the command's name.
        /// </summary>
        public String Generate()
        {
            return text;
        }

        /// <summary>
        /// Builds the view for the reply and answers whether GDB took the command: ^running for
        /// the exec commands, ^connected for target_remote, done (as the view judges it) for the
        /// rest. A view that fails to parse leaves a plain MIInfo and answers false.
        /// </summary>
        public Boolean Check(MIOutput output)
        {
            my_mi_output = output;
            try
            {
                my_mi_info = CreateInfo(output);
            }
            catch (Exception ex)
            {
                Logger.Log("MI reply parse failed: " + ex.Message + "\n");
                my_mi_info = new MIInfo(output);
                return false;
            }

            switch (kind)
            {
                case CmdKind.CK_exec_run:
                case CmdKind.CK_exec_step:
                case CmdKind.CK_exec_next:
                case CmdKind.CK_exec_finish:
                case CmdKind.CK_exec_continue:
                case CmdKind.CK_exec_next_instruction:
                case CmdKind.CK_exec_step_instruction:
                    return my_mi_info.IsRunning();
                case CmdKind.CK_target_remote:
                    return my_mi_info.IsConnected();
                default:
                    return my_mi_info.IsDone();
            }
        }

        private MIInfo CreateInfo(MIOutput output)
        {
            switch (kind)
            {
                case CmdKind.CK_break_insert:
                    return new MIBreakInsertInfo(output);
                case CmdKind.CK_stack_list_frames:
                    return new MIStackListFramesInfo(output);
                case CmdKind.CK_data_read_memory_bytes:
                    return new MIMemoryBytes(output);
                case CmdKind.CK_var_create:
                    return new MIVarCreateInfo(output);
                case CmdKind.CK_var_list_children:
                    return new MIVarListChildrenInfo(output);
                case CmdKind.CK_var_info_type:
                    return new MIVarInfoTypeInfo(output);
                case CmdKind.CK_var_update:
                    return new MIVarUpdateInfo(output);
                case CmdKind.CK_var_evaluate_expression:
                case CmdKind.CK_var_assign:
                    return new MIVarEvaluateExpressionInfo(output);
                case CmdKind.CK_data_disassemble:
                    return new MIDataDisassembleInfo(output);
                case CmdKind.CK_info_line:
                    return new MIInfoLine(output);
                case CmdKind.CK_info_reg:
                    return new MIInfoReg(output);
                case CmdKind.CK_info_reg_ex:
                    return new MIInfoRegEx(output, reg_map ?? new Dictionary<String, int>());
                case CmdKind.CK_stack_list_locals:
                    return new MIStackListVariablesInfo(output);
                case CmdKind.CK_info_variables:
                    return new MIInfoVariables(output);
                default:
                    return new MIInfo(output);
            }
        }
    }
}
