/*
 * Serves one local TCP client at a time and exchanges JSON messages with it, each framed by a
 * "Content-Length" header and a blank line. Listen splits the incoming bytes into frames, turns
 * each body into a typed DAP message and puts it on ReceiveQueue. HandlerRequest takes messages
 * off that queue one by one and hands them to Program.Server.MessageProc. Replies go onto
 * SendQueue through SendResponse and are written out by Send, which frames each one and writes it
 * to whichever client socket Listen accepted last. Each queue is locked around every Enqueue and
 * Dequeue, and the two log files share one lock.
 */
using IESDebugger;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace DebugServerConsole
{
    public class ProtocolHelper
    {    
        /// <summary>
        /// Filled by SendResponse and emptied by SendMessage; every Enqueue and Dequeue locks the
        /// queue object itself.
        /// </summary>
        public static Queue<DAP.ProtocolMessage> SendQueue = new Queue<DAP.ProtocolMessage>();
        /// <summary>
        /// Filled by Listen with decoded messages and emptied by HandlerRequest; it can hold nulls
        /// from a failed request decode.
        /// </summary>
        public static Queue<DAP.ProtocolMessage> ReceiveQueue = new Queue<DAP.ProtocolMessage>();
        /// <summary>
        /// Read only when Listen binds, so Main has to set it before it starts the listen thread.
        /// </summary>
        public static int Port = 3456;
        /// <summary>
        /// Listen reads this only between Receive calls. Setting it drops the current client after
        /// its next received chunk, and Listen then waits for a new connection. A client that
        /// closes its end is dropped at once, and a new connection starts with the flag clear.
        /// </summary>
        public static bool RebindFlag = false;
        private static Socket server_socket;
        /// <summary>
        /// Replaced on each Accept in Listen and read by SendMessage on another thread, so a reply
        /// goes to whichever client is connected at the moment it is sent.
        /// </summary>
        private static Socket client_socket;
        /// <summary>
        /// Set by the first received chunk and never cleared in this class; once it is true, Send
        /// stops counting toward its 20-second limit.
        /// </summary>
        private static bool connected = false;
        /// <summary>
        /// Serializes LogStdin and LogStdout, which are called from both the listen thread and the
        /// send thread.
        /// </summary>
        private static object log_lock = new object();
        /// <summary>
        /// Log files live under Documents/QUAVONIX/Log.
        /// </summary>
        private static string quavonix_dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "QUAVONIX");
        private static string log_dir = Path.Combine(quavonix_dir, "Log");
        /// <summary>
        /// Holds the received text; LogStdin writes to it only if the file already exists.
        /// </summary>
        private static string stdin_log = Path.Combine(log_dir, "ds_stdin.log");
        private static string stdout_log = Path.Combine(log_dir, "ds_stdout.log");

        public static string ds_log = Path.Combine(log_dir, "ds.log");

        /// <summary>
        /// Binds to the loopback address on Port and never returns. A bind failure, for example
        /// when the port is already in use, throws out of this method.
        /// </summary>
        public static void Listen()
        {     
            IPAddress addr = IPAddress.Parse("127.0.0.1");
            server_socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            server_socket.Bind(new IPEndPoint(addr, Port));
            // Asks for a backlog of two pending connections; a waiting client is accepted only
            // after the current one is dropped.
            server_socket.Listen(2);

            
            while (true)
            {
                // Number of carried bytes of an unfinished frame at the start of receive. It
                // restarts at zero for each new client, so a partial frame left by a dropped
                // client is discarded.
                int offset = 0;
                int content_length = 0;
                string request;
                // A frame that arrives over several Receive calls is kept at the start of receive,
                // offset bytes long, until the rest comes; receive grows for a larger frame.
                byte[] receive = new byte[8192];
                client_socket = server_socket.Accept();
                RebindFlag = false;
                while (true)
                {
                    if (RebindFlag)
                    {
                        client_socket.Close();
                        RebindFlag = false;
                        break;
                    }
                    // New bytes are written after the carried ones, into the free tail of the
                    // buffer.
                    int receive_count = client_socket.Receive(receive, offset, receive.Length - offset, SocketFlags.None, out SocketError error);
                    if (receive_count > 0)
                    {
                        connected = true;
                        LogStdin(Encoding.UTF8.GetString(receive, offset, receive_count));
                        // From here on, receive_count is the total number of valid bytes in the
                        // buffer, carried plus new.
                        receive_count = offset + receive_count;
                        // The text is used only to find where headers end; bodies are read by byte
                        // offset from receive, because Content-Length counts bytes.
                        request = Encoding.UTF8.GetString(receive, 0, receive_count);

                        // index is the byte offset of the first frame in the buffer that has not
                        // yet been consumed.
                        int index = 0;
                        while (true)
                        {                           
                            int i = request.IndexOf("\r\n");
                            // A header not yet ended waits for the next Receive; one that cannot be
                            // read is dropped with the rest of the chunk.
                            if (i < 0)
                                break;
                            // The first 16 characters of the header line are skipped without being
                            // checked, and the rest must be a non-negative integer. Example:
                            // "Content-Length: 119" gives i = 19 and Substring(16) = "119". A bad
                            // or shorter header sets index to the end, so offset becomes zero and
                            // the whole buffer is dropped.
                            if (i < 16 || !int.TryParse(request.Substring(0, i).Substring(16), out content_length) || content_length < 0)
                            {
                                index = receive_count;
                                break;
                            }
                            // After both steps, i is the header length including the line end and
                            // the blank line, for example 19 + 4 = 23; the last two bytes are
                            // skipped without being checked.
                            i = i + 2;
                            i = i + 2; //\r\n\r\n
                            // A body not yet whole waits, with its header, for the next Receive.
                            if (index + i > receive_count || content_length > receive_count - index - i)
                                break;
                            index = index + i;
                            // Example: a 23-byte header at index 0 with content_length 119 puts
                            // the body at bytes 23 to 141, and the next frame starts at 142.
                            string content = Encoding.UTF8.GetString(receive, index, content_length);
                            // Decode is not wrapped here, so an exception from it leaves Listen. A
                            // failed request decode gives null, which is queued like any other
                            // message.
                            DAP.ProtocolMessage pm = Decode(content);
                            lock (ReceiveQueue)
                            {
                                ReceiveQueue.Enqueue(pm);
                            }

                            index = index + content_length; //next request
                            // When the buffer is used up exactly, index equals receive_count and
                            // nothing is carried over.
                            if (index >= receive_count)
                                break;
                            // Re-decoding from index makes the next IndexOf find the header of the
                            // next frame.
                            request = Encoding.UTF8.GetString(receive, index, receive_count - index);
                        }
                        // Example: with 100 valid bytes and index 60, the last 40 bytes move to
                        // the front and the next Receive writes from byte 40.
                        offset = receive_count - index;
                        Array.Copy(receive, index, receive, 0, offset);
                        // The buffer grows only when one unfinished frame fills it completely. It
                        // doubles from 8192 to 16384 bytes, so the next Receive has room.
                        if (offset == receive.Length)
                            Array.Resize(ref receive, receive.Length * 2);
                    }
                    else
                    {
                        // The client has closed its end or reset the connection.
                        client_socket.Close();
                        break;
                    }
                }

            }
           
        }

        /// <summary>
        /// Polls about once per millisecond and hands messages to MessageProc in arrival order, one
        /// at a time on this thread, so a slow MessageProc delays every later message. Count is
        /// read without the lock, but Dequeue is done under it.
        /// </summary>
        public static void HandlerRequest()
        {
            while (true)
            {
                if (ReceiveQueue.Count > 0)
                {
                    DAP.ProtocolMessage pm;
                    lock (ReceiveQueue)
                    {
                        pm = ReceiveQueue.Dequeue();
                    }
                    // A null from a failed request decode is passed on as is.
                    Program.Server.MessageProc(pm);
                }
                Thread.Sleep(1);
            }
        }

        /// <summary>
        /// Parses the body twice: first into the base type to read type, then into the matching
        /// subtype. A type other than request, event or response returns the base object. JSON that
        /// does not parse throws, since this first parse has no try.
        /// </summary>
        public static DAP.ProtocolMessage Decode(string content)
        {                       
            DAP.ProtocolMessage pm = Newtonsoft.Json.JsonConvert.DeserializeObject<DAP.ProtocolMessage>(content);           
            switch (pm.type)
            {
                case "request":
                    pm = DecodeRequest(content);                  
                    break;
                case "event":
                    pm = DecodeEvent(content);                
                    break;
                case "response":
                    pm = DecodeResponse(content);                 
                    break;
            }
            return pm;
        }

        /// <summary>
        /// Chooses a concrete class from command; for example, {"type":"request","command":"next"}
        /// becomes a NextRequest. A command not listed stays a plain DAP.Request. Any
        /// deserialization error is written to the stdin log and null is returned.
        /// </summary>
        private static DAP.Request DecodeRequest(string content)
        {
            try
            {
                DAP.Request r = Newtonsoft.Json.JsonConvert.DeserializeObject<DAP.Request>(content);
                switch (r.command)
                {
                    case "initialize":
                        r = Newtonsoft.Json.JsonConvert.DeserializeObject<DAP.InitializeRequest>(content);
                        break;
                    case "cancel":
                        r = Newtonsoft.Json.JsonConvert.DeserializeObject<DAP.CancelRequest>(content);
                        break;
                    case "launch":
                        r = Newtonsoft.Json.JsonConvert.DeserializeObject<DAP.LaunchRequest>(content);
                        break;
                    case "attach":
                        r = Newtonsoft.Json.JsonConvert.DeserializeObject<DAP.AttachRequest>(content);
                        break;
                    case "setBreakpoints":
                        r = Newtonsoft.Json.JsonConvert.DeserializeObject<DAP.SetBreakpointsRequest>(content);
                        break;
                    case "setExceptionBreakpoints":
                        r = Newtonsoft.Json.JsonConvert.DeserializeObject<DAP.SetExceptionBreakpointsRequest>(content);
                        break;
                    case "setFunctionBreakpoints":
                        r = Newtonsoft.Json.JsonConvert.DeserializeObject<DAP.SetFunctionBreakpointsRequest>(content);
                        break;
                    case "setDataBreakpoints":
                        r = Newtonsoft.Json.JsonConvert.DeserializeObject<DAP.SetDataBreakpointsRequest>(content);
                        break;
                    case "configurationDone":
                        r = Newtonsoft.Json.JsonConvert.DeserializeObject<DAP.ConfigurationDoneRequest>(content);
                        break;
                    case "threads":
                        r = Newtonsoft.Json.JsonConvert.DeserializeObject<DAP.ThreadsRequest>(content);
                        break;
                    case "stackTrace":
                        r = Newtonsoft.Json.JsonConvert.DeserializeObject<DAP.StackTraceRequest>(content);
                        break;
                    case "scopes":
                        r = Newtonsoft.Json.JsonConvert.DeserializeObject<DAP.ScopesRequest>(content);
                        break;
                    case "variables":
                        r = Newtonsoft.Json.JsonConvert.DeserializeObject<DAP.VariablesRequest>(content);
                        break;
                    case "reset":
                        r = Newtonsoft.Json.JsonConvert.DeserializeObject<DAP.ResetRequest>(content);
                        break;
                    case "conditionbreakpoint":
                        r = Newtonsoft.Json.JsonConvert.DeserializeObject<DAP.ConditionBreakpointRequest>(content);
                        break;
                    case "dataWatchPoint":
                        r = Newtonsoft.Json.JsonConvert.DeserializeObject<DAP.DataWatchPointRequest>(content);
                        break;
                    case "setRegister":
                        r = Newtonsoft.Json.JsonConvert.DeserializeObject<DAP.SetRegisterRequest>(content);
                        break;
                    case "setPeriRegister":
                        r = Newtonsoft.Json.JsonConvert.DeserializeObject<DAP.SetPeriRegisterRequest>(content);
                        break;
                    case "next":
                        r = Newtonsoft.Json.JsonConvert.DeserializeObject<DAP.NextRequest>(content);
                        break;
                    case "stepIn":
                        r = Newtonsoft.Json.JsonConvert.DeserializeObject<DAP.StepInRequest>(content);
                        break;
                    case "stepOut":
                        r = Newtonsoft.Json.JsonConvert.DeserializeObject<DAP.StepOutRequest>(content);
                        break;
                    case "stepInTargets":
                        r = Newtonsoft.Json.JsonConvert.DeserializeObject<DAP.StepInTargetsRequest>(content);
                        break;
                    case "goto":
                        r = Newtonsoft.Json.JsonConvert.DeserializeObject<DAP.GotoRequest>(content);
                        break;
                    case "gotoTargets":
                        r = Newtonsoft.Json.JsonConvert.DeserializeObject<DAP.GotoTargetsRequest>(content);
                        break;
                    case "pause":
                        r = Newtonsoft.Json.JsonConvert.DeserializeObject<DAP.PauseRequest>(content);
                        break;
                    case "continue":
                        r = Newtonsoft.Json.JsonConvert.DeserializeObject<DAP.ContinueRequest>(content);
                        break;
                    case "evaluate":
                        r = Newtonsoft.Json.JsonConvert.DeserializeObject<DAP.EvaluateRequest>(content);
                        break;
                    case "registers":
                        r = Newtonsoft.Json.JsonConvert.DeserializeObject<DAP.RegistersRequest>(content);
                        break;
                    case "disassemble":
                        r = Newtonsoft.Json.JsonConvert.DeserializeObject<DAP.DisassembleRequest>(content);
                        break;
                    case "setCommonInfo":
                        r = Newtonsoft.Json.JsonConvert.DeserializeObject<DAP.SetCommonInfoRequest>(content);
                        break;
                    case "source":
                        r = Newtonsoft.Json.JsonConvert.DeserializeObject<DAP.SourceRequest>(content);
                        break;
                    case "readMemory":
                        r = Newtonsoft.Json.JsonConvert.DeserializeObject<DAP.ReadMemoryRequest>(content);
                        break;
                    case "writeMemory":
                        r = Newtonsoft.Json.JsonConvert.DeserializeObject<DAP.WriteMemoryRequest>(content);
                        break;
                    case "selection":
                        r = Newtonsoft.Json.JsonConvert.DeserializeObject<DAP.SelectionRequest>(content);
                        break;
                    case "setVariable":
                        r = Newtonsoft.Json.JsonConvert.DeserializeObject<DAP.SetVariableRequest>(content);
                        break;
                    case "disconnect":
                        r = Newtonsoft.Json.JsonConvert.DeserializeObject<DAP.DisconnectRequest>(content);
                        break;
                    case "restart":
                        r = Newtonsoft.Json.JsonConvert.DeserializeObject<DAP.RestartRequest>(content);
                        break;
                }
                return r;
            }
            catch(Exception e)
            {
                LogStdin(e.Message);
                return null;
            }
        }

        /// <summary>
        /// Every event is read as an InitializedEvent, whatever its name, after the "event" key is
        /// renamed to "EventType", which Encode turns back into "event". The replacement also
        /// changes that text anywhere else in the body, including inside strings.
        /// </summary>
        private static DAP.Event DecodeEvent(string content)
        {
            content = content.Replace("\"event\":", "\"EventType\":");
            return Newtonsoft.Json.JsonConvert.DeserializeObject<DAP.InitializedEvent>(content);
        }

        /// <summary>
        /// Responses keep the base Response type, with no subtype chosen per command.
        /// </summary>
        private static DAP.Response DecodeResponse(string content)
        {
            return Newtonsoft.Json.JsonConvert.DeserializeObject<DAP.Response>(content);
        }

        /// <summary>
        /// Runs on the main thread. Until the first chunk arrives, it gives up 20 seconds after it
        /// started, which ends Main and the process; for example, no data 21 seconds after start
        /// makes it return. Once connected is true, it loops forever, sending one message per pass
        /// with a 1 ms sleep between passes.
        /// </summary>
        public static void Send()
        {
            DateTime connectDate = DateTime.Now;
            while (true)
            {
                if (!connected)
                {
                    if ((DateTime.Now - connectDate).TotalSeconds > 20)
                    {
                        return;
                    }
                }         
                SendMessage();
                Thread.Sleep(1);
            }         
        }

        private static void SendMessage()
        {
            if(SendQueue.Count > 0)
            {
                DAP.ProtocolMessage msg;
                lock(SendQueue)
                {
                     msg = SendQueue.Dequeue();
                }
  
                string json_str = Encode(msg);
                // The length is counted in UTF-8 bytes, not characters, which matches how Listen
                // reads bodies; for example, "é" counts as 2.
                string content_length = string.Format("Content-Length: {0}", System.Text.Encoding.UTF8.GetByteCount(json_str));
                json_str = content_length + "\r\n" + "\r\n" + json_str;
                LogStdout(json_str);
                // client_socket is null until Listen accepts a client, so nothing may be queued
                // before then. A reply to a client that has gone is dropped.
                try
                {
                    client_socket.Send(System.Text.Encoding.UTF8.GetBytes(json_str));
                }
                catch (Exception e)
                {
                    LogStdout(e.Message);
                }
            }
        }

        /// <summary>
        /// Serializes with the Newtonsoft defaults and renames "EventType" keys back to "event". A
        /// failure is logged and yields "", which SendMessage still sends, as a frame with
        /// Content-Length: 0.
        /// </summary>
        public static string Encode(DAP.ProtocolMessage msg)
        {
            try
            {
                string json_str = Newtonsoft.Json.JsonConvert.SerializeObject(msg);
                json_str = json_str.Replace("\"EventType\":", "\"event\":");
                return json_str;
            }
            catch(Exception e)
            {
                LogStdout(e.Message);
                return "";
            }
        }

        public static string GetCurrentTime()
        {
            // Only the milliseconds are padded, so 9:05:03.042 reads "9-5-3-042".
            return string.Format("{0}-{1}-{2}-{3}", DateTime.Now.Hour, DateTime.Now.Minute, DateTime.Now.Second, DateTime.Now.Millisecond.ToString().PadLeft(3, '0'));
        }

        /// <summary>
        /// Writes only when the log file already exists, so removing the file turns this log off.
        /// Each entry is a timestamp line followed by the content.
        /// </summary>
        public static void LogStdin(string content)
        {
            lock(log_lock)
            {
                if(File.Exists(stdin_log))
                {
                    File.AppendAllText(stdin_log, GetCurrentTime() + ":\r\n");
                    File.AppendAllText(stdin_log, content + "\r\n"); 
                }
            }           
        }

        /// <summary>
        /// Works like LogStdin, but for outgoing frames and send errors.
        /// </summary>
        public static void LogStdout(string content)
        {
            lock (log_lock)
            {
                if (File.Exists(stdout_log))
                {
                    File.AppendAllText(stdout_log, GetCurrentTime() + ":\r\n");
                    File.AppendAllText(stdout_log, content + "\r\n");
                }
            }
        }

        /// <summary>
        /// Creates the QUAVONIX folder and its Log subfolder if they are missing. It does not
        /// create the log files, and both log methods need those files to exist before they write.
        /// </summary>
        private static void CreateLogDir()
        {
            if (!Directory.Exists(quavonix_dir))
            {
                Directory.CreateDirectory(quavonix_dir);
            }

            if (!Directory.Exists(log_dir))
            {
                Directory.CreateDirectory(log_dir);
            }
        }

        /// <summary>
        /// Any message type may be queued; Send writes them in FIFO order to the client that is
        /// current at send time.
        /// </summary>
        public static void SendResponse(DAP.ProtocolMessage msg)
        {
            lock (SendQueue)
            {
                SendQueue.Enqueue(msg);
            }
        }

    }
}
