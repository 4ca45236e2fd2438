/*
 * Serves a Debug Adapter Protocol session for a chip debugger. MessageProc takes each decoded
 * request, branches on its exact runtime type, and answers through ProtocolHelper.SendResponse,
 * either inline or through a helper method. Launch runs on its own thread. It builds an
 * IESDebugger.Metadata bag from the launch arguments and the chip configuration, finds and opens a
 * device (asking the client to choose when needed), initializes the debugger, resets the chip, and
 * waits for the stop callback before it sends the initialized event. After each stop, on_call_back
 * pushes stopped and memoryUpdated events. The client then pulls frames, scopes and variables,
 * whose variablesReference numbers map to symbols in debugger_info.VarRefDict. Most handlers
 * dereference the debugger field, which stays null until a launch has assigned it.
 */
using static DebugServerConsole.DAP;
using Configuration;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using IESDebugger;
using System.Linq;
using Thread = System.Threading.Thread;

namespace DebugServerConsole
{
    /// <summary>
    /// One instance holds the whole session state. All protocol traffic goes through
    /// ProtocolHelper, and all target access goes through the debugger field.
    /// </summary>
    public class DebugServer
    {
        /// <summary>
        /// Set from ProgressCallback in the constructor and handed to the debugger under the
        /// "ProgressCallback" metadata key, so the debugger's progress reports become DAP progress
        /// events.
        /// </summary>
        draleLia.iDebugger32.OnProgressCallback progress_callback;
        /// <summary>
        /// Written by the SelectionRequest branch just before queryselection is signalled, and read
        /// by LaunchDevice once its wait returns. The value "UserCancel" aborts the launch; any
        /// other value is compared with the device names.
        /// </summary>
        string selection;
        /// <summary>
        /// Null until LaunchDevice assigns it through its out parameter. Launch passes this field
        /// itself as that argument, so the field refers to the new debugger as soon as LaunchDevice
        /// creates it.
        /// </summary>
        IESDebugger.IDebugProcess debugger;
        /// <summary>
        /// Static so that the static IsComplexSymbol can read it. ApplyChipInfo sets it on each
        /// launch from the processor name, or to HRCC for DebuggerType 8.
        /// </summary>
        public static CoreType CurrentCoreType;
        IESDebugger.Metadata imetadata;
        /// <summary>
        /// Passed to debugger.Initialize in LaunchDevice. The debugger calls it through
        /// on_call_back whenever the target stops.
        /// </summary>
        OnDebugCallback oncallback;
        /// <summary>
        /// Runs when the debugger reports a stop. is_refreshing is set first, so a step-in that
        /// arrives meanwhile spins in StepInThread until GetStackFrames has served the new stop.
        /// debugger_info is cleared so cached frames and variable references from the previous stop
        /// are dropped before the client asks again. The msg and parms arguments are not read.
        /// </summary>
        void on_call_back(int msg, int[] parms)
        {
            is_refreshing = true;
            is_running = false;
            // Clearing also empties VarRefDict, so any variablesReference handed out before this
            // stop no longer resolves.
            debugger_info.Clear();
            SendStoppedEvent();
            
            SendUpdateMemoryEvent();
            // Only Launch waits on this event. A stop that happens while nobody waits leaves the
            // AutoResetEvent signalled, which is why Launch resets it before starting the device.
            reset_stopped.Set();
        }
        /// <summary>
        /// The variablesReference used for the register list. It lies apart from the scope
        /// references 1 to 3 and from the dynamic references, which start at ref_id 1000.
        /// </summary>
        const int register_id = 100;
        DebuggerInfo debugger_info;
        DeviceInfo connected_deviceinfo;
        LineInfo lineInfo;

