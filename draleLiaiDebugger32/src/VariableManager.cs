/*
 * Lists local, global and file-static variables as SymbolInfo entries by sending MI commands
 * through DeviceController.SynSend, where 0 means success. Locals are fetched anew on each
 * GetLocalSymbols call and kept for name-conflict checks, while the global variable list is
 * fetched once and cached. For each global, a variable object is created once, updated and its
 * children listed. Its type is then queried and cached, and leaf values are evaluated on every
 * call. The caches are keyed by global name (var_info_map) and by variable object name (the child
 * and type maps).
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace draleLia.iDebugger32
{
    using IESDebugger;
    using draleLia.iDebugger32.MI;
    using draleLia.iDebugger32.MICmd;

    class VariableManager
    {
        /// <summary>
        /// Static, so variable object names keep counting across all instances and stay distinct
        /// within the process.
        /// </summary>
        private static uint id = 0;

        private List<MIVariable> locals = null;
        /// <summary>
        /// null until the first successful fetch. A failed fetch leaves it null, so the next call
        /// tries again.
        /// </summary>
        private Dictionary<string, List<MIGlobalVariable>> globals = null;
        /// <summary>
        /// Keyed by global name. Each entry holds the variable object whose own name keys
        /// child_info_map and type_info_map.
        /// </summary>
        private Dictionary<string, MIVarCreateInfo> var_info_map = null;
        private List<MIGlobalVariable> conflict_vars = null;
        private Dictionary<string, MIVarListChildrenInfo> child_info_map = null;
        private Dictionary<string, MIVarInfoTypeInfo> type_info_map = null;

        private SymbolManager symbol_manager = null;
        private DeviceController my_device = null;

        public VariableManager(SymbolManager manager,DeviceController device)
        {
            symbol_manager = manager;
            my_device = device;
            locals = new List<MIVariable>();
            conflict_vars = new List<MIGlobalVariable>();
            var_info_map = new Dictionary<string, MIVarCreateInfo>();
            child_info_map = new Dictionary<string, MIVarListChildrenInfo>();
            type_info_map = new Dictionary<string, MIVarInfoTypeInfo>();
        }

        internal List<SymbolInfo> GetLocalSymbols()
        {
            List<SymbolInfo> local_symbols = new List<SymbolInfo>();

            CmdPara para = new CmdPara();
            para.Add(ParaType.PT_print_values, 2);

            Command cmd = CmdGen.Create(CmdKind.CK_stack_list_locals, para);
            // On failure, locals keeps its previous list, and ExistInLocals goes on comparing
            // against it.
            if (my_device.SynSend(cmd, -1) == 0)
            {
                MIStackListVariablesInfo info = (MIStackListVariablesInfo)cmd.my_mi_info;
                locals = info.GetVariables();

                foreach (MIVariable var in locals)
                {
                    SymbolInfo symbol = symbol_manager.GetSymbolInfo(var.GetName(), null);
                    local_symbols.Add(symbol);
                }
            }

            return local_symbols;
        }

        internal List<SymbolInfo> GetGlobalSymbols()
        {
            List<SymbolInfo> global_symbols = new List<SymbolInfo>();
            // This fetch-and-cache block matches the one in GetGlobalStaticSymbols, so whichever
            // runs first fills globals for both.
            if (globals == null)
            {
                CmdPara para = new CmdPara();
                Command cmd = CmdGen.Create(CmdKind.CK_info_variables, para);
                if (my_device.SynSend(cmd, -1) == 0)
                {
                    // A successful send with no info also returns an empty list and leaves globals
                    // null.
                    MIInfoVariables info = (MIInfoVariables)cmd.my_mi_info;
                    if (info != null)
                    {
                        globals = info.GetVariables();
                    }
                    else
                    {
                        return global_symbols;
                    }
                }
                else
                {
                    return global_symbols;
                }
            }

            foreach (KeyValuePair<string, List<MIGlobalVariable>> pair in globals)
            {
                foreach (MIGlobalVariable var in pair.Value)
                {
                    // Statics are left to GetGlobalStaticSymbols. A null from CreateGlobalVariable
                    // is added as is, so the list can hold null entries.
                    if (var.IsStatic()) continue;
                    SymbolInfo info = this.CreateGlobalVariable(var);
                    global_symbols.Add(info);
                }
            }

            return global_symbols;
        }

        internal List<SymbolInfo> GetGlobalStaticSymbols(string file)
        {
            List<SymbolInfo> global_symbols = new List<SymbolInfo>();
            if (globals == null)
            {
                CmdPara para = new CmdPara();
                Command cmd = CmdGen.Create(CmdKind.CK_info_variables, para);
                if (my_device.SynSend(cmd, -1) == 0)
                {
                    MIInfoVariables info = (MIInfoVariables)cmd.my_mi_info;
                    if (info != null)
                    {
                        globals = info.GetVariables();
                    }
                    else
                    {
                        return global_symbols;
                    }
                }
                else
                {
                    return global_symbols;
                }
            }

            foreach (KeyValuePair<string, List<MIGlobalVariable>> pair in globals)
            {
                foreach (MIGlobalVariable var in pair.Value)
                {
                    // Only statics are kept, and of those only ones whose file name equals that of
                    // file: "src/main.c" and "main.c" both reduce to "main.c" and match.
                    if (var.IsStatic())
                    {
                        // The stop location holds GDB's full path, the variables listing the
                        // name the file was compiled under, so their file names are compared.
                        if (String.Equals(Path.GetFileName(file), Path.GetFileName(var.GetFile())))
                        {
                            SymbolInfo info = this.CreateGlobalVariable(var);
                            global_symbols.Add(info);
                        }
                    }
                }
            }

            return global_symbols;
        }

        /// <summary>
        /// Builds the symbol for one global. If a local shares its name, it gets a conflict
        /// placeholder. Otherwise it gets the variable object's type, plus either a "{...}"
        /// placeholder for values with children or the freshly evaluated value. It returns null
        /// when any command fails or the value comes back blank.
        /// </summary>
        private SymbolInfo CreateGlobalVariable(MIGlobalVariable mi_info)
        {
            SymbolInfo symbol = new SymbolInfo();
            //name, fullname ,type
            symbol.Name = mi_info.GetName();
            symbol.FullName = mi_info.GetName();

            // A global whose name matches a current local gets a placeholder value and no type,
            // and it is returned before any variable object is created.
            if (this.ExistInLocals(mi_info))
            {
                symbol.Value = "Conflict with locals";
                return symbol;
            }

            // A -1 here drops the symbol entirely; unlike the conflict case, nothing is returned
            // for it.
            if (CreateVarInfo(mi_info) == -1)
            {
                return null;
            }

            // Reached only after CreateVarInfo returned 0, which guarantees the map entry exists.
            string var_name = var_info_map[mi_info.GetName()].GetName();
            MIVarInfoTypeInfo type_info = GetVarType(mi_info);
            if (type_info == null)
            {
                return null;
            }
            else
            {
                symbol.Type = type_info.GetTypeInfo();
                symbol.RealType = symbol_manager.GetRealTypeInfo(symbol.Type);
                // Children stays empty even for values that have sub-variables; those are shown
                // only by the placeholder value.
                symbol.Children = new SymbolInfo[]{};

                //value
                MIVarListChildrenInfo children_info = child_info_map[var_name];
                //do not expand vars or has sub vars
                if (children_info.GetMIVars().Length != 0)
                {
                    symbol.Value = "{...}";
                    symbol.HexValue = "{...}";
                }
                else
                {
                    // An update is sent on each call before the evaluation, not only at creation.
                    if (UpdateVar(mi_info) == -1)
                    {
                        //should not be here.
                        return null;
                    }

                    string val = this.EvaluateVar(var_name);
                    // A blank or missing value also counts as failure and yields null.
                    if (val == null || val.Trim() == "")
                    {
                        //failed.
                        return null;
                    }
                    // FormatValue fills the value fields of symbol through the ref parameter.
                    symbol_manager.FormatValue(val, ref symbol);
                }
            }

            return symbol;
        }

        /// <summary>
        /// The variable object is created once per global name, then updated and its children
        /// listed. This returns -1 if any step fails. If the create succeeds but a later step
        /// fails, the map entry is dropped, so a later call runs all three steps again.
        /// </summary>
        private int CreateVarInfo(MIGlobalVariable mi_info)
        {
            // A name already in var_info_map skips all three steps and returns 0 at once.
            if (!var_info_map.ContainsKey(mi_info.GetName()))
            {
                CmdPara para = new CmdPara();
                // A new object name is drawn from the counter on each attempt, even one that
                // fails, so names can skip numbers.
                para.Add(ParaType.PT_exp, mi_info.GetName())
                    .Add(ParaType.PT_new_var, GetVarObjName());

                Command cmd = CmdGen.Create(CmdKind.CK_var_create, para);
                //var create is quite fast and has no time-out watch
                if (my_device.SynSend(cmd, -1) == 0)
                {
                    var_info_map.Add(mi_info.GetName(), (MIVarCreateInfo)cmd.my_mi_info);
                }
                else
                {
                    return -1;
                }

                //just update when var_info exists.
                if (UpdateVar(mi_info) == -1)
                {
                    var_info_map.Remove(mi_info.GetName());
                    return -1;
                }

                if (CreateChildInfo(mi_info) == -1)
                {
                    var_info_map.Remove(mi_info.GetName());
                    return -1;
                }
            }
            return 0;
        }

        private int UpdateVar(MIGlobalVariable mi_info)
        {
            // Needs the variable object made by CreateVarInfo; without it, no command is sent.
            if (!var_info_map.ContainsKey(mi_info.GetName()))
            {
                return -1;
            }

            string var_name = var_info_map[mi_info.GetName()].GetName();

            Command cmd = null;
            CmdPara para = new CmdPara();
            para.Add(ParaType.PT_var, var_name);
            cmd = CmdGen.Create(CmdKind.CK_var_update, para);
            if (my_device.SynSend(cmd, -1) != 0)
            {
                return -1;
            }

            MIVarUpdateInfo info = (MIVarUpdateInfo)cmd.my_mi_info;

            return 0;
        }

        private int CreateChildInfo(MIGlobalVariable mi_info)
        {
            if (!var_info_map.ContainsKey(mi_info.GetName()))
            {
                return -1;
            }

            string var_name = var_info_map[mi_info.GetName()].GetName();

            // Children are listed once per variable object name. A failed listing is not cached
            // and is retried on the next call.
            if (!child_info_map.ContainsKey(var_name))
            {
                CmdPara para = new CmdPara();
                para.Add(ParaType.PT_var, var_name);
                Command cmd = CmdGen.Create(CmdKind.CK_var_list_children, para);
                if (my_device.SynSend(cmd, -1) == 0)
                {
                    child_info_map[var_name] = (MIVarListChildrenInfo)cmd.my_mi_info;
                }
                else
                {
                    return -1;
                }
            }

            return 0;
        }

        private MIVarInfoTypeInfo GetVarType(MIGlobalVariable mi_info)
        {
            if (!var_info_map.ContainsKey(mi_info.GetName()))
            {
                return null;
            }

            string var_name = var_info_map[mi_info.GetName()].GetName();

            // Type info is cached per object name on success. This is the one command here sent
            // with 10000 as the second argument instead of -1.
            if (!type_info_map.ContainsKey(var_name))
            {
                CmdPara para = new CmdPara();
                para.Add(ParaType.PT_var, var_name);
                Command cmd = CmdGen.Create(CmdKind.CK_var_info_type, para);
                if (my_device.SynSend(cmd, 10000) == 0)
                {
                    type_info_map[var_name] = (MIVarInfoTypeInfo)cmd.my_mi_info;
                }
                else
                {
                    return null;
                }
            }

            return type_info_map[var_name];
        }

        /// <summary>
        /// Evaluation is never cached. It returns null when the command fails or yields no info.
        /// </summary>
        private string EvaluateVar(string var_name)
        {
            Command cmd = null;
            CmdPara para = new CmdPara();
            MIVarEvaluateExpressionInfo info = null;
            para.Add(ParaType.PT_var, var_name);
            cmd = CmdGen.Create(CmdKind.CK_var_evaluate_expression, para);

            if (my_device.SynSend(cmd, -1) == 0)
            {
                info = (MIVarEvaluateExpressionInfo)cmd.my_mi_info;
            }

            if (info != null)
            {
                return info.GetValue();
            } else
                return null;
        }

        /// <summary>
        /// Pre-increments, so the first name is "variable_1", then "variable_2".
        /// </summary>
        private string GetVarObjName()
        {
            id++;
            return "variable_" + id;
        }

        /// <summary>
        /// Exact, case-sensitive name match against whatever locals currently holds.
        /// </summary>
        private bool ExistInLocals(MIGlobalVariable global_var)
        {
            if (locals != null)
            {
                foreach (MIVariable var in locals)
                {
                    if (global_var.GetName() == var.GetName())
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Only the locals are emptied; the cached globals, variable objects, children and types
        /// stay. After this, no global is reported as a local conflict until locals are fetched
        /// again.
        /// </summary>
        internal void Clear()
        {
            locals.Clear();
        }
    }
}
