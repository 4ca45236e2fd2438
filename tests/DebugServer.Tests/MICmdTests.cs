/*
 * Checks the command layer in both directions: CmdPara collects typed parameters, CmdGen.Create
 * picks the command for a CmdKind and Generate renders its gdb text. The command's Check delegate
 * then takes a parsed MIOutput, keeps it and builds the reply view for that kind. Replies are
 * parsed through MIParserTests.Parse, so these tests also depend on the parser producing the
 * expected records.
 */
using System;
using System.Collections.Generic;
using draleLia.iDebugger32.MI;
using draleLia.iDebugger32.MICmd;
using Xunit;

namespace DebugServer.Tests
{
    public class MICmdTests
    {
        /// <summary>
        /// Each row gives a kind, up to two key and value pairs, and the exact text. The info line
        /// rows show that the parameter given selects the form: file and line, address, or
        /// function. Addresses given as numbers come out in hex, so 16 and 96 give 0x10 and 0x60,
        /// and -2 gives 0xfffffffe.
        /// </summary>
        [Theory]
        [InlineData(CmdKind.CK_exec_continue, null, null, null, null, "-exec-continue ")]
        [InlineData(CmdKind.CK_stack_list_frames, null, null, null, null, "-stack-list-frames ")]
        [InlineData(CmdKind.CK_set_async_on, null, null, null, null, "-gdb-set mi-async on")]
        [InlineData(CmdKind.CK_break_insert, ParaType.PT_FUNCLINE, "*0x3c", null, null, "-break-insert *0x3c")]
        [InlineData(CmdKind.CK_break_delete, ParaType.PT_BKPNO, 3, null, null, "-break-delete 3")]
        [InlineData(CmdKind.CK_data_read_memory_bytes, ParaType.PT_exp, "0x20000000", ParaType.PT_int, 16, "-data-read-memory-bytes 0x20000000 16")]
        [InlineData(CmdKind.CK_data_write_memory_bytes, ParaType.PT_address, "0x20000000", ParaType.PT_content, "0A0B", "-data-write-memory-bytes 0x20000000 0A0B")]
        [InlineData(CmdKind.CK_data_disassemble, ParaType.PT_ASM_START_ADDRESS, 16, ParaType.PT_ASM_END_ADDRESS, 96, "-data-disassemble -s 0x10 -e 0x60 -- 2")]
        [InlineData(CmdKind.CK_info_line, ParaType.PT_FILE_NAME, "/src/main.c", ParaType.PT_LINE_NUM, 20, "info line \"/src/main.c\":20")]
        [InlineData(CmdKind.CK_info_line, ParaType.PT_CURRENT_ADDRESS, -2, null, null, "info line *0xfffffffe")]
        [InlineData(CmdKind.CK_info_line, ParaType.PT_FUNCTION_NAME, "add", null, null, "info line add")]
        [InlineData(CmdKind.CK_var_create, (ParaType)3, "origin", (ParaType)4, "variable_1", "-var-create variable_1 * origin")]
        [InlineData(CmdKind.CK_var_create, (ParaType)3, "a + b", (ParaType)4, "variable_2", "-var-create variable_2 * \"a + b\"")]
        [InlineData(CmdKind.CK_var_list_children, (ParaType)5, "variable_1", (ParaType)23, 2, "-var-list-children 2 variable_1")]
        [InlineData(CmdKind.CK_var_update, (ParaType)5, "variable_1", null, null, "-var-update variable_1")]
        [InlineData(CmdKind.CK_stack_list_locals, (ParaType)23, 2, null, null, "-stack-list-locals 2")]
        [InlineData(CmdKind.CK_target_remote, ParaType.PT_tcp_port, "3333", null, null, "-target-select remote 127.0.0.1:3333")]
        [InlineData(CmdKind.CK_monitor, ParaType.PT_MonitorCmd, "reset halt", null, null, "monitor reset halt")]
        [InlineData(CmdKind.CK_set_reg, ParaType.PT_reg_kind, "$r0 = 0x1", null, null, "-gdb-set var $r0 = 0x1")]
        [InlineData(CmdKind.CK_info_reg_ex, ParaType.PT_regstr, " msp psp", null, null, "info registers msp psp")]
        [InlineData(CmdKind.CK_other, ParaType.PT_str, "disconnect", null, null, "disconnect ")]
        [InlineData(CmdKind.CK_other, ParaType.PT_OtherCmd, "set logging on", null, null, "set logging on")]
        public void CreateGivesTheGdbText(CmdKind kind, ParaType? key1, object value1, ParaType? key2, object value2, string expected)
        {
            CmdPara para = new CmdPara();
            if (key1 != null)
            {
                para.Add(key1.Value, value1);
            }
            if (key2 != null)
            {
                // The second key is passed as its uint value rather than as a ParaType.
                para.Add((uint)key2.Value, value2);
            }

            string text = CmdGen.Create(kind, para).Generate();
            Assert.Equal(expected, text);
            // SynSend takes the command's name up to the first space.
            Assert.Contains(" ", text);
        }

