/*
 * Sends debug text to the host's debug logger and appends raw text to log files in a folder under
 * the user's Documents directory. Each method swallows any exception it meets, so logging never
 * interrupts the caller. Most methods carry Conditional("DEBUG"), so the compiler drops calls to
 * them from builds that do not define that symbol.
 */
using IESDebugger;

using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;

namespace draleLia.iDebugger32
{
    class Logger
    {
        /// <summary>
        /// Set once by the static constructor; it is null when DebugProcessControl.Instance threw,
        /// and then DebugMessage and ErrorMessage write nothing.
        /// </summary>
        internal static DebugTarget my_debug = null;
        /// <summary>
        /// Serialises the appends in TcpMessage so that concurrent calls in this process do not
        /// interleave in tcp.log.
        /// </summary>
        static object locker = new object();

        static string quavonix_dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "QUAVONIX");
        static string log_dir = Path.Combine(quavonix_dir, "Log");
        static string tcp_log = Path.Combine(log_dir, "tcp.log");
        static string idebugger32_log = Path.Combine(log_dir, "iDebugger32.log");

        static Logger()
        {
            try
            {
                my_debug = DebugProcessControl.Instance;
            }
            catch (Exception)
            {
                my_debug = null;
            }
        }

        [Conditional("DEBUG")]
        internal static void DebugMessage(string cls, string content)
        {
            try
            {
                if (my_debug != null)
                {
                    // Entry format: class, content, then the local time, a colon, and the
                    // millisecond part taken from a second clock read.
                    my_debug.Logger.LogDebugMessage(cls + " " + content + " " + System.DateTime.Now.ToString() + ":" + System.DateTime.Now.Millisecond.ToString());
                }
            }
            catch (Exception)
            {
            }
        }

        [Conditional("DEBUG")]
        internal static void ErrorMessage(string info)
        {
            try
            {
                if (my_debug != null)
                {
                    my_debug.Logger.LogDebugMessage("错误信息: " + info);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Does nothing, and because it is not conditional, calls to it remain in every build.
        /// </summary>
        internal static void StatusMessage(string status)
        {                   
        }

        [Conditional("DEBUG")]
        internal static void TcpMessage(string msg)
        {
            try
            {                
                lock (locker)
                {
                    // Appends only when tcp.log already exists, because this method never creates
                    // it, so TCP logging stays off until that file is present.
                    if (File.Exists(tcp_log))
                    {
                        File.AppendAllText(tcp_log, msg + "\n");
                    }
                }
            }
            catch
            {
            }
        }

        [Conditional("DEBUG")]
        internal static void Log(string msg)
        {
            try
            {
                CreateLogDir();
                // No newline is added, so callers must include their own line breaks.
                File.AppendAllText(idebugger32_log, msg);
            }
            catch
            {
            }
        }
       
        /// <summary>
        /// Creates the folder, the log folder and an empty log file as needed, so the append in Log
        /// always has a target.
        /// </summary>
        static void CreateLogDir()
        {
            if (!Directory.Exists(quavonix_dir))
            {
                Directory.CreateDirectory(quavonix_dir);
            }

            if (!Directory.Exists(log_dir))
            {
                Directory.CreateDirectory(log_dir);
            }

            if (!File.Exists(idebugger32_log))
            {
                File.Create(idebugger32_log).Dispose();
            }
        }
    }
}