        /// <summary>
        /// Creates the session-wide helpers and binds the callback delegates. No device is touched
        /// until a LaunchRequest arrives.
        /// </summary>
        public DebugServer()
        {
            debugger_info = new DebuggerInfo();
            oncallback = on_call_back;
            progress_callback = ProgressCallback;

        }
        AutoResetEvent launching = new AutoResetEvent(false);
        AutoResetEvent reset_stopped = new AutoResetEvent(false);
        /// <summary>
        /// LaunchDevice waits on this event after sending the querySelection event, and the
        /// SelectionRequest branch of MessageProc sets it. The launch therefore has to run off the
        /// thread that dispatches messages.
        /// </summary>
        AutoResetEvent queryselection = new AutoResetEvent(false);
        AutoResetEvent burner_event = new AutoResetEvent(false);
        /// <summary>
        /// Used with Enumerable.Contains, so a remembered connected_deviceinfo matches a fresh
        /// search result by DeviceCompare's rules and not by reference.
        /// </summary>
        static DeviceCompare device_compare = new DeviceCompare();       
        /// <summary>
        /// Held by Next, StepIn and the VariablesRequest branch, so a step never starts while
        /// variables are being read from the target, or the other way round.
        /// </summary>
        object debugger_lock = new object();
        Log logger = new Log();
        bool user_cancel = false;
        /// <summary>
        /// Toggled through SetCommonInfo. When true, Next, StepIn and StepOut use the
        /// instruction-level step types, and GetStackFrames maps the top frame by its address.
        /// </summary>
        bool instruction_step = false;
        /// <summary>
        /// Dispatches one request by exact type comparison, so a subclass of a listed request type
        /// matches no branch and gets no response. Each branch fills request_seq and command from
        /// the request before sending.
        /// </summary>
        public void MessageProc(ProtocolMessage msg)
        {
            if (msg.GetType() == typeof(InitializeRequest))
            {
                Initialize(msg as InitializeRequest);
            }
            else if (msg.GetType() == typeof(CancelRequest))
            {
                Cancel();
                var res = new CancelResponse();
                res.request_seq = msg.seq;
                res.command = (msg as CancelRequest).command;
                res.success = true;
                ProtocolHelper.SendResponse(res);
            }

            else if (msg.GetType() == typeof(LaunchRequest))
            {
                // Launch blocks on queryselection and then on reset_stopped, so it runs on a new
                // thread. That leaves MessageProc free to handle the SelectionRequest that
                // releases the first wait. The response is sent by Launch itself.
                Thread thread = new Thread(() => Launch(msg as LaunchRequest));
                thread.Start();



            }
            else if (msg.GetType() == typeof(AttachRequest))
            {
                Attach();
                var res = new AttachResponse();
                res.request_seq = msg.seq;
                res.command = (msg as AttachRequest).command;
                res.success = true;
                ProtocolHelper.SendResponse(res);

            }
            else if (msg.GetType() == typeof(SetBreakpointsRequest))
            {
                SetBreakpointsRequest request = msg as SetBreakpointsRequest;
                SetBreakpointsResponse response = new SetBreakpointsResponse();
                response.request_seq = msg.seq;
                response.command = request.command;
                response.success = true;

                // breaklist has one entry per requested line, in request order, and
                // ApplyBreakpoints returns one Breakpoint per entry in the same order. Lines that
                // cannot be mapped still get an entry, with Address -1 (BT_Address in a .dasm view, BT_Line in a source file).
                IESDebugger.BreakpointInfo[] breaklist = new IESDebugger.BreakpointInfo[request.arguments.breakpoints.Count()];
                // Builds one BreakpointInfo per requested line. The .dasm test uses the source
                // path, so every entry in one request takes the same branch.
                for (int i = 0; i < request.arguments.breakpoints.Count(); i++)
                {
                    if (request.arguments.source.path.EndsWith(".dasm"))
                    {
                        int address = debugger_info.GetAddressByDisassemblySource(request.arguments.source, request.arguments.breakpoints[i].line);
                        // Only a positive address counts as mapped, so an address of 0 is treated
                        // like a failed lookup and becomes -1.
                        if (address > 0)
                        {
                            breaklist[i] = new BreakpointInfo();
                            breaklist[i].FileName = request.arguments.source.path;
                            breaklist[i].LineNo = request.arguments.breakpoints[i].line;
                            breaklist[i].Address = address;
                            breaklist[i].Type = BreakpointInfo.BreakpointType.BT_Address;
                        }
                        else
                        {
                            breaklist[i] = new BreakpointInfo();
                            breaklist[i].FileName = request.arguments.source.path;
                            breaklist[i].LineNo = request.arguments.breakpoints[i].line;
                            breaklist[i].Address = -1;
                            breaklist[i].Type = BreakpointInfo.BreakpointType.BT_Address;
                        }
                    }
                    else
                    {
                        int ret = debugger.GetLineInfo(request.arguments.source.path, request.arguments.breakpoints[i].line, out LineInfo lineInfo);

                        if (!Succeed(ret))
                        {
                            breaklist[i] = new BreakpointInfo();
                            breaklist[i].FileName = request.arguments.source.path;
                            breaklist[i].LineNo = request.arguments.breakpoints[i].line;
                            breaklist[i].Address = -1;
                            breaklist[i].Type = BreakpointInfo.BreakpointType.BT_Line;
                        }
                        else
                        {
                            breaklist[i] = new BreakpointInfo();
                            breaklist[i].FileName = request.arguments.source.path;
                            breaklist[i].LineNo = request.arguments.breakpoints[i].line;
                            breaklist[i].Address = lineInfo.StartAddress;
                            breaklist[i].Type = BreakpointInfo.BreakpointType.BT_Line;
                        }

                    }


                }

                response.body = new SetBreakpointsResponse.SetBreakpointsbody();
                // ApplyBreakpoints removes this file's breakpoints that are no longer requested
                // and installs the new ones, and the client receives its per-entry verified flags
                // and messages.
                response.body.breakpoints = ApplyBreakpoints(request.arguments.source.path, breaklist).ToArray();
                ProtocolHelper.SendResponse(response);
            }
            else if (msg.GetType() == typeof(SetFunctionBreakpointsRequest))
            {
                // Function breakpoints are not supported, so the reply always carries an empty
                // breakpoint list after the no-op SetExceptionBreakpoints call.
                SetExceptionBreakpoints();
                SetFunctionBreakpointsResponse response = new SetFunctionBreakpointsResponse();
                response.request_seq = msg.seq;
                response.command = (msg as SetFunctionBreakpointsRequest).command;
                response.success = true;
                response.body = new SetFunctionBreakpointsResponse.SetFunctionBreakpointsbody();
                response.body.breakpoints = new Breakpoint[0];
                ProtocolHelper.SendResponse(response);

            }
            else if (msg.GetType() == typeof(SetExceptionBreakpointsRequest))
            {
                SetExceptionBreakpoints();
                SetExceptionBreakpointsResponse response = new SetExceptionBreakpointsResponse();
                response.request_seq = msg.seq;
                response.command = (msg as SetExceptionBreakpointsRequest).command;
                response.success = true;
                ProtocolHelper.SendResponse(response);
            }

            else if (msg.GetType() == typeof(ConfigurationDoneRequest))
            {
                // The response goes out before ConfigurationDone signals the launching event.
                var res = new ConfigurationDoneResponse();
                res.request_seq = msg.seq;
                res.command = (msg as ConfigurationDoneRequest).command;
                res.success = true;
                ProtocolHelper.SendResponse(res);
                ConfigurationDone();
            }

            else if (msg.GetType() == typeof(SetDataBreakpointsRequest))
            {
                // DAP data breakpoints always come back as an empty list. Hardware watchpoints are
                // set through the separate DataWatchPointRequest instead.
                SetDataBreakpointsResponse response = new SetDataBreakpointsResponse();
                response.request_seq = msg.seq;
                response.command = (msg as SetDataBreakpointsRequest).command;
                response.success = true;
                List<Breakpoint> res = new List<Breakpoint>();
                response.body = new SetDataBreakpointsResponse.SetDataBreakpointsbody();
                response.body.breakpoints = res.ToArray();

                ProtocolHelper.SendResponse(response);

            }
            else if (msg.GetType() == typeof(ThreadsRequest))
            {
                var res = new ThreadsResponse();
                res.request_seq = msg.seq;
                res.command = (msg as ThreadsRequest).command;
                res.success = true;
                res.body = new ThreadsResponse.Threadsbody();
                // Always one thread with id 1, which matches the threadId sent in every stopped
                // event.
                res.body.threads = GetThreads();
                ProtocolHelper.SendResponse(res);
            }
            else if (msg.GetType() == typeof(StackTraceRequest))
            {
                var res = new StackTraceResponse();
                res.request_seq = msg.seq;
                res.command = (msg as StackTraceRequest).command;
                res.success = true;
                res.body = new StackTraceResponse.StackTracebody();
                // GetStackFrames also sends the registersUpdated event and clears is_refreshing,
                // which releases a pending step-in. totalFrames equals the returned length, so the
                // client never pages through frames.
                res.body.stackFrames = GetStackFrames();
                res.body.totalFrames = res.body.stackFrames.Length;
                ProtocolHelper.SendResponse(res);
            }
            else if (msg.GetType() == typeof(ScopesRequest))
            {
                var res = new ScopesResponse();
                res.request_seq = msg.seq;
                res.command = (msg as ScopesRequest).command;
                res.success = true;
                res.body = new ScopesResponse.Scopesbody();
                // The frame id is passed on but not used, so every frame shows the same three
                // scopes, with references 1, 2 and 3.
                res.body.scopes = GetScopes((msg as ScopesRequest).arguments.frameId);
                ProtocolHelper.SendResponse(res);
            }
            else if (msg.GetType() == typeof(VariablesRequest))
            {
                var res = new VariablesResponse();
                res.request_seq = msg.seq;
                res.command = (msg as VariablesRequest).command;
                res.success = true;
                res.body = new VariablesResponse.Variablesbody();
                // The lock keeps the variable reads, and the VarRefDict entries they add, from
                // overlapping a Next or StepIn on another thread.
                lock (debugger_lock)
                {
                    res.body.variables = GetVariblesByRefrence((msg as VariablesRequest).arguments.variablesReference);
                }

                ProtocolHelper.SendResponse(res);
            }
            else if (msg.GetType() == typeof(NextRequest))
            {
                Next(msg as NextRequest);

            }
            else if (msg.GetType() == typeof(StepInRequest))
            {
                // Step-in runs on its own thread because StepInThread may spin until the previous
                // stop has been fully served. The request object is passed as the thread's start
                // argument.
                Thread thread = new Thread(StepInThread);
                thread.Start(msg);
            }
            else if (msg.GetType() == typeof(StepOutRequest))
            {
                StepOut(msg as StepOutRequest);
            }
            else if (msg.GetType() == typeof(StepInTargetsRequest))
            {
                var res = new StepInTargetsResponse();
                res.request_seq = msg.seq;
                res.command = (msg as StepInTargetsRequest).command;
                res.success = true;
                res.body = new StepInTargetsResponse.StepInTargetsbody();
                // The step-in target list is a fixed single entry and does not depend on the
                // current location.
                res.body.targets = Gettargets();
                ProtocolHelper.SendResponse(res);
            }
            else if (msg.GetType() == typeof(GotoRequest))
            {
                var res = new GotoResponse();
                res.request_seq = msg.seq;
                res.command = (msg as GotoRequest).command;
                // Goto is refused with success false. GotoTargets below is answered the same way.
                res.success = false;
                ProtocolHelper.SendResponse(res);
            }
            else if (msg.GetType() == typeof(GotoTargetsRequest))
            {
                var res = new GotoTargetsResponse();
                res.request_seq = msg.seq;
                res.command = (msg as GotoTargetsRequest).command;
                res.success = false;
                ProtocolHelper.SendResponse(res);

            }
            else if (msg.GetType() == typeof(PauseRequest))
            {
                Pause(msg as PauseRequest);

            }
            else if (msg.GetType() == typeof(ContinueRequest))
            {
                Continue(msg as ContinueRequest);

            }

            else if (msg.GetType() == typeof(EvaluateRequest))
            {
                Evaluate(msg as EvaluateRequest);

            }
            else if (msg.GetType() == typeof(RegistersRequest))
            {
                var res = new RegistersResponse();
                res.request_seq = msg.seq;
                res.command = (msg as RegistersRequest).command;

                res.body = new RegistersResponse.RegistersBody();

                // The register type is compared in upper case, so "csr" and "CSR" both select the
                // CSR list. Any other value returns the core registers.
                if ((msg as RegistersRequest).arguments.type.ToUpper() == "CSR")
                {
                    res.body.registers = debugger_info.UpdateCSR();
                }
                else
                {
                    res.body.registers = debugger_info.UpdateRegisters();
                }
                res.success = true;

                ProtocolHelper.SendResponse(res);

            }
            else if (msg.GetType() == typeof(SetRegisterRequest))
            {
                SetRegisterResponse response = new SetRegisterResponse();
                response.request_seq = msg.seq;
                response.command = (msg as SetRegisterRequest).command;

                response.body = new SetRegisterResponse.valueBody();

                // The value is parsed as hexadecimal into a 32-bit unsigned number and passed on
                // as its BitConverter bytes. On a little-endian host, "12345678" is written as 78
                // 56 34 12. A value that does not fit 32 bits throws here.
                uint hexdata = Convert.ToUInt32((msg as SetRegisterRequest).arguments.value, 16);
                int ret = debugger.WriteRegister((msg as SetRegisterRequest).arguments.address, BitConverter.GetBytes(hexdata));
                if (ret == iConstants.S_OK)
                {
                    response.body.flag = true;
                    response.success = true;

                }
                else
                {
                    response.body.flag = false;
                    response.success = false;

                }

                ProtocolHelper.SendResponse(response);
            }
            else if (msg.GetType() == typeof(SetPeriRegisterRequest))
            {
                SetPeriRegisterResponse response = new SetPeriRegisterResponse();
                SetPeriRegisterRequest request = msg as SetPeriRegisterRequest;
                response.request_seq = msg.seq;
                response.command = request.command;
                response.body = new SetPeriRegisterResponse.valueBody();

                int addr = request.arguments.address;
                // The data is parsed as hexadecimal, but only its low byte is written to the
                // target. For example, "1FF" writes the single byte 0xFF.
                int value = Convert.ToInt32(request.arguments.data, 16);

                int ret = debugger.WriteMemory((uint)addr, new byte[] { (byte)value });
                if (ret == iConstants.S_OK)
                {
                    response.body.flag = true;
                    response.success = true;
                }
                else
                {
                    response.body.flag = false;
                    response.success = false;
                }

                ProtocolHelper.SendResponse(response);
            }
            else if (msg.GetType() == typeof(DisassembleRequest))
            {
                var res = new DisassembleResponse();
                res.request_seq = msg.seq;
                res.command = (msg as DisassembleRequest).command;

                res.body = new DisassembleResponse.Disassemblebody();
                int line_no;
                // The disassembly view's text is the content of the source found for the requested
                // line. Only an empty string from GetDisassemblyContent is reported as success
                // false.
                var content = GetDisassemblyContent((msg as DisassembleRequest).arguments, out line_no);
                if (content != "")
                {
                    res.body.content = content;
                    res.body.line = line_no;

                    res.success = true;
                }
                else
                {
                    res.success = false;
                }
                ProtocolHelper.SendResponse(res);

            }
            else if (msg.GetType() == typeof(SetCommonInfoRequest))
            {
                var res = new Response();
                res.request_seq = msg.seq;
                res.command = (msg as SetCommonInfoRequest).command;
                // The response always reports success, and the body carries the boolean result
                // from SetCommonInfo.
                res.body = SetCommonInfo((msg as SetCommonInfoRequest).arguments as Newtonsoft.Json.Linq.JObject);
                res.success = true;
                ProtocolHelper.SendResponse(res);
            }
            else if (msg.GetType() == typeof(SourceRequest))
            {
                SourceRequest request = msg as SourceRequest;
                var res = new SourceResponse();
                res.request_seq = msg.seq;
                res.command = request.command;
                // A source with an empty path is refused. Otherwise the content is looked up by
                // sourceReference alone.
                if (request.arguments.source != null && request.arguments.source.path == "")
                {
                    res.success = false;

                }
                else
                {
                    res.body = new SourceResponse.Sourcebody();
                    res.body.content = GetSourceContent(request);
                    res.success = true;

                }

                ProtocolHelper.SendResponse(res);


            }
            else if (msg.GetType() == typeof(ReadMemoryRequest))
            {
                ReadMemoryResponse res = new ReadMemoryResponse();
                res.request_seq = msg.seq;
                res.command = (msg as ReadMemoryRequest).command;
                res.body = new ReadMemoryResponse.ReadMemorybody();
                // The address is echoed as lowercase hex without a prefix; an offset of 4096
                // becomes "1000".
                res.body.address = Convert.ToString((msg as ReadMemoryRequest).arguments.offset, 16);
                res.body.data = GetMemoryContent((msg as ReadMemoryRequest).arguments.offset, (msg as ReadMemoryRequest).arguments.count);
                res.success = true;
                ProtocolHelper.SendResponse(res);
            }
            else if (msg.GetType() == typeof(WriteMemoryRequest))
            {
                Response res = new Response();
                res.seq = msg.seq;
                res.request_seq = msg.seq;
                res.command = (msg as WriteMemoryRequest).command;
                res.body = WriteMemory((msg as WriteMemoryRequest).arguments);
                res.success = true;
                ProtocolHelper.SendResponse(res);

            }
            else if (msg.GetType() == typeof(SelectionRequest))
            {
                // Stores the client's choice before waking LaunchDevice, so the launch thread
                // reads the new value after its WaitOne returns.
                selection = (msg as SelectionRequest).arguments as string;
                queryselection.Set();
                var res = new Response();
                res.seq = msg.seq;
                res.request_seq = msg.seq;
                res.command = (msg as SelectionRequest).command;

                res.success = true;
                ProtocolHelper.SendResponse(res);
            }
            else if (msg.GetType() == typeof(SetVariableRequest))
            {
                SetVariableArguments args = (msg as SetVariableRequest).arguments;
                string symbolname;
                // References 1, 2 and 3 are the Locals, Globals and Global Statics scopes from
                // GetScopes.
                if (args.VariablesReference == 1 || args.VariablesReference == 2 || args.VariablesReference == 3)
                {
                    symbolname = args.name;
                }
                else
                {
                    // Locals, globals and file statics are set by plain name. Children of an
                    // expanded symbol use its full name, then ".", then the member name.
                    symbolname = debugger_info.VarRefDict[args.VariablesReference].FullName + "." + args.name;

                }
                SetVariableResponse res = new SetVariableResponse();
                res.seq = msg.seq;
                res.request_seq = msg.seq;
                res.command = (msg as SetVariableRequest).command;
                // After a successful write, the symbol is read back, so the client shows the value
                // and type as the debugger now reports them rather than the text that was sent.
                if (debugger.SetSymbolInfo(symbolname, args.value, 10) == 0)
                {
                    if (debugger.GetSymbolInfo(symbolname, out SymbolInfo symbolInfo) == 0)
                    {
                        res.body = new SetVariableResponse.SetVariablebody();
                        res.body.value = symbolInfo.Value;
                        res.body.type = symbolInfo.Type;

                        res.success = true;
                    }
                    else
                    {

                        res.success = false;

                    }
                }
                else
                {

                    res.success = false;

                }
                ProtocolHelper.SendResponse(res);

            }
            else if (msg.GetType() == typeof(DisconnectRequest))
            {
                var res = new Response();
                res.seq = msg.seq;
                res.request_seq = msg.seq;
                res.command = (msg as DisconnectRequest).command;
                res.success = true;
                // Exceptions from Terminate are swallowed so the session state is still cleared
                // and the response is still sent.
                try
                {
                    debugger.Terminate();
                }
                catch
                {

                }
                debugger_info.Clear();
                ProtocolHelper.SendResponse(res);
                // On restart the process stays alive. The instruction-step mode and all recorded
                // breakpoints are dropped, and ProtocolHelper.RebindFlag is raised. Without
                // restart, the process exits one second after the response.
                if ((msg as DisconnectRequest).arguments.restart)
                {

                    instruction_step = false;
                    breakpointManager = new BreakpointManager();
                    ProtocolHelper.RebindFlag = true;
                    Thread.Sleep(1000);
                }
                else
                {
                    Thread.Sleep(1000);
                    Environment.Exit(0);
                }

            }
            else if (msg.GetType() == typeof(RestartRequest))
            {
                var res = new RestartResponse();
                res.seq = msg.seq;
                res.request_seq = msg.seq;
                res.command = (msg as RestartRequest).command;
                res.success = true;
                ProtocolHelper.SendResponse(res);
            }
            else if (msg.GetType() == typeof(ResetRequest))
            {
                Reset(msg as ResetRequest);
            }
            else if (msg.GetType() == typeof(ConditionBreakpointRequest))
            {
                ConditionBreakpoint(msg as ConditionBreakpointRequest);

            }
            else if (msg.GetType() == typeof(DataWatchPointRequest))
            {
                DataWatchPoint(msg as DataWatchPointRequest);

            }
        }

