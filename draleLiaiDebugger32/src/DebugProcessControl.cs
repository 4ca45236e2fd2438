/*
 * Adapts a single DeviceController to the debugger's process and device interfaces, forwarding
 * most calls to it only after checking whether the chip is running, stopped or terminated. A
 * refused call records S_RunStateError through ErrorInfo.SetLastError and returns that code, and
 * callers later fetch the text by id through GetMessageInfo. Two flags carry state between calls:
 * has_reset makes Step perform a Reset until one has succeeded, and is_breaking remembers a
 * requested break until Execute or Step succeeds. Devices are listed by GetDeviceInfo(metadata)
 * and chosen by name with Open, while the metadata-only Initialize checks a configuration-word
 * debug bit.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Threading;

using IESDebugger;


namespace draleLia.iDebugger32
{
    public class DebugProcessControl : DebugTarget, IDebugProcess, IDeviceProcess
    {
        /// <summary>
        /// Shared instance created when the type is first used; the public constructor still lets
        /// other code build further instances, each owning its own DeviceController.
        /// </summary>
        public static DebugProcessControl Instance = new DebugProcessControl();
        private DeviceController my_device_object = null;
        /// <summary>
        /// Set only by a successful Reset and cleared by the callback form of Initialize; while
        /// false, Step resets instead of stepping.
        /// </summary>
        private bool has_reset = false;
        /// <summary>
        /// True from a successful CauseBreak until a successful Execute or Step.
        /// </summary>
        private bool is_breaking = false;


        public DebugProcessControl()
        {
            my_device_object = new DeviceController();
        }

        /// <summary>
        /// Returns 0 when the metadata allows debugging, otherwise records and returns
        /// S_DebugBitCheckFailed. ConfigWord is read as hex text, four characters per 16-bit word,
        /// and whether SepcialDebugEnable is present decides which of the two tests below applies.
        /// </summary>
        private int CheckDebugBit(Metadata metadata)
        {
            object val = null;


            metadata.GetMetadata("ConfigWord", ref val);
            if (val == null)
            {
                ErrorInfo.SetLastError(ErrorType.S_DebugBitCheckFailed, "");
                return (int)ErrorType.S_DebugBitCheckFailed;
            }

            string config_word = val as string;
            config_word = config_word.Trim();

            metadata.GetMetadata("SepcialDebugEnable", ref val);
            if (val == null)
            {
                // With no DebugBit entry, an empty one, or one starting with -1 there is no bit to
                // test, so the check passes.
                metadata.GetMetadata("DebugBit", ref val);
                if (val == null || (val.ToString() == "") || val.ToString().StartsWith("-1") == true)
                    return 0;

                string debug_bit = val as string;
                // DebugBit has the form word;bit with a 1-based word number; a value without ';'
                // falls through to the failure below.
                if (debug_bit.IndexOf(';') != -1)
                {
                    int word_index = Convert.ToInt32(debug_bit.Substring(0, debug_bit.IndexOf(';')).Trim()) - 1;
                    int bit_index = Convert.ToInt32(debug_bit.Substring(debug_bit.IndexOf(';') + 1).Trim());

                    // Each word takes four hex characters, so word 2 starts at character 4 and
                    // needs a ConfigWord of at least 8 characters.
                    word_index *= 4;
                    if ((word_index + 4) > config_word.Length)
                    {
                        ErrorInfo.SetLastError(ErrorType.S_DebugBitCheckFailed, "");
                        return (int)ErrorType.S_DebugBitCheckFailed;
                    }

                    byte[] word_bytes = new byte[2];
                    // The first two characters become byte 0, which BitConverter treats as the low
                    // byte on a little-endian host, so "3412" reads as 0x1234.
                    word_bytes[0] = Convert.ToByte(config_word.Substring(word_index, 2), 16);
                    word_bytes[1] = Convert.ToByte(config_word.Substring(word_index + 2, 2), 16);
                    ushort word_value = BitConverter.ToUInt16(word_bytes, 0);

                    ushort bit_mask = 1;
                    bit_mask <<= bit_index;
                    // A clear bit passes and a set bit fails. Example: word 0x0008 with bit 3
                    // gives mask 8, the AND is nonzero, and the check fails.
                    if ((word_value & bit_mask) == 0)
                        return 0;
                }

                ErrorInfo.SetLastError(ErrorType.S_DebugBitCheckFailed, "");
                return (int)ErrorType.S_DebugBitCheckFailed;
            }
            else
            {
                // SepcialDebugEnable has the form "w,b;w,b|v,v": the pairs before '|' name bits to
                // read, and the list after it holds the accepted values of those bits taken
                // together. Without '|' the check fails.
                string debug_bit = val as string;

                string[] parts = debug_bit.Split('|');
                if (parts.Length > 1)
                {
                    string[] pairs = parts[0].Split(';');
                    int combined = 0;
                    // The first pair becomes the most significant bit of combined. Two pairs reading 1
                    // then 0 give combined = 2.
                    int shift = pairs.Length - 1;
                    foreach (string pair in pairs)
                    {
                        // A pair without ',' fails the whole check, even when earlier pairs were
                        // read successfully.
                        if (pair.IndexOf(',') == -1)
                        {
                            ErrorInfo.SetLastError(ErrorType.S_DebugBitCheckFailed, "");
                            return (int)ErrorType.S_DebugBitCheckFailed;
                        }

                        int word_index = Convert.ToInt32(pair.Substring(0, pair.IndexOf(',')).Trim()) - 1;
                        int bit_index = Convert.ToInt32(pair.Substring(pair.IndexOf(',') + 1).Trim());

                        word_index *= 4;
                        if ((word_index + 4) > config_word.Length)
                        {
                            ErrorInfo.SetLastError(ErrorType.S_DebugBitCheckFailed, "");
                            return (int)ErrorType.S_DebugBitCheckFailed;
                        }

                        byte[] word_bytes = new byte[2];
                        word_bytes[0] = Convert.ToByte(config_word.Substring(word_index, 2), 16);
                        word_bytes[1] = Convert.ToByte(config_word.Substring(word_index + 2, 2), 16);
                        int word_value = BitConverter.ToUInt16(word_bytes, 0);

                        // Shifting left by 15 - bit_index moves the wanted bit to position 15, the
                        // mask drops everything above it, and the right shift leaves only that
                        // bit. For bit 3 of 0x0008: 0x0008 << 12 = 0x8000, and 0x8000 >> 15 = 1.
                        word_value = word_value << (15 - bit_index) & 65535;
                        word_value >>= 15;
                        combined += word_value << shift--;
                    }

                    List<int> accepted = new List<int>();
                    // A non-numeric entry here, like one in the Convert calls above, throws an
                    // exception rather than returning the failure code.
                    foreach (string entry in parts[1].Split(','))
                        accepted.Add(int.Parse(entry));
                    if (accepted.Contains(combined))
                        return 0;
                }
                ErrorInfo.SetLastError(ErrorType.S_DebugBitCheckFailed, "");
                return (int)ErrorType.S_DebugBitCheckFailed;
            }
        }

        /// <summary>
        /// Only validates the debug bit; the device controller is not touched.
        /// </summary>
        public int Initialize(Metadata metadata)
        {
            if (CheckDebugBit(metadata) != 0)
                return (int)ErrorType.S_DebugBitCheckFailed;
            return 0;
        }

        public int Initialize(Metadata metadata, OnDebugCallback callback)
        {
            // Any nonzero controller result is reported as -1, not as its own code. Clearing
            // has_reset afterwards makes the next Step perform a Reset first.
            if (my_device_object.DebugInitialize(callback, metadata) != 0)
                return -1;
            has_reset = false;
            return 0;
        }

        public int GetMessageInfo(int iMessageID, out string iMessageInfo)
        {
            // Always returns 0; the text comes from whatever ErrorInfo recorded for that id.
            iMessageInfo = ErrorInfo.GetLastError(iMessageID);
            return 0;
        }

        /// <summary>
        /// Reads the same ErrorInfo store as GetMessageInfo, so device and debug messages share one
        /// set of ids.
        /// </summary>
        public int GetDeviceMessageInfo(int iMessageID, out string iMessageInfo)
        {
            iMessageInfo = ErrorInfo.GetLastError(iMessageID);
            return 0;
        }

        public int GetStackInfo(out FrameInfo[] iFrameInfo)
        {
            if (!my_device_object.IsChipStopped())
            {
                // A terminated chip has no frames, so an empty array counts as success; a running
                // chip is refused and the array is null.
                if (my_device_object.IsChipTerminated())
                {
                    iFrameInfo = new FrameInfo[0];
                    return 0;
                }

                iFrameInfo = null;
                ErrorInfo.SetLastError(ErrorType.S_RunStateError, "");
                return (int)ErrorType.S_RunStateError;
            }

            iFrameInfo = my_device_object.GetFrameInfo();
            return 0;
        }

        public int SetStackInfo(FrameInfo iFrameInfo)
        {
            return 0;
        }

        public int SetBreakpoint(BreakpointInfo iBreakpointInfo)
        {
            iBreakpointInfo.FileName = Path.GetFileName(iBreakpointInfo.FileName);
            // Only the file name is kept. After termination the breakpoint goes to
            // PreSetBreakpoint instead of the chip; otherwise the chip must be stopped.
            if (my_device_object.IsChipTerminated())
                return my_device_object.PreSetBreakpoint(iBreakpointInfo);

            if (!my_device_object.IsChipStopped())
            {
                ErrorInfo.SetLastError(ErrorType.S_RunStateError, "");
                return (int)ErrorType.S_RunStateError;
            }

            return my_device_object.SetBreakpoint(iBreakpointInfo);
        }

        /// <summary>
        /// Mirrors SetBreakpoint, using PreRemoveBreakpoint once the chip has terminated.
        /// </summary>
        public int RemoveBreakpoint(BreakpointInfo iBreakpointInfo)
        {
            iBreakpointInfo.FileName = Path.GetFileName(iBreakpointInfo.FileName);
            if (my_device_object.IsChipTerminated())
                return my_device_object.PreRemoveBreakpoint(iBreakpointInfo);

            if (!my_device_object.IsChipStopped())
            {
                ErrorInfo.SetLastError(ErrorType.S_RunStateError, "");
                return (int)ErrorType.S_RunStateError;
            }

            return my_device_object.RemoveBreakpoint(iBreakpointInfo);
        }

        public int ReadMemory(uint address, int size, out Dictionary<uint, byte[]> buffer)
        {
            buffer = null;

            int ret = 0;
            // A running chip is paused, read and resumed with Execute(true), so callers can read
            // memory without stopping it themselves.
            if (!my_device_object.IsChipStopped())
            {
                // Refused while a user break is pending, because the closing Execute(true) would
                // resume the chip the user asked to stop; also refused before the controller is
                // initialized.
                if (is_breaking || !my_device_object.IsInitialized())
                {
                    ErrorInfo.SetLastError(ErrorType.S_RunStateError, "");
                    return (int)ErrorType.S_RunStateError;
                }
                my_device_object.CauseBreak(true);
                ret = my_device_object.ReadMemory(address, size, ref buffer);
                my_device_object.Execute(true);
            }
            else
                ret = my_device_object.ReadMemory(address, size, ref buffer);

            return ret;
        }

        public int WriteMemory(uint address, byte[] buffer)
        {
            if (!my_device_object.IsChipStopped())
            {
                ErrorInfo.SetLastError(ErrorType.S_RunStateError, "");
                return (int)ErrorType.S_RunStateError;
            }

            // Any nonzero controller result is reported as -1.
            if (my_device_object.WriteMemory(address, buffer) != 0)
                return -1;

            return 0;
        }

        public int ReadRegisters(int address, out byte[] value)
        {
            value = null;
            if (!my_device_object.IsChipStopped())
            {
                ErrorInfo.SetLastError(ErrorType.S_RunStateError, "");
                return (int)ErrorType.S_RunStateError;
            }

            // A negative address selects the CSR set; any other value reads the general registers,
            // and the address itself is not passed on.
            if (address < 0)
                return my_device_object.ReadCSRs(out value);

            return my_device_object.ReadRegisters(out value);
        }

        public int WriteRegister(int address, byte[] value)
        {
            if (!my_device_object.IsChipStopped())
            {
                ErrorInfo.SetLastError(ErrorType.S_RunStateError, "");
                return (int)ErrorType.S_RunStateError;
            }
            return my_device_object.WriteRegister(address, value);
        }

        public int GetDisassemblyStream(int address, int size, out DisassemblyInfo[] iDisassemblyInfo)
        {
            iDisassemblyInfo = null;
            // Only a running chip is refused, so unlike most calls here disassembly also works
            // after termination.
            if (my_device_object.IsChipRunning() == true)
            {
                ErrorInfo.SetLastError(ErrorType.S_RunStateError, "");
                return (int)ErrorType.S_RunStateError;
            }
            // Rounds the start down to an even address, so 0x1003 becomes 0x1002.
            return my_device_object.GetDisassemblyStream((address / 2) * 2, size, ref iDisassemblyInfo);
        }

        public int GetLineInfo(int address, out LineInfo iLineInfo)
        {
            // Line lookups check no run state; a null result becomes -1.
            if ((iLineInfo = my_device_object.GetLineInfo(address)) != null)
                return 0;

            return -1;
        }

        public int GetLineInfo(string FileName, int LineNo, out LineInfo iLineInfo)
        {
            // The directory is stripped, matching how breakpoints store their file names.
            FileName = Path.GetFileName(FileName);
            if ((iLineInfo = my_device_object.GetLineInfo(FileName, LineNo)) != null)
                return 0;

            return -1;
        }

        public int GetLineInfo(string FunctionName, out LineInfo iLineInfo)
        {
            if ((iLineInfo = my_device_object.GetLineInfo(FunctionName)) != null)
                return 0;

            return -1;
        }

        public int GetSymbolInfo(string SymbolName, out SymbolInfo iSymbolInfo)
        {
            if (!my_device_object.IsChipStopped())
            {
                iSymbolInfo = null;
                ErrorInfo.SetLastError(ErrorType.S_RunStateError, "");
                return (int)ErrorType.S_RunStateError;
            }
            // The name is trimmed before lookup; SetSymbolInfo passes its name on unchanged.
            return my_device_object.GetSymbolInfo(SymbolName.Trim(), out iSymbolInfo);
        }

        public int SetSymbolInfo(string SymbolName, string value, int radix)
        {
            if (!my_device_object.IsChipStopped())
            {
                ErrorInfo.SetLastError(ErrorType.S_RunStateError, "");
                return (int)ErrorType.S_RunStateError;
            }
            return my_device_object.SetSymbolInfo(SymbolName, value, radix);
        }

        public int GetLocalSymbols(out List<SymbolInfo> symbols)
        {
            if (!my_device_object.IsChipStopped())
            {
                symbols = null;
                ErrorInfo.SetLastError(ErrorType.S_RunStateError, "");
                return (int)ErrorType.S_RunStateError;
            }
            return my_device_object.GetLocalSymbols(out symbols);
        }

        public int GetGlobalSymbols(out List<SymbolInfo> symbols)
        {
            if (!my_device_object.IsChipStopped())
            {
                symbols = null;
                ErrorInfo.SetLastError(ErrorType.S_RunStateError, "");
                return (int)ErrorType.S_RunStateError;
            }
            return my_device_object.GetGlobalSymbols(out symbols);
        }

        public int GetGlobalStaticSymbols(out List<SymbolInfo> symbols)
        {
            if (!my_device_object.IsChipStopped())
            {
                symbols = null;
                ErrorInfo.SetLastError(ErrorType.S_RunStateError, "");
                return (int)ErrorType.S_RunStateError;
            }
            return my_device_object.GetGlobalStaticSymbols(out symbols);
        }

        public int GetSectionNameByPC(int pc, out string section_name)
        {
            section_name = "";
            return 0;
        }

        public int Execute()
        {
            if (my_device_object.IsChipRunning())
            {
                ErrorInfo.SetLastError(ErrorType.S_RunStateError, "");
                return (int)ErrorType.S_RunStateError;
            }

            // A successful run ends any pending user break, so is_breaking is cleared.
            int ret = my_device_object.Execute(false);
            if (ret == 0)
                is_breaking = false;
            return ret;
        }

        public int CauseBreak()
        {
            if (!my_device_object.IsChipRunning())
            {
                ErrorInfo.SetLastError(ErrorType.S_RunStateError, "该操作必须在运行状态完成");
                return (int)ErrorType.S_RunStateError;
            }
            // On success, is_breaking stops ReadMemory from pausing and resuming the chip while
            // this break is still taking effect.
            int ret = my_device_object.CauseBreak(false);
            if (ret == 0)
                is_breaking = true;
            return ret;
        }

        public int Step(StepType type)
        {
            // Until a Reset has succeeded, a Step call resets the chip and returns Reset's result;
            // the step itself is not taken.
            if (!has_reset)
                return Reset();

            if (my_device_object.IsChipRunning())
            {
                ErrorInfo.SetLastError(ErrorType.S_RunStateError, "");
                return (int)ErrorType.S_RunStateError;
            }
            int ret = my_device_object.Step(type);
            if (ret == 0)
                is_breaking = false;
            return ret;
        }

        public int Terminate()
        {
            if (my_device_object.IsChipRunning())
            {
                // A running chip is broken first; if that fails, nothing is terminated and -1 is
                // returned. Otherwise the thread waits 500 ms before Terminate is called.
                if (my_device_object.CauseBreak(false) != 0)
                    return -1;
                Thread.Sleep(500);
            }
            // The result of Terminate is not checked, so this path always returns 0.
            my_device_object.Terminate();
            return 0;
        }

        public int Reset()
        {
            if (my_device_object.IsChipRunning())
            {
                ErrorInfo.SetLastError(ErrorType.S_RunStateError, "");
                return (int)ErrorType.S_RunStateError;
            }

            int ret = my_device_object.Reset();
            if (ret != 0)
                return ret;
            // Only a successful reset enables real stepping in Step.
            has_reset = true;

            return 0;
        }

        public int GotoCursor(string FileName, int LineNo)
        {
            FileName = Path.GetFileName(FileName);
            if (my_device_object.IsChipRunning())
            {
                ErrorInfo.SetLastError(ErrorType.S_RunStateError, "");
                return (int)ErrorType.S_RunStateError;
            }
            // Returns IsValidBreakpoint's own code; this method issues no run command.
            return my_device_object.IsValidBreakpoint(FileName, LineNo);
        }

        public int GetDeviceInfo(out DeviceInfo[] iDeviceInfo)
        {
            iDeviceInfo = null;
            return 0;
        }

        public int GetDeviceInfo(Metadata metadata, out DeviceInfo[] iDeviceInfo)
        {
            iDeviceInfo = null;

            // The controller is set up from the metadata before it lists devices; on failure -1 is
            // returned and the array stays null.
            if (my_device_object.DeviceInitialize(metadata) != 0)
                return -1;

            List<DeviceInfo> list = new List<DeviceInfo>();
            string[] devices = my_device_object.GetDeviceList();
            int index = 0;
            foreach (string device in devices)
            {
                DeviceInfo info = new DeviceInfo();
                info.Name = device;
                info.Type = -1;
                // Index counts from 0 in list order and Type is fixed at -1; Open later uses only
                // the name.
                info.Index = index++;
                list.Add(info);
            }

            iDeviceInfo = list.ToArray();
            return 0;
        }

        public int Open(DeviceInfo iDeviceInfo)
        {
            my_device_object.SetDevice(iDeviceInfo.Name);
            return 0;
        }

        public int Close()
        {
            my_device_object.Close();
            return 0;
        }

        public int SetMetadata(Metadata metadata)
        {
            return (int)ErrorType.S_NotSupport;
        }

        public int FillMemory(int address, int size, byte value)
        {
            if (my_device_object.IsChipRunning() == true)
            {
                ErrorInfo.SetLastError(ErrorType.S_RunStateError, "");
                return (int)ErrorType.S_RunStateError;
            }
            // Convert.ToUInt32 throws OverflowException for a negative address.
            return my_device_object.FillMemory(Convert.ToUInt32(address), size, value);
        }

        public int SetVarFormat(VarFormat format)
        {
            return my_device_object.SetVarFormat(format);
        }

        public int CommandString(string command, out string result)
        {
            result = my_device_object.CommandString(command);
            // A null result from the controller is the only failure signal.
            return result == null ? -1 : 0;
        }
    }
}
