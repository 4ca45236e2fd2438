/*
 * Relays gdb remote serial protocol traffic between a gdb client and a gdb server over loopback
 * TCP. ResetSocket listens on a free local port for gdb and connects to the server's port. Two
 * background threads then forward data: gdb_fork passes gdb's bytes through gdb_server_send, and
 * gdb_server_fork passes the server's bytes through gdb_send. Some gdb packets are answered
 * locally instead of forwarded, and certain stop replies to gdb are resent until gdb's "+"
 * acknowledgement, signalled through stopped_event. RemoteSocketTest separately polls whether a
 * local port accepts connections.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;

namespace draleLia.iDebugger32
{
    internal class SocketAgent
    {
        /// <summary>
        /// Test runs tcp_test_connect on a thread and blocks until it signals. A successful
        /// connection ends the attempts; each failed attempt waits 100 ms and subtracts 100 from
        /// the budget. For example, timeout 500 with the third attempt succeeding leaves 300 and
        /// returns true. A timeout of 0 or less makes no attempt and returns false. Time spent
        /// inside Connect is not charged.
        /// </summary>
        public class RemoteSocketTest
        {
            private static int rest_time = 0;
            private static string test_port = "";
            private static AutoResetEvent stopped_event = new AutoResetEvent(false);

            private static void tcp_test_connect()
            {
                Socket comm = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                while (rest_time > 0)
                {
                    try
                    {
                        comm.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.IpTimeToLive, true);
                        IPEndPoint serv_ep = new IPEndPoint(IPAddress.Parse("127.0.0.1"), Convert.ToInt32(test_port));
                        comm.Connect(serv_ep);
                        comm.Disconnect(true);
                        comm.Close();
                    }
                    catch (Exception)
                    {
                        Thread.Sleep(100);
                        rest_time -= 100;
                        continue;
                    }
                    break;
                }
                // Reached both after a successful connection and when the budget runs out, so the
                // waiting Test call is always released.
                comm.Close();
                stopped_event.Set();
            }

            public static bool Test(string port, int timeout)
            {
                rest_time = timeout;
                test_port = port;
                stopped_event.Reset();
                Thread tcp_test = new Thread(new ThreadStart(tcp_test_connect));
                tcp_test.Start();
                stopped_event.WaitOne(-1);
                return rest_time > 0;
            }
        };

        /// <summary>
        /// Static, so each TestTcpPort call in the process continues from where the previous one
        /// stopped instead of restarting at 3000.
        /// </summary>
        private static UInt16 curr_port = 3000;

        public bool VirtualBreak
        {
            get
            {
                return is_virtual_break;
            }
            set
            {
                is_virtual_break = value;
            }
        }

        private Socket socket_agent = null;
        private Socket gdb_comm = null;
        private Socket gdb_server_comm = null;
        private Thread gdb_thread = null;
        private Thread gdb_server_thread = null;
        private object gdb_signal = new object();
        private object gdb_server_signal = new object();
        /// <summary>
        /// Set by gdb_server_send when gdb sends "+"; gdb_syn_send waits on it.
        /// </summary>
        private AutoResetEvent stopped_event = new AutoResetEvent(false);
        private bool is_running = true;
        /// <summary>
        /// Armed by SetFirstInstFlag and cleared once the first step packet has been answered
        /// locally.
        /// </summary>
        private bool is_first_inst = false;
        private bool is_virtual_break = false;
        /// <summary>
        /// The single byte 0x03, which the gdb remote protocol uses as an interrupt request;
        /// compared against data arriving from gdb.
        /// </summary>
        private string interrupt_cmd = Encoding.ASCII.GetString(new Byte[1] { 0x03 });

        public SocketAgent()
        { }

        /// <summary>
        /// Tests curr_port, which moves by one per round and wraps to 3000 at 49152. The counter i
        /// steps by 10 and only limits the number of rounds to about (49152 - starting port) / 10.
        /// For example, curr_port 3000 with 3000 listening skips it, returns "3001" and leaves
        /// curr_port at 3002.
        /// </summary>
        public static bool TestTcpPort(out string port)
        {
            Logger.Log("TestTcpPort");
            port = "";
            IPGlobalProperties properties = IPGlobalProperties.GetIPGlobalProperties();
            IPEndPoint[] eps = properties.GetActiveTcpListeners();
            HashSet<int> use_set = new HashSet<int>();
            foreach (IPEndPoint ep in eps)
            {
                use_set.Add(ep.Port);
            }

            for (UInt16 i = curr_port; i < 49152; i += 10)
            {
                Logger.Log("当前测试端口：" + curr_port.ToString("G"));
                if (use_set.Contains(curr_port) == false)
                {
                    Logger.Log("端口可用");
                    UInt16 port_temp = curr_port++;
                    port = Convert.ToString(port_temp);
                    return true;
                }
                curr_port++;
                if (curr_port >= 49152)
                    curr_port = 3000;
            }
            Logger.Log("测试端口失败");
            return false;
        }

        private string decode(Byte[] buf)
        {
            return Encoding.ASCII.GetString(buf);
        }

        /// <summary>
        /// Sends the packet and waits 100 ms for gdb's "+"; without it the same packet is sent
        /// again, repeating until acknowledged. A send that throws or returns 0 bytes gives 0,
        /// which gdb_send logs as an error.
        /// </summary>
        private Int32 gdb_syn_send(byte[] buf)
        {
            Int32 ret = 0;
            stopped_event.Reset();
            while (true)
            {
                try
                {
                    ret = gdb_comm.Send(buf);
                }
                catch
                {
                    return 0;
                }
                if (ret == 0)
                {
                    return 0;
                }
                if (stopped_event.WaitOne(100))
                {
                    return ret;
                }
            }
        }

        /// <summary>
        /// Serialized by gdb_signal and spins until gdb is connected. Stop replies equal to
        /// "$T05#b9" or starting "$T05thread:01" take the acknowledged path; everything else is
        /// sent once. Failures are logged and the data is dropped.
        /// </summary>
        private void gdb_send(byte[] buf)
        {
            try
            {
                lock (gdb_signal)
                {
                    while (gdb_comm == null || gdb_comm.Connected == false)
                    { }
                    int ret = 0;
                    string tmp = decode(buf);
                    if (tmp == "$T05#b9" || tmp.StartsWith("$T05thread:01"))
                    {// 需要gdb回复ACK，成功之后才能回复下一个指令
                        ret = gdb_syn_send(buf);
                    }
                    else
                        ret = gdb_comm.Send(buf);
                    if (ret == 0)
                        throw new Exception();
                    Logger.TcpMessage("->gdb:" + decode(buf));
                }
            }
            catch (Exception)
            {
                Logger.TcpMessage("gdb_send error");
            }
        }

        /// <summary>
        /// Sends the ASCII bytes of str; an empty string sends nothing and returns 0.
        /// </summary>
        private int tcp_send(Socket conn, string str)
        {
            Byte[] buffer = Encoding.ASCII.GetBytes(str);
            if (buffer != null && buffer.Length > 0)
            {
                return conn.Send(buffer);
            }
            return 0;
        }

        /// <summary>
        /// Filters gdb's data before it reaches the server, serialized by gdb_server_signal. A lone
        /// "+" releases gdb_syn_send and is still forwarded. While is_first_inst is set, a step
        /// packet ("$s#73", or vCont step for thread 1 or 0) is acknowledged and answered with a
        /// matching stop reply instead of forwarded. Other packets in that state pass through.
        /// </summary>
        private void gdb_server_send(byte[] buf)
        {
            try
            {
                lock (gdb_server_signal)
                {
                    string tmp = decode(buf);
                    if (tmp == "+")
                    {
                        stopped_event.Set();
                    }
                    else if (is_first_inst == true)
                    {
                        // The "+"-prefixed forms cover gdb's acknowledgement arriving in the same
                        // read as the packet.
                        if (tmp == "$s#73" || tmp == "+$s#73")
                        {
                            tcp_send(gdb_comm, "+");
                            is_first_inst = false;
                            tcp_send(gdb_comm, "$T05#b9");// 回复收到指令了
                            Logger.TcpMessage("first ->gdb server:+$T05#b9");
                            return;
                        }
                        else if (tmp.StartsWith("$vCont;s:1") || tmp.StartsWith("+$vCont;s:1"))
                        {
                            tcp_send(gdb_comm, "+");
                            is_first_inst = false;
                            tcp_send(gdb_comm, "$T05thread:01;#07");
                            Logger.TcpMessage("first ->gdb server:+$T05thread:01;#07");
                            return;
                        }
                        else if (tmp.StartsWith("$vCont;s:0") || tmp.StartsWith("+$vCont;s:0"))
                        {
                            tcp_send(gdb_comm, "+");
                            is_first_inst = false;
                            tcp_send(gdb_comm, "$T05thread:00;#06");
                            Logger.TcpMessage("first ->gdb server:+$T05thread:00;#06");
                            return;
                        }
                    }
                    else if (is_virtual_break == true)
                    {
                        // gdb发送中断'\x3'指令，此时在Linux环境运行gdb和gdb server情况下
                        // gdb server会给gdb发送Target is signal SIGINT信号，但是在Windows环境下此信号并不会发送，故由iDebugger向gdb发送中断信号
                        if (tmp == interrupt_cmd)
                        {
                            tcp_send(gdb_comm, "$T05#b9");
                            return;
                        }
                        // 我们刚刚进入连续运行状态，因此continue会立刻返回中断，导致CMSIS_DAP不稳定，因此加以限制
                        else if (tmp == "$c#63")
                        {
                            tcp_send(gdb_comm, "+");
                            return;
                        }
                    }
                    // A zero-byte send is turned into an exception so it is logged like any other
                    // failure.
                    int ret = gdb_server_comm.Send(buf);
                    if (ret == 0)
                        throw new Exception();
                    Logger.TcpMessage("->gdb server:" + decode(buf));
                }
            }
            catch (Exception)
            {
                Logger.TcpMessage("gdb_server_send error");
            }
        }

        /// <summary>
        /// Accepts a gdb connection whenever none is connected, so gdb can reconnect: a zero-byte
        /// read means gdb closed its end, and that connection is closed. Each read is copied to
        /// its exact length before forwarding. Any exception ends the thread.
        /// </summary>
        private void gdb_fork()
        {
            Byte[] buf = new Byte[8192];
            try
            {
                while (is_running == true)
                {
                    Array.Clear(buf, 0, buf.Length);
                    if (gdb_comm == null || gdb_comm.Connected == false)
                    {
                        gdb_comm = socket_agent.Accept();
                    }
                    int ret = gdb_comm.Receive(buf);
                    if (ret != 0)
                    {
                        Byte[] tmp = new Byte[ret];
                        Array.Copy(buf, tmp, ret);
                        gdb_server_send(tmp);
                    }
                    else
                    {
                        gdb_comm.Close();
                        gdb_comm = null;
                    }
                }
            }
            catch (Exception)
            {
                Logger.TcpMessage("gdb_fork error");
            }
        }

        /// <summary>
        /// Spins until gdb_server_comm exists, then hands each chunk received from the server to
        /// gdb_send, which may block until gdb connects. A zero-byte receive is skipped and reading
        /// continues. Any exception, such as from a socket closed by Terminate, ends the thread.
        /// </summary>
        private void gdb_server_fork()
        {
            Byte[] buf = new Byte[8192];
            try
            {
                while (is_running == true)
                {
                    if (gdb_server_comm == null)
                        continue;
                    Array.Clear(buf, 0, buf.Length);
                    int ret = gdb_server_comm.Receive(buf);
                    if (ret == 0) //客户端断开连接或者发送为空
                    {
                        continue;
                    }
                    Byte[] tmp = new Byte[ret];
                    Array.Copy(buf, tmp, ret);
                    gdb_send(tmp);
                }
            }
            catch (Exception)
            {
                Logger.TcpMessage("gdb_server_fork error");
            }
        }


        internal int ResetSocket(string jlink_port, out string gdb_port)
        {
            gdb_port = "";
            Logger.Log("ResetSocket");
            try
            {
                Terminate();
                if (TestTcpPort(out gdb_port) == false)
                    return -1;
                Logger.Log("TestTcpPort完成");
                socket_agent = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                socket_agent.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.IpTimeToLive, true);
                IPEndPoint my_ep = new IPEndPoint(IPAddress.Parse("127.0.0.1"), Convert.ToInt32(gdb_port));
                socket_agent.Bind(my_ep);
                socket_agent.Listen(1);
                Logger.Log("socket_agent完成");
                // Set before the threads start, because the Terminate above cleared it and both
                // loops would exit at once.
                is_running = true;
                gdb_thread = new Thread(new ThreadStart(gdb_fork));
                // Background threads, so they do not keep the process alive at exit.
                gdb_thread.IsBackground = true;
                gdb_thread.Start();

                gdb_server_comm = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                gdb_server_comm.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.IpTimeToLive, true);
                IPEndPoint serv_ep = new IPEndPoint(IPAddress.Parse("127.0.0.1"), Convert.ToInt32(jlink_port));
                gdb_server_comm.Connect(serv_ep);
                gdb_server_comm.Send(Encoding.ASCII.GetBytes("+"));
                gdb_server_thread = new Thread(new ThreadStart(gdb_server_fork));
                gdb_server_thread.IsBackground = true;
                gdb_server_thread.Start();
                Logger.Log("gdb_server_comm完成");
            }
            catch (Exception)
            {
                Terminate();
                return -1;
            }
            return 0;
        }

        /// <summary>
        /// Arms the one-shot local answer to the next step packet from gdb.
        /// </summary>
        internal void SetFirstInstFlag()
        {
            is_first_inst = true;
        }

        internal int Terminate()
        {
            // Cleared first so both relay loops stop at their next check; the method returns 0 in
            // every case.
            is_running = false;
            try
            {
                // Teardown runs once a listener was made, whether or not gdb or the server ever
                // connected. An exception stops it at that step and is logged.
                if (socket_agent != null)
                {
                    gdb_comm?.Shutdown(SocketShutdown.Both);
                    gdb_comm?.Close();
                    gdb_comm = null;
                    Logger.Log("gdb_comm close");
                    if (gdb_server_comm?.Connected == true)
                    {
                        gdb_server_comm.Shutdown(SocketShutdown.Both);
                    }
                    gdb_server_comm?.Close();
                    gdb_server_comm = null;
                    Logger.Log("gdb_server_comm close");
                    socket_agent.Close();// 及时关闭Listener，下次连接端口才不至于被占用
                    socket_agent = null;
                    Logger.Log("socket_agent close");

                    // Threads are aborted only after their sockets are closed and the references
                    // cleared.
                    if (gdb_server_thread != null && gdb_server_thread.IsAlive)
                    {
                        gdb_server_thread.Abort();
                    }
                    gdb_server_thread = null;
                    Logger.Log("gdb_server_thread close");

                    if (gdb_thread != null && gdb_thread.IsAlive)
                    {
                        gdb_thread.Abort();
                    }
                    gdb_thread = null;
                    Logger.Log("gdb_thread close");
                }
            }
            catch (Exception e)
            {
                Logger.Log(e.Message + e.StackTrace);
            }
            return 0;
        }
    }
}