        bool is_refreshing = false;

        bool is_running = false;

        /// <summary>
        /// Wraps a failed response as an ErrorResponse that keeps its request_seq, command and
        /// message. Evaluate uses it when a symbol cannot be read.
        /// </summary>
        void SendErrorResponse(Response res)
        {
            var err = new ErrorResponse();
            err.body = new ErrorResponse.Errorbody();
            err.success = false;
            err.request_seq = res.request_seq;
            err.message = res.message;
            err.command = res.command;
            ProtocolHelper.SendResponse(err);
        }

        void Initialize(InitializeRequest request)
        {
            var response = new InitializeResponse();
            response.request_seq = request.seq;
            response.command = request.command;
            // Only the adapter id "esdbg" is accepted. Any other id gets a failed response with a
            // localized message and no capabilities.
            if (request.arguments.adapterID != "esdbg")
            {
                response.success = false;
                response.message = Program.Resource.GetString("clientIDError");
                ProtocolHelper.SendResponse(response);
            }
            else
            {
                response.success = true;
                response.body = new Capabilities();
                response.body.supportsRestartRequest = false;
                response.body.supportsFunctionBreakpoints = false;
                response.body.supportsEvaluateForHovers = true;
                response.body.supportsDataBreakpoints = true;
                response.body.supportsConditionalBreakpoints = false;
                response.body.supportsGotoTargetsRequest = true;
                response.body.supportsTerminateRequest = false;
                response.body.supportsSetExpression = true;
                response.body.supportsSetVariable = true;
                response.body.supportsValueFormattingOptions = true;
                response.body.supportsReadMemoryRequest = true;
                response.body.supportsDisassembleRequest = true;
                response.body.supportsGotoTargetsRequest = true;
                ProtocolHelper.SendResponse(response);
            }

        }

        /// <summary>
        /// Sends the DAP initialized event. Launch calls it only after a successful launch.
        /// </summary>
        void Initialized()
        {
            SendInitializedEvent();
        }

        void Cancel()
        {

        }


        /// <summary>
        /// Only one key is handled per call. If "instructionStep" is present, "varFormat" in the
        /// same object is ignored. Returns false when neither key is present or when the debugger
        /// rejects the format.
        /// </summary>
        bool SetCommonInfo(Newtonsoft.Json.Linq.JObject info)
        {
            if (info.TryGetValue("instructionStep", out Newtonsoft.Json.Linq.JToken token))
            {
                instruction_step = (bool)info["instructionStep"];
                return true;
            }
            else if (info.TryGetValue("varFormat", out token))
            {
                VarFormat vf;
                // Only the exact text "hex" selects hex display. Any other value falls back to the
                // normal format.
                if (info["varFormat"].ToString() == "hex")
                {
                    vf = VarFormat.VarFormat_hex;
                }
                else
                {
                    vf = VarFormat.VarFormat_Normal;
                }
                if (debugger.SetVarFormat(vf) == iConstants.S_OK)
                {
                    // After the format changes, stopped and memoryUpdated events make the client
                    // fetch variables and memory again in the new format.
                    SendStoppedEvent();
                    SendUpdateMemoryEvent();
                    return true;
                }
            }
            return false;
        }



        /// <summary>
        /// Copies the launch arguments' metadata into dest, converting JSON value types first.
        /// "OperationSetting" is narrowed to a byte, other integers (parsed as long) to int, and
        /// nested objects become Dictionary&lt;string, int&gt;. Any other value is stored as it is.
        /// </summary>
        void SetMetadata(Dictionary<string, object> src, IESDebugger.Metadata dest)
        {
            foreach (var keyvaluepair in src)
            {
                if (keyvaluepair.Key == "OperationSetting")
                {
                    dest.SetMetadata(keyvaluepair.Key, (byte)(long)keyvaluepair.Value);
                }
                else if (keyvaluepair.Value.GetType() == typeof(long))
                {
                    // The narrowing matters later: ApplyChipInfo unboxes "DebuggerType" with a
                    // plain (int) cast, which would throw on a boxed long.
                    dest.SetMetadata(keyvaluepair.Key, (int)(long)keyvaluepair.Value);
                }
                else if (keyvaluepair.Value.GetType() == typeof(Newtonsoft.Json.Linq.JObject))
                {
                    Newtonsoft.Json.Linq.JObject jb = keyvaluepair.Value as Newtonsoft.Json.Linq.JObject;
                    var dic = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, int>>(jb.ToString());
                    dest.SetMetadata(keyvaluepair.Key, dic);
                }

                else
                {
                    dest.SetMetadata(keyvaluepair.Key, keyvaluepair.Value);
                }

            }
        }

        /// <summary>
        /// Reports the launch result and sends the initialized event only on success, so
        /// configuration requests follow an opened probe that has halted after its reset.
        /// </summary>
        void Launch(LaunchRequest request)
        {
            // Runs on the thread started by MessageProc, so the response and the initialized event
            // are sent from that thread.
            var response = new LaunchResponse();
            response.request_seq = request.seq;
            response.command = request.command;
         
            IESDebugger.Metadata imetadata = new IESDebugger.Metadata();

            string msg = "";
          
            // Clears a signal left by an earlier stop, so the WaitOne below returns only for a
            // stop that comes after this launch.
            reset_stopped.Reset();
            int ret = LaunchDevice(imetadata, request.arguments, out debugger);
            if (ret == iConstants.S_OK)
            {
                // The breakpoint manager gets the new debugger before any setBreakpoints request
                // can follow the initialized event.
                breakpointManager.debugger = debugger;
                // The launch is answered once the reset's stop is reported: until then the chip
                // counts as terminated, and a breakpoint set then would wait for the next reset.
                reset_stopped.WaitOne();
            }
            else
            {
                response.success = false;

                msg = iConstants.Message(ret);
                string debugger_msg = "";
                if (debugger != null)
                {
                    debugger.GetMessageInfo(ret, out debugger_msg);
                }
                // debugger_msg holds the debugger's own text and goes to the log. The client sees the
                // generic message for ret.
                Utils.Instance.Logger.LogError(debugger_msg);
                response.message = Program.Resource.GetString("StartDeviceFailed") + msg;
                ProtocolHelper.SendResponse(response);
                return;
            }

            response.success = true;
            ProtocolHelper.SendResponse(response);
            // The initialized event follows the successful launch response and invites the client
            // to send breakpoints and configurationDone.
            Initialized();




        }
        Configuration.ChipConfig chip_config = new Configuration.ChipConfig();

