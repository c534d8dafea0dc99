/*
 * Runs a line-based RPC link over a reader and a writer. Each incoming line is parsed on a
 * thread-pool task and dispatched by message type, while outgoing calls, replies, logs and events
 * are written one serialized message per line. The constructor adds the session manager and the
 * ROM helpers to a static function table shared by every instance, then announces the client info.
 * Calls that expect an answer park a callback keyed by message ID until the matching return
 * arrives. Run blocks until input ends or a shutdown request cancels the loop.
 */
using System;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;
using System.Threading;
using System.Threading.Tasks;
using System.Reflection;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Diagnostics.CodeAnalysis;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PriroTia.Common;
using PriroTia.Client.Slim.IO;
using PriroTia.Client.Slim.RpcHandlers;

namespace PriroTia.Client.Slim
{
    [Obfuscation(Exclude = false, Feature = "-rename")]
    public class RpcServer : IGUIProvider, IDisposable
    {
        [SuppressMessage("Microsoft.Design", "CA1001:Types that own disposable fields should be disposable", Justification = "The session is disposed of during the RPC shutdown.")]
        private readonly IReader _reader;
        private readonly IWriter _writer;
        /// <summary>
        /// The session manager is both a registered handler and the pack provider passed to the ROM
        /// helpers.
        /// </summary>
        private readonly RpcHandlers.SessionManager _session;

        private const bool USE_FILE_LOG = false;

        /// <summary>
        /// The finalizer passes false, which does nothing, so the session is disposed only through
        /// an explicit Dispose.
        /// </summary>
        ~RpcServer()
        {
            Dispose(false);
        }

        #region IDisposable Support

        public void Dispose()
        {
            Dispose(true);

            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposing)
                return;

            try
            {
                _session?.Dispose();
            }
            catch { }
        }

        #endregion

        public RpcServer(IReader reader, IWriter writer)
        {
            _reader    = reader;
            _writer    = writer;
            _session   = new RpcHandlers.SessionManager(this);

            // Duplicate names are skipped by default, so the first handler registered for a
            // function name keeps it; the session therefore takes precedence over the helpers.
            RegisterHandler(_session);

            RegisterHandler(new RpcHandlers.sd2snesHelper(_session));
            RegisterHandler(new RpcHandlers.EDN8Helper(_session));
            RegisterHandler(new RpcHandlers.ROMTools());

            // Announces the client to the peer as soon as the server is built, before Run starts
            // reading.
            CallVoid("clientInfo", ClientInfo.Serialization);
        }

        /// <summary>
        /// Starts with all bits set, so OnLogMessage forwards every level until the peer sends
        /// logLevel.
        /// </summary>
        private LogLevel _log_level = (LogLevel)(-1);
        private readonly CancellationTokenSource _quitting = new CancellationTokenSource();
        /// <summary>
        /// Pending outgoing Call requests, keyed by message ID; an entry is removed when its return
        /// arrives and stays if none ever does.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, Action<RpcReturn>> _response_callbacks = new ConcurrentDictionary<Guid, Action<RpcReturn>>();
        /// <summary>
        /// Static, so all RpcServer instances share one table, and a name keeps its first handler
        /// for the life of the process.
        /// </summary>
        private static readonly ConcurrentDictionary<string, RpcHandler> _rpc_handlers = new ConcurrentDictionary<string, RpcHandler>();

        public void Run()
        {
            CancellationToken stop = _quitting.Token;
            while (!stop.IsCancellationRequested)
            {
                try
                {
                    // A null line means the input has ended and stops the loop; blank lines are
                    // skipped.
                    string? line = _reader.ReadLine();
                    if (line is null)
                        break;
                    if (String.IsNullOrWhiteSpace(line))
                    {
                        continue;
                    }

                    // Each message is handled on its own task without waiting, so a slow handler
                    // does not block reading and replies can go out in a different order from the
                    // requests.
                    Task.Run(() =>
                    {
                        if (String.IsNullOrWhiteSpace(line))
                            return;

                        // Lines that fail to parse are dropped without any reply.
                        if (RpcObject.TryDeserialize(line, out RpcObject? rpc))
                            Receive(rpc).Forget();
                    }, stop).Forget();
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine(e);
                }
            }
        }
        public void CallVoid(string method, params object?[]? args)
        {
            Send(new RpcCall(method, args));
        }
        public Task<object?> Call(string method, params object?[]? args)
        {
            RpcCall rpc = new RpcCall(method, args);

            TaskCompletionSource<object?> tcs = new TaskCompletionSource<object?>();
            // The callback is stored before sending so that a fast reply finds it; the task
            // completes with the return's value when Receive(RpcReturn) removes and runs it.
            _response_callbacks[rpc.ID] = (r => tcs.SetResult(r.Value));
            Send(rpc);

            return tcs.Task;
        }
        [SuppressMessage("Microsoft.Design", "CA1720:Identifier contains type name", MessageId = "long", Justification = "This is a natural term for the JSON data type that it represents.")]
        public async Task<T> Call<T>(string method, params JToken[] args) => (T)(await Call(method, args))!;
        public void RegisterHandler(object handler, bool throwOnDuplicateFunctions = false)
        {
            RpcHandler wrapper = new RpcHandler(handler);
            // A name that is already present is skipped unless throwOnDuplicateFunctions is set,
            // and names added before such a throw stay registered.
            foreach (string method in wrapper.ProvidedFunctions)
                if (!_rpc_handlers.TryAdd(method, wrapper) && throwOnDuplicateFunctions)
                    throw new ArgumentException($"An handler that provides the function \"{method}\" has already been added.");
        }