        [Fact]
        public void AddingAKeyAgainReplacesItsValue()
        {
            CmdPara para = new CmdPara();
            // Add returns the same CmdPara, so calls chain; set_reg renders the value added last,
            // $lr = 0x1, and not 0x0.
            para.Add(ParaType.PT_address, "0x0").Add(ParaType.PT_expression, "$lr = 0x1");
            Assert.Equal("-gdb-set var $lr = 0x1", CmdGen.Create(CmdKind.CK_set_reg, para).Generate());
            para.Clear();
            // After Clear no parameter is left, so break-insert renders only its name and the
            // trailing space.
            Assert.Equal("-break-insert ", CmdGen.Create(CmdKind.CK_break_insert, para).Generate());
        }

        /// <summary>
        /// Each row pairs a kind with a raw reply; the bool is what Check answers, and the name is
        /// the view class it leaves in my_mi_info. A ^done to continue, an error to finish, a reply
        /// without line information and an unparsable disassembly address all answer false, and the
        /// disassembly case falls back to the plain MIInfo view.
        /// </summary>
        [Theory]
        [InlineData(CmdKind.CK_exec_step, "34^running\r\n*running,thread-id=\"all\"", true, "MIInfo")]
        [InlineData(CmdKind.CK_exec_finish, "15^error,msg=\"\\\"finish\\\" not meaningful in the outermost frame.\"", false, "MIInfo")]
        [InlineData(CmdKind.CK_exec_continue, "7^done", false, "MIInfo")]
        [InlineData(CmdKind.CK_target_remote, "4^connected", true, "MIInfo")]
        [InlineData(CmdKind.CK_stack_list_frames, "8^done,stack=[frame={level=\"0\",addr=\"0x0000003c\",func=\"main\"}]", true, "MIStackListFramesInfo")]
        [InlineData(CmdKind.CK_var_create, "17^done,name=\"variable_1\",numchild=\"0\",value=\"5\",type=\"int\"", true, "MIVarCreateInfo")]
        [InlineData(CmdKind.CK_info_line, "~\"No line number information available for address 0x20000000 <origin>\\n\"\r\n16^done", false, "MIInfoLine")]
        [InlineData(CmdKind.CK_info_reg_ex, "~\"primask        0x1                 1\\n\"\r\n27^done", true, "MIInfoRegEx")]
        [InlineData(CmdKind.CK_data_disassemble, "12^done,asm_insns=[{address=\"zz\"}]", false, "MIInfo")]
        public void CheckBuildsTheViewAndAnswers(CmdKind kind, string reply, bool ok, string view)
        {
            // The register dictionary is given to every kind; the info_reg_ex row reads primask
            // through it.
            CmdPara para = new CmdPara().Add(ParaType.PT_dic, new Dictionary<string, int> { { "primask", 19 } });
            Command cmd = CmdGen.Create(kind, para);
            ProcResult check = cmd.Check;
            // Replies are written with \r\n between lines and split back into the separate lines
            // that Parse joins.
            MIOutput output = MIParserTests.Parse(reply.Split(new[] { "\r\n" }, StringSplitOptions.None));

            Assert.Equal(ok, check(output));
            Assert.Same(output, cmd.my_mi_output);
            Assert.Equal(view, cmd.my_mi_info.GetType().Name);
        }

        [Fact]
        public void InfoRegistersExReadsTheNamedRegisters()
        {
            // The PT_regstr value is appended as given, leading space included, and the MSP
            // dictionary key still matches the lower-case msp in the console line.
            Command cmd = CmdGen.Create(CmdKind.CK_info_reg_ex, new CmdPara().Add(ParaType.PT_regstr, " msp").Add(ParaType.PT_dic, new Dictionary<string, int> { { "MSP", 17 } }));
            Assert.Equal("info registers msp", cmd.Generate());
            Assert.True(cmd.Check(MIParserTests.Parse("~\"msp            0x20008000          0x20008000\\n\"", "27^done")));
            // GetValues gives eight bytes for the register: the dictionary id 17 as four
            // little-endian bytes, then 0x20008000 as 00 80 00 20.
            Assert.Equal(new byte[] { 17, 0, 0, 0, 0, 0x80, 0, 0x20 }, ((MIInfoRegEx)cmd.my_mi_info).GetValues());
        }
    }
}
