/*
 * Runs captured gdb MI replies through the parser and checks what the reply views read from the
 * resulting MIOutput. The views cover frames from stop records and stack lists, memory blocks,
 * disassembly, registers, info line text, variable objects, locals and the raw record shapes. Each
 * test builds its text with Parse, wraps the output in the view class for that command and
 * compares the getters with values read off the reply. Parse is shared with MICmdTests, which
 * hands its result to a command's Check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using draleLia.iDebugger32;
using draleLia.iDebugger32.MI;
using Xunit;

namespace DebugServer.Tests
{
    /// <summary>
    /// Replies captured from gdb-multiarch 13.1 (-interpreter=mi) against QEMU mps2-an385, run
    /// through MICmdParser as DeviceController hands them over: lines joined by "\r\n", led by
    /// one, up to the "(gdb)" prompt.
    /// </summary>
    public class MIParserTests
    {
        /// <summary>
        /// The block starts with \r\n and ends with \r\n plus the "(gdb) " prompt, trailing space
        /// included, so a test passes only the record lines.
        /// </summary>
        internal static MIOutput Parse(params string[] lines)
        {
            return new MICmdParser().ParseCmd("\r\n" + string.Join("\r\n", lines) + "\r\n(gdb) ");
        }

        [Fact]
        public void StoppedRecordGivesItsFrame()
        {
            MIOutput output = Parse(
                "=breakpoint-modified,bkpt={number=\"1\",type=\"breakpoint\",disp=\"keep\",enabled=\"y\",addr=\"0x0000003c\",func=\"main\",file=\"main.c\",fullname=\"/src/main.c\",line=\"20\",thread-groups=[\"i1\"],times=\"1\",original-location=\"main.c:20\"}",
                "~\"\\n\"",
                "~\"Breakpoint 1, main () at main.c:20\\n\"",
                "*stopped,reason=\"breakpoint-hit\",disp=\"keep\",bkptno=\"1\",frame={addr=\"0x0000003c\",func=\"main\",args=[],file=\"main.c\",fullname=\"/src/main.c\",line=\"20\",arch=\"armv7\"},thread-id=\"1\",stopped-threads=\"all\"");

            // No line here carries token^class, so there is no result record; the stop arrives as
            // one exec async record among the notify and console records.
            Assert.Null(output.GetMIResultRecord());
            MIOOBRecord stop = output.GetMIOOBRecords().Single(r => r.GetType().Name == "MIExecAsyncOutput");
            Assert.True(((MIExecAsyncOutput)stop).IsStopped());
            MIFrame frame = new MIStoppedEvent((MIExecAsyncOutput)stop).GetFrame();
            Assert.Equal(0x3c, frame.GetAddress());
            Assert.Equal("main", frame.GetFunction());
            Assert.Equal("/src/main.c", frame.GetFile());
            Assert.Equal(20, frame.GetLine());

            // A stop without a frame gives none.
            MIOOBRecord bare = Parse("*stopped,reason=\"signal-received\"").GetMIOOBRecords().Single(r => r is MIExecAsyncOutput);
            // Without a frame result, GetFrame gives null rather than an empty frame.
            Assert.Null(new MIStoppedEvent((MIExecAsyncOutput)bare).GetFrame());
        }

        [Fact]
        public void StackListFramesGivesEveryFrameInnermostFirst()
        {
            MIOutput output = Parse("6^done,stack=[frame={level=\"0\",addr=\"0x00000012\",func=\"add\",file=\"main.c\",fullname=\"/src/main.c\",line=\"10\",arch=\"armv7\"},frame={level=\"1\",addr=\"0x00000046\",func=\"main\",file=\"main.c\",fullname=\"/src/main.c\",line=\"20\",arch=\"armv7\"}]");

            // The token before ^ is read as a number.
            Assert.Equal(6, output.GetMIResultRecord().GetToken());
            MIFrame[] frames = new MIStackListFramesInfo(output).GetMIFrames();
            // Frames keep list order, level 0 first, and their addresses are parsed from hex.
            Assert.Equal(new[] { "add", "main" }, frames.Select(f => f.GetFunction()));
            Assert.Equal(new long[] { 0x12, 0x46 }, frames.Select(f => f.GetAddress()));
            Assert.Equal(new[] { 0, 1 }, frames.Select(f => f.GetLevel()));
            // An error reply yields an empty array, not null.
            Assert.Empty(new MIStackListFramesInfo(Parse("7^error,msg=\"No stack.\"")).GetMIFrames());
        }

        [Fact]
        public void ReadMemoryBytesGivesTheBlockAtItsBegin()
        {
            MIOutput output = Parse("11^done,memory=[{begin=\"0x20000000\",offset=\"0x00000000\",end=\"0x20000010\",contents=\"01000000020000000500000007000000\"}]");

            // memory starts null and is filled through the ref; each block is keyed by its begin
            // address, and its contents are read two hex digits to a byte, in order.
            Dictionary<uint, byte[]> memory = null;
            new MIMemoryBytes(output).GetMemorys(ref memory);
            Assert.Equal(new uint[] { 0x20000000 }, memory.Keys);
            Assert.Equal(new byte[] { 1, 0, 0, 0, 2, 0, 0, 0, 5, 0, 0, 0, 7, 0, 0, 0 }, memory[0x20000000]);
        }

        [Fact]
        public void DisassembleMode2GivesOpcodesAndOperands()
        {
            MIOutput output = Parse("12^done,asm_insns=[{address=\"0x00000010\",func-name=\"add\",offset=\"8\",opcodes=\"39 60\",inst=\"str\\tr1, [r7, #0]\"},{address=\"0x00000012\",func-name=\"add\",offset=\"10\",opcodes=\"7a 68\",inst=\"ldr\\tr2, [r7, #4]\"},{address=\"0x00000026\",func-name=\"main\",offset=\"0\",opcodes=\"80 b5\",inst=\"push\\t{r7, lr}\"}]");

            MIDataDisassembleInfo info = new MIDataDisassembleInfo(output);
            // A flat asm_insns list reads as not mixed.
            Assert.False(info.IsMixed());
            // The last instruction of the window is dropped.
            MIAsm[] asms = info.GetMIAsms();
            Assert.Equal(2, asms.Length);
            Assert.Equal(0x10, asms[0].GetAddress());
            Assert.Equal(8, asms[0].GetOffset());
            Assert.Equal("add", asms[0].GetFunction());
            // The inst text is split at its tab escape into the opcode str and the operands.
            Assert.Equal("str", asms[0].getOpcode());
            Assert.Equal("r1, [r7, #0]", asms[0].getArgs());
            // The opcodes string "39 60" is read as space-separated hex bytes.
            Assert.Equal(new byte[] { 0x39, 0x60 }, asms[0].GetRawCodes());
            // GetMIAsm looks an instruction up by address and returns the same object that the
            // array holds.
            Assert.Same(asms[1], info.GetMIAsm(0x12));
        }

        [Fact]
        public void InfoRegistersFillsTheRegisterBuffer()
        {
            // Sets up the Cortex-M0 register table before any register reply is read.
            CoreRegInfo.InitCortexM0Reg();
            MIOutput output = Parse(
                "&\"info registers\\n\"",
                "~\"r0             0x4                 4\\n\"",
                "~\"r1             0x5                 5\\n\"",
                "~\"sp             0x20007fe0          0x20007fe0\\n\"",
                "~\"lr             0x75                117\\n\"",
                "~\"pc             0x3c                0x3c <main+22>\\n\"",
                "9^done");

            MIInfoReg info = new MIInfoReg(output);
            // Each value comes from the hex column, so the symbolic <main+22> suffix on the pc
            // line is ignored.
            Assert.Equal(4u, info.GetR0Value());
            Assert.Equal(0x20007fe0u, info.GetSpValue());
            Assert.Equal(0x75u, info.GetLrResetValue());
            // Five bytes a register: its id, then the value (little endian).
            byte[] values = info.GetRegValues();
            // Five registers at five bytes each give 25 bytes; Skip(20) leaves the fifth entry,
            // pc, holding 0x3c in little-endian order.
            Assert.Equal(25, values.Length);
            Assert.Equal(new byte[] { 15, 0x3c, 0, 0, 0 }, values.Skip(20));
        }

        /// <summary>
        /// Rows cover a line with a range, a line inside a function, an address with no line
        /// information, and an unknown function. Done, no_line and the range come from the console
        /// text, and a line of 0 or less means no Line object is expected.
        /// </summary>
        [Theory]
        [InlineData("~\"Line 20 of \\\"main.c\\\" starts at address 0x3c <main+22> and ends at 0x48 <main+34>.\\n\"", "done", true, false, 20, 0x3c, 0x48)]
        [InlineData("~\"Line 9 of \\\"main.c\\\" starts at address 0x8 <add> and ends at 0x12 <add+10>.\\n\"", "done", true, false, 9, 0x8, 0x12)]
        [InlineData("~\"No line number information available for address 0x20000000 <origin>\\n\"", "done", false, true, 0, 0, 0)]
        [InlineData("&\"Function \\\"nosuch\\\" not defined.\\n\"", "error,msg=\"Function \\\"nosuch\\\" not defined.\"", false, false, -1, 0, 0)]
        public void InfoLineReadsTheConsoleText(string stream, string result, bool done, bool no_line, int line, int start, int end)
        {
            // The echoed command comes first as a log record, then the console or log text, then
            // the result line with token 13.
            MIInfoLine info = new MIInfoLine(Parse("&\"info line x\\n\"", stream, "13^" + result));

            Assert.Equal(done, info.IsDone());
            Assert.Equal(no_line, info.IsNoLine());
            Line ln = info.GetLineInfo();
            if (line <= 0)
            {
                // Both the no-line case and the error case give null.
                Assert.Null(ln);
                return;
            }
            Assert.Equal("main.c", ln.FileName);
            Assert.Equal(line, ln.LineNo);
            Assert.Equal(start, ln.StartAddress);
            Assert.Equal(end, ln.EndAddress);
        }

        [Fact]
        public void VariableObjectRepliesGiveNamesTypesAndValues()
        {
            // Values are read from the result tuple: numchild as a number, value and type as text.
            MIVarCreateInfo create = new MIVarCreateInfo(Parse("17^done,name=\"variable_1\",numchild=\"2\",value=\"{...}\",type=\"struct point\",has_more=\"0\""));
            Assert.Equal("variable_1", create.GetName());
            Assert.Equal(2, create.GetNumChild());
            Assert.Equal("{...}", create.GetValue());
            Assert.Equal("struct point", create.GetVarType());

            // Children keep list order; exp is the short expression and name is the full variable
            // object name.
            MIVar[] children = new MIVarListChildrenInfo(Parse("9^done,numchild=\"2\",children=[child={name=\"variable_1.x\",exp=\"x\",numchild=\"0\",value=\"2826\",type=\"int\"},child={name=\"variable_1.y\",exp=\"y\",numchild=\"0\",value=\"2\",type=\"int\"}],has_more=\"0\"")).GetMIVars();
            Assert.Equal(new[] { "variable_1.x", "variable_1.y" }, children.Select(c => c.GetName()));
            Assert.Equal(new[] { "x", "y" }, children.Select(c => c.GetExp()));
            Assert.Equal(new[] { "2826", "2" }, children.Select(c => c.GetValue()));
            Assert.All(children, c => Assert.Equal("int", c.GetVarType()));
            // A reply without a children list gives an empty array.
            Assert.Empty(new MIVarListChildrenInfo(Parse("5^done,numchild=\"0\",has_more=\"0\"")).GetMIVars());

            Assert.Equal("struct point", new MIVarInfoTypeInfo(Parse("19^done,type=\"struct point\"")).GetTypeInfo());
            Assert.Equal("0xb", new MIVarEvaluateExpressionInfo(Parse("12^done,value=\"0xb\"")).GetValue());
            // The value is unescaped one level: each escaped quote becomes a quote and each
            // doubled backslash becomes one backslash. The target string's own \t and \000
            // therefore stay as backslash text.
            Assert.Equal("\"hi\\tyo\", '\\000' <repeats 2 times>",
                new MIVarEvaluateExpressionInfo(Parse("25^done,value=\"\\\"hi\\\\tyo\\\", '\\\\000' <repeats 2 times>\"")).GetValue());

            // A change entry gives its name, and in_scope is read as a bool.
            MIVarChange change = new MIVarUpdateInfo(Parse("7^done,changelist=[{name=\"variable_2\",in_scope=\"true\",type_changed=\"false\",has_more=\"0\"}]")).GetMIVarChanges().Single();
            Assert.Equal("variable_2", change.GetName());
            Assert.True(change.IsInScope());
            // An empty changelist gives no changes.
            Assert.Empty(new MIVarUpdateInfo(Parse("20^done,changelist=[]")).GetMIVarChanges());
        }

        [Theory]
        [InlineData("10^done,locals=[{name=\"local\",type=\"int\",value=\"3\"},{name=\"p\",type=\"struct point\"}]")]
        [InlineData("14^done,locals=[name=\"local\",name=\"p\"]")]
        public void StackListLocalsGivesTheNames(string reply)
        {
            // The names are read both when locals come as tuples with type and value and when they
            // come as bare name results.
            List<MIVariable> locals = new MIStackListVariablesInfo(Parse(reply)).GetVariables();
            Assert.Equal(new[] { "local", "p" }, locals.Select(v => v.GetName()));
        }

        [Fact]
        public void RecordsKeepTokenClassStreamsAndText()
        {
            MIOutput output = Parse(
                "&\"show target-charset\\n\"",
                "~\"The target character set is \\\"auto; currently UTF-8\\\".\\n\"",
                "3^done");

            MIResultRecord rr = output.GetMIResultRecord();
            Assert.Equal(3, rr.GetToken());
            Assert.Equal(MIResultRecord.ResultClass.RC_Done, rr.GetResultClassID());
            // A done result with no results gives an empty list.
            Assert.Empty(rr.GetMIResults());
            // The empty line that leads the block is kept as target output.
            MIOOBRecord[] oobs = output.GetMIOOBRecords();
            Assert.Equal(new[] { "MITargetStreamOutput", "MILogStreamOutput", "MIConsoleStreamOutput" }, oobs.Select(r => r.GetType().Name));
            // toString shows the console record with its outer quotes; the inner escaped quotes
            // are unescaped, while the \n escape stays as written.
            Assert.Equal("~\"The target character set is \"auto; currently UTF-8\".\\n\"", oobs[2].toString());
            Assert.Contains("currently UTF-8", new MIInfo(output).toString());
            // GetOriTxt keeps the raw text as it was passed in, leading \r\n included.
            Assert.StartsWith("\r\n&\"show target-charset", output.GetOriTxt());

            MIInfo error = new MIInfo(Parse("15^error,msg=\"\\\"finish\\\" not meaningful in the outermost frame.\""));
            Assert.True(error.IsError());
            // The msg result is unescaped, so the quoted word finish loses its backslashes.
            Assert.Equal("\"finish\" not meaningful in the outermost frame.", error.GetErrorMsg());
            Assert.True(new MIInfo(Parse("4^connected")).IsConnected());
            // Each result class has its own check: ^connected gives IsConnected and ^running gives
            // IsRunning.
            Assert.True(new MIInfo(Parse("7^running", "*running,thread-id=\"all\"")).IsRunning());
        }

        [Theory]
        [InlineData("str\\tr1, [r7, #0]", "str\tr1, [r7, #0]")]
        [InlineData("a\\nb\\\\c\\\"d", "a\nb\\c\"d")]
        [InlineData("keep \\x as is", "keep \\x as is")]
        public void GetStringTurnsEscapesIntoCharacters(string cstring, string expected)
        {
            // SetCString stores the text as written, and GetString turns \t, \n, \\ and \" into
            // characters; an unknown escape such as \x keeps its backslash.
            MIConst c = new MIConst();
            c.SetCString(cstring);
            Assert.Equal(expected, c.GetString());
        }

        [Fact]
        public void TuplesAndListsKeepTheirShape()
        {
            MIResult bkpt = Parse("5^done,bkpt={number=\"1\",thread-groups=[\"i1\"],times=\"0\"}").GetMIResultRecord().GetMIResults()[0];
            // A {...} value becomes an MITuple whose members are looked up by name, and a [...]
            // value inside it becomes an MIList.
            Assert.Equal("MITuple", bkpt.GetMIValue().GetType().Name);
            MITuple tuple = (MITuple)bkpt.GetMIValue();
            Assert.Equal("1", tuple.GetCString("number"));
            MIList groups = (MIList)tuple.GetMIValue("thread-groups");
            Assert.Equal("i1", ((MIConst)groups.GetMIValues()[0]).GetCString());
            // toString rebuilds the result in MI syntax, matching the reply text.
            Assert.Equal("bkpt={number=\"1\",thread-groups=[\"i1\"],times=\"0\"}", bkpt.toString());
        }
    }
}
