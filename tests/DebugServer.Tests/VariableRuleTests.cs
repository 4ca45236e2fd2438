using System;
using System.Collections.Generic;
using System.Linq;
using draleLia.iDebugger32;
using draleLia.iDebugger32.MI;
using IESDebugger;
using Xunit;
using VisualUtils = DebugServerConsole.DebugVisualizer.Utils;

namespace DebugServerConsole.Tests
{
    /// <summary>
    /// The rules the variables, evaluate and visualizer jobs rest on, through the project's own
    /// classes.
    /// </summary>
    public class VariableRuleTests
    {
        /// <summary>
        /// gdb-multiarch 13.1 leads each declaration of `info variables` with its line number;
        /// file statics must still be told apart from globals, with their files and types.
        /// </summary>
        [Fact]
        public void InfoVariablesOfGdb13KeepsFileStaticsApart()
        {
            MIOutput output = new MICmdParser().ParseCmd("\r\n" + string.Join("\r\n",
                "~\"All defined variables:\\n\"",
                "~\"\\nFile \"",
                "~\"data.c:\\n\"",
                "~\"7:\\tunsigned char g_data_byte;\\n\"",
                "~\"4:\\tstatic int s_data_count;\\n\"",
                "~\"\\nFile \"",
                "~\"main.c:\\n\"",
                "~\"13:\\tint *g_int_ptr;\\n\"",
                "~\"19:\\tstatic struct node s_nodes[3];\\n\"",
                "5^done") + "\r\n(gdb) ");

            Dictionary<string, List<MIGlobalVariable>> globals = new MIInfoVariables(output).GetVariables();
            Assert.Equal(new[] { "data.c", "main.c" }, globals.Keys);
            MIGlobalVariable[] all = globals.Values.SelectMany(l => l).ToArray();
            Assert.Equal(new[] { "g_data_byte", "s_data_count", "g_int_ptr", "s_nodes" }, all.Select(v => v.GetName()));
            Assert.Equal(new[] { false, true, false, true }, all.Select(v => v.IsStatic()));
            Assert.Equal(new[] { "unsigned char ", "int ", "int *", "struct node  [3]" }, all.Select(v => v.GetVarType()));
            Assert.Equal("data.c", all[1].GetFile());
        }

        /// <summary>
        /// Child names go back to C for GDB: "$n" and plain "n" segments become indexes, a number
        /// written in the expression stays a number.
        /// </summary>
        [Fact]
        public void ChildNamesBecomeCExpressions()
        {
            Assert.Equal("s_nodes[1].next", SymbolManager.GetExpression("s_nodes.$1.next"));
            Assert.Equal("g_array[3]", SymbolManager.GetExpression("g_array.3"));
            Assert.Equal("buf2[0]", SymbolManager.GetExpression("buf2.$0"));
            Assert.Equal("g_float * 1.5", SymbolManager.GetExpression("g_float * 1.5"));
        }

        /// <summary>
        /// Graph labels read as C, and a pointer is followed only when its value lies in one of
        /// the chip's memory ranges.
        /// </summary>
        [Fact]
        public void VisualizerNamesReadAsCAndFollowsOnlyValidPointers()
        {
            Assert.Equal("a[3].b", VisualUtils.GetStandardSymbolName("a.$3.b"));
            Assert.Equal("a[3][4]", VisualUtils.GetStandardSymbolName("a.$3.$4"));

            List<Tuple<uint, int>> saved = new List<Tuple<uint, int>>(VisualUtils.valid_addrs);
            try
            {
                VisualUtils.valid_addrs.Clear();
                VisualUtils.valid_addrs.Add(new Tuple<uint, int>(0x20000000, 0x400000));
                Assert.True(VisualUtils.IsPointerValueValid(new SymbolInfo { Value = "0x20000080 <s_nodes+8>" }));
                Assert.False(VisualUtils.IsPointerValueValid(new SymbolInfo { Value = "0x20400000" }));
                Assert.False(VisualUtils.IsPointerValueValid(new SymbolInfo { Value = "0x0" }));
                Assert.False(VisualUtils.IsPointerValueValid(new SymbolInfo { Value = "<optimized out>" }));
            }
            finally
            {
                VisualUtils.valid_addrs.Clear();
                VisualUtils.valid_addrs.AddRange(saved);
            }
        }
    }
}
