/*
 * Utils keeps one shared instance, created by a static initializer, which carries session values:
 * device info, metadata, step type, device type, a cancel flag and a logger. Log implements ILog
 * but keeps only errors, as numbered lines in a queue; its other methods discard their input. The
 * two enums give fixed integer values to their named members.
 */
using IESDebugger;
using System;
using System.Collections.Generic;

namespace DebugServerConsole
{
    public class Utils
    {
        private static Utils instance = new Utils();

        public static Utils Instance
        {
            get
            {
                return instance;
            }
        }
    
        public DeviceInfo ConnectedDeviceInfo { get; set; }
        /// <summary>
        /// This field is separate from the ConnectedDeviceInfo property, which uses its own
        /// auto-implemented backing field.
        /// </summary>
        private DeviceInfo connected_deviceinfo;
        private Metadata metadata;
        public Metadata Metadata
        {
            get
            {
                return metadata;
            }
        }

        public VirtualStepType VirtualStep
        {
            get;
            set;
        }

        public Log Logger
        {
            get;
            set;
        }

        public int DeviceType
        {
            get;
            set;
        }

        public bool UserCancel
        {
            get;
            set;
        }

        /// <summary>
        /// The constructor is public, so other instances can exist, and each gets its own Log.
        /// </summary>
        public Utils()
        {
            Logger = new Log();
        }

    }

    public class Log : ILog
    {
        private int MessageCount = 0;
        private int TraceCount = 0;
        private Queue<string> msg_queue = new Queue<string>();

        public Queue<string> DebugMessage
        {
            get
            {
                return msg_queue;
            }
            set
            {
                msg_queue = value;
            }
        }
        public void LogMessage(string msg)
        {
          
        }

        public void LogDebugMessage(string msg)
        {

        }

        public void LogException(Exception e)
        {

        }

        public void LogError(string msg, bool hide = false)
        {
            lock(DebugMessage)
            {
                // Numbers start at 0 and rise with each call, so the first error reads "error[0]
                // msg" followed by CRLF. The hide flag does not change the output.
                DebugMessage.Enqueue(string.Format("error[{0}] {1}\r\n", MessageCount++, msg));
            }
        }

        public void LogError2(string msg)
        {

        }
    }

    internal enum HRCCCore
    {
        AReg=1,
        BReg=2,
        CurrentPC=3,
        LastPC=4,
        Cycle=7
    }

    public enum CoreType
    {
        HRCC = 0,
        Cortex_M = 5,
        RISCV = 10
    }
}
