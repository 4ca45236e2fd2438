/*
 * Keeps breakpoints in an overall list, in hd_bks (address below 0x20000000) or sw_bks (at or
 * above it), and in a per-file index keyed case-insensitively. GetBreakpointsByFile must run for a
 * file first, since the other methods index file_bp_pool directly and a missing key throws
 * KeyNotFoundException. FindBreakpoint asks MatchBreakpoint for an equal entry and checks room in
 * hd_bks, and AddBreakpoint and RemoveBreakpoint update all lists together.
 */
using IESDebugger;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DebugServerConsole
{
    public class BreakpointManager
    {
        /// <summary>
        /// FindBreakpoint reports the pool full once hd_bks holds this many entries.
        /// </summary>
        static public int MaxHWBPNumber = 3;
        public IDebugProcess debugger;

        private List<BreakpointInfo> bp_pool = new List<BreakpointInfo>();
        private List<BreakpointInfo> hd_bks = new List<BreakpointInfo>();  // < 512MB
        private List<BreakpointInfo> sw_bks = new List<BreakpointInfo>();  // >= 512MB

        private Dictionary<string, List<BreakpointInfo>> file_bp_pool = new Dictionary<string, List<BreakpointInfo>>(StringComparer.InvariantCultureIgnoreCase);
        public List<string> stdin_bp_file = new List<string>();

        public int FindBreakpoint(string file, BreakpointInfo iBreakpointInfo)
        {
            // The target field receives either the matched entry or a fresh copy on each call.
            int hr = MatchBreakpoint(file, iBreakpointInfo, true, out target);
            if (hr == iConstants.S_NoMatchedPC) return iConstants.S_NoMatchedPC;
            if (hr == iConstants.S_BreakpointMatched)
                return iConstants.S_BreakpointMatched;
            else if (hr == iConstants.S_BreakpointUnmatched)
            {
                // Only a new breakpoint below 0x20000000 counts against the cap; with three
                // already added, one at 0x08000100 gets S_BreakpointPoolFull while one at
                // 0x20001000 gets S_OK.
                if (iBreakpointInfo.Address < 0x20000000 && hd_bks.Count == MaxHWBPNumber)
                    return iConstants.S_BreakpointPoolFull;
                else return iConstants.S_OK;
            }
            return iConstants.S_FALSE;
        }

        private BreakpointInfo target;

        public int AddBreakpoint(string file,BreakpointInfo bp)
        {
            bp_pool.Add(bp);
            file_bp_pool[file].Add(bp);
            // RemoveBreakpoint picks the list by the same test, so Address must not change while
            // the breakpoint is stored.
            if (bp.Address >= 0x20000000)
                sw_bks.Add(bp);
            else hd_bks.Add(bp);
            return iConstants.S_OK;
        }

        public int RemoveBreakpoint(string file,BreakpointInfo bp)
        {
            bp_pool.Remove(bp);
            file_bp_pool[file].Remove(bp);
            if (bp.Address >= 0x20000000)
                sw_bks.Remove(bp);
            else hd_bks.Remove(bp);

            return iConstants.S_OK;
        }

        public int MatchBreakpoint(String file,BreakpointInfo source_breakpoint, bool create, out BreakpointInfo target)
        {
            // Walks a copy of the file's list; a match needs the same file name ignoring directory
            // and case, the same line and the same address.
            foreach (BreakpointInfo existed in file_bp_pool[file].ToArray())
            {
                if (String.Compare(Path.GetFileName(source_breakpoint.FileName), Path.GetFileName(existed.FileName), true) == iConstants.S_OK && source_breakpoint.LineNo == existed.LineNo 
                    && source_breakpoint.Address == existed.Address)
                {
                    target = existed;
                    return iConstants.S_BreakpointMatched;
                }
            }
            
            // An address of -1 returns S_NoMatchedPC with the source itself as target.
            if(source_breakpoint.Address == -1)
            {
                target = source_breakpoint;
                return iConstants.S_NoMatchedPC;
            }
            
            // The copy carries type, file, line, address and condition but is not added to any
            // list here.
            if (create)
            {
                target = new BreakpointInfo();
                target.Type = source_breakpoint.Type;
                target.FileName = source_breakpoint.FileName;
                target.LineNo = source_breakpoint.LineNo;
                target.Address = source_breakpoint.Address;
                target.Condition = source_breakpoint.Condition;
            }
            else target = null;
            return iConstants.S_BreakpointUnmatched;
        }

        public List<BreakpointInfo> GetBreakpointsByFile(string file)
        {
            // Returns the stored list itself, so caller changes alter the index.
            if (!file_bp_pool.ContainsKey(file))
            {
                file_bp_pool.Add(file, new List<BreakpointInfo>());
            }

            return file_bp_pool[file];
        }
    }
}
