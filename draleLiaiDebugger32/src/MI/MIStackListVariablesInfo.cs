using System;
using System.Collections.Generic;

namespace draleLia.iDebugger32.MI
{
    /// <summary>
    /// One local variable of a stack listing.
    /// </summary>
    public class MIVariable
    {
        String name = "";

        public MIVariable(String name)
        {
            this.name = name;
        }

        public String GetName()
        {
            return name;
        }
    }

    /// <summary>
    /// The locals of a "^done,locals=[...]" reply. With values asked for, each item is a tuple
    /// {name=..,type=..,value=..}; without, each is a bare name="..." result. Both forms are read.
    /// </summary>
    public class MIStackListVariablesInfo : MIInfo
    {
        List<MIVariable> variables;

        public MIStackListVariablesInfo(MIOutput output)
        {
            miOutput = output;
            variables = new List<MIVariable>();
            if (IsDone())
            {
                foreach (MIResult r in output.GetMIResultRecord().GetMIResults())
                {
                    if (r.GetVariable() == "locals" && r.GetMIValue() is MIList)
                    {
                        MIList list = (MIList)r.GetMIValue();
                        foreach (MIValue v in list.GetMIValues())
                        {
                            if (v is MITuple)
                            {
                                variables.Add(new MIVariable(((MITuple)v).GetCString("name")));
                            }
                        }
                        foreach (MIResult n in list.GetMIResults())
                        {
                            if (n.GetVariable() == "name" && n.GetMIValue() is MIConst)
                            {
                                variables.Add(new MIVariable(((MIConst)n.GetMIValue()).GetCString()));
                            }
                        }
                    }
                }
            }
        }

        public List<MIVariable> GetVariables()
        {
            return variables;
        }
    }
}
