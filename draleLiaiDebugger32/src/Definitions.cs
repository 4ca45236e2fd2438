/*
 * Declares shared contracts for the debugger: a progress callback, two progress UI interfaces that
 * take a state text and a value and show a modal dialog, a server interface for device setup,
 * status exchange and remote commands, and the error codes used across it.
 */
using System;
using System.Runtime;
using System.Windows.Forms;

using IESDebugger;
namespace draleLia.iDebugger32
{
    public delegate void OnProgressCallback(string message, int value);
    interface IProgress
    {
        //Encapsulate common functions to update progress bar UI.
        void UpdateState(string state, int value);

        DialogResult ShowDialog();
    }
    public interface IProgressBar
    {
        string State { get; set; }

        /// <summary>
        /// Percent is optional, so a call with only a state text passes 0 as the percentage.
        /// </summary>
        void UpdateState(string State, int Percent = 0);
        System.Windows.Forms.DialogResult ShowDialog();
    }

    interface IServer
    {
        void SetDeviceName(string name);
        string[] GetDeviceList();

        string GetTcpPort();
        void StopReadThread();
        void Terminate();

        bool Reset(Metadata metadata);
        bool DeviceInitialize(Metadata metadata);
        bool DebugInitialize(Metadata metadata);
        bool ResetInitialize(Metadata metadata);

        bool SetDeviceStatus(Metadata metadata);
        /// <summary>
        /// Unlike SetDeviceStatus, metadata is passed by ref, so an implementation can assign a new
        /// value to the caller's variable.
        /// </summary>
        bool GetDeviceStatus(ref Metadata metadata);
        EmulatorType GetDeviceType();
        bool IsAlive();
        string SendRemoteCommand(string cmd);
    }

    enum ErrorType
    {
        /// <summary>
        /// S_None and S_OK share the value 0, so turning 0 back into a name may give either one;
        /// test success by comparing with 0, not by name.
        /// </summary>
        S_None = 0,
        S_OK = 0,
        /// <summary>
        /// Codes from 0x3000 up sit apart from the 0x01 to 0x10 run below, so a new code must avoid
        /// every value already listed.
        /// </summary>
        S_InvalidLineNum = 0x3000,
        S_InitFail = 0x01,
        S_CommFail = 0x02,
        S_TimeOut = 0x03,
        S_ParseCmdFail = 0x04,
        S_DelBreakpointFail = 0x05,
        S_SetBreakpointFail = 0x06,
        S_DeviceClosed = 0x7,
        S_StartupTimeout = 0x8,
        S_StartupError = 0x9,
        S_QueryDeviceFailed = 0xA,
        S_QueryStatusFailed = 0xB,
        S_SetDeviceStatusFailed = 0xC,
        S_GetDeviceStatusFailed = 0xD,
        S_GDBServerReplyFail = 0xE,
        S_RemoteFail = 0xF,
        S_StatusError = 0x10,

        /// <summary>
        /// This is the only negative code, so a failure test must check for a value other than 0,
        /// not a value greater than 0.
        /// </summary>
        S_RunStateError = -19,
        S_DebugBitCheckFailed = 0x3001,
        S_BreakpointOverflow = 0x3002,
        S_SymbolFail = 0x3003,
        S_NotSupport = 0x3004,
    };
}