        Configuration.DebugConfig debug_config = new Configuration.DebugConfig();
        
 
        object data_watchpoint = null;
        /// <summary>
        /// Creates, opens, initializes and resets the debugger in that order, and returns the first
        /// failing status. On every failure path the out parameter may still hold a created
        /// debugger, which Launch uses to get the error text.
        /// </summary>
        int LaunchDevice(IESDebugger.Metadata imetadata, LaunchRequestArguments args, out IESDebugger.IDebugProcess debugger)
        {
            debugger = null;
            try
            {
                // create debugger
                int type = (int)(long)args.metadatas["DebuggerType"];


                // Only DebuggerType 32 creates a debugger here, and it shares this server's Log
                // with the debugger's singleton instance. Every other type returns
                // E_UNKNOWNCHIPTYPE before any metadata is built.
                switch (type)
                {

                    case 32:
                        debugger = new draleLia.iDebugger32.DebugProcessControl();
                        draleLia.iDebugger32.DebugProcessControl.Instance.Logger = logger;
                        break;




                    default:

                        return iConstants.E_UNKNOWNCHIPTYPE;
                }
                // The client's metadata is copied first, because ApplyChipInfo reads ChipName,
                // DebuggerType, HexFile and ConfigWord from it and adds the chip-derived entries
                // on top.
                SetMetadata(args.metadatas, imetadata);
                imetadata.SetMetadata("MemoryCallback", (OnMemoryCallback)memory_call_back);
                imetadata.SetMetadata("TargetFile", debug_config.TargetFile);
                ApplyChipInfo(imetadata);

                imetadata.GetMetadata("DataWatchPoint", ref data_watchpoint);

                // The progress delegate is added after ApplyChipInfo, so a device search or
                // firmware step that reports progress can reach the client.
                imetadata.SetMetadata("ProgressCallback", progress_callback);

                // search device          
                IESDebugger.IDeviceProcess debug_device = debugger;
                // The search fails when the call fails, when it returns no devices, or when it
                // returns a single device with an empty name.
                int ret = debug_device.GetDeviceInfo(imetadata, out var deviceinfos);
                if (!Succeed(ret) || deviceinfos.Length == 0 || (deviceinfos.Length == 1 && deviceinfos[0].Name == ""))
                {
                    logger.LogError2(iConstants.Message(ret));

                    return iConstants.E_SEARCHDEVICEFAILED;
                }
                //open device
                bool opened = false;
                if (deviceinfos != null)
                {
                    // A single result is selected outright. With several results, a device
                    // remembered from an earlier launch is kept only if the search still finds it.
                    if (deviceinfos.Length == 1)
                    {
                        connected_deviceinfo = deviceinfos[0];
                    }
                    // At most two rounds. In round one, the remembered or single device is opened
                    // if possible; otherwise the client is asked to choose. Round two only tries
                    // to open that choice. For example, with two devices and none remembered,
                    // round one asks, and round two opens the chosen one.
                    for (int loop_count = 2; loop_count > 0; loop_count--)
                    {
                        if (connected_deviceinfo != null && deviceinfos.Contains(connected_deviceinfo, device_compare))
                        {
                            ret = debug_device.Open(connected_deviceinfo);
                            if (DebugServerConsole.DebugServer.Succeed(ret))
                            {
                                opened = true;
                                break;
                            }
                            else
                            {
                                // A failed open forgets the device, so the client is asked instead
                                // of the same device being retried.
                                connected_deviceinfo = null;
                            }
                        }

                        if (loop_count > 1)
                        {
                            Event arg = new Event();
                            arg.EventType = "querySelection";
                            arg.seq = 0;
                            Dictionary<string, object> Body = new Dictionary<string, object>();
                            List<string> pList = new List<string>();
                            foreach (var item in deviceinfos)
                            {
                                pList.Add(item.Name);
                            }
                            Body.Add("message", Program.Resource.GetString("SelectDevice"));
                            Body.Add("options", pList.ToArray());
                            arg.body = Body;
                            ProtocolHelper.SendResponse(arg);

                            // Reset before sending nothing stale releases the wait. The event is
                            // reset and then waited on, and only a SelectionRequest received after
                            // this point sets it.
                            queryselection.Reset();
                            queryselection.WaitOne();
                            // Cancelling closes the device handle and ends the launch with
                            // S_USERCANCEL rather than an error code.
                            if (selection == "UserCancel")
                            {
                                debug_device.Close();
                                user_cancel = false;
                                return iConstants.S_USERCANCEL;
                            }

                            // If the returned name matches no device, connected_deviceinfo stays
                            // null, round two opens nothing, and the launch ends with
                            // E_OPENDEVICEFAILED.
                            foreach (var info in deviceinfos)
                            {
                                if (info.Name == selection)
                                {
                                    connected_deviceinfo = info;
                                    break;
                                }
                            }
                        }
                    }

                }
                else
                {
                    return iConstants.S_FALSE;
                }

                if (!opened)
                {
                    logger.LogError2(iConstants.Message(ret));
                    return iConstants.E_OPENDEVICEFAILED;
                }




                // initialize
                ret = debug_device.Initialize(imetadata);

                if (!Succeed(ret))
                {
                    logger.LogError2(iConstants.Message(ret));
                    return ret;
                }

                debugger = (IESDebugger.IDebugProcess)debug_device;

                // The stop callback is registered here. From now on, on_call_back may run on the
                // debugger's side at any stop.
                ret = debugger.Initialize(imetadata, oncallback);

                if (!Succeed(ret))
                {
                    logger.LogError2(iConstants.Message(ret));
                    return ret;
                }
                //set ConditionBreakpoint
                object condition_bk = null;
                // A non-empty condition from the launch metadata is stored again with all spaces
                // removed and pushed to the debugger. A failure there ends the launch with the
                // debugger's status.
                imetadata.GetMetadata("ConditionBreakpoint", ref condition_bk);
                var condition_breakpoint = condition_bk as string;
                if (condition_bk != null && condition_breakpoint != "")
                {
                    condition_breakpoint = condition_breakpoint.Replace(" ", "");
                    imetadata.SetMetadata("ConditionBreakpoint", condition_breakpoint);
                    var ret2 = debugger.SetMetadata(imetadata);
                    if (ret2 != 0)
                    {
                        logger.LogError2(Program.Resource.GetString("SetConditionBreakpointFailed"));
                        return ret2;

                    }
                }


                if (type == 8)
                {
                    Thread.Sleep(100); //Somehow reset will failed if transmission is too fast

                    ret = debugger.Reset();
                }
                else
                {
                    ret = debugger.Reset();
                }

                if (!Succeed(ret))
                {
                    logger.LogError2(iConstants.Message(iConstants.S_FALSE));
                    return ret;
                }

                // The visualizer's valid address ranges are rebuilt on each successful launch from
                // the chip's ROM and RAM start addresses and sizes, so ranges from a previous chip
                // do not remain.
                DebugVisualizer.Utils.valid_addrs.Clear();

                DebugVisualizer.Utils.valid_addrs.Add(new Tuple<uint, int>(debug_config.RomStartAddress, debug_config.RomSize));
                DebugVisualizer.Utils.valid_addrs.Add(new Tuple<uint, int>(debug_config.RamStartAddress, (int)debug_config.RamSize));

                return iConstants.S_OK;
            }
            catch (Exception ex)
            {
                if (ex.Message.Contains("权限"))
                {

                }



                // Any exception during the launch, including a missing or mistyped metadata entry,
                // is reported as S_FALSE.
                return iConstants.S_FALSE;
            }

        }


        /// <summary>
        /// Loads the chip's configuration rows by ChipName and adds the derived entries to the
        /// metadata bag. It also fixes CurrentCoreType and the hardware breakpoint limit. It must
        /// run after the client's metadata has been copied in.
        /// </summary>
        private void ApplyChipInfo(IESDebugger.Metadata imetadata)
        {
            object tmp = null;
            imetadata.GetMetadata("ChipName", ref tmp);
            string chipname = tmp as string;
            debug_config.SetChipInfo(chipname);
            var c_info = chip_config.GetChipInfo(chipname);
            var ct_info = chip_config.GetChipTimingInfo(chipname);

            imetadata.GetMetadata("DebuggerType", ref tmp);
            int type = (int)tmp;
            imetadata.SetMetadata("RomSize", debug_config.RomSize);
            imetadata.SetMetadata("RamSize", debug_config.RamSize);
            // Column 8 of the chip info holds the processor name. It is stored as "Processor" and,
            // for types other than 8, decides between Cortex_M and RISCV.
            imetadata.SetMetadata("Processor", c_info[8]);
            if (type == 8)
            {
                imetadata.SetMetadata("DebugBit", c_info[10]);
                CurrentCoreType = CoreType.HRCC;
                imetadata.SetMetadata("TimingFile", debug_config.TimingFile);
                BreakpointManager.MaxHWBPNumber = Int32.Parse(c_info[3]);
                Dictionary<int, Tuple<int, int>> dic = new Dictionary<int, Tuple<int, int>>();
                foreach (var item in ct_info)
                {
                    // Timing entries whose column 4 holds two hex values separated by ";" become
                    // an address pair. For example, "1000;2000" gives (0x1000, 0x2000). Entries
                    // without ";" are skipped.
                    if (item.Value[4] != null && item.Value[4].Contains(";"))
                    {
                        var ra = item.Value[4].Split(';');
                        Tuple<int, int> tuple = new Tuple<int, int>(Convert.ToInt32(ra[0], 16), Convert.ToInt32(ra[1], 16));
                        dic.Add(item.Key, tuple);
                    }
                }
                imetadata.SetMetadata("TimingAddress", dic);

                imetadata.SetMetadata("ChipInfo", debug_config.ChipInfo);
                imetadata.SetMetadata("FirmVersion", debug_config.FirmVersionDict);
                imetadata.SetMetadata("EEPRomAddr", debug_config.EEPInfo.startaddr);
                imetadata.SetMetadata("EEPRomSize", debug_config.EEPInfo.size);
                imetadata.SetMetadata("EEPRomType", debug_config.EEPInfo.wordtype);
                imetadata.SetMetadata("PtrLength", debug_config.PtrLenth);
                imetadata.SetMetadata("BreakpointCount", debug_config.MaxBreakpoints);
                imetadata.SetMetadata("SFRRange", debug_config.SFRRanges);
                imetadata.SetMetadata("InstBits", c_info[15]);
            }
            else
            {
                // A processor name containing "Cortex" or "CORTEX" selects Cortex_M, and any other
                // name selects RISCV. This choice changes how IsComplexSymbol classifies
                // variables.
                if (c_info[8].Contains("Cortex") || c_info[8].Contains("CORTEX"))
                {
                    CurrentCoreType = CoreType.Cortex_M;
                }
                else
                {
                    CurrentCoreType = CoreType.RISCV;
                }

                // For these types the breakpoint limit is one less than column 3. For example, a
                // chip listing 4 allows 3 hardware breakpoints in BreakpointManager.
                BreakpointManager.MaxHWBPNumber = Int32.Parse(c_info[3]) - 1;
                imetadata.GetMetadata("HexFile", ref tmp);
                string HexFile = tmp as string;
                // The ELF path is the hex file path with its extension changed; "out\app.hex"
                // gives "out\app.elf".
                imetadata.SetMetadata("ElfFile", Path.ChangeExtension(HexFile, ".elf"));
                imetadata.SetMetadata("ISPTiming", chip_config.GetISPTiming(chipname));
                // An empty column 40 stores LostPower as 0. Otherwise the column is parsed as a
                // decimal integer.
                if (c_info[40] == "")
                {
                    imetadata.SetMetadata("LostPower", 0);
                }
                else
                {
                    imetadata.SetMetadata("LostPower", Int32.Parse(c_info[40]));
                }
                imetadata.SetMetadata("FirmwareFile", debug_config.StartUpPath + "\\..\\Configure\\Times\\LINKV2\\Update.hex");

                imetadata.SetMetadata("TimingFile", debug_config.TimingFile[1538]);
                imetadata.SetMetadata("ChipInfo", debug_config.ChipInfo[1538]);
                imetadata.SetMetadata("FirmwareVer", debug_config.FirmVersionDict[1538]);

                imetadata.SetMetadata("TimingIndex", ct_info[1538][2]);
                imetadata.SetMetadata("TimingVer", ct_info[1538][3]);

                // Columns 29 and 30 are parsed as hex. The start value is stored under both
                // "ConfigStartAddr" and "ConfigStart".
                imetadata.SetMetadata("ConfigStartAddr", Convert.ToUInt32(c_info[29], 16));
                imetadata.SetMetadata("ConfigStart", Convert.ToUInt32(c_info[29], 16));
                imetadata.SetMetadata("ConfigSize", Convert.ToUInt32(c_info[30], 16));


                imetadata.SetMetadata("EncryptAddress", Convert.ToUInt32(c_info[32], 16));
                imetadata.SetMetadata("EncryptWord", Convert.ToUInt32(c_info[33], 16));

                imetadata.SetMetadata("ChipIDAddress", Convert.ToUInt32(c_info[34], 16));
                imetadata.SetMetadata("ChipIDWord", Convert.ToUInt32(c_info[35], 16));
                imetadata.SetMetadata("MaxPoint", debug_config.MaxBreakpoints);


                imetadata.GetMetadata("ConfigWord", ref tmp);
                string str = tmp as string;
                string config_value = "";

                // Reverses the byte order inside each 8-character hex group of the config word;
                // "11223344" becomes "44332211". Characters beyond the last full group of 8 are
                // dropped.
                for (int i = 0; i < str.Length / 8; i++)
                {
                    for (int j = 3; j >= 0; j--)
                    {
                        config_value += str.Substring(i * 8 + j * 2, 2);
                    }
                }

                imetadata.SetMetadata("ConfigWord", config_value);
                imetadata.SetMetadata("DebugBit", c_info[10]);


                // "SepcialDebugEnable" is set only when column 39 is not empty, so the key is
                // absent for chips without that entry.
                if (c_info[39] != "")
                {
                    imetadata.SetMetadata("SepcialDebugEnable", c_info[39]);

                }
                var iapinfo = chip_config.GetIapInfo(chipname);


                imetadata.SetMetadata("IAP", iapinfo.name);

                // The GDB server path points to BlocksReady.exe in the same folder as this
                // assembly.
                imetadata.SetMetadata("GDBServerPath",Path.Combine(Path.GetDirectoryName(GetType().Assembly.Location),"BlocksReady.exe"));

            }



            // tmp is reused, so a missing CoreRegList or CSRList entry leaves the previous value
            // in tmp, and the "as" cast then yields null unless that value was itself such a
            // dictionary.
            imetadata.GetMetadata("CoreRegList", ref tmp);
            var core_reglist = tmp as Dictionary<string, int>;
            imetadata.GetMetadata("CSRList", ref tmp);
            var csr_reglist = tmp as Dictionary<string, int>;


            // This is the field, and it already holds the new debugger, because LaunchDevice's out
            // parameter is bound to it.
            debugger_info.SetDebugger(debugger, CurrentCoreType, core_reglist, csr_reglist);
        }

