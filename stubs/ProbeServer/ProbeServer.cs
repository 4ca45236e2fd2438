// Stand-in for a debug probe's GDB server, used by this project's run and tests; it is not the
// real product. It is started the way the debugger library starts the real servers and hands the
// target to QEMU (qemu-system-arm -M mps2-an385, a Cortex-M3 whose code memory at 0x0 is RAM):
//   BlocksReady.exe --remote-debug --multi -c :PORT "<target>"   default tool: line protocol on stdin/stdout
//   BlocksReady.exe --jlink ... -port N                          as JLinkGDBServerCLExe (launcher script)
//   BlocksReady.exe --openocd -c "gdb_port N" ...                as openocd (launcher script)
//   BlocksReady.exe --pyocd list | gdbserver ... --port N        as pyocd (launcher script)
// Between the GDB client (GDB or the library's SocketAgent) and QEMU's gdb stub it relays remote
// serial protocol packets and plays what a probe does and QEMU does not: "monitor reset" resets the
// core and leaves it halted, BKPT halfwords the client writes halt the core, memory and registers
// are served while the core runs, the M-profile system registers (msp, psp, primask, basepri,
// faultmask, control) are shown, the newest client connection is the live one.
// Environment: PROBE_DEVICES (default mode probe names, comma separated), PROBESERVER_LOG (log
// file), PROBESERVER_STATE (folder for the emulated chip's flash), PROBESERVER_QEMU (qemu binary).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace ProbeServer
{
    static class Program
    {
        internal static readonly Encoding Raw = Encoding.GetEncoding(28591);
        internal static string Mode = "default";
        internal static string StateDir;
        static string logPath;
        static readonly object logLock = new object();
        static volatile QemuTarget target;

        static int Main(string[] argv)
        {
            var args = new List<string>(argv);
            foreach (string m in new[] { "jlink", "openocd", "pyocd" })
                if (args.Remove("--" + m)) Mode = m;
            logPath = Environment.GetEnvironmentVariable("PROBESERVER_LOG");
            StateDir = Environment.GetEnvironmentVariable("PROBESERVER_STATE");
            if (string.IsNullOrEmpty(StateDir)) StateDir = Path.Combine(Path.GetTempPath(), "probeserver-state");
            Directory.CreateDirectory(StateDir);
            Log("start " + Mode + ": " + string.Join(" ", argv));
            try
            {
                if (Mode == "pyocd")
                {
                    if (args.Count > 0 && args[0] == "list")
                    {
                        Console.WriteLine("  0   QEMU-mps2-an385 (emulated CMSIS-DAP)   QEMU0000000001   cortex_m");
                        return 0;
                    }
                    if (args.Count == 0 || args[0] != "gdbserver")
                    {
                        Console.Error.WriteLine("pyocd stand-in: only 'list' and 'gdbserver' are supported");
                        return 2;
                    }
                }
                WatchParent();
                if (Mode == "default") return RunDefault(args);
                int port = Mode == "jlink" ? IntOption(args, "-port", 2331)
                         : Mode == "pyocd" ? IntOption(args, "--port", IntOption(args, "-p", 3333))
                         : OpenOcdPort(args);
                var relay = new Relay(port);
                var t = new QemuTarget(null);
                target = t;
                t.Start();
                relay.Run(t);
                Log("target gone, exiting");
                return 1;
            }
            catch (Exception e)
            {
                Log("fatal: " + e);
                Console.Error.WriteLine("probe server stand-in: " + e.Message);
                Exit(1);
                return 1;
            }
        }

        static int IntOption(List<string> args, string name, int dflt)
        {
            for (int i = 0; i < args.Count; i++)
            {
                if (args[i] == name && i + 1 < args.Count) return int.Parse(args[i + 1]);
                if (args[i].StartsWith(name + "=")) return int.Parse(args[i].Substring(name.Length + 1));
            }
            return dflt;
        }

        static int OpenOcdPort(List<string> args)
        {
            for (int i = 0; i + 1 < args.Count; i++)
            {
                string c = args[i + 1].Trim();
                if (args[i] == "-c" && c.StartsWith("gdb_port"))
                    return int.Parse(c.Substring(8).Trim());
            }
            return 3333;
        }

        internal static void Log(string s)
        {
            if (string.IsNullOrEmpty(logPath)) return;
            lock (logLock)
            {
                try { File.AppendAllText(logPath, DateTime.Now.ToString("HH:mm:ss.fff") + " [" + Process.GetCurrentProcess().Id + " " + Mode + "] " + s + "\n"); }
                catch (Exception) { }
            }
        }

        [DllImport("libc", EntryPoint = "_exit")]
        static extern void _exit(int code);

        /// <summary>Ends at once (Mono's Environment.Exit can take a while); QEMU goes with it.</summary>
        internal static void Exit(int code)
        {
            QemuTarget t = target;
            if (t != null) t.Kill();
            Console.Out.Flush();
            _exit(code);
        }

        /// <summary>
        /// Killing the server (or sudo in front of it) must not leave it or QEMU behind: when the
        /// process that started this one goes away, this one exits and takes QEMU with it.
        /// </summary>
        static void WatchParent()
        {
            int first = ParentPid();
            if (first <= 0) return;
            var th = new Thread(() =>
            {
                while (ParentPid() == first) Thread.Sleep(100);
                Log("parent " + first + " gone, exiting");
                Exit(0);
            });
            th.IsBackground = true;
            th.Start();
        }

        static int ParentPid()
        {
            try
            {
                string s = File.ReadAllText("/proc/self/stat");
                return int.Parse(s.Substring(s.LastIndexOf(')') + 2).Split(' ')[1]);
            }
            catch (Exception) { return -1; }
        }

        // ---- default tool: the ($send)/($receive) line protocol on stdin/stdout ----

        static TextWriter output;
        static string[] devices;
        static volatile string stage;
        static volatile string startError;
        static int startupId;

        static int RunDefault(List<string> args)
        {
            int port = 2333;
            for (int i = 0; i + 1 < args.Count; i++)
                if (args[i] == "-c") port = int.Parse(args[i + 1].Substring(args[i + 1].LastIndexOf(':') + 1));
            string env = Environment.GetEnvironmentVariable("PROBE_DEVICES");
            devices = (env ?? "").Split(',').Select(d => d.Trim()).Where(d => d != "").ToArray();
            if (devices.Length == 0) devices = new[] { "QEMU-AN385" };
            output = new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true, NewLine = "\n" };
            Relay relay = null;
            string bindError = null;
            try { relay = new Relay(port); }
            catch (Exception e) { bindError = e.Message; }

            string request = null;
            var body = new List<string>();
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                line = line.TrimEnd('\r');
                Log("stdin: " + line);
                if (line.StartsWith("($send end)"))
                {
                    if (request != null) Handle(request, body, relay, bindError);
                    request = null;
                }
                else if (line.StartsWith("($send)"))
                {
                    request = line.Substring(7).Trim();
                    body = new List<string>();
                }
                else if (request != null)
                {
                    body.Add(line);
                }
            }
            // The library stops reading but keeps the pipes; go on serving GDB until killed.
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        static void Reply(string name, IEnumerable<string> lines)
        {
            var all = new List<string> { "($receive)" + name };
            all.AddRange(lines);
            all.Add("($receive end)");
            foreach (string l in all) Log("stdout: " + l);
            output.Write(string.Join("\n", all) + "\n");
        }

        static string Value(string line)
        {
            string v = line.Substring(line.IndexOf('=') + 1).Trim();
            if (v.StartsWith("\"") || v.StartsWith("'")) v = v.Substring(1);
            if (v.EndsWith("\"") || v.EndsWith("'")) v = v.Substring(0, v.Length - 1);
            return v;
        }

        static void Handle(string request, List<string> body, Relay relay, string bindError)
        {
            if (request == "query_device")
            {
                Reply(request, devices.Select(d => "device = \"" + d + "\""));
            }
            else if (request == "startup")
            {
                var keys = new Dictionary<string, string>();
                foreach (string l in body)
                    if (l.IndexOf('=') > 0) keys[l.Substring(0, l.IndexOf('=')).Trim()] = Value(l);
                string err = bindError != null ? "error: cannot listen for GDB: " + bindError : Startup(keys, relay);
                Reply(request, new[] { err ?? "done" });
            }
            else if (request == "status")
            {
                string s;
                if (startError != null) s = startError;
                else if (stage == null) s = "error: startup was not requested";
                else if (stage == "done") s = "done";
                else
                {
                    s = "name = " + stage + ", process = " + (stage == "target ready" ? 100 : 30) + ", id = " + startupId;
                    if (stage == "target ready") stage = "done";
                }
                Reply(request, new[] { s });
            }
            else
            {
                Reply(request, new[] { "error: unknown request " + request });
            }
        }

        /// <summary>
        /// The emulated chip keeps its program like flash: the hex of the last startup is kept in
        /// the state folder, so a startup without HexFile (the reset path) runs the same program.
        /// </summary>
        static string Startup(Dictionary<string, string> keys, Relay relay)
        {
            keys.TryGetValue("DeviceName", out string dev);
            if (!string.IsNullOrEmpty(dev) && !devices.Contains(dev)) return "error: no probe named " + dev;
            string name = new string((string.IsNullOrEmpty(dev) ? devices[0] : dev).Select(ch => char.IsLetterOrDigit(ch) || ch == '-' ? ch : '_').ToArray());
            string flash = Path.Combine(StateDir, "default-" + name + ".hex");
            if (keys.TryGetValue("HexFile", out string hex))
            {
                if (!File.Exists(hex)) return "error: HexFile not found: " + hex;
                string tmp = flash + "." + Process.GetCurrentProcess().Id;
                File.Copy(hex, tmp, true);
                if (File.Exists(flash)) File.Delete(flash);
                File.Move(tmp, flash);
            }
            else if (!File.Exists(flash))
            {
                return "error: no HexFile given and nothing programmed into " + name + " yet";
            }
            if (target != null) return null;
            startupId++;
            var t = new QemuTarget(flash);
            try { t.Launch(); }
            catch (Exception e) { return "error: cannot start QEMU: " + e.Message; }
            target = t;
            stage = "starting QEMU";
            var th = new Thread(() =>
            {
                try
                {
                    t.Start();
                    stage = "target ready";
                }
                catch (Exception e)
                {
                    Log("startup failed: " + e);
                    startError = "error: " + e.Message.Replace("\n", " ");
                    return;
                }
                relay.Run(t);
                Log("target gone, exiting");
                Exit(1);
            });
            th.IsBackground = true;
            th.Start();
            return null;
        }
    }

    class TargetLostException : Exception
    {
        public TargetLostException(string m) : base(m) { }
    }

    /// <summary>
    /// QEMU and the one connection to its gdb stub. Packets QEMU sends go to Inbox; the relay
    /// takes replies from there and treats a stop packet that comes while the core runs as an
    /// asynchronous stop.
    /// </summary>
    class QemuTarget
    {
        internal const string Eof = "\0EOF";
        internal const uint CodeSize = 0x400000;   // code memory (RAM standing for flash) at 0x0
        const string GuardScript =
            "# QEMU guard of the probe server stand-in: QEMU dies when the stand-in's pipe closes.\n" +
            "exec 3<&0 </dev/null >>\"$PS_LOG\" 2>&1\n" +
            "if [ -n \"$PS_LOADER\" ]; then set -- -device \"$PS_LOADER\"; else set --; fi\n" +
            "\"$PS_QEMU\" -M mps2-an385 -display none -monitor none -serial none -S -gdb \"$PS_GDB\" \"$@\" &\n" +
            "q=$!\n" +
            "(read x <&3; kill $q 2>/dev/null) &\n" +
            "wait $q\n";

        internal readonly BlockingCollection<object> Inbox = new BlockingCollection<object>();
        readonly string loaderFile;
        readonly object wlock = new object();
        Process guard;
        Socket sock;
        int gdbPort;

        internal QemuTarget(string loaderFile)
        {
            this.loaderFile = loaderFile;
        }

        internal void Launch()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            gdbPort = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            string script = Path.Combine(Program.StateDir, "qemu-guard.sh");
            if (!File.Exists(script) || File.ReadAllText(script) != GuardScript)
            {
                File.WriteAllText(script + "." + Process.GetCurrentProcess().Id, GuardScript);
                if (File.Exists(script)) File.Delete(script);
                File.Move(script + "." + Process.GetCurrentProcess().Id, script);
            }
            var psi = new ProcessStartInfo("/bin/sh", "\"" + script + "\"");
            psi.UseShellExecute = false;
            psi.RedirectStandardInput = true;
            string log = Environment.GetEnvironmentVariable("PROBESERVER_LOG");
            psi.EnvironmentVariables["PS_LOG"] = string.IsNullOrEmpty(log) ? "/dev/null" : log + ".qemu";
            psi.EnvironmentVariables["PS_QEMU"] = Environment.GetEnvironmentVariable("PROBESERVER_QEMU") ?? "qemu-system-arm";
            psi.EnvironmentVariables["PS_GDB"] = "tcp:127.0.0.1:" + gdbPort;
            psi.EnvironmentVariables["PS_LOADER"] = loaderFile == null ? "" : "loader,file=" + loaderFile.Replace(",", ",,");
            guard = Process.Start(psi);
            Program.Log("QEMU started, gdb stub on " + gdbPort + (loaderFile == null ? ", empty chip" : ", loading " + loaderFile));
        }

        /// <summary>Connects to QEMU (relaunching on a lost port race) and prepares the core.</summary>
        internal void Start()
        {
            for (int attempt = 0; ; attempt++)
            {
                if (guard == null) Launch();
                if (Connect()) break;
                Kill();
                if (attempt == 2) throw new Exception("QEMU did not start (qemu-system-arm -M mps2-an385)");
                guard = null;
            }
            var th = new Thread(ReadLoop) { IsBackground = true };
            th.Start();
            SendRaw((byte)'+');
            Request("qSupported:xmlRegisters=arm");
            // Register access by number (p/P) works only after the register description was read.
            Request("qXfer:features:read:target.xml:0,ffb");
            // A chip programmed earlier starts from its own reset vector.
            if (loaderFile == null && RestoreFlash()) SystemReset();
            EnsureThumb();
        }

        bool Connect()
        {
            var until = DateTime.UtcNow.AddSeconds(15);
            while (DateTime.UtcNow < until)
            {
                if (guard.HasExited) return false;
                var s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                try
                {
                    s.Connect(new IPEndPoint(IPAddress.Loopback, gdbPort));
                    s.NoDelay = true;
                    sock = s;
                    return true;
                }
                catch (SocketException)
                {
                    s.Close();
                    Thread.Sleep(50);
                }
            }
            return false;
        }

        internal void Kill()
        {
            try { guard?.StandardInput.Close(); } catch (Exception) { }
        }

        void ReadLoop()
        {
            var buf = new byte[65536];
            var pkt = new StringBuilder();
            int state = 0;   // 0 outside a packet, 1 in the payload, 2 and 3 in the checksum
            try
            {
                while (true)
                {
                    int n = sock.Receive(buf);
                    if (n <= 0) break;
                    for (int i = 0; i < n; i++)
                    {
                        char c = (char)buf[i];
                        if (state == 0) { if (c == '$') { pkt.Clear(); state = 1; } }
                        else if (state == 1) { if (c == '#') state = 2; else pkt.Append(c); }
                        else if (state == 2) state = 3;
                        else
                        {
                            state = 0;
                            SendRaw((byte)'+');
                            Program.Log("qemu-> " + Trunc(pkt.ToString()));
                            Inbox.Add(pkt.ToString());
                        }
                    }
                }
            }
            catch (Exception e) { Program.Log("qemu link: " + e.Message); }
            Inbox.Add(Eof);
        }

        internal static string Frame(string payload)
        {
            int sum = 0;
            foreach (char c in payload) sum += (byte)c;
            return "$" + payload + "#" + (sum & 0xff).ToString("x2");
        }

        internal static string Trunc(string s)
        {
            return s.Length > 120 ? s.Substring(0, 120) + "..." : s;
        }

        internal void Send(string payload)
        {
            Program.Log("->qemu " + Trunc(payload));
            lock (wlock) sock.Send(Program.Raw.GetBytes(Frame(payload)));
        }

        internal void SendRaw(byte b)
        {
            lock (wlock) sock.Send(new[] { b });
        }

        internal static bool IsStop(string p)
        {
            return p.Length > 0 && "TSWX".IndexOf(p[0]) >= 0;
        }

        internal static bool IsConsole(string p)
        {
            return p.Length > 1 && p[0] == 'O' && p.Skip(1).All(Uri.IsHexDigit);
        }

        internal string Take(int ms)
        {
            if (!Inbox.TryTake(out object o, ms)) throw new TargetLostException("QEMU did not answer");
            if ((string)o == Eof) { Inbox.Add(Eof); throw new TargetLostException("QEMU is gone"); }
            return (string)o;
        }

        /// <summary>Sends a packet to the halted core and returns QEMU's answer (console output skipped).</summary>
        internal string Request(string payload)
        {
            while (Inbox.TryTake(out object stale))
            {
                if ((string)stale == Eof) { Inbox.Add(Eof); throw new TargetLostException("QEMU is gone"); }
                Program.Log("dropped stale " + stale);
            }
            Send(payload);
            while (true)
            {
                string r = Take(20000);
                if (!IsConsole(r)) return r;
            }
        }

        internal static string Hex(string s)
        {
            return string.Concat(Program.Raw.GetBytes(s).Select(b => b.ToString("x2")));
        }

        internal static string LeHex(uint v)
        {
            return string.Concat(BitConverter.GetBytes(v).Select(b => b.ToString("x2")));
        }

        /// <summary>A register value as the remote protocol sends it (little-endian hex).</summary>
        internal static uint FromLeHex(string r)
        {
            return BitConverter.ToUInt32(Enumerable.Range(0, 4).Select(i => Convert.ToByte(r.Substring(i * 2, 2), 16)).ToArray(), 0);
        }

        /// <summary>"monitor reset": QEMU's system_reset; the core stays halted at the reset vector.</summary>
        internal void Reset()
        {
            SaveFlash();
            SystemReset();
            EnsureThumb();
        }

        void SystemReset()
        {
            string r = Request("qRcmd," + Hex("system_reset"));
            if (r != "OK") throw new Exception("system_reset answered " + r);
        }

        /// <summary>
        /// A probe shows GDB the M-profile system registers; QEMU 7.2 does not. They follow xpsr as
        /// registers 26 to 31 and are read or written by one MRS r0 / MSR r0 run at the halted pc,
        /// then pc, r0 and the code there are put back (unavailable where pc is not readable).
        /// </summary>
        static readonly string[] SysRegNames = { "msp", "psp", "primask", "basepri", "faultmask", "control" };
        static readonly int[] SysRegSysm = { 8, 9, 16, 17, 19, 20 };

        internal static string SystemRegistersXml()
        {
            return string.Concat(SysRegNames.Select((n, i) => "<reg name=\"" + n + "\" bitsize=\"32\" regnum=\"" + (26 + i) + "\"/>"));
        }

        internal static int SystemRegisterIndex(string p)
        {
            int end = p.IndexOf('=');
            int n = Convert.ToInt32(end < 0 ? p.Substring(1) : p.Substring(1, end - 1), 16) - 26;
            return n < SysRegNames.Length ? n : -1;
        }

        internal string SystemRegister(int n, string value)
        {
            string pc = Request("pf"), r0 = Request("p0");
            string at = FromLeHex(pc).ToString("x");
            string code = Request("m" + at + ",4");
            if (code.Length != 8) return "xxxxxxxx";
            // MRS r0, <reg> is f3ef 80xx; MSR <reg>, r0 is f380 88xx (xx = SYSm), little-endian.
            if (value != null) Request("P0=" + value);
            Request("M" + at + ",4:" + (value == null ? "eff3" + SysRegSysm[n].ToString("x2") + "80" : "80f3" + SysRegSysm[n].ToString("x2") + "88"));
            Send("s");
            while (!IsStop(Take(10000))) { }
            string reply = value == null ? Request("p0") : "OK";
            Request("M" + at + ",4:" + code);
            Request("Pf=" + pc);
            Request("P0=" + r0);
            return reply;
        }

        /// <summary>
        /// Erased flash reads 0xFF, so a blank chip's reset vector has the Thumb bit set; QEMU's
        /// blank memory is zero. As a probe does, leave the core able to run code the debugger
        /// starts by setting pc: set the Thumb bit of xPSR (register 25) when reset left it clear.
        /// </summary>
        void EnsureThumb()
        {
            string r = Request("p19");
            if (r.Length != 8) return;
            uint v = FromLeHex(r);
            if ((v & 0x01000000) == 0) Request("P19=" + LeHex(v | 0x01000000));
        }

        string FlashFile()
        {
            return Path.Combine(Program.StateDir, Program.Mode + "-flash.bin");
        }

        /// <summary>
        /// Where the library programs the chip itself (JLink, DAPLink, OpenOCD), the code memory is
        /// its flash: it is saved on reset, detach and disconnect, and written back into a new QEMU,
        /// so a restarted server finds the chip programmed. The default tool's QEMU loads its hex.
        /// </summary>
        internal void SaveFlash()
        {
            if (loaderFile != null) return;
            string file = FlashFile(), tmp = file + "." + Process.GetCurrentProcess().Id;
            string r = Request("qRcmd," + Hex("pmemsave 0 " + CodeSize + " \"" + tmp + "\""));
            if (r == "OK" && File.Exists(tmp))
            {
                if (File.Exists(file)) File.Delete(file);
                File.Move(tmp, file);
            }
        }

        bool RestoreFlash()
        {
            string file = FlashFile();
            if (!File.Exists(file)) return false;
            byte[] data = File.ReadAllBytes(file);
            const int chunk = 0x7c0;   // an M packet stays within QEMU's PacketSize (0x1000)
            for (int a = 0; a < data.Length && a < CodeSize; a += chunk)
            {
                int n = Math.Min(chunk, data.Length - a);
                bool blank = true;
                for (int i = 0; i < n && blank; i++) blank = data[a + i] == 0;
                if (blank) continue;
                var sb = new StringBuilder("M" + a.ToString("x") + "," + n.ToString("x") + ":");
                for (int i = 0; i < n; i++) sb.Append(data[a + i].ToString("x2"));
                Request(sb.ToString());
            }
            Program.Log("flash restored from " + file);
            return true;
        }
    }

    /// <summary>One GDB client connection (GDB itself, or the library's SocketAgent in front of it).</summary>
    class Client
    {
        internal readonly Socket Sock;
        readonly object wlock = new object();
        string last;

        internal Client(Socket s)
        {
            Sock = s;
        }

        internal void Send(string payload)
        {
            Program.Log("->client " + QemuTarget.Trunc(payload));
            lock (wlock)
            {
                last = QemuTarget.Frame(payload);
                try { Sock.Send(Program.Raw.GetBytes(last)); } catch (Exception) { }
            }
        }

        internal void SendRaw(string s)
        {
            lock (wlock)
            {
                try { Sock.Send(Program.Raw.GetBytes(s)); } catch (Exception) { }
            }
        }

        internal void Resend()
        {
            if (last != null) SendRaw(last);
        }

        internal void Close()
        {
            try { Sock.Shutdown(SocketShutdown.Both); } catch (Exception) { }
            try { Sock.Close(); } catch (Exception) { }
        }
    }

    class ClientEvent
    {
        internal enum Kind { Connected, Packet, Interrupt, Closed }
        internal Client Client;
        internal Kind What;
        internal string Payload;
    }

    /// <summary>
    /// The GDB-facing side: listens on 127.0.0.1:port, and one engine thread handles client
    /// events and QEMU's packets in order.
    /// </summary>
    class Relay
    {
        [DllImport("libc", SetLastError = true)]
        static extern int setsockopt(IntPtr fd, int level, int name, ref int value, int len);

        readonly TcpListener listener;
        readonly BlockingCollection<object> events = new BlockingCollection<object>();
        QemuTarget t;
        Client live;
        bool running;         // QEMU's core executes
        bool virtualStop;     // the client reads while the core runs: it believes the core halted
        string pendingStop;   // a real stop not yet told to a client that believes the core halted
        DateTime lastActivity = DateTime.UtcNow;
        readonly HashSet<uint> planted = new HashSet<uint>();

        internal Relay(int port)
        {
            // A server restarted on the same port may wait for the previous one to let it go.
            for (int i = 0; ; i++)
            {
                var l = new TcpListener(IPAddress.Loopback, port);
                int one = 1;
                try { setsockopt(l.Server.Handle, 1 /*SOL_SOCKET*/, 2 /*SO_REUSEADDR*/, ref one, 4); } catch (Exception) { }
                try
                {
                    l.Start();
                    listener = l;
                    break;
                }
                catch (SocketException)
                {
                    l.Server.Close();
                    if (i == 100) throw;
                    Thread.Sleep(100);
                }
            }
            Program.Log("listening on 127.0.0.1:" + port);
            var th = new Thread(AcceptLoop) { IsBackground = true };
            th.Start();
        }

        void AcceptLoop()
        {
            while (true)
            {
                Socket s = listener.AcceptSocket();
                s.NoDelay = true;
                var c = new Client(s);
                events.Add(new ClientEvent { Client = c, What = ClientEvent.Kind.Connected });
                var th = new Thread(() => ReadClient(c)) { IsBackground = true };
                th.Start();
            }
        }

        void ReadClient(Client c)
        {
            var buf = new byte[65536];
            var pkt = new StringBuilder();
            int state = 0, sum = 0;
            string cs = "";
            try
            {
                while (true)
                {
                    int n = c.Sock.Receive(buf);
                    if (n <= 0) break;
                    for (int i = 0; i < n; i++)
                    {
                        char ch = (char)buf[i];
                        if (state == 0)
                        {
                            if (ch == '$') { pkt.Clear(); sum = 0; state = 1; }
                            else if (ch == '\x03') events.Add(new ClientEvent { Client = c, What = ClientEvent.Kind.Interrupt });
                            else if (ch == '-') c.Resend();
                        }
                        else if (state == 1)
                        {
                            if (ch == '#') { state = 2; cs = ""; }
                            else { pkt.Append(ch); sum += buf[i]; }
                        }
                        else
                        {
                            cs += ch;
                            if (cs.Length < 2) continue;
                            state = 0;
                            if (Convert.ToInt32(cs, 16) != (sum & 0xff)) { c.SendRaw("-"); continue; }
                            c.SendRaw("+");
                            events.Add(new ClientEvent { Client = c, What = ClientEvent.Kind.Packet, Payload = pkt.ToString() });
                        }
                    }
                }
            }
            catch (Exception) { }
            events.Add(new ClientEvent { Client = c, What = ClientEvent.Kind.Closed });
        }

        /// <summary>Runs the engine until QEMU goes away.</summary>
        internal void Run(QemuTarget target)
        {
            t = target;
            var queues = new[] { t.Inbox, events };
            try
            {
                while (true)
                {
                    int which = BlockingCollection<object>.TryTakeFromAny(queues, out object item, 100);
                    if (which == 0) OnTargetPacket((string)item);
                    else if (which == 1) OnClientEvent((ClientEvent)item);
                    // A real stop that came during a virtual halt is told once the client has gone
                    // quiet: by then it has resumed (the library's SocketAgent answers that
                    // "continue" itself).
                    if (pendingStop != null && live != null && (DateTime.UtcNow - lastActivity).TotalMilliseconds > 300)
                        TellStop(pendingStop);
                }
            }
            catch (TargetLostException e)
            {
                Program.Log("engine: " + e.Message);
                live?.Close();
            }
        }

        void TellStop(string stop)
        {
            pendingStop = null;
            virtualStop = false;
            live?.Send(stop);
        }

        void OnTargetPacket(string p)
        {
            if (p == QemuTarget.Eof) throw new TargetLostException("QEMU is gone");
            if (QemuTarget.IsConsole(p))
            {
                live?.Send(p);
            }
            else if (running)
            {
                // A stop, or QEMU refusing the resume packet (then the core did not start).
                running = false;
                if (live == null) return;
                if (virtualStop && QemuTarget.IsStop(p)) pendingStop = p;
                else TellStop(p);
            }
            else
            {
                Program.Log("unexpected from qemu: " + p);
            }
        }

        void OnClientEvent(ClientEvent e)
        {
            if (e.What == ClientEvent.Kind.Connected)
            {
                // The newest connection is the live one; a probe halts the core for a new client.
                Program.Log("client connected");
                live?.Close();
                live = e.Client;
                pendingStop = null;
                virtualStop = false;
                if (running) Halt();
                return;
            }
            if (e.Client != live) return;
            if (e.What == ClientEvent.Kind.Closed)
            {
                Program.Log("client closed");
                live = null;
                if (!running) t.SaveFlash();
                return;
            }
            lastActivity = DateTime.UtcNow;
            if (e.What == ClientEvent.Kind.Interrupt)
            {
                Program.Log("client-> ^C");
                virtualStop = false;
                if (running) t.SendRaw(3);
                else TellStop(pendingStop ?? "T02thread:01;");
                return;
            }
            Program.Log("client-> " + QemuTarget.Trunc(e.Payload));
            OnClientPacket(e.Payload);
        }

        /// <summary>
        /// Halts the running core for the stand-in's own use. Returns null when the core stopped
        /// for that interrupt, or the stop packet when it had stopped on its own (breakpoint).
        /// </summary>
        string Halt()
        {
            while (t.Inbox.TryTake(out object o))
            {
                string q = (string)o;
                if (q == QemuTarget.Eof) throw new TargetLostException("QEMU is gone");
                if (QemuTarget.IsStop(q)) { running = false; return q; }
            }
            t.SendRaw(3);
            string s;
            do s = t.Take(10000); while (!QemuTarget.IsStop(s));
            running = false;
            return s.StartsWith("T02") || s.StartsWith("S02") ? null : s;
        }

        void OnClientPacket(string p)
        {
            char k = p.Length > 0 ? p[0] : ' ';
            bool vCont = p.StartsWith("vCont;");
            if (k == 'c' || k == 'C' || k == 's' || k == 'S' || vCont)
            {
                if (running)
                {
                    // The client believes the core halted while it runs: a continue changes
                    // nothing, a step is told as done.
                    if (k == 's' || k == 'S' || (vCont && (p.Contains(";s") || p.Contains(";S")))) live.Send("T05thread:01;");
                    else virtualStop = false;
                    return;
                }
                pendingStop = null;
                virtualStop = false;
                t.Send(p);
                running = true;
                return;
            }
            if (p == "k") return;   // QEMU would quit on a kill; a probe leaves the chip alone
            if (p == "QStartNoAckMode")
            {
                live.Send("");
                return;
            }
            if (k == 'D')
            {
                // Detach leaves the core as it is. It is not resumed: a core left half set up
                // (e.g. after a download, before a reset) locks up, and QEMU aborts on lockup.
                if (!running) t.SaveFlash();
                pendingStop = null;
                virtualStop = false;
                live.Send("OK");
                return;
            }

            bool resume = false;
            if (running)
            {
                virtualStop = true;
                string stop = Halt();
                if (stop == null) resume = true;
                else pendingStop = stop;
            }
            string reply;
            if (p.StartsWith("qRcmd,"))
            {
                string cmd = Program.Raw.GetString(Enumerable.Range(0, (p.Length - 6) / 2)
                    .Select(i => Convert.ToByte(p.Substring(6 + i * 2, 2), 16)).ToArray()).Trim();
                Program.Log("monitor " + cmd);
                if (cmd.StartsWith("reset"))
                {
                    t.Reset();
                    resume = false;
                    pendingStop = null;
                    virtualStop = false;
                }
                reply = "OK";
            }
            else if (p.StartsWith("qSupported"))
            {
                reply = FilterFeatures(t.Request(FilterFeatures(p)));
            }
            else if (p.StartsWith("qXfer:features:read:system-registers.xml:"))
            {
                reply = t.Request(p).Replace("></feature>", ">" + QemuTarget.SystemRegistersXml() + "</feature>");
            }
            else if ((k == 'p' || k == 'P') && QemuTarget.SystemRegisterIndex(p) >= 0)
            {
                reply = t.SystemRegister(QemuTarget.SystemRegisterIndex(p), k == 'P' ? p.Substring(p.IndexOf('=') + 1) : null);
            }
            else
            {
                reply = t.Request(p);
                if (k == 'M' && reply == "OK") PlantBreakpoints(p);
            }
            live.Send(reply);
            if (resume)
            {
                t.Send("c");
                running = true;
            }
        }

        /// <summary>
        /// No multiprocess thread ids (the library matches "T05thread:01" and "vCont;s:1") and no
        /// no-ack mode.
        /// </summary>
        static string FilterFeatures(string s)
        {
            string[] drop = { "multiprocess", "QStartNoAckMode" };
            int colon = s.StartsWith("qSupported:") ? 11 : 0;
            var parts = s.Substring(colon).Split(';').Where(f => !drop.Any(d => f.StartsWith(d)));
            return s.Substring(0, colon) + string.Join(";", parts);
        }

        /// <summary>
        /// A core under debug halts on BKPT; QEMU's takes a HardFault. Where the client writes a
        /// BKPT halfword (00 be) a breakpoint is planted so the core halts there with SIGTRAP;
        /// it is lifted when that halfword is overwritten with something else.
        /// </summary>
        void PlantBreakpoints(string p)
        {
            int comma = p.IndexOf(','), colon = p.IndexOf(':');
            uint addr = Convert.ToUInt32(p.Substring(1, comma - 1), 16);
            string hex = p.Substring(colon + 1);
            int len = hex.Length / 2;
            Func<long, int> at = a => a >= addr && a < addr + len ? Convert.ToInt32(hex.Substring((int)(a - addr) * 2, 2), 16) : -1;
            foreach (uint a in planted.ToList())
            {
                int lo = at(a), hi = at(a + 1L);
                if ((lo >= 0 || hi >= 0) && !(lo == 0x00 && hi == 0xbe))
                {
                    t.Request("z0," + a.ToString("x") + ",2");
                    planted.Remove(a);
                }
            }
            for (long a = addr + (addr & 1); a + 1 < addr + len; a += 2)
            {
                if (at(a) == 0x00 && at(a + 1) == 0xbe && !planted.Contains((uint)a))
                {
                    if (t.Request("Z0," + a.ToString("x") + ",2") == "OK") planted.Add((uint)a);
                    Program.Log("BKPT planted at 0x" + a.ToString("x"));
                }
            }
        }
    }
}
