/*
 * Declares, as nested classes of DAP, the data shapes for a debugging protocol. These include
 * holders of fixed option strings, a ProtocolMessage base with Request, Response and Event
 * branches, and request, arguments and response classes per command. It also declares events with
 * typed bodies and shared records such as Source, Breakpoint, StackFrame and Capabilities. No
 * class has behaviour: each is public fields plus an empty constructor, so values come only from
 * field initializers or from whoever fills the object. Subclasses redeclare inherited names such
 * as command, arguments, body and EventType, which hides the inherited field rather than assigning
 * it.
 */
using System;
using System.Collections.Generic;

namespace DebugServerConsole{
    /// <summary>
    /// Holds no state of its own and acts as an outer grouping; nested classes need no DAP
    /// instance, so callers write new DAP.StoppedEvent() directly, and this empty constructor is
    /// only reached by new DAP().
    /// </summary>
    public class DAP{
        public DAP(){}
        /// <summary>
        /// The values are readonly instance fields, not const or static, so reading one needs an
        /// instance, as in new DAP.EventReason().Changed, which yields "changed"; they cannot be
        /// reassigned after construction, and every instance's fields refer to the same interned
        /// literals.
        /// </summary>
        public class EventReason{
            public readonly string New = "new";
            public readonly string Changed = "changed";
            public readonly string Removed = "removed";
            public EventReason(){}
        }
        /// <summary>
        /// Start-method strings; C# string == compares contents ordinally and case-sensitively, so
        /// a received "Launch" would not equal the Launch field's value "launch".
        /// </summary>
        public class EventStartMethod{
            public readonly string Launch = "launch";
            public readonly string Attach = "attach";
            public readonly string AttachForSuspendedLaunch = "attachForSuspendedLaunch";
            public EventStartMethod(){}
        }
        /// <summary>
        /// Two terminal-kind strings with no field elsewhere in this file typed to restrict a value
        /// to them.
        /// </summary>
        public class TerminalKind{
            public readonly string Integrated = "integrated";
            public readonly string External = "external";
            public TerminalKind(){}
        }
        /// <summary>
        /// DataBreakpoint.accessType and DataBreakpointInfoResponse.accessType are plain string and
        /// string[] fields, so these three values are ready-made choices for them but nothing stops
        /// other text being stored.
        /// </summary>
        public class DataBreakpointAccessType{
            public readonly string Read = "read";
            public readonly string Write = "write";
            public readonly string ReadWrite = "readWrite";
            public DataBreakpointAccessType(){}
        }
        /// <summary>
        /// Two filter strings, read like the other holders through an instance, as new
        /// DAP.VariablesFilter().Indexed.
        /// </summary>
        public class VariablesFilter{
            public readonly string Indexed = "indexed";
            public readonly string Named = "named";
            public VariablesFilter(){}
        }
        /// <summary>
        /// Values meant for string fields such as ExceptionOptions.breakMode and
        /// ExceptionInfobody.breakMode; UserUnhandled's text starts with a capital letter while the
        /// other three do not, and case-sensitive comparison treats that difference as significant.
        /// </summary>
        public class ExceptionBreakMode{
            public readonly string Never = "never";
            public readonly string Always = "always";
            public readonly string Unhandled = "unhandled";
            public readonly string UserUnhandled = "UserUnhandled";
            public ExceptionBreakMode(){}
        }
        /// <summary>
        /// The first three values name the MD5, SHA-1 and SHA-256 hash algorithms in upper case,
        /// the fourth is lower case; Checksum.algorithm and
        /// Capabilities.supportedChecksumAlgorithms are plain strings and are not limited to these.
        /// </summary>
        public class ChecksumAlgorithm{
            public readonly string Md5 = "MD5";
            public readonly string Sha1 = "SHA1";
            public readonly string Sha256 = "SHA256";
            public readonly string Timestamp = "timestamp";
            public ChecksumAlgorithm(){}
        }
        /// <summary>
        /// Field names and stored text differ here: Number holds "int" and Boolean holds "bool", so
        /// code must compare against the field's value, not spell out the field name.
        /// </summary>
        public class DataType{
            public readonly string String = "string";
            public readonly string Number = "int";
            public readonly string Boolean = "bool";
            public readonly string UnixTimestampUTC = "unixTimestampUTC";
            public DataType(){}
        }
        /// <summary>
        /// Strings for Source.presentationHint, which is a plain string field and accepts any text.
        /// </summary>
        public class SourceHint{
            public readonly string Normal = "normal";
            public readonly string Emphasize = "emphasize";
            public readonly string Deemphasize = "deemphasize";
            public SourceHint(){}
        }
        /// <summary>
        /// Strings for StackFrame.presentationHint; Normal shares the text "normal" with
        /// SourceHint.Normal but the two are separate fields on separate classes.
        /// </summary>
        public class StackFrameHint{
            public readonly string Normal = "normal";
            public readonly string Label = "label";
            public readonly string Subtle = "subtle";
            public StackFrameHint(){}
        }
        /// <summary>
        /// Nineteen completion kinds for CompletionItem.type, itself a plain string; every value is
        /// lower case, including Customcolor, whose text is "customcolor".
        /// </summary>
        public class CompletionItemType{
            public readonly string Method = "method";
            public readonly string Function = "function";
            public readonly string Constructor = "constructor";
            public readonly string Field = "field";
            public readonly string Variable = "variable";
            public readonly string Class = "class";
            public readonly string Interface = "interface";
            public readonly string Module = "module";
            public readonly string Property = "property";
            public readonly string Unit = "unit";
            public readonly string Value = "value";
            public readonly string Enum = "enum";
            public readonly string Keyword = "keyword";
            public readonly string Snippet = "snippet";
            public readonly string Text = "text";
            public readonly string Color = "color";
            public readonly string File = "file";
            public readonly string Reference = "reference";
            public readonly string Customcolor = "customcolor";
            public CompletionItemType(){}
        }
        /// <summary>
        /// Root of every request, response and event; seq defaults to 0 and type to null, and
        /// nothing in this file assigns either, since the type fields declared in subclasses are
        /// separate fields.
        /// </summary>
        public class ProtocolMessage{
            public int seq;
            public string type;
            public ProtocolMessage(){}
        }
        public class Request: DAP.ProtocolMessage{
			/// <summary>
			/// Redeclares type and hides ProtocolMessage.type: for var r = new DAP.Request(),
			/// r.type is "request" while ((DAP.ProtocolMessage)r).type is null, so the static type
			/// of the reference decides which field is read or written.
			/// </summary>
			public string type = "request";
            /// <summary>
            /// Null on a bare Request; subclasses declare their own command field with a literal,
            /// and that field hides this one rather than filling it.
            /// </summary>
            public string command;
            /// <summary>
            /// Typed as object so any value fits, including boxed ints; subclasses declaring a
            /// typed arguments field leave this one null unless it is set through a Request-typed
            /// reference.
            /// </summary>
            public object arguments;
            public Request(){}
        }
        public class Event: DAP.ProtocolMessage{
			/// <summary>
			/// Hides ProtocolMessage.type with "event", in the same way Request hides it with
			/// "request".
			/// </summary>
			public string type = "event";
            /// <summary>
            /// Null here; each event subclass redeclares EventType with its own literal such as
            /// "stopped", so reading EventType through a DAP.Event reference gives null and the
            /// runtime type must be checked or cast first.
            /// </summary>
            public string EventType;
            /// <summary>
            /// Untyped payload; events without a typed body, such as InitializedEvent, can only
            /// carry data here.
            /// </summary>
            public object body;
            public Event(){}
        }
        public class Response: DAP.ProtocolMessage{
			/// <summary>
			/// Hides ProtocolMessage.type with "response"; ErrorResponse and every other response
			/// subclass inherit this value because none redeclares type.
			/// </summary>
			public string type = "response";
            public int request_seq;
            /// <summary>
            /// A bool defaulting to false, so a response built without setting success reads as
            /// unsuccessful.
            /// </summary>
            public bool success;
            public string command;
            public string message;
            /// <summary>
            /// Response subclasses that declare a typed body hide this field; those that do not,
            /// such as CancelResponse or NextResponse, can only carry a body here.
            /// </summary>
            public object body;
            public Response(){}
        }
        public class ErrorResponse: DAP.Response{
            /// <summary>
            /// Hides Response.body with a typed Errorbody; neither constructor creates the
            /// Errorbody or its DAP.Message, so body and error stay null until the caller assigns
            /// both.
            /// </summary>
            public DAP.ErrorResponse.Errorbody body;
            public ErrorResponse(){}
            public class Errorbody{
                public DAP.Message error;
                public Errorbody(){}
            }
        }
        public class CancelRequest: DAP.Request{
            /// <summary>
            /// Example: new DAP.CancelRequest() gives this command "cancel", Request.command null,
            /// Request.type "request", ProtocolMessage.type null and seq 0, because each level's
            /// initializer sets only the field declared at that level.
            /// </summary>
            public string command = "cancel";
            public DAP.CancelArguments arguments;
            public CancelRequest(){}
        }
        public class CancelArguments{
            /// <summary>
            /// An int defaulting to 0; an arguments object never filled in therefore names request
            /// id 0.
            /// </summary>
            public int requestId;
            public CancelArguments(){}
        }
        public class CancelResponse: DAP.Response{
            public CancelResponse(){}
        }
        /// <summary>
        /// Declares no body field, so it carries only EventType "initialized" and whatever is put
        /// into the inherited object body.
        /// </summary>
        public class InitializedEvent: DAP.Event{
            public string EventType = "initialized";
            public InitializedEvent(){}
        }
        public class StoppedEvent: DAP.Event{
            public string EventType = "stopped";
            public DAP.StoppedEvent.Stoppedbody body;
            public StoppedEvent(){}
            /// <summary>
            /// threadId is a non-nullable int, so an unset id reads 0 and cannot be told apart from
            /// a thread numbered 0; preserveFocusHint and allThreadsStopped likewise read false
            /// when never set.
            /// </summary>
            public class Stoppedbody{
                public string reason;
                public string description;
                public int threadId;
                public bool preserveFocusHint;
                public string text;
                public bool allThreadsStopped;
                public Stoppedbody(){}
            }
        }
        public class ContinuedEvent: DAP.Event{
            public string EventType = "continued";
            public DAP.ContinuedEvent.Continuedbody body;
            public ContinuedEvent(){}
            /// <summary>
            /// Both fields are value types, so a Continuedbody always has a threadId and a flag,
            /// defaulting to 0 and false.
            /// </summary>
            public class Continuedbody{
                public int threadId;
                public bool allThreadsContinued;
                public Continuedbody(){}
            }
        }
        public class ExitedEvent: DAP.Event{
            public string EventType = "exited";
            public DAP.ExitedEvent.Exitedbody body;
            public ExitedEvent(){}
            public class Exitedbody{
                /// <summary>
                /// An exit code that was never assigned reads as 0.
                /// </summary>
                public int exitCode;
                public Exitedbody(){}
            }
        }
        public class TerminatedEvent: DAP.Event{
            public string EventType = "terminated";
            public DAP.TerminatedEvent.Terminatedbody body;
            public TerminatedEvent(){}
            public class Terminatedbody{
                /// <summary>
                /// Typed object, so it can hold any value, with value types boxed; null means
                /// nothing was assigned.
                /// </summary>
                public object restart;
                public Terminatedbody(){}
            }
        }
        public class ThreadEvent: DAP.Event{
            public string EventType = "thread";
            public DAP.ThreadEvent.Threadbody body;
            public ThreadEvent(){}
            public class Threadbody{
                /// <summary>
                /// EventReason's "new", "changed" and "removed" are the predefined strings in this
                /// file suited to reason fields like this one, but any string is accepted.
                /// </summary>
                public string reason;
                public int threadId;
                public Threadbody(){}
            }
        }
        public class OutputEvent: DAP.Event{
            public string EventType = "output";
            public DAP.OutputEvent.Outputbody body;
            public OutputEvent(){}
            /// <summary>
            /// source refers to a shared DAP.Source, so the same Source object can be reused across
            /// events; data is object and takes any payload, while line and column default to 0.
            /// </summary>
            public class Outputbody{
                public string category;
                public string output;
                public int variablesReference;
                public DAP.Source source;
                public int line;
                public int column;
                public object data;
                public Outputbody(){}
            }
        }
        public class BreakpointEvent: DAP.Event{
            public string EventType = "breakpoint";
            public DAP.BreakpointEvent.Breakpointbody body;
            public BreakpointEvent(){}
            public class Breakpointbody{
                /// <summary>
                /// A free string; new DAP.EventReason().New and its siblings are ready-made values
                /// for it.
                /// </summary>
                public string reason;
                public DAP.Breakpoint breakpoint;
                public Breakpointbody(){}
            }
        }
        public class ModuleEvent: DAP.Event{
            public string EventType = "module";
            public DAP.ModuleEvent.Modulebody body;
            public ModuleEvent(){}
            public class Modulebody{
                /// <summary>
                /// Wraps one shared DAP.Module record; the body and the module are both null until
                /// assigned, as the constructors create neither.
                /// </summary>
                public DAP.Module module;
                public Modulebody(){}
            }
        }
        public class loadedSourceEvent: DAP.Event{
            /// <summary>
            /// The class name starts in lower case, and the type name must be written that way when
            /// referring to it.
            /// </summary>
            public string EventType = "loadedSource";
            public DAP.loadedSourceEvent.loadedSourcebody body;
            public loadedSourceEvent(){}
            public class loadedSourcebody{
                public DAP.Source source;
                public loadedSourcebody(){}
            }
        }
        public class ProcessEvent: DAP.Event{
            public string EventType = "process";
            public DAP.ProcessEvent.Processbody body;
            public ProcessEvent(){}
            public class Processbody{
                public string name;
                public int systemProcessId;
                public bool isLocalProcess;
                /// <summary>
                /// pointerSize and systemProcessId are ints defaulting to 0, and isLocalProcess a
                /// bool defaulting to false.
                /// </summary>
                public int pointerSize;
                public Processbody(){}
            }
        }
        public class CapabilitiesEvent: DAP.Event{
            public string EventType = "capabilities";
            public DAP.CapabilitiesEvent.Capabilitiesbody body;
            public CapabilitiesEvent(){}
            public class Capabilitiesbody{
                /// <summary>
                /// Unlike InitializeResponse, whose body itself is a DAP.Capabilities, this body
                /// wraps the record in a field named Capabilities, adding one more level between
                /// the event and the flags.
                /// </summary>
                public DAP.Capabilities Capabilities;
                public Capabilitiesbody(){}
            }
        }
        public class RunInTerminalRequest: DAP.Request{
            public string command = "runInTerminal";
            public DAP.RunInTerminalRequestArguments arguments;
            public RunInTerminalRequest(){}
        }
        public class RunInTerminalRequestArguments{
            public string title;
            public string cwd;
            /// <summary>
            /// An array of strings; null and an empty array are different values, and nothing here
            /// turns one into the other.
            /// </summary>
            public string[] args;
            /// <summary>
            /// Dictionary keys are unique: Add throws ArgumentException on a repeated name while
            /// the indexer overwrites the old value, and a null key is rejected.
            /// </summary>
            public Dictionary <string, string> env;
            public RunInTerminalRequestArguments(){}
        }
        public class RunInTerminalResponse: DAP.Response{
            public DAP.RunInTerminalResponse.RunInTerminalbody body;
            public RunInTerminalResponse(){}
            public class RunInTerminalbody{
                /// <summary>
                /// Both process ids are ints defaulting to 0.
                /// </summary>
                public int processId;
                public int shellProcessId;
                public RunInTerminalbody(){}
            }
        }
        public class InitializeRequest: DAP.Request{
            public string command = "initialize";
            public DAP.InitializeRequestArguments arguments;
            public InitializeRequest(){}
        }
        public class InitializeRequestArguments{
            public string clientID;
            public string clientName;
            public string adapterID;
            public string locale;
            /// <summary>
            /// linesStartAt1 and columnsStartAt1 default to false, so an arguments object left
            /// unfilled reads as if neither lines nor columns start at 1.
            /// </summary>
            public bool linesStartAt1;
            public bool columnsStartAt1;
            public string pathFormat;
            public bool supportsVariablePaging;
            public bool supportsRunInTerminalRequest;
            public bool supportsMemoryReferences;
            public InitializeRequestArguments(){}
        }
        public class InitializeResponse: DAP.Response{
            /// <summary>
            /// Hides Response.body with a DAP.Capabilities typed field; the same record type also
            /// travels inside CapabilitiesEvent.
            /// </summary>
            public DAP.Capabilities body;
            public InitializeResponse(){}
        }
        public class ConfigurationDoneRequest: DAP.Request{
            public string command = "configurationDone";
            public DAP.ConfigurationDoneArguments arguments;
            public ConfigurationDoneRequest(){}
        }
        /// <summary>
        /// Has no fields, so an instance carries no data; the only distinction it can express is
        /// being present versus the arguments field being null.
        /// </summary>
        public class ConfigurationDoneArguments{
            public ConfigurationDoneArguments(){}
        }
        public class ConfigurationDoneResponse: DAP.Response{
            public ConfigurationDoneResponse(){}
        }
        public class ResetRequest: DAP.Request{
            public string command = "reset";
            public DAP.ResetArguments arguments;
            public ResetRequest(){}
        }
        public class ResetArguments{
            public ResetArguments(){}
        }
        public class ResetResponse: DAP.Response{
            public ResetResponse(){}
        }
        public class ConditionBreakpointRequest: DAP.Request{
            /// <summary>
            /// Command text is all lower case, unlike the camel-cased commands elsewhere, and
            /// case-sensitive matching would treat "conditionBreakpoint" as a different command.
            /// </summary>
            public string command = "conditionbreakpoint";
            public DAP.ConditionBreakpointArguments arguments;
            public ConditionBreakpointRequest(){}
        }
        public class ConditionBreakpointArguments{
            /// <summary>
            /// Both arguments are strings, so any structure inside them is defined by the code that
            /// builds and reads them.
            /// </summary>
            public string conditionbksConfig;
            public string interruptState;
            public ConditionBreakpointArguments(){}
        }
        public class ConditionBreakpointResponse: DAP.Response{
            public ConditionBreakpointResponse(){}
        }
        public class DataWatchPointRequest: DAP.Request{
            public string command = "dataWatchPoint";
            /// <summary>
            /// Unlike most requests, arguments here is an array, so one request carries several
            /// DataWatchPointArguments entries; null and an empty array are distinct.
            /// </summary>
            public DAP.DataWatchPointArguments[] arguments;
            public DataWatchPointRequest(){}
        }
        public class DataWatchPointArguments{
            public string compAddress;
            public int size;
            /// <summary>
            /// A uint, range 0 to 4294967295, so it cannot hold a negative value, while size beside
            /// it is a signed int.
            /// </summary>
            public uint  func;
            public DataWatchPointArguments(){}
        }
        public class DataWatchPointResponse: DAP.Response{
            public DataWatchPointResponse(){}
        }
        public class SetRegisterRequest: DAP.Request{
            public string command = "setRegister";
            public DAP.SetRegisterArguments arguments;
            public SetRegisterRequest(){}
        }
        public class SetRegisterArguments{
            /// <summary>
            /// address is a signed int and value a string, so the textual form of the value is left
            /// to the code that builds and parses it.
            /// </summary>
            public int address;
            public string value;
            public SetRegisterArguments(){}
        }
        public class SetRegisterResponse: DAP.Response{
            public DAP.SetRegisterResponse.valueBody body;
            public SetRegisterResponse(){}
            /// <summary>
            /// flag is a bool defaulting to false, so an unset body reads as a false result.
            /// </summary>
            public class valueBody{
                public bool flag;
                public valueBody(){}
            }
        }
        public class SetPeriRegisterRequest: DAP.Request{
            public string command = "setPeriRegister";
            public DAP.SetPeriRegisterArguments arguments;
            public SetPeriRegisterRequest(){}
        }
        public class SetPeriRegisterArguments{
            public int address;
            public string data;
            public SetPeriRegisterArguments(){}
        }
        public class SetPeriRegisterResponse: DAP.Response{
            /// <summary>
            /// This valueBody is a separate class from SetRegisterResponse.valueBody despite the
            /// identical single flag, so an instance of one cannot be assigned to the other's body
            /// field.
            /// </summary>
            public DAP.SetPeriRegisterResponse.valueBody body;
            public SetPeriRegisterResponse(){}
            public class valueBody{
                public bool flag;
                public valueBody(){}
            }
        }
        public class LaunchRequest: DAP.Request{
            public string command = "launch";
            public DAP.LaunchRequestArguments arguments;
            public LaunchRequest(){}
        }
        public class LaunchRequestArguments{
            public bool noDebug;
            /// <summary>
            /// Typed object and null by default; noDebug beside it defaults to false.
            /// </summary>
            public object __restart;
            public string target;
            /// <summary>
            /// Values are object, so value types are boxed and readers must cast back to the stored
            /// type; keys are unique and a null key is rejected.
            /// </summary>
            public Dictionary<string,object> metadatas;
            public LaunchRequestArguments(){}
        }
        public class LaunchResponse: DAP.Response{
            /// <summary>
            /// Declared internal, unlike the public fields around it, so only code in the same
            /// assembly can read or write it.
            /// </summary>
            internal object terminal;
            public LaunchResponse(){}
        }
        public class AttachRequest: DAP.Request{
            public string command = "attach";
            public DAP.AttachRequestArguments arguments;
            public AttachRequest(){}
        }
        public class AttachRequestArguments{
            /// <summary>
            /// Same untyped shape as LaunchRequestArguments.__restart.
            /// </summary>
            public object __restart;
            public AttachRequestArguments(){}
        }
        public class AttachResponse: DAP.Response{
            public AttachResponse(){}
        }
        public class RestartRequest: DAP.Request{
            public string command = "restart";
            public DAP.RestartArguments arguments;
            public RestartRequest(){}
        }
        public class RestartArguments{
            public RestartArguments(){}
        }
        public class RestartResponse: DAP.Response{
            public RestartResponse(){}
        }
        public class DisconnectRequest: DAP.Request{
            public string command = "disconnect";
            public DAP.DisconnectArguments arguments;
            public DisconnectRequest(){}
        }
        public class DisconnectArguments{
            /// <summary>
            /// Both flags default to false, so unfilled arguments request neither a restart nor the
            /// debuggee's termination.
            /// </summary>
            public bool restart;
            public bool terminateDebuggee;
            public DisconnectArguments(){}
        }
        public class DisconnectResponse: DAP.Response{
            public DisconnectResponse(){}
        }
        public class TerminateRequest: DAP.Request{
            public string command = "terminate";
            public DAP.TerminateArguments arguments;
            public TerminateRequest(){}
        }
        public class TerminateArguments{
            public bool restart;
            public TerminateArguments(){}
        }
        public class TerminateResponse: DAP.Response{
            public TerminateResponse(){}
        }
        public class BreakpointLocationsRequest: DAP.Request{
            public string command = "breakpointLocations";
            public DAP.BreakpointLocationsArguments arguments;
            public BreakpointLocationsRequest(){}
        }
        public class BreakpointLocationsArguments{
            /// <summary>
            /// The range fields are ints defaulting to 0, so a 0 in endLine or endColumn cannot be
            /// told apart from a value never set.
            /// </summary>
            public DAP.Source source;
            public int line;
            public int column;
            public int endLine;
            public int endColumn;
            public BreakpointLocationsArguments(){}
        }
        public class BreakpointLocationsResponse: DAP.Response{
            public DAP.BreakpointLocationsResponse.BreakpointLocationsbody body;
            public BreakpointLocationsResponse(){}
            public class BreakpointLocationsbody{
                /// <summary>
                /// Filled by the responder; null until a BreakpointLocationsbody is created and its
                /// array assigned.
                /// </summary>
                public DAP.BreakpointLocation[] breakpoints;
                public BreakpointLocationsbody(){}
            }
        }
        public class SetBreakpointsRequest: DAP.Request{
            public string command = "setBreakpoints";
            public DAP.SetBreakpointsArguments arguments;
            public SetBreakpointsRequest(){}
        }
        public class SetBreakpointsArguments{
            public DAP.Source source;
            /// <summary>
            /// Carries both a SourceBreakpoint array and a plain int array of lines; each is
            /// independently null, empty or filled, and nothing here keeps them in step.
            /// </summary>
            public DAP.SourceBreakpoint[] breakpoints;
            public int[] lines;
            public bool sourceModified;
            public SetBreakpointsArguments(){}
        }
        public class SetBreakpointsResponse: DAP.Response{
            public DAP.SetBreakpointsResponse.SetBreakpointsbody body;
            public SetBreakpointsResponse(){}
            public class SetBreakpointsbody{
                /// <summary>
                /// One DAP.Breakpoint record per entry, sharing the Breakpoint type with the
                /// function and data breakpoint responses.
                /// </summary>
                public DAP.Breakpoint[] breakpoints;
                public SetBreakpointsbody(){}
            }
        }
        public class SetFunctionBreakpointsRequest: DAP.Request{
            public string command = "setFunctionBreakpoints";
            public DAP.SetFunctionBreakpointsArguments arguments;
            public SetFunctionBreakpointsRequest(){}
        }
        public class SetFunctionBreakpointsArguments{
            public DAP.FunctionBreakpoint[] breakpoints;
            public SetFunctionBreakpointsArguments(){}
        }
        public class SetFunctionBreakpointsResponse: DAP.Response{
            public DAP.SetFunctionBreakpointsResponse.SetFunctionBreakpointsbody body;
            public SetFunctionBreakpointsResponse(){}
            public class SetFunctionBreakpointsbody{
                public DAP.Breakpoint[] breakpoints;
                public SetFunctionBreakpointsbody(){}
            }
        }
        public class SetExceptionBreakpointsRequest: DAP.Request{
            public string command = "setExceptionBreakpoints";
            public DAP.SetExceptionBreakpointsArguments arguments;
            public SetExceptionBreakpointsRequest(){}
        }
        public class SetExceptionBreakpointsArguments{
            /// <summary>
            /// filters holds plain strings and exceptionOptions holds records, each independently
            /// null or filled.
            /// </summary>
            public string[] filters;
            public DAP.ExceptionOptions[] exceptionOptions;
            public SetExceptionBreakpointsArguments(){}
        }
        public class SetExceptionBreakpointsResponse: DAP.Response{
            public SetExceptionBreakpointsResponse(){}
        }
        public class DataBreakpointInfoRequest: DAP.Request{
            public string command = "dataBreakpointInfo";
            public DAP.DataBreakpointInfoArguments arguments;
            public DataBreakpointInfoRequest(){}
        }
        public class DataBreakpointInfoArguments{
            public int variablesReference;
            public string name;
            public DataBreakpointInfoArguments(){}
        }
        public class DataBreakpointInfoResponse: DAP.Response{
            /// <summary>
            /// These fields sit directly on the response instead of in a body class, so the
            /// inherited object body remains a separate, unset field.
            /// </summary>
            public string dataId;
            public string description;
            public string[] accessType;
            public bool canPersist;
            public DataBreakpointInfoResponse(){}
        }
        public class SetDataBreakpointsRequest: DAP.Request{
            public string command = "setDataBreakpoints";
            public DAP.SetDataBreakpointsArguments arguments;
            public SetDataBreakpointsRequest(){}
        }
        public class SetDataBreakpointsArguments{
            /// <summary>
            /// DataBreakpoint.dataId is a string like DataBreakpointInfoResponse.dataId, so a value
            /// from one can be copied into the other unchanged.
            /// </summary>
            public DAP.DataBreakpoint[] breakpoints;
            public SetDataBreakpointsArguments(){}
        }
        public class SetDataBreakpointsResponse: DAP.Response{
            public DAP.SetDataBreakpointsResponse.SetDataBreakpointsbody body;
            public SetDataBreakpointsResponse(){}
            public class SetDataBreakpointsbody{
                public DAP.Breakpoint[] breakpoints;
                public SetDataBreakpointsbody(){}
            }
        }
        public class ContinueRequest: DAP.Request{
            public string command = "continue";
            public DAP.ContinueArguments arguments;
            public ContinueRequest(){}
        }
        public class ContinueArguments{
            public int threadId;
            public ContinueArguments(){}
        }
        public class ContinueResponse: DAP.Response{
            public DAP.ContinueResponse.Continuebody body;
            public ContinueResponse(){}
            public class Continuebody{
                /// <summary>
                /// Defaults to false; ContinuedEvent's body has a field of the same name and type.
                /// </summary>
                public bool allThreadsContinued;
                public Continuebody(){}
            }
        }
        /// <summary>
        /// NextRequest, StepInRequest, StepOutRequest, StepBackRequest, ReverseContinueRequest and
        /// PauseRequest share one shape: a command literal plus an arguments class whose only or
        /// first field is an int threadId, and their responses add nothing to Response.
        /// </summary>
        public class NextRequest: DAP.Request{
            public string command = "next";
            public DAP.NextArguments arguments;
            public NextRequest(){}
        }
        public class NextArguments{
            public int threadId;
            public NextArguments(){}
        }
        public class NextResponse: DAP.Response{
            public NextResponse(){}
        }
        public class StepInRequest: DAP.Request{
            public string command = "stepIn";
            public DAP.StepInArguments arguments;
            public StepInRequest(){}
        }
        public class StepInArguments{
            public int threadId;
            /// <summary>
            /// An int, the same type as StepInTarget.id, so a target id from a
            /// StepInTargetsResponse can be passed here as is.
            /// </summary>
            public int targetId;
            public StepInArguments(){}
        }
        public class StepInResponse: DAP.Response{
            public StepInResponse(){}
        }
        public class StepOutRequest: DAP.Request{
            public string command = "stepOut";
            public DAP.StepOutArguments arguments;
            public StepOutRequest(){}
        }
        public class StepOutArguments{
            public int threadId;
            public StepOutArguments(){}
        }
        public class StepOutResponse: DAP.Response{
            public StepOutResponse(){}
        }
        public class StepBackRequest: DAP.Request{
            public string command = "stepBack";
            public DAP.StepBackArguments arguments;
            public StepBackRequest(){}
        }
        public class StepBackArguments{
            public int threadId;
            public StepBackArguments(){}
        }
        public class StepBackResponse: DAP.Response{
            public StepBackResponse(){}
        }
        public class ReverseContinueRequest: DAP.Request{
            public string command = "reverseContinue";
            public DAP.ReverseContinueArguments arguments;
            public ReverseContinueRequest(){}
        }
        public class ReverseContinueArguments{
            public int threadId;
            public ReverseContinueArguments(){}
        }
        public class ReverseContinueResponse: DAP.Response{
            public ReverseContinueResponse(){}
        }
        public class RestartFrameRequest: DAP.Request{
            public string command = "restartFrame";
            public DAP.RestartFrameArguments arguments;
            public RestartFrameRequest(){}
        }
        public class RestartFrameArguments{
            /// <summary>
            /// An int, the same type as StackFrame.id.
            /// </summary>
            public int frameId;
            public RestartFrameArguments(){}
        }
        public class RestartFrameResponse: DAP.Response{
            public RestartFrameResponse(){}
        }
        public class GotoRequest: DAP.Request{
            public string command = "goto";
            public DAP.GotoArguments arguments;
            public GotoRequest(){}
        }
        public class GotoArguments{
            public int threadId;
            /// <summary>
            /// An int, the same type as GotoTarget.id.
            /// </summary>
            public int targetId;
            public GotoArguments(){}
        }
        public class GotoResponse: DAP.Response{
            public GotoResponse(){}
        }
        public class PauseRequest: DAP.Request{
            public string command = "pause";
            public DAP.PauseArguments arguments;
            public PauseRequest(){}
        }
        public class PauseArguments{
            public int threadId;
            public PauseArguments(){}
        }
        public class PauseResponse: DAP.Response{
            public PauseResponse(){}
        }
        public class StackTraceRequest: DAP.Request{
            public string command = "stackTrace";
            public DAP.StackTraceArguments arguments;
            public StackTraceRequest(){}
        }
        public class StackTraceArguments{
            public int threadId;
            public int startFrame;
            public int levels;
            /// <summary>
            /// StackFrameFormat derives from ValueFormat, so this format also carries the inherited
            /// hex flag.
            /// </summary>
            public DAP.StackFrameFormat format;
            public StackTraceArguments(){}
        }
        public class StackTraceResponse: DAP.Response{
            public DAP.StackTraceResponse.StackTracebody body;
            public StackTraceResponse(){}
            public class StackTracebody{
                public DAP.StackFrame[] stackFrames;
                /// <summary>
                /// totalFrames is an int separate from the array, so it can differ from
                /// stackFrames.Length.
                /// </summary>
                public int totalFrames;
                public StackTracebody(){}
            }
        }
        public class ScopesRequest: DAP.Request{
            public string command = "scopes";
            public DAP.ScopesArguments arguments;
            public ScopesRequest(){}
        }
        public class ScopesArguments{
            /// <summary>
            /// An int, the same type as StackFrame.id.
            /// </summary>
            public int frameId;
            public ScopesArguments(){}
        }
        public class ScopesResponse: DAP.Response{
            public DAP.ScopesResponse.Scopesbody body;
            public ScopesResponse(){}
            public class Scopesbody{
                public DAP.Scope[] scopes;
                public Scopesbody(){}
            }
        }
        public class VariablesRequest: DAP.Request{
            public string command = "variables";
            public DAP.VariablesArguments arguments;
            public VariablesRequest(){}
        }
        public class VariablesArguments{
            public int variablesReference;
            /// <summary>
            /// start and count are ints defaulting to 0 and format is null until assigned.
            /// </summary>
            public int start;
            public int count;
            public DAP.ValueFormat format;
            public VariablesArguments(){}
        }
        public class VariablesResponse: DAP.Response{
            public DAP.VariablesResponse.Variablesbody body;
            public VariablesResponse(){}
            public class Variablesbody{
                public DAP.Variable[] variables;
                public Variablesbody(){}
            }
        }
        public class SetVariableRequest: DAP.Request{
            public string command = "setVariable";
            public DAP.SetVariableArguments arguments;
            public SetVariableRequest(){}
        }
        public class SetVariableArguments{
            /// <summary>
            /// Spelled with a capital V, so code that refers to it must use VariablesReference, not
            /// the variablesReference spelling found on other classes.
            /// </summary>
            public int VariablesReference;
            public string name;
            public string value;
            public DAP.ValueFormat format;
            public SetVariableArguments(){}
        }
        public class SetVariableResponse: DAP.Response{
            public DAP.SetVariableResponse.SetVariablebody body;
            public SetVariableResponse(){}
            public class SetVariablebody{
                public string value;
                public string type;
                /// <summary>
                /// The three counts are ints defaulting to 0.
                /// </summary>
                public int variablesReference;
                public int namedVariables;
                public int indexedVariables;
                public SetVariablebody(){}
            }
        }
        public class SourceRequest: DAP.Request{
            public string command = "source";
            public DAP.SourceArguments arguments;
            public SourceRequest(){}
        }
        public class SourceArguments{
            public DAP.Source source;
            /// <summary>
            /// Holds both a Source record and a plain int sourceReference; Source has its own
            /// sourceReference field, and nothing here keeps the two equal.
            /// </summary>
            public int sourceReference;
            public SourceArguments(){}
        }
        public class SourceResponse: DAP.Response{
            public DAP.SourceResponse.Sourcebody body;
            public SourceResponse(){}
            public class Sourcebody{
                public string content;
                public string mimeType;
                public Sourcebody(){}
            }
        }
        /// <summary>
        /// Declares no arguments field, so only the inherited object arguments is available and is
        /// null unless set.
        /// </summary>
        public class ThreadsRequest: DAP.Request{
            public string command = "threads";
            public ThreadsRequest(){}
        }
        public class ThreadsResponse: DAP.Response{
            public DAP.ThreadsResponse.Threadsbody body;
            public ThreadsResponse(){}
            public class Threadsbody{
                /// <summary>
                /// DAP.Thread is the nested id-and-name record, written with the DAP prefix; it is
                /// unrelated to System.Threading.Thread.
                /// </summary>
                public DAP.Thread[] threads;
                public Threadsbody(){}
            }
        }
        public class TerminateThreadsRequest: DAP.Request{
            public string command = "terminateThreads";
            public DAP.TerminateThreadsArguments arguments;
            public TerminateThreadsRequest(){}
        }
        public class TerminateThreadsArguments{
            /// <summary>
            /// An int array; null and empty are distinct values.
            /// </summary>
            public int[] threadIds;
            public TerminateThreadsArguments(){}
        }
        public class TerminateThreadsResponse: DAP.Response{
            public TerminateThreadsResponse(){}
        }
        public class ModulesRequest: DAP.Request{
            public string command = "modules";
            public DAP.ModulesArguments arguments;
            public ModulesRequest(){}
        }
        public class ModulesArguments{
            /// <summary>
            /// startModule and moduleCount are ints defaulting to 0.
            /// </summary>
            public int startModule;
            public int moduleCount;
            public ModulesArguments(){}
        }
        public class ModulesResponse: DAP.Response{
            public DAP.ModulesResponse.Modulesbody body;
            public ModulesResponse(){}
            public class Modulesbody{
                public DAP.Module[] modules;
                /// <summary>
                /// totalModules is an int separate from the array and can differ from
                /// modules.Length.
                /// </summary>
                public int totalModules;
                public Modulesbody(){}
            }
        }
        public class LoadedSourcesRequest: DAP.Request{
            public string command = "loadedSources";
            public DAP.LoadedSourcesArguments arguments;
            public LoadedSourcesRequest(){}
        }
        /// <summary>
        /// Empty like ConfigurationDoneArguments: an instance marks presence only.
        /// </summary>
        public class LoadedSourcesArguments{
            public LoadedSourcesArguments(){}
        }
        public class LoadedSourcesResponse: DAP.Response{
            public DAP.LoadedSourcesResponse.LoadedSourcesbody body;
            public LoadedSourcesResponse(){}
            public class LoadedSourcesbody{
                public DAP.Source[] sources;
                public LoadedSourcesbody(){}
            }
        }
        public class EvaluateRequest: DAP.Request{
            public string command = "evaluate";
            public DAP.EvaluateArguments arguments;
            public EvaluateRequest(){}
        }
        public class EvaluateArguments{
            public string expression;
            public int frameId;
            /// <summary>
            /// context is a plain string and frameId an int defaulting to 0, so an unset frame id
            /// reads as frame 0.
            /// </summary>
            public string context;
            public DAP.ValueFormat format;
            public EvaluateArguments(){}
        }
        public class EvaluateResponse: DAP.Response{
            public DAP.EvaluateResponse.Evaluatebody body;
            public EvaluateResponse(){}
            public class Evaluatebody{
                public string result;
                public string type;
                public DAP.VariablePresentationHint presentationHint;
                public int variablesReference;
                public int namedVariables;
                public int indexedVariables;
                /// <summary>
                /// memoryReference is a string, the same type ReadMemoryArguments and
                /// DisassembleArguments take, so it can be passed to those requests unchanged.
                /// </summary>
                public string memoryReference;
                public Evaluatebody(){}
            }
        }
        public class SetExpressionRequest: DAP.Request{
            public string command = "setExpression";
            public DAP.SetExpressionArguments arguments;
            public SetExpressionRequest(){}
        }
        public class SetExpressionArguments{
            public string expression;
            public string value;
            public int frameId;
            public DAP.ValueFormat format;
            public SetExpressionArguments(){}
        }
        public class SetExpressionResponse: DAP.Response{
            public DAP.SetExpressionResponse.SetExpressionbody body;
            public SetExpressionResponse(){}
            public class SetExpressionbody{
                public string value;
                public string type;
                public DAP.VariablePresentationHint presentationHint;
                public int variablesReference;
                public int namedVariables;
                public int indexedVariables;
                /// <summary>
                /// Mirrors Evaluatebody's fields except memoryReference, which this body lacks.
                /// </summary>
                public SetExpressionbody(){}
            }
        }
        public class StepInTargetsRequest: DAP.Request{
            public string command = "stepInTargets";
            public DAP.StepInTargetsArguments arguments;
            public StepInTargetsRequest(){}
        }
        public class StepInTargetsArguments{
            public int frameId;
            public StepInTargetsArguments(){}
        }
        public class StepInTargetsResponse: DAP.Response{
            public DAP.StepInTargetsResponse.StepInTargetsbody body;
            public StepInTargetsResponse(){}
            public class StepInTargetsbody{
                /// <summary>
                /// The same StepInTarget records whose ids StepInArguments.targetId takes.
                /// </summary>
                public DAP.StepInTarget[] targets;
                public StepInTargetsbody(){}
            }
        }
        public class GotoTargetsRequest: DAP.Request{
            public string command = "gotoTargets";
            public DAP.GotoTargetsArguments arguments;
            public GotoTargetsRequest(){}
        }
        public class GotoTargetsArguments{
            public DAP.Source source;
            public int line;
            public int column;
            public GotoTargetsArguments(){}
        }
        public class GotoTargetsResponse: DAP.Response{
            public DAP.GotoTargetsResponse.GotoTargetsbody body;
            public GotoTargetsResponse(){}
            public class GotoTargetsbody{
                /// <summary>
                /// GotoTarget records whose int ids GotoArguments.targetId takes.
                /// </summary>
                public DAP.GotoTarget[] targets;
                public GotoTargetsbody(){}
            }
        }
        public class CompletionsRequest: DAP.Request{
            public string command = "completions";
            public DAP.CompletionsArguments arguments;
            public CompletionsRequest(){}
        }
        public class CompletionsArguments{
            public int frameId;
            public string text;
            public int column;
            public int line;
            public CompletionsArguments(){}
        }
        public class CompletionsResponse: DAP.Response{
            public DAP.CompletionsResponse.Completionsbody body;
            public CompletionsResponse(){}
            public class Completionsbody{
                /// <summary>
                /// The field is named targets but holds CompletionItem records, unlike the targets
                /// fields of the step-in and goto responses.
                /// </summary>
                public DAP.CompletionItem[] targets;
                public Completionsbody(){}
            }
        }
        public class ExceptionInfoRequest: DAP.Request{
            public string command = "exceptionInfo";
            public DAP.ExceptionInfoArguments arguments;
            public ExceptionInfoRequest(){}
        }
        public class ExceptionInfoArguments{
            public int threadId;
            public ExceptionInfoArguments(){}
        }
        public class ExceptionInfoResponse: DAP.Response{
            public DAP.ExceptionInfoResponse.ExceptionInfobody body;
            public ExceptionInfoResponse(){}
            public class ExceptionInfobody{
                public string exceptionId;
                public string description;
                public string breakMode;
                /// <summary>
                /// A DAP.ExceptionDetails record, which can nest further details through its
                /// innerException array.
                /// </summary>
                public DAP.ExceptionDetails details;
                public ExceptionInfobody(){}
            }
        }
        public class ReadMemoryRequest: DAP.Request{
            public string command = "readMemory";
            public DAP.ReadMemoryArguments arguments;
            public ReadMemoryRequest(){}
        }
        public class ReadMemoryArguments{
            public string memoryReference;
            /// <summary>
            /// offset is a uint, so it cannot be negative, unlike DisassembleArguments.offset,
            /// which is a signed int.
            /// </summary>
            public uint offset;
            public int count;
            public ReadMemoryArguments(){}
        }
        public class ReadMemoryResponse: DAP.Response{
            public DAP.ReadMemoryResponse.ReadMemorybody body;
            public ReadMemoryResponse(){}
            public class ReadMemorybody{
                public string address;
                public int unreadableBytes;
                /// <summary>
                /// address and data are strings and unreadableBytes an int defaulting to 0.
                /// </summary>
                public string data;
                public ReadMemorybody(){}
            }
        }
        public class DisassembleRequest: DAP.Request{
            public string command = "disassemble";
            public DAP.DisassembleArguments arguments;
            public DisassembleRequest(){}
        }
        public class DisassembleArguments{
            public string memoryReference;
            /// <summary>
            /// offset and instructionOffset are signed ints, so they accept negative values;
            /// resolveSymbols defaults to false.
            /// </summary>
            public int offset;
            public int instructionOffset;
            public int instructionCount;
            public bool resolveSymbols;
            public DisassembleArguments(){}
        }
        public class DisassembleResponse: DAP.Response{
            public DAP.DisassembleResponse.Disassemblebody body;
            public DisassembleResponse(){}
            public class Disassemblebody{
                public DAP.DisassembledInstruction[] instructions;
                /// <summary>
                /// Besides the instruction array the body carries a content string and an int line,
                /// each independently set.
                /// </summary>
                public string content;
                public int line;
                public Disassemblebody(){}
            }
        }
        public class Capabilities{
            /// <summary>
            /// Every flag is a bool defaulting to false and every array is null, so a freshly
            /// constructed Capabilities reports no features until each supported one is switched
            /// on.
            /// </summary>
            public bool supportsConfigurationDoneRequest;
            public bool supportsFunctionBreakpoints;
            public bool supportsConditionalBreakpoints;
            public bool supportsHitConditionalBreakpoints;
            public bool supportsEvaluateForHovers;
            public DAP.ExceptionBreakpointsFilter[] exceptionBreakpointFilters;
            public bool supportsStepBack;
            public bool supportsSetVariable;
            public bool supportsRestartFrame;
            public bool supportsGotoTargetsRequest;
            public bool supportsStepInTargetsRequest;
            public bool supportsCompletionsRequest;
            public string[] completionTriggerCharacters;
            public bool supportsModulesRequest;
            public DAP.ColumnDescriptor[] additionalModuleColumns;
            public string[] supportedChecksumAlgorithms;
            public bool supportsRestartRequest;
            public bool supportsExceptionOptions;
            public bool supportsValueFormattingOptions;
            public bool supportsExceptionInfoRequest;
            public bool supportTerminateDebuggee;
            public bool supportsDelayedStackTraceLoading;
            public bool supportsLoadedSourcesRequest;
            public bool supportsLogPoints;
            public bool supportsTerminateThreadsRequest;
            public bool supportsSetExpression;
            public bool supportsTerminateRequest;
            public bool supportsDataBreakpoints;
            public bool supportsReadMemoryRequest;
            public bool supportsDisassembleRequest;
            public bool supportsCancelRequest;
            public bool supportsBreakpointLocationsRequest;
            public Capabilities(){}
        }
        public class ExceptionBreakpointsFilter{
            public string filter;
            public string label;
            /// <summary>
            /// defaultValue is false unless assigned.
            /// </summary>
            public bool defaultValue;
            public ExceptionBreakpointsFilter(){}
        }
        public class Message{
            public int id;
            public string format;
            /// <summary>
            /// Keys are unique and a null key is rejected; Add throws on a repeated key while the
            /// indexer overwrites.
            /// </summary>
            public Dictionary <string, string> variables;
            public bool sendTelemetry;
            public bool showUser;
            public string url;
            public string urlLabel;
            public Message(){}
        }
        public class Module{
            /// <summary>
            /// id is a string here, whereas Thread.id and StackFrame.id are ints.
            /// </summary>
            public string id;
            public string name;
            public string path;
            public bool isOptimized;
            public bool isUserCode;
            public string version;
            public string symbolStatus;
            public string symbolFilePath;
            public string dateTimeStamp;
            public string addressRange;
            public Module(){}
        }
        public class ColumnDescriptor{
            public string attributeName;
            public string label;
            public string format;
            /// <summary>
            /// width is an int defaulting to 0.
            /// </summary>
            public int width;
            public ColumnDescriptor(){}
        }
        public class ModulesViewDescriptor{
            public DAP.ColumnDescriptor[] columns;
            public ModulesViewDescriptor(){}
        }
        public class Thread{
            public int id;
            public string name;
            public Thread(){}
        }
        public class Source{
            public string name;
            public string path;
            public int sourceReference;
            public string origin;
            /// <summary>
            /// A Source can hold an array of further Source objects, so the structure can nest to
            /// any depth and may even refer back to itself.
            /// </summary>
            public DAP.Source[] sources;
            public object adapterData;
            public DAP.Checksum[] checksums;
            public string presentationHint;
            public Source(){}
        }
        /// <summary>
        /// Referenced from StackTracebody; line, column, endLine and endColumn default to 0 and
        /// source to null.
        /// </summary>
        public class StackFrame{
            public int id;
            public string name;
            public DAP.Source source;
            public int line;
            public int column;
            public int endLine;
            public int endColumn;
            public string instructionPointerReference;
            public int moduleId;
            public string presentationHint;
            public StackFrame(){}
        }
        public class Scope{
            public string name;
            public string presentationHint;
            public int variablesReference;
            public int namedVariables;
            public int indexedVariables;
            /// <summary>
            /// expensive defaults to false and the three reference counts to 0.
            /// </summary>
            public bool expensive;
            public DAP.Source source;
            public int line;
            public int column;
            public int endLine;
            public int endColumn;
            public Scope(){}
        }
        public class Variable{
            public string name;
            public string value;
            public string type;
            public DAP.VariablePresentationHint presentationHint;
            public string evaluateName;
            /// <summary>
            /// An int defaulting to 0, like the variablesReference fields on Scope, Evaluatebody
            /// and VariablesArguments, so values move between these without conversion.
            /// </summary>
            public int variablesReference;
            public int namedVariables;
            public int indexedVariables;
            public string memoryReference;
            public Variable(){}
        }
        public class VariablePresentationHint{
            public string kind;
            /// <summary>
            /// attributes is a string array, null unless assigned.
            /// </summary>
            public string[] attributes;
            public string visibility;
            public VariablePresentationHint(){}
        }
        public class BreakpointLocation{
            public int line;
            public int column;
            public int endLine;
            public int endColumn;
            public BreakpointLocation(){}
        }
        public class SourceBreakpoint{
            public int line;
            public int column;
            /// <summary>
            /// condition, hitCondition and logMessage are strings, null until assigned; line and
            /// column default to 0.
            /// </summary>
            public string condition;
            public string hitCondition;
            public string logMessage;
            public SourceBreakpoint(){}
        }
        public class FunctionBreakpoint{
            public string name;
            public string condition;
            public string hitCondition;
            public FunctionBreakpoint(){}
        }
        public class DataBreakpoint{
            public string dataId;
            /// <summary>
            /// A plain string, with DataBreakpointAccessType providing the three predefined values.
            /// </summary>
            public string accessType;
            public string condition;
            public string hitCondition;
            public DataBreakpoint(){}
        }
        public class Breakpoint{
            public int id;
            /// <summary>
            /// verified defaults to false, so a Breakpoint whose flag was never set reads as
            /// unverified.
            /// </summary>
            public bool verified;
            public string message;
            public DAP.Source source;
            public int line;
            public int column;
            public int endLine;
            public int endColumn;
            public Breakpoint(){}
        }
        public class StepInTarget{
            public int id;
            public string label;
            public StepInTarget(){}
        }
        public class GotoTarget{
            public int id;
            public string label;
            public int line;
            public int column;
            public int endLine;
            public int endColumn;
            /// <summary>
            /// A string, the same type as StackFrame.instructionPointerReference.
            /// </summary>
            public string instructionPointerReference;
            public GotoTarget(){}
        }
        public class CompletionItem{
            public string label;
            public string text;
            public string sortText;
            public string type;
            /// <summary>
            /// start and length are ints defaulting to 0.
            /// </summary>
            public int start;
            public int length;
            public CompletionItem(){}
        }
        public class Checksum{
            /// <summary>
            /// Both parts are strings; ChecksumAlgorithm supplies predefined text for algorithm.
            /// </summary>
            public string algorithm;
            public string checksum;
            public Checksum(){}
        }
        public class ValueFormat{
            /// <summary>
            /// Defaults to false; StackFrameFormat inherits this flag.
            /// </summary>
            public bool hex;
            public ValueFormat(){}
        }
        /// <summary>
        /// Because it derives from ValueFormat, an instance can be stored wherever a
        /// DAP.ValueFormat is expected, such as VariablesArguments.format, with the added flags
        /// reachable only after a cast.
        /// </summary>
        public class StackFrameFormat: DAP.ValueFormat{
            public bool parameters;
            public bool parameterTypes;
            public bool parameterNames;
            public bool parameterValues;
            public bool line;
            public bool module;
            public bool includeAll;
            public StackFrameFormat(){}
        }
        public class ExceptionOptions{
            /// <summary>
            /// An array of path segments, each with its own negate flag and names array; breakMode
            /// is a plain string.
            /// </summary>
            public DAP.ExceptionPathSegment[] path;
            public string breakMode;
            public ExceptionOptions(){}
        }
        public class ExceptionPathSegment{
            public bool negate;
            public string[] names;
            public ExceptionPathSegment(){}
        }
        public class ExceptionDetails{
            public string message;
            public string typeName;
            public string fullTypeName;
            public string evaluateName;
            public string stackTrace;
            /// <summary>
            /// An array of the same type, so exception details nest to any depth; null and empty
            /// are distinct.
            /// </summary>
            public DAP.ExceptionDetails[] innerException;
            public ExceptionDetails(){}
        }
        public class DisassembledInstruction{
            public string address;
            public string instructionBytes;
            public string instruction;
            public string symbol;
            /// <summary>
            /// location is a shared DAP.Source; the four position ints default to 0.
            /// </summary>
            public DAP.Source location;
            public int line;
            public int column;
            public int endLine;
            public int endColumn;
            public DisassembledInstruction(){}
        }
        public class RegistersRequestArguments{
            /// <summary>
            /// A field named type on a class that does not derive from ProtocolMessage, so it hides
            /// nothing and is unrelated to the message type fields.
            /// </summary>
            public string type;
            public RegistersRequestArguments(){}
        }
        public class RegistersRequest: DAP.Request{
            public string command = "registers";
            public DAP.RegistersRequestArguments arguments;
            public RegistersRequest(){}
        }
        public class RegistersResponse: DAP.Response{
            public DAP.RegistersResponse.RegistersBody body;
            public RegistersResponse(){}
            public class RegistersBody{
                /// <summary>
                /// Maps int keys to uint values from 0 to 4294967295; keys are unique and a
                /// repeated key passed to Add throws.
                /// </summary>
                public Dictionary <int,uint> registers;
                public RegistersBody(){}
            }
        }
        public class SetCommonInfoRequest: DAP.Request{
            public string command = "setCommonInfo";
            /// <summary>
            /// Redeclares arguments with the same object type as Request.arguments, so it still
            /// hides the base field and the two can hold different values.
            /// </summary>
            public object arguments;
            public SetCommonInfoRequest(){}
        }
        public class ProgressEvent: DAP.Event{
            public string EventType = "progressUpdated";
            public DAP.ProgressEvent.Progressbody body;
            public ProgressEvent(){}
            public class Progressbody{
                public string title;
                /// <summary>
                /// value is an int defaulting to 0; title and phase are strings, null until set.
                /// </summary>
                public int value;
                public string phase;
                public Progressbody(){}
            }
        }
        public class WriteMemoryRequest: DAP.Request{
            public string command = "writeMemory";
            public DAP.WriteMemoryRequestArguments arguments;
            public WriteMemoryRequest(){}
        }
        public class WriteMemoryRequestArguments{
            /// <summary>
            /// address is a signed int here, while ReadMemoryArguments addresses memory through a
            /// string memoryReference.
            /// </summary>
            public int address;
            public string data;
            public int count;
            public WriteMemoryRequestArguments(){}
        }
        /// <summary>
        /// Declares no arguments field of its own, so it carries only the command "selection" and
        /// the inherited object arguments.
        /// </summary>
        public class SelectionRequest: DAP.Request{
            public string command = "selection";
            public SelectionRequest(){}
        }
        
    }
}