        void memory_call_back()
        {


        }

        /// <summary>
        /// Check operation
        /// </summary>
        /// <param name="code"></param>
        /// <returns></returns>
        public static bool Succeed(int code)
        {
            // Only a code of exactly zero counts as success. Every non-zero status, whatever its
            // sign, is treated as failure.
            return code == 0;
        }

        void Attach()
        {

        }

        void SetExceptionBreakpoints()
        {

        }

        void ConfigurationDone()
        {
            // Signals the launching event after the configurationDone response has been sent.
            launching.Set();
        }

        /// <summary>
        /// Starts a step over, or an instruction step over when instruction_step is set. The
        /// response only confirms that the step started; the stop arrives later through
        /// on_call_back.
        /// </summary>
        void Next(NextRequest request)
        {
            var response = new NextResponse();
            response.request_seq = request.seq;
            response.command = request.command;

            var step_type = IESDebugger.StepType.ST_StepOver;

            if (instruction_step)
            {
                step_type = IESDebugger.StepType.ST_StepInstructionOver;
            }

            // Held across the step call, so a concurrent variables request in MessageProc waits
            // until the step has been issued.
            lock (debugger_lock)
            {
                var ret = debugger.Step(step_type);

                if (ret == iConstants.S_OK)
                {
                    // Marks the target as running, so GetMemoryContent returns an empty string
                    // until on_call_back clears the flag.
                    is_running = true;


                    response.success = true;
                  
                    Utils.Instance.Logger.LogDebugMessage($"Step On {step_type}");

                    ProtocolHelper.SendResponse(response);
                }
                else
                {
                    response.success = false;
                    response.message = Program.Resource.GetString("E_STEPOVER");
                    // The debugger's own text for the failure goes to the log, while the client
                    // sees the localized E_STEPOVER message.
                    debugger.GetMessageInfo(ret, out var msg);
                    Utils.Instance.Logger.LogError(msg);
                    ProtocolHelper.SendResponse(response);
                }
            }



        }

        /// <summary>
        /// Called only from StepInThread after its single-step guard and refresh wait. It picks the
        /// instruction-level step-in when instruction_step is set.
        /// </summary>
        void StepIn(StepInRequest request)
        {
            var response = new StepInResponse();
            response.request_seq = request.seq;
            response.command = request.command;

            var step_type = IESDebugger.StepType.ST_StepIn;

            if (instruction_step)
            {
                step_type = IESDebugger.StepType.ST_StepInstructionIn;
            }

            lock (debugger_lock)
            {
                var ret = debugger.Step(step_type);

                if (ret == iConstants.S_OK)
                {
                    is_running = true;
                  
                    response.success = true;
                   
                    Utils.Instance.Logger.LogDebugMessage($"Step On {step_type}");

                    ProtocolHelper.SendResponse(response);
                }
                else
                {
                    response.success = false;
                    response.message = Program.Resource.GetString("E_STEPIN");

                    debugger.GetMessageInfo(ret, out string message);
                    Utils.Instance.Logger.LogError(message);
                    ProtocolHelper.SendResponse(response);
                }
            }



        }

        /// <summary>
        /// Works like Next with the step-out types, but it is called directly on the message
        /// thread.
        /// </summary>
        void StepOut(StepOutRequest request)
        {
            var response = new StepOutResponse();
            response.request_seq = request.seq;
            response.command = request.command;

            var step_type = IESDebugger.StepType.ST_StepOut;

            if (instruction_step)
            {
                step_type = IESDebugger.StepType.ST_StepInstructionOut;
            }
           
            var ret = debugger.Step(step_type);

            if (ret == iConstants.S_OK)
            {
                is_running = true;
                response.success = true;
                Utils.Instance.Logger.LogDebugMessage($"Step On {step_type}");
                ProtocolHelper.SendResponse(response);
            }
            else
            {
                response.success = false;
                response.message = Program.Resource.GetString("E_STEPOUT");
                debugger.GetMessageInfo(ret, out var msg);
                Utils.Instance.Logger.LogError(msg);
                ProtocolHelper.SendResponse(response);
            }




        }

        /// <summary>
        /// Asks the debugger to break. The response reflects only whether the request was accepted;
        /// the stopped event comes from on_call_back.
        /// </summary>
        void Pause(PauseRequest request)
        {

            var response = new PauseResponse();
            response.request_seq = request.seq;
            response.command = request.command;

            var ret = debugger.CauseBreak();

            if (ret == iConstants.S_OK)
            {
                response.success = true;

                ProtocolHelper.SendResponse(response);
            }
            else
            {
                response.success = false;

                ProtocolHelper.SendResponse(response);
            }

        }

        /// <summary>
        /// Resumes execution and marks the target as running. A failed Execute returns success
        /// false with no message.
        /// </summary>
        void Continue(ContinueRequest request)
        {
            var response = new ContinueResponse();
            response.request_seq = request.seq;
            response.command = request.command;

            var ret = debugger.Execute();

            if (ret == iConstants.S_OK)
            {

                is_running = true;

                response.success = true;

                ProtocolHelper.SendResponse(response);
            }
            else
            {
                response.success = false;
                ProtocolHelper.SendResponse(response);
            }

        }

        void Reset(ResetRequest request)
        {
            var response = new ResetResponse();
            response.request_seq = request.seq;
            response.command = request.command;
            // The debugger singleton's VirtualStep is set to VST_reset before the reset call,
            // whether or not the reset then succeeds.
            draleLia.iDebugger32.DebugProcessControl.Instance.VirtualStep = VirtualStepType.VST_reset;

            int ret = debugger.Reset();
            if (ret == iConstants.S_OK)
            {
                // Success and failure are both written to the log; on failure the debugger's
                // message for the status is logged.
                logger.LogMessage("复位成功");
                response.success = true;
                ProtocolHelper.SendResponse(response);
            }
            else
            {
                debugger.GetMessageInfo(ret, out var msg);
                logger.LogMessage(msg);
                response.success = false;
                ProtocolHelper.SendResponse(response);

            }

        }

        /// <summary>
        /// Sends a condition breakpoint and, optionally, the interrupt setting to the running
        /// debugger through a fresh Metadata bag.
        /// </summary>
        void ConditionBreakpoint(ConditionBreakpointRequest request)
        {

            ConditionBreakpointResponse response = new ConditionBreakpointResponse();
            response.request_seq = request.seq;
            response.command = request.command;
            var interruptState = request.arguments.interruptState;
            var metadata = new IESDebugger.Metadata();
            // Only "SkipInterrupt" and "DebugInterrupt" set the flag. Any other value leaves
            // "DebugInterrupt" out of the metadata.
            if (interruptState == "SkipInterrupt")
            {
                metadata.SetMetadata("DebugInterrupt", false);

            }
            else if (interruptState == "DebugInterrupt")
            {
                metadata.SetMetadata("DebugInterrupt", true);

            }
            // All spaces are removed before the condition is sent, the same rule LaunchDevice
            // applies to a launch-time condition.
            request.arguments.conditionbksConfig = request.arguments.conditionbksConfig.Replace(" ", "");
            metadata.SetMetadata("ConditionBreakpoint", request.arguments.conditionbksConfig);

            var ret = debugger.SetMetadata(metadata);
            if (ret == 0)
            {

                response.success = true;
                ProtocolHelper.SendResponse(response);
            }
            else
            {
                response.success = false;
                response.message = Program.Resource.GetString("SetConditionBreakpointFailed");
                debugger.GetMessageInfo(ret, out var msg);
                Utils.Instance.Logger.LogError(msg);
                ProtocolHelper.SendResponse(response);
            }
        }