        private void Send(RpcObject rpc)
        {
            // When TryEnsureSufficientExecutionStack reports too little stack left, the message is
            // dropped instead of written.
            if (!RuntimeHelpers.TryEnsureSufficientExecutionStack())
                return;

            _writer.WriteLine(rpc.Serialize());
        }
        private void SendResponse(RpcCall rpc) => Send(new RpcReturn(rpc.ID));
        private void SendResponse(RpcCall rpc, object? value) => Send(new RpcReturn(rpc.ID, value));
        private void SendResponse(RpcCall rpc, JToken? value) => Send(new RpcReturn(rpc.ID, value));
        private void SendResponse(RpcCall rpc, params object?[] value) => Send(new RpcReturn(rpc.ID, value));
        private void SendLog(string message, LogLevel level) => Send(new RpcLog(message, level));
        private void SendFail(RpcObject rpc, string message) => Send(new RpcException(rpc.ID, message));

        private async Task Receive(RpcObject rpc)
        {
            try
            {
                switch (rpc)
                {
                    case RpcHeartbeat:
                    case RpcLog:
                        break;
                    case RpcEcho echo:
                        Send(rpc);
                        break;
                    case RpcPing ping:
                        await Receive(ping);
                        break;
                    case RpcCall call:
                        await Receive(call);
                        break;
                    case RpcReturn ret:
                        await Receive(ret);
                        break;
                    default:
                        Log.Error($"Unknown RPC message type: {rpc.GetType().Name}");
                        break;
                }
            }
            catch (Exception e)
            {
                Log.Error(e);
                SendFail(rpc, $"An exception occurred while trying to handle the request.");
            }
        }
        private async Task Receive(RpcCall rpc)
        {
            switch (rpc.Method)
            {
                // Built-in methods are matched before the registered function table is consulted,
                // so no handler can override them.
                case "clientInfo":
                    SendResponse(rpc, ClientInfo.Serialization);
                    break;

                case "logLevel":
                    if (rpc.Args is null || !rpc.Args.TryGetValue<string[]?>(out var levels))
                    {
                        SendFail(rpc, "One or more parameters were not strings.");
                        return;
                    }

                    if (levels is null)
                    {
                        SendFail(rpc, "The parameter array was null.");
                        return;
                    }

                    // Level names are parsed case-insensitively and OR-ed together, so two names
                    // yield the union of their flags. A single unknown name rejects the whole
                    // request and keeps the old mask, and an empty array sets 0, which stops all
                    // log forwarding.
                    LogLevel unified = 0;
                    foreach (string level in levels)
                        if (Enum.TryParse<LogLevel>(level, true, out LogLevel l))
                            unified |= l;
                        else
                        {
                            SendFail(rpc, $"The logLevel parameter \"{level}\" was not a known value.");
                            return;
                        }

                    _log_level = unified;
                    SendResponse(rpc);
                    break;

                case "shutdown":
                    // The reply is sent before cancelling so the peer sees it; Run stops once its
                    // current ReadLine returns.
                    SendResponse(rpc);
                    _quitting.Cancel(false);
                    break;

                default:
                    if (!_rpc_handlers.TryGetValue(rpc.Method, out RpcHandler? handler))
                    {
                        SendFail(rpc, $"Unknown RPC method \"{rpc.Method}\".");
                        break;
                    }

                    var result = await handler.TryExecute(rpc);
                    switch (result.Status)
                    {
                        case ExecutionResult.ExecutionStatus.Success:
                            SendResponse(rpc, result.ReturnValue);
                            break;

                        case ExecutionResult.ExecutionStatus.KeyNotFound:
                            SendFail(rpc, $"Unknown RPC method \"{rpc.Method}\".");
                            break;

                        case ExecutionResult.ExecutionStatus.SignatureNotFound:
                            SendFail(rpc, $"Wrong type or number of parameters for method \"{rpc.Method}\".");
                            break;

                        case ExecutionResult.ExecutionStatus.ExceptionThrown:
                            Log.Error(result.Exception);
                            // The exception's own message is sent to the peer, with a generic text
                            // when there is no exception.
                            SendFail(rpc, result.Exception?.Message ?? "The RPC method threw an exception.");
                            break;

                        default:
                            SendFail(rpc, $"The RPC method finished with an unknown status \"{result.Status:G}\".");
                            break;
                    }
                    break;
            }
        }
        private async Task Receive(RpcReturn rpc)
        {
            // Returns whose ID has no pending callback, such as duplicates or replies to CallVoid
            // messages, are ignored.
            if (!_response_callbacks.TryRemove(rpc.ID, out Action<RpcReturn>? callback))
            {
                return;
            }

            try
            {
                callback(rpc);
            }
            catch (Exception e)
            {
                Log.Error(e);
            }
        }
        private async Task Receive(RpcPing rpc)
        {
            Send(new RpcPing(rpc.ID));
        }

        public void OnLogMessage(string message, LogLevel level)
        {
            // Only levels whose bits overlap the mask set by logLevel are forwarded to the peer.
            if ((level & _log_level) == 0)
                return;

            SendLog(message, level);
        }

        public Task<DialogResponse> ShowDialog(DialogRequest request)
            => Call<DialogResponse>("dialog", JObject.FromObject(request));
        void IGUIProvider.ShowErrorBox(string title, string content)
            => CallVoid("errorBox", title, content);

        public void EmitEvent(string sender, string eventName, object? value = null)
        {
            // A missing value is left out rather than sent as null, so the peer receives two
            // arguments instead of three.
            if (value is null)
                CallVoid("event", sender, eventName);
            else
                CallVoid("event", sender, eventName, value);
        }
    }
}
