/*
 * Declares what the debug server and its debugger libraries pass between them: enums for stepping,
 * formatting and probe kinds, plain data records for devices, frames, lines, symbols, disassembly
 * and breakpoints, the Metadata store of named settings, the DebugTarget base that carries the log
 * and the virtual step, and the device and debug process interfaces. Each interface method returns
 * an int and hands any further result back through out parameters. IDebugProcess extends
 * IDeviceProcess, so a debugger implements device listing, open, close and both Initialize forms
 * as well as the debugging calls.
 */
using System;
using System.Collections.Generic;

// The interfaces and data types the debug server and its debugger libraries share. Only the
// members that the two parts call are here.
namespace IESDebugger
{
    public delegate void OnDebugCallback(int message, int[] args);
    public delegate void OnMemoryCallback();

    public static class iConstants
    {
        public static int RunStoppedCall = 0x20000001;
    }

    public enum StepType
    {
        ST_StepIn,
        ST_StepOver,
        ST_StepOut,
        ST_StepInstructionIn,
        ST_StepInstructionOver,
        ST_StepInstructionOut
    }

    public enum VarFormat
    {
        VarFormat_Normal,
        VarFormat_hex
    }

    public enum VirtualStepType
    {
        /// <summary>
        /// Given the value 0 explicitly, so default(VirtualStepType), and with it the VirtualStep
        /// of a new DebugTarget, is VST_none.
        /// </summary>
        VST_none = 0,
        VST_reset,
        VST_resume
    }

    public enum EmulatorType
    {
        EMU_HRLink,
        EMU_JLink,
        EMU_DAPLink,
        EMU_OpenOCDDebugger
    }

    public interface ILog
    {
        void LogMessage(string msg);
        void LogDebugMessage(string msg);
        void LogException(Exception e);
        void LogError(string msg, bool hide = false);
        void LogError2(string msg);
    }

    /// <summary>
    /// Named values handed between the server, the debugger and the probe servers. Setting a key
    /// again overwrites it.
    /// </summary>
    public class Metadata
    {
        /// <summary>
        /// Keys use the default case-sensitive ordinal string comparison, so "Port" and "port" are
        /// two separate entries.
        /// </summary>
        private Dictionary<string, object> values = new Dictionary<string, object>();

        /// <summary>
        /// Returns the stored value and sets value to it; a missing key gives null both ways.
        /// </summary>
        public object GetMetadata(string key, ref object value)
        {
            values.TryGetValue(key, out value);
            return value;
        }

        public void SetMetadata(string key, object value)
        {
            values[key] = value;
        }

        /// <summary>
        /// One line Key = "value" for each plain value (text, number or flag), in the order set.
        /// </summary>
        public string[] GetGDBServerMetaArgs()
        {
            List<string> args = new List<string>();
            foreach (KeyValuePair<string, object> item in values)
            {
                // IsPrimitive holds for the built-in numeric types, char and bool, but not for
                // decimal, enums or classes. So SetMetadata("port", 3333) yields port = "3333",
                // while an enum value, a DeviceInfo or a null value is left out. The value is
                // written with its ToString, so a bool gives True or False.
                if (item.Value is string || item.Value is bool || (item.Value != null && item.Value.GetType().IsPrimitive))
                    args.Add(item.Key + " = \"" + item.Value + "\"");
            }
            return args.ToArray();
        }
    }

    public class DeviceInfo
    {
        /// <summary>
        /// Here and in FrameInfo, SymbolInfo, DisassemblyInfo and BreakpointInfo, text fields start
        /// as "" and array fields as empty arrays, so a record left unfilled reads as empty rather
        /// than null.
        /// </summary>
        public string Name = "";
        public int Type;
        public int Index;
    }

    public class FrameInfo
    {
        public int Address;
        public int Deep;
        public string FileName = "";
        public int LineNo;
        public string Name = "";
        public string Language = "";
    }

    public class LineInfo
    {
        public int StartAddress;
        public string FileName;
        public int LineNo;
        public string FunctionName;