        /// <summary>
        /// Programs the two DWT comparators listed below through plain memory writes to the
        /// register addresses named in the code. A null argument list only clears byte 3 of the
        /// value read from demcrAddr. The response reports success whatever the writes return.
        /// </summary>
        void DataWatchPoint(DataWatchPointRequest request)
        {
            DataWatchPointResponse response = new DataWatchPointResponse();
            response.request_seq = request.seq;
            response.command = request.command;

            var  addrStr = "0xE000EDFC";
            var demcrAddr = int.Parse(addrStr.Substring(2), System.Globalization.NumberStyles.HexNumber);
            // ReadMemory returns a dictionary keyed by start address, so the four bytes are
            // reached as data[demcrAddr].
            debugger.ReadMemory((uint)demcrAddr, 4, out var data);
            if (request.arguments == null)
            {
                //set DEMCR.TRCENA = 0;
                data[(uint)demcrAddr][3] = 0x00;
                debugger.WriteMemory((uint)demcrAddr, data[(uint)demcrAddr]);
                // Disable all data watch point
            }
            else
            {
                // Byte 3 of the word read from demcrAddr is cleared and written back, and the same
                // buffer is reused below.
                data[(uint)demcrAddr][3] = 0x00;
                debugger.WriteMemory((uint)demcrAddr, data[(uint)demcrAddr]);

                //set DEMCR.TRCENA = 1;
                uint dwtEnMask = (uint)0b00000001 << 24;
                uint oldValue = BitConverter.ToUInt32(data[(uint)demcrAddr], 0);
                uint newValue = oldValue | dwtEnMask;
                byte[] newvaluebyte = BitConverter.GetBytes(newValue);
                debugger.WriteMemory((uint)demcrAddr, newvaluebyte);

                // Entry i of the request programs comparator i of the two-entry dwt array, so the
                // first watchpoint uses comparator 0 and the second uses comparator 1.
                for (int i = 0; i < request.arguments.Length; i++)
                {
                    string compAddress = request.arguments[i].compAddress;
                    int size = request.arguments[i].size;
                    uint func = request.arguments[i].func;

                    #region dwt register
                    string dwtComp0AddrStr = "0xE0001020";
                    int dwtComp0AddrNum = int.Parse(dwtComp0AddrStr.Substring(2), System.Globalization.NumberStyles.HexNumber);
                    string dwtMask0AddrStr = "0xE0001024";
                    int dwtMask0AddrNum = int.Parse(dwtMask0AddrStr.Substring(2), System.Globalization.NumberStyles.HexNumber);
                    string dwtFunc0AddrStr = "0xE0001028";
                    int dwtFunc0AddrNum = int.Parse(dwtFunc0AddrStr.Substring(2), System.Globalization.NumberStyles.HexNumber);
                    DWT dwt0 = new DWT();
                    dwt0.compAddress = dwtComp0AddrNum;
                    dwt0.maskAddr = dwtMask0AddrNum;
                    dwt0.funcAddr = dwtFunc0AddrNum;

                    string dwtComp1AddrStr = "0xE0001030";
                    int dwtComp1AddrNum = int.Parse(dwtComp1AddrStr.Substring(2), System.Globalization.NumberStyles.HexNumber);
                    string dwtMask1AddrStr = "0xE0001034";
                    int dwtMask1AddrNum = int.Parse(dwtMask1AddrStr.Substring(2), System.Globalization.NumberStyles.HexNumber);
                    string dwtFunc1AddrStr = "0xE0001038";
                    int dwtFunc1AddrNum = int.Parse(dwtFunc1AddrStr.Substring(2), System.Globalization.NumberStyles.HexNumber);
                    DWT dwt1 = new DWT();
                    dwt1.compAddress = dwtComp1AddrNum;
                    dwt1.maskAddr = dwtMask1AddrNum;
                    dwt1.funcAddr = dwtFunc1AddrNum;
                    DWT[] dwt = new DWT[2] { dwt0, dwt1 };
                    #endregion

                    #region calculate the mask value
                    // The address is parsed as hex, and the watched range is base through base +
                    // size - 1.
                    uint baseAddress = Convert.ToUInt32(compAddress, 16);
                    uint endAddress = baseAddress + ((uint)size - 1);
                    byte[] baseAddressByteArr = BitConverter.GetBytes(baseAddress);
                    byte[] endAddressByteArr = BitConverter.GetBytes(endAddress);
                    //the number of bit to be mask
                    int maskBitCount = 0;
                    string resultbaseAddress = Convert.ToString(baseAddressByteArr[0], 2).PadLeft(8, '0');
                    string resultendAddress = Convert.ToString(endAddressByteArr[0], 2).PadLeft(8, '0');
                    // Only the low address byte is compared. The mask width is the number of bits
                    // from the first differing bit down to bit 0. Example: base 0x20000100 with
                    // size 4 ends at 0x20000103; 00000000 and 00000011 first differ at index 6, so
                    // the width is 8 - 6 = 2. A size of 1 gives 0.
                    for (int bit = 0; bit < resultendAddress.Length; bit++)
                    {
                        if (resultendAddress[bit] != resultbaseAddress[bit])
                        {
                            maskBitCount = resultendAddress.Length - bit;
                            break;
                        }
                    }
                    #endregion
                    #region check the dr_Mask_BIT_ADDER whether is 0

                    debugger.ReadMemory((uint)dwt[1].funcAddr, 4, out var datafunc);
                    int resultvaluefunc = BitConverter.ToInt32(datafunc[(uint)(dwt[1].funcAddr)], 0);//convert byte[] to int17:16
                    // When only one watchpoint is requested and comparator 1's function register
                    // is non-zero, that register is set to 0, so a watchpoint left from an earlier
                    // request stops firing.
                    if (request.arguments.Length == 1 && resultvaluefunc != 0)
                    {
                        byte[] valuebyte = BitConverter.GetBytes(0);
                        debugger.WriteMemory((uint)dwt[1].funcAddr, valuebyte);
                    }
                    #endregion

                    byte[] maskBytes = BitConverter.GetBytes(maskBitCount);
                    byte[] funcBytes = BitConverter.GetBytes(func);
                    // Comparator, mask and function registers are written in that order. The
                    // function register is written last, after the address and mask are in place.
                    debugger.WriteMemory((uint)dwt[i].compAddress, baseAddressByteArr);
                    debugger.WriteMemory((uint)dwt[i].maskAddr, maskBytes);
                    debugger.WriteMemory((uint)dwt[i].funcAddr, funcBytes);
                }

            }
            response.success = true;
            ProtocolHelper.SendResponse(response);
        }

        /// <summary>
        /// Records which breakpoints are installed per file. It is replaced with a new instance
        /// when a disconnect asks for a restart.
        /// </summary>
        BreakpointManager breakpointManager = new BreakpointManager();


        /// <summary>
        /// Maps an upper-cased file name to the first spelling seen, so frames that name one file
        /// with different letter case report a single path.
        /// </summary>
        Dictionary<string, string> file_map = new Dictionary<string, string>();

        /// <summary>
        /// Brings one file's breakpoints in line with the requested list and returns one Breakpoint
        /// per entry, in request order. First, breakpoints no longer requested are removed from the
        /// debugger and the manager. Then each requested entry is checked against the manager and
        /// installed if needed.
        /// </summary>
        Breakpoint[] ApplyBreakpoints(string file, IESDebugger.BreakpointInfo[] break_list)
        {

            List<Breakpoint> bp_list = new List<Breakpoint>();

            if (!breakpointManager.stdin_bp_file.Contains(file))
            {
                breakpointManager.stdin_bp_file.Add(file);
            }

            List<Breakpoint> res = new List<Breakpoint>();


            var old_break_list = breakpointManager.GetBreakpointsByFile(file);

            // An old breakpoint counts as stale unless some new entry has the same type, line and
            // address. A line whose address changed is therefore removed and set again.
            for (int i = old_break_list.Count - 1; i >= 0; i--)
            {

                bool is_stale = true;

                var old_bk = old_break_list[i];

                foreach (var new_bk in break_list)
                {
                    if (new_bk.Type == old_bk.Type &&
                        new_bk.LineNo == old_bk.LineNo &&
                        new_bk.Address == old_bk.Address)
                    {
                        is_stale = false;
                        break;
                    }
                }

                if (is_stale)
                {
                    // The manager forgets the breakpoint only if the debugger removed it. After a
                    // failed removal the breakpoint stays recorded and is checked again on the
                    // next request for this file.
                    var ret = debugger.RemoveBreakpoint(old_bk);
                    if (ret == iConstants.S_OK)
                    {
                        breakpointManager.RemoveBreakpoint(file, old_bk);
                    }


                }



            }

            for (int i = 0; i < break_list.Count(); i++)    //create a list of breakpoints
            {

                // The status from FindBreakpoint selects the outcome: pool full and no matching PC
                // give unverified entries, an already matched breakpoint is verified without a new
                // debugger call, and S_OK installs the breakpoint.
                var result = breakpointManager.FindBreakpoint(file, break_list[i]);
                var bp = new Breakpoint();

                // The known Source from debugger_info is reused when one exists. Otherwise a bare
                // Source is built from the entry's path and file name.
                var source = debugger_info.GetSourceByPath(file);
                if (source != null)
                {
                    bp.source = source;
                }
                else
                {
                    bp.source = new Source();
                    bp.source.path = break_list[i].FileName;
                    bp.source.name = System.IO.Path.GetFileName(bp.source.path);
                }


                if (result == iConstants.S_BreakpointPoolFull)
                {

                    // The breakpoint id is the address, so every unmapped line reports id -1.
                    bp.id = break_list[i].Address;
                    bp.line = break_list[i].LineNo;
                    bp.verified = false;
                    bp.message = Program.Resource.GetString("S_BreakpointPoolFull");
                    res.Add(bp);
                    continue;


                }

                if (result == iConstants.S_NoMatchedPC)
                {

                    bp.id = break_list[i].Address;
                    bp.line = break_list[i].LineNo;
                    bp.verified = false;

                    bp.message = Program.Resource.GetString("S_NoMatchedPC");
                    res.Add(bp);
                    continue;



                }


                if (result == iConstants.S_BreakpointMatched)
                {

                    bp.id = break_list[i].Address;
                    bp.line = break_list[i].LineNo;
                    bp.verified = true;
                    res.Add(bp);
                    bp_list.Add(bp);

                    continue;
                }



                if (result == iConstants.S_OK)
                {
                    bp.id = break_list[i].Address;
                    bp.line = break_list[i].LineNo;

                    // The manager records the breakpoint only after the debugger accepted it, so a
                    // failed set is tried again on the next request.
                    int ret = debugger.SetBreakpoint(break_list[i]);
                    if (ret == iConstants.S_OK)
                    {
                        bp.verified = true;
                        res.Add(bp);
                        bp_list.Add(bp);
                        breakpointManager.AddBreakpoint(file, break_list[i]);
                    }
                    else
                    {

                        bp.verified = false;
                        string msg = "";
                        msg = iConstants.Message(ret);
                        bp.message = Program.Resource.GetString("SetBreakpointFailed") + ":" + msg;
                        res.Add(bp);
                    }

                    continue;

                }
                {
                    // Any other status from FindBreakpoint gives an unverified breakpoint with the
                    // generic failure message. It has no id or line set.
                    bp.verified = false;
                    bp.message = Program.Resource.GetString("SetBreakpointFailed");
                    res.Add(bp);
                }
            }

            return res.ToArray();
        }

