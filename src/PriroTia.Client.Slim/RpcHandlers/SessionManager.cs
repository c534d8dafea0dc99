/*
 * Handles RPC calls for one client session: it loads a single effect pack into _pack, forwards
 * requests and settings to it, and relays pack events and responses back through the RpcServer.
 * Connector profiles are collected into a static table once, when the type is first used, and
 * looked up when a connector is attached. loadPack must succeed before the other functions.
 * Functions that go through GetPack throw when no pack is loaded, while the state getters return
 * false with a message. Incoming requests are deserialized, checked for repeated IDs and handed to
 * the pack. Blocks the pack emits return through OnPackResponded, which sends each kind to a named
 * client call or to a one-shot override.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using ConnectorLib;
using PriroTia.Common;
using PriroTia.Games;
using PriroTia.Games.Packs;
using Newtonsoft.Json.Linq;

namespace PriroTia.Client.Slim.RpcHandlers
{
    [RpcHandler(Default = true)]
    public partial class SessionManager : IPackProvider, IDisposable
    {
        /// <summary>
        /// Chooses which Patching routine PatchFile applies. Its names are also listed in the error
        /// message for an unknown value.
        /// </summary>
        public enum PatchMethod
        {
            IPS, BPS, XDELTA
        }

        /// <summary>
        /// Profiles grouped by connector type. The static constructor fills it through
        /// ProcessProfileSet. LoadConnector indexes it by the loaded game's connector type, so a
        /// type with no entry throws KeyNotFoundException there.
        /// </summary>
        public static readonly Dictionary<ConnectorType, List<ConnectorProfile>> CONNECTORS = new();
        /// <summary>
        /// One-shot callbacks keyed by effect request ID. This dictionary is static, so it is
        /// shared by every SessionManager. OnPackResponded removes the entry on the first non-delay
        /// EffectResponse with that ID and calls it instead of sending effectResponse to the
        /// client.
        /// </summary>
        public static readonly ConcurrentDictionary<Guid, Action<PriroTiaBlock>> _response_overrides = new();

        private readonly RpcServer _server;
        /// <summary>
        /// Used as a concurrent set of request IDs accepted by PackRequest. The byte value is a
        /// placeholder, and a failed TryAdd marks a repeated ID.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, byte> _receivedIDs = new();
        /// <summary>
        /// Null until LoadPack succeeds. It is disposed and replaced on each load, and set back to
        /// null whenever a load fails.
        /// </summary>
        private PackContainer _pack = null;

        PackContainer IPackProvider.LoadedPack => _pack;

        /// <summary>
        /// Passes false so the pack is not touched during finalization. Only an explicit Dispose
        /// releases it.
        /// </summary>
        ~SessionManager() => Dispose(false);
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Any exception from disposing the pack is swallowed, so Dispose itself does not throw.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if(disposing)
                try { _pack?.Dispose(); } catch { }
        }

        /// <summary>
        /// Runs once before the type is first used, so CONNECTORS is filled before any instance can
        /// answer listConnectors or loadConnector.
        /// </summary>
        static SessionManager()
        {
            foreach(var set in ConnectorFactory.Available)
                ProcessProfileSet(set);
        }

        public SessionManager(RpcServer server)
        {
            _server = server;
        }

        [RpcFunction("listConnectors")]
        public IReadOnlyDictionary<ConnectorType, List<ConnectorProfile>> ListConnectors() => CONNECTORS;

        /// <summary>
        /// Passes a null URL, which the check in the main overload treats as one that still has to
        /// be resolved from safename.
        /// </summary>
        [RpcFunction("loadPack")]
        public (bool, string) LoadPack(string safename, UserRecord player) => LoadPack(null, safename, player);

        [RpcFunction("loadPack")]
        public (bool, string) LoadPack(string url, string safename, UserRecord player)
        {
            // A null URL yields null from ?. and so becomes true through ??. Together with a URL
            // ending in '/', it is treated as a location rather than a pack address, and
            // PackLoader writes the resolved address back into url.
            if(url?.EndsWith('/') ?? true)
                if(!PackLoader.TryGetPackURL(url, safename, out url, out var file_error))
                {
                    // A failed lookup also unloads the previous pack, so after any failed load no
                    // pack is left loaded.
                    _pack?.Dispose();
                    _pack = null;
                    return (false, file_error);
                }

            // The old pack is disposed before the new load is tried. On failure _pack is reset at
            // 78, since TryLoadPack may have assigned its out parameter.
            _pack?.Dispose();
            if(!PackLoader.TryLoadPack(url, safename, player, out _pack, out var error))
            {
                _pack = null;
                return (false, error);
            }

            // The handlers are attached only after a successful load. From this point pack output
            // and state changes reach the client as server calls.
            _pack.Receiver += OnPackResponded;
            _pack.DialogProvider = _server;
            _pack.ConnectionStatusChanged += OnConnectionStatusChanged;
            _pack.PackStateChanged += OnPackStateChanged;
            _pack.GameStateChanged += OnGameStateChanged;
            _pack.MetadataChanged += OnPackMetadataChanged;
            _pack.OnEffectDataDesynchronized += OnEffectDataDesynchronized;

            return (true, string.Empty);
        }

        [RpcFunction("packInfo")]
        public (bool, object) PackInfo()
        {
            // _pack can be non-null while LoadedPack is null. Both cases report no pack.
            var p = _pack?.LoadedPack;
            if(p == null)
                return (false, null);

            // The connection state is sent as a two-element array of the camel-cased status and
            // its message. Menu actions contribute only the first item of each tuple.
            return (true, new JObject
            {
                ["assemblyName"] = _pack.AssemblyName.Name,
                ["assemblyPacks"] = JArray.FromObject(_pack.Packs),
                ["packType"] = _pack.PackType.AssemblyQualifiedName,
                ["connectorType"] = _pack.Connector?.GetType().AssemblyQualifiedName,
                ["lastConnectionState"] = JArray.FromObject(new object[] { _pack.LastConnectionState.Item1.ToCamelCase(), _pack.LastConnectionState.Item2 }),
                ["game"] = JObject.FromObject(p.Game),
                ["menuActions"] = JArray.FromObject(_pack.MenuActions.Select(a => a.Item1)),
                ["effects"] = JArray.FromObject(p.Effects.Keys),
                ["supportedEffects"] = JArray.FromObject(p.SupportedEffects.Select(e => e.ID)),
                ["unsupportedEffects"] = JArray.FromObject(p.UnsupportedEffects.Select(e => e.ID)),
            });
        }

        [RpcFunction("patchROM")]
        public (bool, object) PatchROM(string file) => PatchROM(new[] { file });

        [RpcFunction("patchROM")]
        public (bool, object) PatchROM(string[] files)
        {
            // GetIConsolePack throws when no pack is loaded or the pack is not a console pack. On
            // success the output paths are returned, otherwise the error text in the same slot.
            var (success, outputPaths, error) = GetIConsolePack().PrepROM(files);

            return (success, success ? (object)outputPaths : error);
        }

        [RpcFunction("identifyROM")]
        public (bool, string, ROMSet) IdentifyROM(string file) => IdentifyROM(new[] { file });

        [RpcFunction("identifyROM")]
        public (bool, string, ROMSet) IdentifyROM(string[] files)
        {
            var (success, message, identification) = GetIConsolePack().IdentifyROM(files);

            // Only the ROMSet of the identification is returned. It is null when nothing was
            // identified.
            return (success, message, identification?.ROMSet);
        }

        [RpcFunction("gamePath")]
        public (bool, string) SetGamePath(string path)
        {
            // Only FileEffectPack has a base path. Any other pack type makes this call throw
            // rather than return false.
            if(GetPack() is FileEffectPack fPack)
                fPack.BasePath = path;
            else
                throw new InvalidOperationException("Pack type does not support setting a game path.");

            return (true, string.Empty);
        }

        [RpcFunction("precheck")]
        public (IEffectPack.PrecheckResult, string) Precheck()
        {
            var result = GetPack().Precheck(out var error);

            return (result, error);
        }

        [RpcFunction("loadConnector")]
        public Task<(bool, string)> LoadConnector(string connectorID) =>
            LoadConnector(connectorID, 5, 5);

        [RpcFunction("loadConnector")]
        public async Task<(bool, string)> LoadConnector(string connectorID, uint attemptCount, float retryInterval)
        {
            var pack = GetPack();

            // The ID is matched without regard to case, and only among profiles registered for the
            // loaded game's connector type.
            var profile = CONNECTORS[pack.Game.Connector].FirstOrDefault(p => string.Equals(p.ID, connectorID, StringComparison.InvariantCultureIgnoreCase)) ??
                throw new InvalidOperationException($"The connectorID (0) parameter was not a known connector.");
            // Calls the container rather than the EffectPack, passing the profile's connector type
            // and no extra constructor arguments.
            var (success, message) = await _pack.TryLoadConnector(
                profile.Type,
                attemptCount,
                (SITimeSpan)retryInterval,
                Array.Empty<object>()
            );

            // Replaces a blank failure message with a generic one, so the client always gets some
            // text.
            if(!success)
                return (false, string.IsNullOrWhiteSpace(message) ? "Could not attach the connector." : message);

            return (true, message);
        }

        /// <summary>
        /// Forget discards the flush task, so the RPC returns before the queue is actually flushed.
        /// </summary>
        [RpcFunction("flushEffectQueue")]
        public void FlushEffectQueue() => GetPack().FlushQueue().Forget();

        [RpcFunction("setMaxEffectQueueLength")]
        public void SetMaxEffectQueueLength(int? length) => SetMaxEffectQueueLength(null, length);

        [RpcFunction("setMaxEffectQueueLength")]
        public void SetMaxEffectQueueLength(string effectID, int? length)
        {
            var pack = GetPack();

            // The effect ID is read as a code identifier. The single-argument form passes null for
            // it.
            pack.EffectScheduler.SetQueueLimit(effectID, IdentifierType.Code, length);
        }

        [RpcFunction("setRetryMaxTime")]
        public void SetRetryMaxTime(float maxTime) => GetPack().RetryMaxTime = (SITimeSpan)maxTime;

        [RpcFunction("setRetryMaxTimeAggressive")]
        public void SetRetryMaxTimeAggressive(float maxTime) => GetPack().RetryMaxTimeAggressive = (SITimeSpan)maxTime;

        [RpcFunction("setRetryMaxAttempts")]
        public void SetRetryMaxAttempts(uint maxAttempts) => GetPack().RetryMaxAttempts = maxAttempts;

        [RpcFunction("setRetryMaxAttemptsAggressive")]
        public void SetRetryMaxAttemptsAggressive(uint maxAttempts) => GetPack().RetryMaxAttemptsAggressive = maxAttempts;

        /// <summary>
        /// With one value, minimum and maximum are equal, which gives a fixed interval.
        /// </summary>
        [RpcFunction("setRetryInterval")]
        public void SetRetryInterval(float interval) => SetRetryInterval(interval, interval);

        [RpcFunction("setRetryIntervalAggressive")]
        public void SetRetryIntervalAggressive(float interval) => SetRetryIntervalAggressive(interval, interval);

        /// <summary>
        /// The arguments arrive as max then min, but the range is built min first. For example,
        /// setRetryInterval(3, 1) stores the range (1, 3).
        /// </summary>
        [RpcFunction("setRetryInterval")]
        public void SetRetryInterval(float maxInterval, float minInterval) =>
            GetPack().RetryInterval = new((SITimeSpan)minInterval, (SITimeSpan)maxInterval);

        [RpcFunction("setRetryIntervalAggressive")]
        public void SetRetryIntervalAggressive(float maxInterval, float minInterval) =>
            GetPack().RetryIntervalAggressive = new((SITimeSpan)minInterval, (SITimeSpan)maxInterval);

        /// <summary>
        /// Forwards to the two-argument overload with null arguments.
        /// </summary>
        [RpcFunction("packRemoteFunction")]
        public object PackRemoteFunction(string funcName) => PackRemoteFunction(funcName, null);

        [RpcFunction("stopAllEffects")]
        public (bool, string) StopAllEffects()
        {
            var pack = GetPack();

            bool success;
            try
            {
                // False means some effects may not have stopped. An exception is logged and
                // rethrown wrapped, so the RPC caller sees a failure rather than a false result.
                success = pack.StopAllEffects();
            }
            catch(Exception e)
            {
                Log.Error(e);
                throw new InvalidOperationException("The effect stop operation returned an exception.", e);
            }

            return (success, success ? string.Empty : "One or more errors have occurred. Some effects may have failed to stop.");
        }

        [RpcFunction("stopAllEffects")]
        public (bool, string) StopAllEffects(string effectID)
        {
            // Cancels only the ongoing instances of the given effect ID.
            var success = GetPack().CancelOngoingEffects(effectID);

            return (success, success ? string.Empty : $"One or more errors have occurred. Some effects may have failed to stop.");
        }

        [RpcFunction("stopEffect")]
        public Task<(bool, string)> StopEffect(string requestID) => StopEffect(Guid.Parse(requestID));

        [RpcFunction("stopEffect")]
        public async Task<(bool, string)> StopEffect(Guid requestID)
        {
            // False means the pack found no request with that ID.
            var success = await GetPack().StopEffect(requestID);

            return (success, success ? string.Empty : $"An effect request with ID {requestID} could not be found.");
        }

        [RpcFunction("effectTest")]
        public Task<(bool, string)> EffectTest()
        {
            var pack = GetPack();

            var effectID = pack.TestEffectID;
            // A pack without a test effect is reported as success with an explanation, not as an
            // error.
            if(string.IsNullOrWhiteSpace(effectID))
                return Task.FromResult((true, "The pack does not define a test effect ID."));

            // The test request skips state checks and is marked admin, anonymous and free.
            // RetryMaxAttempts of 0 means it is not retried, so a single answer decides the
            // result.
            var request = new EffectRequest(effectID)
            {
                IgnoreStateChecks = true,
                Admin = true,
                Anonymous = true,
                Free = true,
                RetryMaxAttempts = 0
            };

            //Special handling: the user will not get responses to requests with IDs unknown to them, so need to get them outside the normal loop.
            var tcs = new TaskCompletionSource<(bool, string)>();
            // Registered before ProcessRequest, so a response that arrives at once is still
            // caught. Blocks other than EffectResponse are ignored, and only success or failure
            // statuses complete the task.
            _response_overrides[request.ID] = r =>
            {
                if(r is not EffectResponse resp)
                    return;

                var status = resp.Status;
                if(status.IsSuccess())
                    tcs.SetResult((true, resp.Message));
                else if(status.IsFailure())
                    tcs.SetResult((false, resp.Message));
            };

            // The returned task completes only through the override callback above.
            pack.ProcessRequest(request);
            return tcs.Task;
        }

        [RpcFunction("effectRequest")]
        public void EffectRequest(JToken request) => PackRequest(request, BlockType.EffectRequest);

        [RpcFunction("dataRequest")]
        public void DataRequest(JToken request) => PackRequest(request, BlockType.DataRequest);

        [RpcFunction("packCommand")]
        public void PackCommand(JToken request) => PackRequest(request, BlockType.PackCommand);

        [RpcFunction("genericEvent")]
        public void GenericEvent(JToken request) => PackRequest(request, BlockType.GenericEvent);

        [RpcFunction("memoryTest")]
        public object[] MemoryTest()
        {
            var pack = GetPack();

            // The property pattern needs GameConnector to be an IPCConnector. Any other connector
            // gets a false result instead of an exception.
            if(pack is not { GameConnector: IPCConnector connector })
                return new object[] { false, "The loaded pack was not a supported type." };

            return new object[] { connector.MemoryTest(), string.Empty };
        }

        [RpcFunction("patchFile")]
        public object[] PatchFile(string source, string patch, string dest, PatchMethod method) =>
            PatchFile(source, patch, dest, method, true);

        [RpcFunction("patchFile")]
        public object[] PatchFile(string source, string patch, string dest, PatchMethod method, bool useChecksum)
        {
            // Empty or whitespace paths count as missing and throw ArgumentNullException. These
            // checks run before the try block, so they reach the caller as exceptions.
            if(string.IsNullOrWhiteSpace(source))
                throw new ArgumentNullException("source", "The source path (0) parameter was empty.");

            if(string.IsNullOrWhiteSpace(patch))
                throw new ArgumentNullException("patch", "The patch path (1) parameter was empty.");

            if(string.IsNullOrWhiteSpace(dest))
                throw new ArgumentNullException("dest", "The destination path (2) parameter was empty.");

            if(!File.Exists(source))
                throw new FileNotFoundException("The specified source file does not exist.", source);

            if(!File.Exists(patch))
                throw new FileNotFoundException("The specified patch file does not exist.", patch);

            // Each routine takes the source stream, the patch bytes and the checksum flag, and
            // returns a success flag with a message.
            Func<Stream, byte[], bool, (bool, string)> patch_op = method switch
            {
                PatchMethod.IPS => Patching.IPS,
                PatchMethod.BPS => Patching.BPS,
                PatchMethod.XDELTA => Patching.XDELTA,

                _ => throw new ArgumentOutOfRangeException("method", method, $"The patch method (3) parameter was an unknown value. Allowed values: {string.Join(", ", Enum.GetNames<PatchMethod>())}")
            };

            try
            {
                var patchData = File.ReadAllBytes(patch);

                // The source is patched in memory, and dest is written only on success, so a
                // failed patch leaves dest as it was.
                using(Stream stream = new MemoryStream())
                {
                    stream.Write(File.ReadAllBytes(source));

                    var (success, message) = patch_op(stream, patchData, useChecksum);

                    if(success)
                    {
                        // File.Create overwrites an existing destination file.
                        using var fs = File.Create(dest);
                        // Rewinds first because CopyTo copies from the current position, which is
                        // not at the start after writing and patching.
                        stream.Position = 0;
                        stream.CopyTo(fs);
                    }

                    return new object[] { success, message };
                }
            }
            catch(Exception e)
            {
                // Read, patch and write errors become a three-element result whose last item is
                // the full exception text.
                return new object[] { false, "The patching process threw an exception.", e.ToString() };
            }
        }

        [RpcFunction("getConnectorState")]
        public (bool, string, ConnectionStatus?) GetConnectorState()
        {
            // These getters report a missing pack as a false result instead of throwing.
            var pack = _pack?.LoadedPack;
            if(pack == null)
                return (false, "No pack was loaded.", null);
            if(pack.GameConnector == null)
                return (false, "No connector attached.", null);

            // Returns the status the container last recorded, not a fresh query of the connector.
            return (true, string.Empty, _pack.LastConnectionState.Item1);
        }

        [RpcFunction("getPackState")]
        public (bool, string, PackState?) GetPackState()
        {
            var pack = _pack?.LoadedPack;
            if(pack == null)
                return (false, "No pack was loaded.", null);

            return (true, string.Empty, pack.PackState);
        }

        [RpcFunction("getGameState")]
        public (bool, string, GameState?) GetGameState()
        {
            var pack = _pack?.LoadedPack;
            if(pack == null)
                return (false, "No pack was loaded.", null);
            // The game state is reported only once the pack is Ready.
            if(pack.PackState != PackState.Ready)
                return (false, "Pack is not ready.", null);

            return (true, string.Empty, pack.GameState);
        }

        [RpcFunction("getEffectList")]
        public (bool, string, EffectList) GetEffectList()
        {
            var pack = _pack?.LoadedPack;
            if(pack == null)
                return (false, "No pack was loaded.", null);

            return (true, string.Empty, pack.Effects);
        }

        [RpcFunction("addEffects")]
        public (bool, string) AddEffects(Effect[] effects)
        {
            var pack = _pack?.LoadedPack;
            if(pack == null)
                return (false, "No pack was loaded.");

            try
            {
                // Any exception from the effect list is logged and returned as a message, not
                // thrown.
                pack.Effects.AddRange(effects);
                return (true, string.Empty);
            }
            catch(Exception e)
            {
                Log.Error(e);
                return (false, $"The effect could not be added: {e.Message}");
            }
        }

        [RpcFunction("removeEffects")]
        public (bool, string) RemoveEffects(string[] effects)
        {
            var pack = _pack?.LoadedPack;
            if(pack == null)
                return (false, "No pack was loaded.");

            try
            {
                // An exception stops the loop, so effects removed before it stay removed.
                foreach(var effect in effects)
                    pack.Effects.Remove(effect);
                return (true, string.Empty);
            }
            catch(Exception e)
            {
                Log.Error(e);
                return (false, $"The effect could not be removed: {e.Message}");
            }
        }

        #region Utility functions
        /// <summary>
        /// Shared guard for functions that need a pack. It turns a missing pack into
        /// InvalidOperationException.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private EffectPack GetPack()
        {
            var pack = _pack?.LoadedPack;
            if(pack == null)
                throw new InvalidOperationException("No pack was loaded.");

            return pack;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private IConsolePack GetIConsolePack() =>
            GetPack() as IConsolePack ??
            throw new InvalidOperationException("The loaded pack was not an IConsolePack.");

        #endregion

        #region Rendezvous service 
        /// <summary>
        /// Checks run in order: pack loaded, JSON parses, block type allowed, ID unseen. A
        /// malformed or disallowed request therefore never records its ID.
        /// </summary>
        private void PackRequest(JToken request, BlockType type)
        {
            var pack = GetPack();

            PriroTiaBlock block;
            try
            {
                block = PriroTiaBlock.Deserialize(request, type);
            }
            catch
            {
                // The original deserialization exception is dropped, so the client only sees a
                // generic malformed-request error.
                throw new RpcHandlerException("The request was malformed.");
            }

            if(block is not IEffectPackProcessable processable)
                throw new RpcHandlerException("The request (0) parameter was not an allowed type.");

            if(!_receivedIDs.TryAdd(processable.ID, 0))
                throw new RpcHandlerException($"A request with ID {processable.ID} was already received.");

            pack.ProcessRequest(processable);
        }

        /// <summary>
        /// Always returns true. Switch cases are tested top to bottom, so a block that matches more
        /// than one type goes to the first matching case.
        /// </summary>
        private bool OnPackResponded(PriroTiaBlock block)
        {
            JObject format(object o)
            {
                // The type field is removed because the client method name already tells the block
                // kind.
                var res = JObject.FromObject(o);
                res.Remove("type");

                return res;
            }

            switch(block)
            {
                case ConnectorStatusBlock status:
                    _server.CallVoid("connectorStatus", format(status));
                    break;

                case DataResponse dataResponse:
                    _server.CallVoid("dataResponse", format(dataResponse));
                    break;

                case EffectReport effectReport:
                    _server.CallVoid("effectReport", format(effectReport));
                    break;

                case EffectResponse respEffect:
                    //Filter out delays
                    if(respEffect.Status.IsDelay())
                        return true;

                    // TryRemove makes each override fire at most once, and it then replaces the
                    // normal effectResponse call.
                    if(_response_overrides.TryRemove(respEffect.ID, out var responseOverride))
                    {
                        responseOverride(respEffect);
                        break;
                    }

                    _server.CallVoid("effectResponse", format(respEffect));
                    break;

                case GenericEventBlock genericEvent:
                    _server.CallVoid("genericEvent", format(genericEvent));
                    break;

                case RpcBlock rpcRequest:
                    // The pack chooses the client method name and its arguments directly.
                    _server.CallVoid(rpcRequest.Method, rpcRequest.Args);
                    break;

                default:
                    // Unrecognized blocks are sent unformatted, so they keep their type field.
                    _server.CallVoid("packMessage", block);
                    break;
            }

            return true;
        }

        public void OnEffectDataDesynchronized(string gameID, string effectID, params IEnumerable<string> fields)
        {
            // Sends the game ID, the effect ID and the affected field names to the client.
            _server.CallVoid("effectDataDesynchronized", gameID, effectID, fields);
        }

        public static JObject ToJObject(IEnumerable<KeyValuePair<string, object>> pairs)
        {
            // Null input gives null. Otherwise each pair becomes a property whose value JProperty
            // converts to a token.
            return pairs == null ? null : new JObject(pairs.Select(kvp => new JProperty(kvp.Key, kvp.Value)));
        }
        #endregion

        #region Pack events
        private void OnPackStateChanged(object _, PackState state)
        {
            // States are sent to the client as camel-cased names.
            _server.CallVoid("packStateChanged", state.ToCamelCase());
        }

        private void OnGameStateChanged(object _, GameState state)
        {
            _server.CallVoid("gameStateChanged", state.ToCamelCase());
        }

        private void OnConnectionStatusChanged(object _, (ConnectionStatus, string) status)
        {
            _server.CallVoid("connectionStatusChanged", status.Item1.ToCamelCase(), status.Item2);
        }

        private void OnPackMetadataChanged(IEnumerable<KeyValuePair<string, object>> metadata)
        {
            // The game ID is read when the event fires and is null when no pack is loaded.
            _server.CallVoid("packMetadataChanged", _pack?.LoadedPack?.Game.ID, ToJObject(metadata));
        }
        #endregion

        #region Connector profiles
        internal static void ProcessProfileSet(KeyValuePair<ConnectorType, Dictionary<string, ConnectorProfile>> profileSet)
        {
            var type = profileSet.Key;

            // TryAdd keeps an existing list, so a second set for the same type appends its
            // profiles instead of replacing the first set's profiles.
            CONNECTORS.TryAdd(type, new List<ConnectorProfile>());
            CONNECTORS[type].AddRange(profileSet.Value.Values);
        }
        #endregion
    }
}
