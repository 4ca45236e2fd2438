using System;
using System.Collections.Generic;

namespace draleLia.iDebugger32.MI
{
    /// <summary>
    /// One variable object as GDB describes it: the reply to a create, or one child of a
    /// children listing. Missing fields stay "" (numchild 0); value is only there when GDB sent
    /// one.
    /// </summary>
    public class MIVar
    {
        String name = "";
        String exp = "";
        int numchild = 0;
        String type = "";
        String value = "";

        public MIVar(MIResult[] results)
        {
            foreach (MIResult r in results)
            {
                MIConst c = r.GetMIValue() as MIConst;
                if (c == null)
                {
                    continue;
                }
                switch (r.GetVariable())
                {
                    case "name":
                        name = c.GetCString();
                        break;
                    case "exp":
                        exp = c.GetCString();
                        break;
                    case "numchild":
                        Int32.TryParse(c.GetCString(), out numchild);
                        break;
                    case "type":
                        type = c.GetCString();
                        break;
                    case "value":
                        value = c.GetCString();
                        break;
                }
            }
        }

        /// <summary>
        /// The variable object's name, e.g. "variable_1" or "variable_1.x" for a child.
        /// </summary>
        public String GetName()
        {
            return name;
        }

        /// <summary>
        /// A child's expression relative to its parent, e.g. "x" for a member or "0" for an
        /// element. Empty for a created object.
        /// </summary>
        public String GetExp()
        {
            return exp;
        }

        public int GetNumChild()
        {
            return numchild;
        }

        public String GetVarType()
        {
            return type;
        }

        /// <summary>
        /// As GDB prints it, e.g. "5", "{...}" for a struct or "[8]" for an array.
        /// </summary>
        public String GetValue()
        {
            return value;
        }
    }

    /// <summary>
    /// "^done,name=..,numchild=..,value=..,type=..": the new variable object.
    /// </summary>
    public class MIVarCreateInfo : MIInfo
    {
        MIVar mi_var;

        public MIVarCreateInfo(MIOutput output)
        {
            miOutput = output;
            mi_var = new MIVar(IsDone() ? output.GetMIResultRecord().GetMIResults() : new MIResult[] { });
        }

        public String GetName()
        {
            return mi_var.GetName();
        }

        public int GetNumChild()
        {
            return mi_var.GetNumChild();
        }

        public String GetValue()
        {
            return mi_var.GetValue();
        }

        public String GetVarType()
        {
            return mi_var.GetVarType();
        }
    }

    /// <summary>
    /// "^done,numchild=..,children=[child={...},...]": the children of a variable object, empty
    /// for a simple one.
    /// </summary>
    public class MIVarListChildrenInfo : MIInfo
    {
        MIVar[] vars;

        public MIVarListChildrenInfo(MIOutput output)
        {
            miOutput = output;
            List<MIVar> list = new List<MIVar>();
            if (IsDone())
            {
                foreach (MIResult r in output.GetMIResultRecord().GetMIResults())
                {
                    if (r.GetVariable() == "children" && r.GetMIValue() is MIList)
                    {
                        foreach (MIResult child in ((MIList)r.GetMIValue()).GetMIResults())
                        {
                            if (child.GetMIValue() is MITuple)
                            {
                                list.Add(new MIVar(((MITuple)child.GetMIValue()).GetMIResults()));
                            }
                        }
                    }
                }
            }
            vars = list.ToArray();
        }

        public MIVar[] GetMIVars()
        {
            return vars;
        }
    }

    /// <summary>
    /// "^done,type=..": the type of a variable object.
    /// </summary>
    public class MIVarInfoTypeInfo : MIInfo
    {
        String type = "";

        public MIVarInfoTypeInfo(MIOutput output)
        {
            miOutput = output;
            if (IsDone())
            {
                type = GetResultText(output, "type");
            }
        }

        public String GetTypeInfo()
        {
            return type;
        }

        /// <summary>
        /// The named string result of the result record, or "".
        /// </summary>
        internal static String GetResultText(MIOutput output, String variable)
        {
            foreach (MIResult r in output.GetMIResultRecord().GetMIResults())
            {
                if (r.GetVariable() == variable && r.GetMIValue() is MIConst)
                {
                    return ((MIConst)r.GetMIValue()).GetCString();
                }
            }
            return "";
        }
    }

    /// <summary>
    /// "^done,value=..": the value of a variable object (also the reply to an assign).
    /// </summary>
    public class MIVarEvaluateExpressionInfo : MIInfo
    {
        String value = "";

        public MIVarEvaluateExpressionInfo(MIOutput output)
        {
            miOutput = output;
            if (IsDone())
            {
                value = MIVarInfoTypeInfo.GetResultText(output, "value");
            }
        }

        public String GetValue()
        {
            return value;
        }
    }

    /// <summary>
    /// One entry of an update's changelist.
    /// </summary>
    public class MIVarChange
    {
        String name = "";
        String value = "";
        bool in_scope = true;
        bool type_changed = false;

        public MIVarChange(MITuple tuple)
        {
            name = tuple.GetCString("name");
            value = tuple.GetCString("value");
            // in_scope is "true", "false" or "invalid".
            in_scope = tuple.GetCString("in_scope") != "false" && tuple.GetCString("in_scope") != "invalid";
            type_changed = tuple.GetCString("type_changed") == "true";
        }

        public String GetName()
        {
            return name;
        }

        /// <summary>
        /// "" unless the update asked for values.
        /// </summary>
        public String GetValue()
        {
            return value;
        }

        public bool IsInScope()
        {
            return in_scope;
        }

        public bool IsTypeChanged()
        {
            return type_changed;
        }
    }

    /// <summary>
    /// "^done,changelist=[{name=..,in_scope=..,type_changed=..},...]": the variable objects whose
    /// value changed since the last update; empty when none did.
    /// </summary>
    public class MIVarUpdateInfo : MIInfo
    {
        MIVarChange[] changes;

        public MIVarUpdateInfo(MIOutput output)
        {
            miOutput = output;
            List<MIVarChange> list = new List<MIVarChange>();
            if (IsDone())
            {
                foreach (MIResult r in output.GetMIResultRecord().GetMIResults())
                {
                    if (r.GetVariable() == "changelist" && r.GetMIValue() is MIList)
                    {
                        foreach (MIValue v in ((MIList)r.GetMIValue()).GetMIValues())
                        {
                            if (v is MITuple)
                            {
                                list.Add(new MIVarChange((MITuple)v));
                            }
                        }
                    }
                }
            }
            changes = list.ToArray();
        }

        public MIVarChange[] GetMIVarChanges()
        {
            return changes;
        }
    }
}