        DAP.Thread[] GetThreads()
        {
            var thrds = new DAP.Thread[1];
            thrds[0] = new DAP.Thread() { id = 1, name = "thread 1" };
            return thrds;
        }

        void SendInitializedEvent()
        {
            var res = new InitializedEvent();
            res.seq = 0;
            ProtocolHelper.SendResponse(res);
        }

        /// <summary>
        /// Every stop is reported with reason "pause" on thread 1 with all threads stopped,
        /// whatever caused it.
        /// </summary>
        void SendStoppedEvent()
        {
            var res = new StoppedEvent();
            res.seq = 0;
            res.body = new StoppedEvent.Stoppedbody();
            res.body.reason = "pause";
            res.body.description = "Stopped";
            res.body.threadId = 1;
            res.body.preserveFocusHint = false;
            res.body.text = "Stopped";
            res.body.allThreadsStopped = true;
            ProtocolHelper.SendResponse(res);
        }


        /// <summary>
        /// Refreshes the frame list from the target and converts it to DAP frames, with frame ids
        /// equal to their index. As side effects it sends registersUpdated and clears
        /// is_refreshing. If an exception occurs, the array is returned as built so far, with later
        /// entries left null.
        /// </summary>
        StackFrame[] GetStackFrames()
        {
            debugger_info.UpdateStackFrames();
            var frames = new StackFrame[debugger_info.FrameList.Length];

            try
            {

                for (int i = 0; i < debugger_info.FrameList.Length; i++)
                {
                    // In instruction-step mode, the top frame's source and line come from its
                    // address, so the client can show the current instruction's location instead
                    // of the frame's source line.
                    if (i == 0 && instruction_step)
                    {
                        frames[i] = new StackFrame();
                        frames[i].id = i;
                        frames[i].column = 0;
                        frames[i].name = debugger_info.FrameList[i].Name;
                        frames[i].source = debugger_info.GetSourceAndLine(debugger_info.FrameList[i].Address, out frames[i].line);
                    }
                    else
                    {
                        frames[i] = new StackFrame();
                        frames[i].id = i;
                        frames[i].name = debugger_info.FrameList[i].Name;
                        frames[i].line = debugger_info.FrameList[i].LineNo;
                        frames[i].column = 0;
                        frames[i].source = new Source();

                        // The "HardFault Address" frame gets an empty file name, so its source
                        // path is empty.
                        if (debugger_info.FrameList[i].Name == "HardFault Address")
                        {
                            debugger_info.FrameList[i].FileName = "";
                        }

                        var upper = debugger_info.FrameList[i].FileName.ToUpper();
                        if (!file_map.ContainsKey(upper))
                        {
                            file_map.Add(upper, debugger_info.FrameList[i].FileName);
                        }
                        // Doubled backslashes in the stored spelling are collapsed;
                        // "C:\\src\\main.c" becomes "C:\src\main.c".
                        frames[i].source.path = file_map[upper].Replace("\\\\", "\\"); ;
                    }
                }
                // The registers event and the cleared refresh flag come only after every frame has
                // been built, so a waiting step-in starts after the frames are ready.
                UpdateRegisters();
                is_refreshing = false;


                return frames;
            }
            catch (Exception)
            {
                return frames;

            }
        }


        /// <summary>
        /// Counts active step-in threads through Interlocked, which lets StepInThread allow only
        /// one at a time.
        /// </summary>
        int step_count = 0;

        /// <summary>
        /// Returns the same three scopes for every frame. Their fixed references, 1 to 3, are the
        /// values GetVariblesByRefrence and the SetVariable branch test for.
        /// </summary>
        Scope[] GetScopes(int frame)
        {
            var scopes = new Scope[3];

            scopes[0] = new Scope();
            scopes[0].name = "Locals";
            scopes[0].presentationHint = "locals";
            scopes[0].variablesReference = 1;


            scopes[1] = new Scope();
            scopes[1].name = "Globals";
            scopes[1].presentationHint = "locals";
            scopes[1].variablesReference = 2;

            scopes[2] = new Scope();
            scopes[2].name = "Global Statics";
            scopes[2].presentationHint = "locals";
            scopes[2].variablesReference = 3;


            return scopes;
        }

        /// <summary>
        /// Sends a bare registersUpdated event. The client is expected to request registers in
        /// response.
        /// </summary>
        void UpdateRegisters()
        {
            var event_res = new Event();
            event_res.EventType = "registersUpdated";
            event_res.seq = 0;
            ProtocolHelper.SendResponse(event_res);
        }

        /// <summary>
        /// Builds a scope for the register reference. GetScopes does not include it.
        /// </summary>
        Scope GetRegisterScope()
        {
            Scope scope = new Scope();
            scope.name = "Registers";
            scope.variablesReference = register_id;

            return scope;
        }





        /// <summary>
        /// The next dynamic variablesReference. It only grows, so it never reuses a number, and it
        /// starts at 1000 to stay clear of the scope references and register_id.
        /// </summary>
        int ref_id = 1000;


        /// <summary>
        /// Resolves a variablesReference. 1, 2 and 3 list locals, globals and file statics;
        /// register_id lists registers; any other number is looked up in VarRefDict and expanded
        /// into its children. Expandable entries get a fresh reference and are added to VarRefDict.
        /// </summary>
        Variable[] GetVariblesByRefrence(int refrence)
        {
            var list = new List<Variable>();
            if (refrence == 1)
            {                
                if (debugger.GetLocalSymbols(out var symbol_list) == 0)
                {
                    foreach (var item in symbol_list)
                    {
                        Variable v = new Variable();
                        v.name = item.FullName;
                        v.value = item.Value;
                        v.type = item.Type;
                        // For scope listings, only a value shown as "{...}" makes a variable
                        // expandable.
                        if (v.value == "{...}")
                        {
                            debugger_info.VarRefDict.Add(ref_id, item);
                            v.variablesReference = ref_id++;
                        }
                        list.Add(v);
                    }
                }

                if(symbol_list==null)
                {
                    symbol_list = new List<SymbolInfo>();
                }
                // The scope itself is stored under its own reference as a synthetic symbol whose
                // children are the whole list. A failed call stores an empty child list, and a
                // later listing of the same scope replaces the entry.
                var symbol=new SymbolInfo();
                symbol.Children = symbol_list.ToArray();
                if (debugger_info.VarRefDict.ContainsKey(1))
                {
                    debugger_info.VarRefDict[1] = symbol;
                }
                else
                {
                    debugger_info.VarRefDict.Add(1, symbol);
                }

                return list.ToArray();
            }
            else if (refrence == 2)
            {

                
                if (debugger.GetGlobalSymbols(out var symbol_list) == 0)
                {
                    foreach (var item in symbol_list)
                    {
                        Variable v = new Variable();
                        v.name = item.FullName;
                        v.value = item.Value;
                        v.type = item.Type;
                        
                        if (v.value == "{...}")
                        {
                            debugger_info.VarRefDict.Add(ref_id, item);
                            v.variablesReference = ref_id++;
                        }
                        list.Add(v);
                    }
                }



                if (symbol_list == null)
                {
                    symbol_list = new List<SymbolInfo>();
                }
                var symbol = new SymbolInfo();
                symbol.Children = symbol_list.ToArray();
                if (debugger_info.VarRefDict.ContainsKey(2))
                {
                    debugger_info.VarRefDict[2] = symbol;
                }
                else
                {
                    debugger_info.VarRefDict.Add(2, symbol);
                }
                return list.ToArray();
            }

            else if (refrence == 3)
            {

                if (debugger.GetGlobalStaticSymbols(out var symbol_list) == 0)
                {
                    foreach (var item in symbol_list)
                    {
                        Variable v = new Variable();
                        v.name = item.FullName;
                        v.value = item.Value;
                        v.type = item.Type;
                        if (v.value == "{...}")
                        {
                            debugger_info.VarRefDict.Add(ref_id, item);
                            v.variablesReference = ref_id++;
                        }
                        list.Add(v);
                    }
                }

                if (symbol_list == null)
                {
                    symbol_list = new List<SymbolInfo>();
                }
                var symbol = new SymbolInfo();
                symbol.Children = symbol_list.ToArray();
                if (debugger_info.VarRefDict.ContainsKey(3))
                {
                    debugger_info.VarRefDict[3] = symbol;
                }
                else
                {
                    debugger_info.VarRefDict.Add(3, symbol);
                }
                return list.ToArray();
            }


            if (refrence == register_id)
            {

                foreach (var reg in debugger_info.RegisterDict)
                {
                    Variable v = new Variable();
                    v.name = reg.Key;
                    // Register values are shown as 0x followed by eight uppercase hex digits; 255
                    // becomes "0x000000FF".
                    v.value = "0x" + Convert.ToString((long)reg.Value, 16).PadLeft(8, '0').ToUpper();
                    list.Add(v);
                }

            }
            else
            {
                // The reference must have been handed out since the last stop. debugger_info.Clear
                // in on_call_back empties VarRefDict.
                var symbol = debugger_info.VarRefDict[refrence];
                // A complex symbol stored without children is read again by full name, to load its
                // children before expansion. If that read fails, an empty list is returned.
                if (IsComplexSymbol(symbol) && symbol.Children.Length == 0)
                {
                    var ret = debugger.GetSymbolInfo(symbol.FullName, out symbol);
                    if (ret != iConstants.S_OK)
                    {
                        return list.ToArray();
                    }
                }

                foreach (var item in symbol.Children)
                {
                    Variable v = new Variable();
                    v.name = item.Name;

                    // Complex children keep the value they already have and get a reference.
                    // Simple children are read again by full name, and if the fresh info turns out
                    // to be complex it is registered too. A child that cannot be read shows
                    // E_CannotEvaluate.
                    if (IsComplexSymbol(item))
                    {
                        v.value = item.Value;
                        debugger_info.VarRefDict.Add(ref_id, item);
                        v.variablesReference = ref_id++;
                    }
                    else
                    {
                        var ret = debugger.GetSymbolInfo(item.FullName, out var symbolinfo);
                        if (ret == iConstants.S_OK)
                        {
                            v.value = symbolinfo.Value;
                            if (IsComplexSymbol(symbolinfo))
                            {
                                v.value = symbolinfo.Value;
                                debugger_info.VarRefDict.Add(ref_id, symbolinfo);
                                v.variablesReference = ref_id++;
                            }

                        }
                        else
                        {
                            v.value = Program.Resource.GetString("E_CannotEvaluate");
                        }
                    }
                    list.Add(v);

                }

            }



            return list.ToArray();
        }


