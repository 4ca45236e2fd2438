using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace draleLia.iDebugger32
{
    using IESDebugger;
    using draleLia.iDebugger32.MI;
    using draleLia.iDebugger32.MICmd;

    /// <summary>
    /// Turns GDB expressions into SymbolInfo through GDB variable objects. A symbol's children are
    /// named from its own name: members as "s.member", array elements as "a.$3", and the target of
    /// a pointer to a scalar as "*p"; GetSymbolInfo takes those names back. Values read since the
    /// last stop are kept until ClearBuffer.
    /// </summary>
    class SymbolManager
    {
        private static uint id = 0;

        private DeviceController my_device = null;
        private VariableManager var_manager = null;
        private Object buffer_lock = new Object();
        /// <summary>
        /// Expression -> variable object created since the last stop.
        /// </summary>
        private Dictionary<string, string> var_objs = new Dictionary<string, string>();
        /// <summary>
        /// Variable objects of an earlier stop, deleted before the next lookup.
        /// </summary>
        private List<string> stale_vars = new List<string>();
        private Dictionary<string, SymbolInfo> symbol_buffer = new Dictionary<string, SymbolInfo>();
        private Dictionary<string, string> real_types = new Dictionary<string, string>();

        private static Regex index_regex = new Regex(@"(?<=[A-Za-z_]\w*|[\]\)])\.\$?(?<index>\d+)(?=[.\[)\s]|$)", RegexOptions.Compiled);
        private static Regex integer_regex = new Regex(@"^(?<value>-?\d+)( '.*')?$", RegexOptions.Compiled);

        internal SymbolManager(DeviceController device)
        {
            my_device = device;
            var_manager = new VariableManager(this, device);
        }

        /// <summary>
        /// Returns null when GDB cannot evaluate the name. Aggregates carry their children and the
        /// value "{...}"; a pointer keeps its address as value and lists what it points at.
        /// </summary>
        internal SymbolInfo GetSymbolInfo(string name, Metadata metadata)
        {
            lock (buffer_lock)
            {
                if (symbol_buffer.TryGetValue(name, out SymbolInfo buffered))
                {
                    return buffered;
                }
            }

            string var_name = CreateVar(GetExpression(name));
            if (var_name == null)
            {
                return null;
            }

            SymbolInfo symbol = new SymbolInfo();
            symbol.FullName = name;
            symbol.Name = name;

            CmdPara para = new CmdPara();
            Command cmd = CmdGen.Create(CmdKind.CK_var_info_type, para.Add(ParaType.PT_var, var_name));
            if (my_device.SynSend(cmd, 10000) != 0)
            {
                return null;
            }
            symbol.Type = ((MIVarInfoTypeInfo)cmd.my_mi_info).GetTypeInfo();
            symbol.RealType = GetRealTypeInfo(symbol.Type);

            para = new CmdPara();
            para.Add(ParaType.PT_var, var_name).Add(ParaType.PT_print_values, 2);
            cmd = CmdGen.Create(CmdKind.CK_var_list_children, para);
            if (my_device.SynSend(cmd, -1) != 0)
            {
                return null;
            }
            MIVar[] children = ((MIVarListChildrenInfo)cmd.my_mi_info).GetMIVars();
            List<SymbolInfo> child_symbols = new List<SymbolInfo>();
            foreach (MIVar child in children)
            {
                SymbolInfo child_symbol = new SymbolInfo();
                string exp = child.GetExp();
                child_symbol.Name = exp;
                if (exp.StartsWith("*"))
                    child_symbol.FullName = "*" + name;
                else if (Regex.IsMatch(exp, @"^\d+$"))
                    child_symbol.FullName = name + ".$" + exp;
                else
                    child_symbol.FullName = name + "." + exp;
                child_symbol.Type = child.GetVarType();
                child_symbol.RealType = GetRealTypeInfo(child_symbol.Type);
                if (child.GetNumChild() > 0 && !IsPointer(child_symbol))
                {
                    child_symbol.Value = "{...}";
                    child_symbol.HexValue = "{...}";
                }
                else
                {
                    FormatValue(child.GetValue(), ref child_symbol);
                }
                child_symbols.Add(child_symbol);
            }
            symbol.Children = child_symbols.ToArray();

            if (children.Length > 0 && !IsPointer(symbol))
            {
                symbol.Value = "{...}";
                symbol.HexValue = "{...}";
            }
            else
            {
                string value = EvaluateVar(var_name);
                if (value == null)
                {
                    return null;
                }
                FormatValue(value, ref symbol);
            }

            lock (buffer_lock)
            {
                symbol_buffer[name] = symbol;
            }
            return symbol;
        }

        /// <summary>
        /// The value is read in the given radix when it is a whole number, otherwise it goes to
        /// GDB as written. Returns 0 when GDB took it.
        /// </summary>
        internal int SetSymbolInfo(string name, string value, int radix)
        {
            string var_name = CreateVar(GetExpression(name));
            if (var_name == null)
            {
                ErrorInfo.SetLastError(ErrorType.S_SymbolFail, name);
                return (int)ErrorType.S_SymbolFail;
            }

            string text = value.Trim();
            try
            {
                text = Convert.ToInt64(text, radix).ToString();
            }
            catch (Exception)
            { }

            CmdPara para = new CmdPara();
            para.Add(ParaType.PT_var, var_name).Add(ParaType.PT_str, text);
            int ret = my_device.SynSend(CmdGen.Create(CmdKind.CK_var_assign, para), -1);
            ClearBuffer();
            if (ret != 0)
            {
                ErrorInfo.SetLastError(ErrorType.S_SymbolFail, name);
                return (int)ErrorType.S_SymbolFail;
            }
            return 0;
        }

        internal List<SymbolInfo> GetLocalSymbols()
        {
            return var_manager.GetLocalSymbols();
        }

        internal List<SymbolInfo> GetGlobalSymbols()
        {
            return var_manager.GetGlobalSymbols();
        }

        internal List<SymbolInfo> GetGlobalStaticSymbols(string file)
        {
            return var_manager.GetGlobalStaticSymbols(file);
        }

        /// <summary>
        /// Hexadecimal makes GDB print every value in base 16; any other format goes back to
        /// natural values.
        /// </summary>
        internal int SetVarFormat(VarFormat format)
        {
            CmdPara para = new CmdPara();
            para.Add(ParaType.PT_int, format == VarFormat.VarFormat_hex ? 16 : 10);
            int ret = my_device.SynSend(CmdGen.Create(CmdKind.CK_var_set_g_format, para), -1);
            ClearBuffer();
            return ret == 0 ? 0 : -1;
        }

        /// <summary>
        /// The typedef behind type with any struct body left out, so "node_t *" gives
        /// "struct node *"; "" when the type is its own real type or GDB does not know it.
        /// </summary>
        internal string GetRealTypeInfo(string type)
        {
            if (type == null || type.Trim() == "")
                return "";
            lock (buffer_lock)
            {
                if (real_types.TryGetValue(type, out string buffered))
                    return buffered;
            }

            CmdPara para = new CmdPara();
            Command cmd = CmdGen.Create(CmdKind.CK_ptype, para.Add(ParaType.PT_str, type));
            if (my_device.SynSend(cmd, 10000) != 0 || cmd.my_mi_output == null)
                return "";

            string text = "";
            foreach (MIOOBRecord record in cmd.my_mi_output.GetMIOOBRecords())
            {
                if (record is MIConsoleStreamOutput)
                    text += ((MIConsoleStreamOutput)record).GetConst().GetString();
            }
            int start = text.IndexOf("type = ");
            if (start == -1)
                return "";
            text = text.Substring(start + 7);
            int open = text.IndexOf('{');
            int close = text.LastIndexOf('}');
            if (open != -1 && close > open)
                text = text.Substring(0, open) + text.Substring(close + 1);
            string real_type = Regex.Replace(text, @"\s+", " ").Trim();
            if (real_type == type.Trim())
                real_type = "";

            lock (buffer_lock)
            {
                real_types[type] = real_type;
            }
            return real_type;
        }

        /// <summary>
        /// Value is GDB's text; HexValue is that number in hex when it is a whole number (a char's
        /// "65 'A'" gives 0x41, -1 gives 0xffffffff), otherwise the same text.
        /// </summary>
        internal void FormatValue(string value, ref SymbolInfo symbol)
        {
            symbol.Value = value;
            symbol.HexValue = value;
            Match m = integer_regex.Match(value.Trim());
            if (m.Success && long.TryParse(m.Result("${value}"), out long number))
            {
                if (number < 0 && number >= int.MinValue)
                    number = (uint)(int)number;
                symbol.HexValue = "0x" + Convert.ToString(number, 16);
            }
        }

        /// <summary>
        /// Runs on the GDB reader thread after every stop, so it only forgets: nothing is sent.
        /// </summary>
        internal void ClearBuffer()
        {
            lock (buffer_lock)
            {
                symbol_buffer.Clear();
                stale_vars.AddRange(var_objs.Values);
                var_objs.Clear();
                var_manager.Clear();
            }
        }

        /// <summary>
        /// Forgets every variable object, so the manager starts over after a reset.
        /// </summary>
        internal void Terminate()
        {
            lock (buffer_lock)
            {
                symbol_buffer.Clear();
                stale_vars.Clear();
                var_objs.Clear();
                real_types.Clear();
                var_manager = new VariableManager(this, my_device);
            }
        }

        /// <summary>
        /// A child name back in C: "a.$3.b" and "a.3.b" give "a[3].b"; a number such as 1.5 stays.
        /// </summary>
        internal static string GetExpression(string name)
        {
            return index_regex.Replace(name, "[${index}]");
        }

        private static bool IsPointer(SymbolInfo symbol)
        {
            string type = symbol.RealType != "" ? symbol.RealType : symbol.Type;
            return type.TrimEnd().EndsWith("*") || type.Contains("(*)");
        }

        /// <summary>
        /// Returns the variable object for expression, created in the current frame, or null when
        /// GDB refuses the expression.
        /// </summary>
        private string CreateVar(string expression)
        {
            string[] stale;
            lock (buffer_lock)
            {
                if (var_objs.TryGetValue(expression, out string existing))
                    return existing;
                stale = stale_vars.ToArray();
                stale_vars.Clear();
            }
            foreach (string var in stale)
            {
                CmdPara del = new CmdPara();
                my_device.SynSend(CmdGen.Create(CmdKind.CK_other, del.Add(ParaType.PT_str, "-var-delete " + var)), -1);
            }

            id++;
            string var_name = "symbol_" + id;
            CmdPara para = new CmdPara();
            para.Add(ParaType.PT_exp, expression).Add(ParaType.PT_new_var, var_name);
            if (my_device.SynSend(CmdGen.Create(CmdKind.CK_var_create, para), -1) != 0)
                return null;
            lock (buffer_lock)
            {
                var_objs[expression] = var_name;
            }
            return var_name;
        }

        private string EvaluateVar(string var_name)
        {
            CmdPara para = new CmdPara();
            Command cmd = CmdGen.Create(CmdKind.CK_var_evaluate_expression, para.Add(ParaType.PT_var, var_name));
            if (my_device.SynSend(cmd, -1) != 0)
                return null;
            return ((MIVarEvaluateExpressionInfo)cmd.my_mi_info).GetValue();
        }
    }
}