        /// <summary>
        /// Unlike the other records, LineInfo has no field defaults: each field takes exactly what
        /// the caller passes, null included.
        /// </summary>
        public LineInfo(int start_address, string file_name, int line_no, string function_name)
        {
            StartAddress = start_address;
            FileName = file_name;
            LineNo = line_no;
            FunctionName = function_name;
        }
    }

    public class SymbolInfo
    {
        public string Name = "";
        public string FullName = "";
        public string Type = "";
        public string RealType = "";
        public string Value = "";
        public string HexValue = "";
        public byte[] ByteValue = new byte[0];
        /// <summary>
        /// Children nests SymbolInfo values, so a symbol and its descendants form a tree; a new
        /// SymbolInfo has no children.
        /// </summary>
        public SymbolInfo[] Children = new SymbolInfo[0];
    }

    public class DisassemblyInfo
    {
        public int Address;
        public int AddressOffset;
        public string Opcode = "";
        public string Operands = "";
        public byte[] OpcodeByte = new byte[0];
        public string Symbol = "";
        public string FileName = "";
        public int LineNo;
        public int ByteOffset;
        public bool HasSource;
    }

    public class BreakpointInfo
    {
        public enum BreakpointType
        {
            BT_Line,
            BT_Address,
            BT_Entry
        }

        public BreakpointType Type;
        public string FileName = "";
        public int LineNo;
        /// <summary>
        /// Starts at -1 rather than 0, so a breakpoint whose address was never set carries -1.
        /// </summary>
        public int Address = -1;
        public string Condition = "";
    }

    /// <summary>
    /// The base of every debugger; the server hands it the log that the library writes to.
    /// </summary>
    public class DebugTarget
    {
        public ILog Logger { get; set; }
        public VirtualStepType VirtualStep { get; set; }
    }

    public interface IDeviceProcess
    {
        int GetDeviceInfo(Metadata metadata, out DeviceInfo[] iDeviceInfo);
        int Open(DeviceInfo iDeviceInfo);
        int Close();
        int Initialize(Metadata metadata);
    }

    public interface IDebugProcess : IDeviceProcess
    {
        /// <summary>
        /// This overload, which takes the callback, sits beside the metadata-only Initialize
        /// inherited from IDeviceProcess; an implementing class must supply both.
        /// </summary>
        int Initialize(Metadata metadata, OnDebugCallback callback);
        int GetMessageInfo(int iMessageID, out string iMessageInfo);
        int GetStackInfo(out FrameInfo[] iFrameInfo);
        int SetBreakpoint(BreakpointInfo iBreakpointInfo);
        int RemoveBreakpoint(BreakpointInfo iBreakpointInfo);
        int ReadMemory(uint address, int size, out Dictionary<uint, byte[]> buffer);
        int WriteMemory(uint address, byte[] buffer);
        int ReadRegisters(int address, out byte[] value);
        int WriteRegister(int address, byte[] value);
        int GetDisassemblyStream(int address, int size, out DisassemblyInfo[] iDisassemblyInfo);
        int GetLineInfo(int address, out LineInfo iLineInfo);
        /// <summary>
        /// GetLineInfo is overloaded by address, by file and line, and by function name; all three
        /// fill the same LineInfo shape.
        /// </summary>
        int GetLineInfo(string FileName, int LineNo, out LineInfo iLineInfo);
        int GetLineInfo(string FunctionName, out LineInfo iLineInfo);
        int GetSymbolInfo(string SymbolName, out SymbolInfo iSymbolInfo);
        int SetSymbolInfo(string SymbolName, string value, int radix);
        int GetLocalSymbols(out List<SymbolInfo> symbols);
        int GetGlobalSymbols(out List<SymbolInfo> symbols);
        int GetGlobalStaticSymbols(out List<SymbolInfo> symbols);
        int Execute();
        int CauseBreak();
        int Step(StepType type);
        int Terminate();
        int Reset();
        int SetMetadata(Metadata metadata);
        int SetVarFormat(VarFormat format);
    }
}