        /// <summary>
        /// Decides whether a symbol can be expanded. For HRCC only the "{...}" value counts. Other
        /// cores test RealType, and Type only when RealType is empty, for struct, union, class, "["
        /// or "*". For example, "char[16]" and "int *" are complex, while "int" is not.
        /// </summary>
        public static bool IsComplexSymbol(IESDebugger.SymbolInfo symbol)
        {
            if (CurrentCoreType == CoreType.HRCC)
            {
                if (symbol.Value == "{...}")
                {
                    return true;
                }
            }
            else
            {

                if (symbol.RealType.Contains("struct") ||
                symbol.RealType.Contains("union") ||
                symbol.RealType.Contains("class") ||
                symbol.RealType.Contains("[") ||
                symbol.RealType.Contains("*")
                )
                {
                    return true;
                }

                if ((symbol.RealType == "" && (symbol.Type.Contains("struct") || symbol.Type.Contains("class") || symbol.Type.Contains("union") || symbol.Type.Contains("[") || symbol.Type.Contains("*")))
                    )
                {

                    return true;
                }

            }

            return false;


        }

        /// <summary>
        /// Any "[" in RealType or Type marks an array; "int[4]" qualifies and "int" does not.
        /// </summary>
        public static bool IsArraySymbol(IESDebugger.SymbolInfo symbol)
        {
            if (symbol.RealType != null && symbol.RealType.Contains("["))
            {
                return true;
            }

            if (symbol.Type.Contains("["))
            {
                return true;
            }


            return false;
        }
        /// <summary>
        /// Arrays and pointers are excluded first, so "struct node *" counts as a pointer and not
        /// as a struct, while "struct node" returns true.
        /// </summary>
        public static bool IsStructUnionSymbol(IESDebugger.SymbolInfo symbol)
        {
            if (IsArraySymbol(symbol)|| IsPointerSymbol(symbol))
            {
                return false;
            }
            else if (symbol.RealType != null &&
                (symbol.RealType.Contains("struct") ||
                symbol.RealType.Contains("union") ||
                symbol.RealType.Contains("class")
                ))
            {
                return true;
            }
            else if ((symbol.Type.Contains("struct") || symbol.Type.Contains("class") || symbol.Type.Contains("union")
                )
                )
            {

                return true;
            }


            return false;
        }

        /// <summary>
        /// A "*" in RealType or Type marks a pointer; "char *" qualifies.
        /// </summary>
        public static bool IsPointerSymbol(IESDebugger.SymbolInfo symbol)
        {
            if (symbol.RealType != null && symbol.RealType.Contains("*"))
            {
                return true;
            }
            else if ((symbol.Type.Contains("*")
                )
                )
            {

                return true;
            }

            return false;
        }

        /// <summary>
        /// Evaluates in one of two ways. The "repl" context goes through the DebugVisualizer, and
        /// every other context reads the expression as a symbol from the debugger.
        /// </summary>
        void Evaluate(EvaluateRequest request)
        {
            var response = new EvaluateResponse();
            response.request_seq = request.seq;
            response.command = request.command;
            if (request.arguments.context == "repl")
            {
                // A blank REPL expression fails with an empty message and never reaches the
                // visualizer.
                if (request.arguments.expression.Trim() == "")
                {
                    response.message = "";
                    response.success = false;
                    ProtocolHelper.SendResponse(response);
                    return;
                }


                DebugVisualizer.VisualizerManage.debugger = debugger;
                response.body = new EvaluateResponse.Evaluatebody();
                // The result is whatever JSON the visualizer builds for the expression's name. The
                // debugger is handed to VisualizerManage on each call.
                response.body.result = DebugVisualizer.VisualizerManage.GetVisualizerJSONByName(request.arguments.expression);
                response.body.type = "";
                response.success = true;
                ProtocolHelper.SendResponse(response);
                return;
            }

            var ret = debugger.GetSymbolInfo(request.arguments.expression, out var info);
            if (ret == iConstants.S_OK)
            {
                response.body = new EvaluateResponse.Evaluatebody();
                response.body.result = info.Value;
                response.body.type = info.Type;
                // As in the scope listings, only a "{...}" value gets a reference for expansion,
                // for example in a hover.
                if (info.Value == "{...}")
                {
                    debugger_info.VarRefDict.Add(ref_id, info);
                    response.body.variablesReference = ref_id++;
                }

                response.success = true;
                ProtocolHelper.SendResponse(response);

            }
            else
            {
                response.message = Program.Resource.GetString("E_CannotEvaluate");
                // A failed read is sent as an ErrorResponse, not as a plain failed
                // EvaluateResponse.
                SendErrorResponse(response);
            }



        }

        /// <summary>
        /// Lets only one step-in run at a time. A second request that arrives meanwhile is refused
        /// with "In Stepping." and the counter is restored.
        /// </summary>
        void StepInThread(object msg)
        {
            if (Interlocked.Increment(ref step_count) > 1)
            {
                Interlocked.Decrement(ref step_count);
                var response = new StepInResponse();
                response.request_seq = (msg as StepInRequest).seq;
                response.command = (msg as StepInRequest).command;
                response.success = false;
                response.message = "In Stepping.";
                ProtocolHelper.SendResponse(response);
            }
            else
            {

                // Spins until GetStackFrames has served the last stop, so the step does not start
                // while frames for the previous stop are still being built.
                while (is_refreshing)
                {

                }
                StepIn(msg as StepInRequest);
                Interlocked.Decrement(ref step_count);
            }
        }

        /// <summary>
        /// Returns a fixed single step-in target regardless of the current location.
        /// </summary>
        StepInTarget[] Gettargets()
        {

            var targets = new StepInTarget[1];
            targets[0] = new StepInTarget();
            targets[0].id = 1;
            targets[0].label = "main.cpp";
            return targets;


        }
        void Goto()
        {


        }
        /// <summary>
        /// Returns a fixed goto target regardless of the current location.
        /// </summary>
        GotoTarget[] Targetslocations()
        {

            var targetslocations = new GotoTarget[1];
            targetslocations[0] = new GotoTarget();

            targetslocations[0].id = 1;
            targetslocations[0].label = "main.cpp";
            targetslocations[0].line = 24;
            targetslocations[0].column = 0;
            return targetslocations;

        }

        /// <summary>
        /// Lists disassembled instructions starting at the address of a source line.
        /// memoryReference is passed as the file, and the zero-based offset becomes a one-based
        /// line. Returns null if the line cannot be resolved.
        /// </summary>
        DisassembledInstruction[] GetDisassembly(DisassembleArguments args)
        {
            int result = debugger.GetLineInfo(args.memoryReference, args.offset + 1, out LineInfo lineInfo);
            if (result != iConstants.S_OK)
            {
                return null;
            }
            // The line address is turned into a position in debugger_info's listing by subtracting
            // DisOffset and clamping at 0. For example, 0x180 with a DisOffset of 0x100 gives
            // 0x80, and an address below the offset gives 0.
            var disoffset = lineInfo.StartAddress - debugger_info.DisOffset;
            if (disoffset < 0)
            {
                disoffset = 0;
            }
            var list = debugger_info.GetDisassembly(disoffset, args.instructionCount);
            List<DisassembledInstruction> diss = new List<DisassembledInstruction>();
            foreach (var item in list)
            {
                DisassembledInstruction dis = new DisassembledInstruction();

                // Addresses appear as 0x followed by eight lowercase hex digits; 0x1F0 becomes
                // "0x000001f0".
                dis.address = "0x" + Convert.ToString(item.Address, 16).PadLeft(8, '0');
                dis.instruction = item.Opcode + " " + item.Operands;
                dis.symbol = item.Symbol;
                dis.line = item.LineNo;

                diss.Add(dis);
            }

            return diss.ToArray();


        }

        /// <summary>
        /// Resolves the line like GetDisassembly, then returns the text of the source found at that
        /// address and its line through line_no. Returns null with line -1 when the line lookup
        /// fails, and an empty string when no source matches the address.
        /// </summary>
        string GetDisassemblyContent(DisassembleArguments args, out int line_no)
        {   
            string result = "";
            int ret = debugger.GetLineInfo(args.memoryReference, args.offset + 1, out LineInfo lineInfo);
            if (ret != iConstants.S_OK)
            {
                line_no = -1;
                return null;
            }

            var source = debugger_info.GetSourceAndLine(lineInfo.StartAddress, out line_no);
            if (source != null)
            {
                result = debugger_info.GetSourceContent(source.sourceReference);
            }

            return result;



        }

        string GetSourceContent(SourceRequest request)
        {

            // The content is found by sourceReference only; the path is not used here.
            return debugger_info.GetSourceContent(request.arguments.source.sourceReference);



        }

        /// <summary>
        /// Returns the bytes as lowercase hex, two digits per byte; bytes 0x0A and 0xFF give
        /// "0aff". The result is an empty string while the target runs, and null when the read
        /// fails or returns no block at the requested address.
        /// </summary>
        string GetMemoryContent(uint addr, int length)
        {
            string result = "";
            if (is_running)
            {
                return result;
            }

            int ret = debugger.ReadMemory(addr, length, out var mem);
            if (ret != 0 || !mem.ContainsKey(addr))
            {
                return null;
            }

            foreach (var item in mem[addr])
            {
                result += Convert.ToString(item, 16).PadLeft(2, '0');
            }

            return result;
        }

        /// <summary>
        /// Sends a bare memoryUpdated event, which asks the client to read its memory views again.
        /// </summary>
        void SendUpdateMemoryEvent()
        {
            var response = new Event();
            response.EventType = "memoryUpdated";
            response.seq = 0;
            ProtocolHelper.SendResponse(response);
        }

        /// <summary>
        /// Decodes count bytes from the hex string, two characters each, so "0aff" with count 2
        /// writes 0x0A and 0xFF starting at the given address.
        /// </summary>
        bool WriteMemory(WriteMemoryRequestArguments args)
        {
            uint addr = (uint)args.address;
            byte[] mem = new byte[args.count];
            for (int i = 0; i < args.count; i++)
            {
                mem[i] = Convert.ToByte(args.data.Substring(i * 2, 2), 16);
            }

            var ret = debugger.WriteMemory(addr, mem);
            if (ret == 0)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Converts a debugger progress report into a DAP progress event. The title has two fixed
        /// substrings replaced with English text.
        /// </summary>
        void ProgressCallback(string message, int value)
        {

            ProgressEvent progressEvent = new ProgressEvent();
            progressEvent.body = new ProgressEvent.Progressbody();
            progressEvent.body.title = message.Replace("下载","Download ").Replace("用户程序","Hex");
            progressEvent.body.value = value;
            // "error", "complete" and "done", in any letter case, end the progress with value 100.
            // Any other message is reported as in progress with the value given.
            if (message.ToLower() == "error" || message.ToLower()== "complete"|| message.ToLower() == "done")
            {
                progressEvent.body.phase = "end";
                progressEvent.body.value = 100;
            }
            else
            {
                progressEvent.body.phase = "in progress";
            }

            ProtocolHelper.SendResponse(progressEvent);
        }
    }

}
