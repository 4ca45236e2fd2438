using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

// The debug server and QEMU are one machine-wide resource each run: the tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DebugServerConsole.Tests
{
    /// <summary>
    /// Starts the built server as the README does (mono DebugServerConsole.exe -en -portN) and
    /// talks DAP to it over TCP. Every message read is kept, so a test can wait for a response
    /// or an event in any order.
    /// </summary>
    class DapClient : IDisposable
    {
        public static readonly string RepoDir = FindRepoDir();
        /// <summary>
        /// The server's own output folder, of the configuration these tests were built in.
        /// </summary>
        public static readonly string ServerDir = Path.Combine(RepoDir, "DebugServerConsole", "bin",
            new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/')).Parent.Name, "net48");
        public static readonly string FirmwareDir = Path.Combine(RepoDir, "tests", "firmware");
        public static readonly string FirmwareHex = Path.Combine(FirmwareDir, "firmware.hex");
        public static readonly string MainC = Path.Combine(FirmwareDir, "main.c");

        public Process Server;
        public int Port;
        private TcpClient client;
        private NetworkStream stream;
        private int seq = 1;
        private List<JObject> messages = new List<JObject>();
        private Thread reader;

        public DapClient(string language = "-en", Dictionary<string, string> env = null)
        {
            Port = FreePort();
            ProcessStartInfo info = new ProcessStartInfo("mono", "DebugServerConsole.exe " + language + " -port" + Port);
            info.WorkingDirectory = ServerDir;
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            if (env != null)
                foreach (var pair in env)
                    info.EnvironmentVariables[pair.Key] = pair.Value;
            Server = Process.Start(info);
            Server.OutputDataReceived += (s, e) => { };
            Server.ErrorDataReceived += (s, e) => { };
            Server.BeginOutputReadLine();
            Server.BeginErrorReadLine();
            Connect();
        }

        public void Connect()
        {
            DateTime end = DateTime.Now.AddSeconds(20);
            while (true)
            {
                try
                {
                    client = new TcpClient();
                    client.Connect(IPAddress.Loopback, Port);
                    break;
                }
                catch (SocketException)
                {
                    if (DateTime.Now > end) throw;
                    Thread.Sleep(200);
                }
            }
            stream = client.GetStream();
            reader = new Thread(Read) { IsBackground = true };
            reader.Start();
        }

        public static int FreePort()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        static string FindRepoDir()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "DebugServer.sln")))
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            return dir;
        }

        /// <summary>
        /// Sends a request and returns its seq.
        /// </summary>
        public int Send(string command, object arguments = null)
        {
            int s = seq++;
            JObject msg = new JObject { ["seq"] = s, ["type"] = "request", ["command"] = command };
            if (arguments != null)
                msg["arguments"] = JToken.FromObject(arguments);
            // Header and body go out in one write.
            byte[] body = Encoding.UTF8.GetBytes(msg.ToString(Formatting.None));
            SendRaw(Encoding.ASCII.GetBytes("Content-Length: " + body.Length + "\r\n\r\n").Concat(body).ToArray());
            return s;
        }

        public void SendRaw(byte[] bytes)
        {
            stream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Sends a request and waits for its response.
        /// </summary>
        public JObject Request(string command, object arguments = null, int seconds = 30)
        {
            int s = Send(command, arguments);
            return WaitFor(m => (string)m["type"] == "response" && (int)m["request_seq"] == s, seconds);
        }

        public JObject WaitEvent(string name, int seconds = 30, int after = 0)
        {
            return WaitFor(m => (string)m["type"] == "event" && (string)m["event"] == name, seconds, after);
        }

        /// <summary>
        /// The first message, from index after on, that matches; fails the test on timeout.
        /// </summary>
        public JObject WaitFor(Func<JObject, bool> match, int seconds = 30, int after = 0)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (DateTime.Now < end)
            {
                lock (messages)
                {
                    JObject found = messages.Skip(after).FirstOrDefault(match);
                    if (found != null) return found;
                }
                Thread.Sleep(50);
            }
            throw new TimeoutException("no matching DAP message; got: " + string.Join("\n", Messages.Select(m => m.ToString(Formatting.None))));
        }

        public int Count
        {
            get { lock (messages) return messages.Count; }
        }

        public List<JObject> Messages
        {
            get { lock (messages) return messages.ToList(); }
        }

        private void Read()
        {
            try
            {
                while (true)
                {
                    string line, length = null;
                    while ((line = ReadLine()) != "")
                    {
                        if (line.StartsWith("Content-Length:"))
                            length = line.Substring(15).Trim();
                    }
                    byte[] body = new byte[int.Parse(length)];
                    int got = 0;
                    while (got < body.Length)
                    {
                        int n = stream.Read(body, got, body.Length - got);
                        if (n <= 0) return;
                        got += n;
                    }
                    JObject msg = JObject.Parse(Encoding.UTF8.GetString(body));
                    lock (messages) messages.Add(msg);
                }
            }
            catch (Exception)
            { }
        }

        private string ReadLine()
        {
            List<byte> bytes = new List<byte>();
            int b;
            while ((b = stream.ReadByte()) != '\n')
            {
                if (b < 0) throw new IOException("closed");
                if (b != '\r') bytes.Add((byte)b);
            }
            return Encoding.ASCII.GetString(bytes.ToArray());
        }

        /// <summary>
        /// The launch metadata of the emulated chip; extra entries are added or replace these.
        /// </summary>
        public static Dictionary<string, object> Metadata(Dictionary<string, object> extra = null)
        {
            Dictionary<string, object> m = new Dictionary<string, object>
            {
                ["DebuggerType"] = 32,
                ["ChipName"] = "MPS2-AN385",
                ["HexFile"] = FirmwareHex,
                ["ConfigWord"] = "00000000",
                ["GDBPath"] = "/usr/bin/gdb-multiarch",
            };
            if (extra != null)
                foreach (var pair in extra)
                    m[pair.Key] = pair.Value;
            return m;
        }

        public JObject Initialize()
        {
            return Request("initialize", new { adapterID = "esdbg" });
        }

        /// <summary>
        /// Handshake, launch and the first halt; returns the launch response. As an editor does,
        /// the configuration requests (the initialized action) and configurationDone follow the
        /// initialized event at once, without waiting for the halt.
        /// </summary>
        public JObject Launch(Dictionary<string, object> extra = null, int seconds = 90, Action initialized = null)
        {
            Initialize();
            JObject response = Request("launch", new { metadatas = Metadata(extra) }, seconds);
            Assert.True((bool)response["success"], response.ToString());
            WaitEvent("initialized");
            initialized?.Invoke();
            Request("configurationDone");
            WaitEvent("stopped", seconds);
            return response;
        }

        /// <summary>
        /// The line of the first line in the firmware's main.c that holds marker.
        /// </summary>
        public static int Line(string marker, string file = null)
        {
            string[] lines = File.ReadAllLines(file ?? MainC);
            return Array.FindIndex(lines, l => l.Contains(marker)) + 1;
        }

        /// <summary>
        /// Drops the connection; Connect makes a new one to the same server.
        /// </summary>
        public void Close()
        {
            client.Close();
            reader.Join(5000);
            lock (messages) messages.Clear();
        }

        public void Dispose()
        {
            try
            {
                if (!Server.HasExited)
                {
                    Send("disconnect", new { restart = false });
                    if (!Server.WaitForExit(10000))
                        Server.Kill();
                }
            }
            catch (Exception)
            { }
            client?.Close();
        }
    }
}
