/*
 * Runs a game pack's side of the effect protocol. Each effect request gets a scheduler entry and a
 * background loop, which takes a one-at-a-time lock, checks readiness, calls the pack's
 * StartEffect and then finishes, waits and retries, or gives up. Responses made inside StartEffect
 * are recorded through the _attempts map, so temporary failures and requested delays steer that
 * loop instead of going straight out. Timed and repeating effects stay in _active until Finish
 * removes them, runs their end action and reports Finished. Pack and game state follow the
 * connector's status events and are pushed to subscribers and the status callback only when they
 * change.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ConnectorLib;
using Newtonsoft.Json.Linq;
using PriroTia.Common;

namespace PriroTia.Games
{
    /// <summary>
    /// Base of every game pack. The host hands requests to <see cref="ProcessRequest"/>; effect requests wait in the
    /// <see cref="EffectScheduler"/>, start one at a time through <see cref="StartEffect"/> and are retried as the
    /// Retry* settings allow. The pack answers through <see cref="Respond"/> and the helpers built on it.
    /// </summary>
    public abstract class EffectPack : IEffectPack
    {
        /// <summary>
        /// Every outgoing block goes through this via Send; when it is null, Send returns false and
        /// nothing is delivered.
        /// </summary>
        private readonly Func<PriroTiaBlock, bool> _response_handler;
        /// <summary>
        /// Receives both PackState and GameState values, which is why it takes object.
        /// </summary>
        private readonly Action<object> _status_update;
        /// <summary>
        /// Lets only one request run its readiness check and StartEffect at a time, across all
        /// queued requests.
        /// </summary>
        private readonly SemaphoreSlim _start_lock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Timed and repeating effects that have started and not yet finished, keyed by request ID;
        /// Finish is the only place that removes them.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, ActiveEffect> _active = new ConcurrentDictionary<Guid, ActiveEffect>();
        /// <summary>
        /// Holds the entry whose StartEffect call is in progress, so Respond and DelayEffect, which
        /// only get the request, can find it.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, EffectScheduler.Entry> _attempts = new ConcurrentDictionary<Guid, EffectScheduler.Entry>();
        /// <summary>
        /// Running bid totals per (effect code, option); each counted request adds its quantity, so
        /// totals build up across requests.
        /// </summary>
        private readonly ConcurrentDictionary<(string, string), uint> _bids = new ConcurrentDictionary<(string, string), uint>();
        private ConnectorBase _connector;
        private PackState _pack_state = PackState.NotReady;
        private GameState _game_state = GameState.Unknown;

        /// <summary>
        /// Bookkeeping for one running timed or repeating effect: End is the undo action Finish
        /// runs, and Cancel stops its pending delay or repeat loop.
        /// </summary>
        private class ActiveEffect
        {
            public EffectRequest Request;
            public Action End;
            public CancellationTokenSource Cancel;
        }

        protected EffectPack(UserRecord player, Func<PriroTiaBlock, bool> responseHandler, Action<object> statusUpdate)
        {
            Player = player;
            _response_handler = responseHandler;
            _status_update = statusUpdate;
        }

        public UserRecord Player { get; }

        public abstract Game Game { get; }

        public abstract EffectList Effects { get; }

        /// <summary>
        /// No metadata defaults unless a pack overrides this.
        /// </summary>
        public virtual IEnumerable<KeyValuePair<string, object>> MetadataDefaults => Array.Empty<KeyValuePair<string, object>>();

        /// <summary>The effect the host's "test effect" button asks for; null if none.</summary>
        public virtual string TestEffectID => null;

        /// <summary>
        /// Holds every waiting or running request entry; Run removes an entry however its loop
        /// ends.
        /// </summary>
        public EffectScheduler EffectScheduler { get; } = new EffectScheduler();

        /// <summary>Retry limits for effects the pack answered with <see cref="EffectStatus.FailTemporary"/>.</summary>
        public SITimeSpan RetryMaxTime { get; set; } = 60;
        public uint RetryMaxAttempts { get; set; } = 10;
        /// <summary>
        /// Its Min is also the default wait DelayEffect uses, even while the aggressive settings
        /// apply.
        /// </summary>
        public RetryInterval RetryInterval { get; set; } = new RetryInterval(1, 5);

        /// <summary>Retry limits while the game is not ready for the effect (<see cref="IsReady"/> is false).</summary>
        public SITimeSpan RetryMaxTimeAggressive { get; set; } = 300;
        /// <summary>
        /// These apply only on passes where the game was not ready, so readiness decides which
        /// limits a given pass is checked against.
        /// </summary>
        public uint RetryMaxAttemptsAggressive { get; set; } = 300;
        public RetryInterval RetryIntervalAggressive { get; set; } = new RetryInterval(0.25, 1);

        protected Random RNG { get; } = new Random();

        public event EventHandler<PackState> PackStateChanged;
        public event EventHandler<GameState> GameStateChanged;

        /// <summary>
        /// The attached connector; the pack is Ready while its status is Open.
        /// </summary>
        public ConnectorBase GameConnector
        {
            // The setter unsubscribes from the old connector first, so its later status events no
            // longer change this pack's state.
            get => _connector;
            set
            {
                if (_connector != null) _connector.StatusChanged -= OnConnectorStatusChanged;
                _connector = value;
                if (value != null) value.StatusChanged += OnConnectorStatusChanged;
                // Brings PackState in line with the new connector at once; a null connector counts
                // as Closed, which maps to NotReady.
                OnConnectorStatusChanged(value?.Status ?? ConnectionStatus.Closed, string.Empty);
            }
        }

        public PackState PackState => _pack_state;

        /// <summary>The game's state as <see cref="GetGameState"/> sees it now.</summary>
        public GameState GameState => RefreshGameState();

        /// <summary>Effects that can run with the attached connector (not disabled, connector not incompatible).</summary>
        public IEnumerable<Effect> SupportedEffects => Effects.Where(IsSupported);

        public IEnumerable<Effect> UnsupportedEffects => Effects.Where(e => !IsSupported(e));

        /// <summary>
        /// Called on a pool thread while _start_lock is held and the request is marked Attempting,
        /// so a FailTemporary passed to Respond here leads to a retry rather than a reply; an
        /// exception is logged and answered FailPermanent.
        /// </summary>
        public abstract void StartEffect(EffectRequest request);

        /// <summary>Whether the game can take this effect now; false makes the request wait (aggressive retries).</summary>
        protected virtual bool IsReady(EffectRequest request) => _game_state == GameState.Ready;

        /// <summary>
        /// By default the game counts as Ready exactly when the connector is Open.
        /// </summary>
        protected virtual GameState GetGameState() => _pack_state == PackState.Ready ? GameState.Ready : GameState.Unknown;

        public virtual IEffectPack.PrecheckResult Precheck(out string message)
        {
            message = string.Empty;
            return IEffectPack.PrecheckResult.Success;
        }

        /// <summary>Answers a data request; by default no data is offered.</summary>
        protected virtual DataResponse RequestData(DataRequest request) =>
            new DataResponse { ID = request.ID, Key = request.Key, Success = false, Message = "The pack offers no data for this key." };

        protected virtual void ProcessCommand(PackCommand command) { }

        protected virtual void ProcessGenericEvent(GenericEventBlock genericEvent) { }

        /// <summary>
        /// Block kinds not matched below are ignored without a response.
        /// </summary>
        public void ProcessRequest(IEffectPackProcessable block)
        {
            switch (block)
            {
                case EffectRequest request:
                    // Only effect requests are queued; the other kinds are answered or handled
                    // synchronously on the caller's thread.
                    Enqueue(request);
                    break;
                case DataRequest request:
                    Send(RequestData(request));
                    break;
                case PackCommand command:
                    ProcessCommand(command);
                    break;
                case GenericEventBlock genericEvent:
                    ProcessGenericEvent(genericEvent);
                    break;
            }
        }

        #region Scheduling
        private void Enqueue(EffectRequest request)
        {
            var entry = new EffectScheduler.Entry { Request = request };
            // A full scheduler is answered FailTemporary at once; that request is never retried.
            if (!EffectScheduler.TryAdd(entry))
            {
                Send(new EffectResponse(request.ID, EffectStatus.FailTemporary, "The effect queue is full."));
                return;
            }
            entry.Task = Task.Run(() => Run(entry));
        }

        /// <summary>
        /// Each pass below calls StartEffect once, or not at all when the game is not ready, and
        /// then either returns, gives up or waits before the next pass. Cancelling the entry while
        /// it waits for the lock or sleeps ends the loop through the catch below.
        /// </summary>
        private async Task Run(EffectScheduler.Entry entry)
        {
            EffectRequest request = entry.Request;
            DateTime start = DateTime.UtcNow;
            uint attempts = 0;
            try
            {
                while (true)
                {
                    bool ready;
                    await _start_lock.WaitAsync(entry.Cancel.Token);
                    try
                    {
                        // Refreshes _game_state first, because the default IsReady reads that
                        // field rather than asking the game again.
                        RefreshGameState();
                        ready = request.IgnoreStateChecks || IsReady(request);
                        if (ready)
                        {
                            // Clears the previous pass's outcome so only what StartEffect reports
                            // on this pass decides what happens next.
                            entry.Status = null;
                            entry.Message = null;
                            entry.Delay = null;
                            entry.Attempting = true;
                            _attempts[request.ID] = entry;
                            try { StartEffect(request); }
                            catch (Exception e)
                            {
                                Log.Error(e);
                                // Status is left as it was, so unless StartEffect had already
                                // reported FailTemporary, the loop ends after this reply without
                                // retrying.
                                Send(new EffectResponse(request.ID, EffectStatus.FailPermanent, "The effect failed with an error."));
                            }
                            finally
                            {
                                // Once this is cleared, Respond calls for this request, such as a
                                // later Success from a repeating effect, are sent directly again.
                                entry.Attempting = false;
                                _attempts.TryRemove(request.ID, out _);
                            }
                        }
                    }
                    finally { _start_lock.Release(); }

                    // Done when the effect was attempted, no delay was asked for and the pack did
                    // not report FailTemporary; a StartEffect that answers nothing also ends the
                    // loop here.
                    if (ready && entry.Delay == null && entry.Status != EffectStatus.FailTemporary) return;

                    SITimeSpan maxTime = ready ? RetryMaxTime : RetryMaxTimeAggressive;
                    // A per-request attempt limit overrides both the normal and the aggressive
                    // counts.
                    uint maxAttempts = request.RetryMaxAttempts ?? (ready ? RetryMaxAttempts : RetryMaxAttemptsAggressive);
                    RetryInterval interval = ready ? RetryInterval : RetryIntervalAggressive;
                    // A requested delay does not count as an attempt, but the elapsed time still
                    // counts towards maxTime.
                    if (entry.Delay == null) attempts++;
                    // With RetryMaxAttempts 10 and a game that stays ready, failures 1 to 10 are
                    // retried and the 11th fails, since 11 > 10: StartEffect runs 11 times at
                    // most. The time limit counts from when the request entered Run.
                    if (attempts > maxAttempts || DateTime.UtcNow - start >= (TimeSpan)maxTime)
                    {
                        // Uses the pack's last message if it gave one, otherwise a default chosen
                        // by whether this last pass found the game ready.
                        Send(new EffectResponse(request.ID, EffectStatus.FailTemporary,
                            entry.Message ?? (ready ? "The effect could not be applied." : "The game was not ready for the effect.")));
                        return;
                    }

                    // Sent on every retry, carrying whatever message the pack last gave.
                    Send(new EffectResponse(request.ID, EffectStatus.Retry, entry.Message));
                    // A delay the pack asked for wins over the interval, which is looked up by the
                    // number of attempts counted so far.
                    await Task.Delay(entry.Delay ?? interval.After(Math.Max(attempts, 1)), entry.Cancel.Token);
                }
            }
            catch (OperationCanceledException)
            {
                // CancelMessage was set by Cancel before the token fired, so the reply says why
                // the request was dropped.
                Send(new EffectResponse(request.ID, EffectStatus.FailTemporary, entry.CancelMessage));
            }
            finally
            {
                // Runs on success, failure, time-out and cancellation alike, so a finished request
                // never stays in the scheduler.
                EffectScheduler.Remove(entry);
            }
        }

        /// <summary>Drops every waiting request; each is answered as failed.</summary>
        public Task FlushQueue()
        {
            // Cancels from a snapshot and then waits for every loop to send its FailTemporary
            // reply and leave the scheduler; running timed effects are left alone.
            var entries = EffectScheduler.Entries;
            foreach (var entry in entries) Cancel(entry, "The effect queue was flushed.");
            return Task.WhenAll(entries.Select(e => e.Task));
        }

        private static void Cancel(EffectScheduler.Entry entry, string message)
        {
            // The message must be stored before cancelling, because the cancelled loop reads it as
            // soon as the exception reaches its catch.
            entry.CancelMessage = message;
            entry.Cancel.Cancel();
        }
        #endregion

        #region Responses
        /// <summary>
        /// Answers a request. A temporary failure during <see cref="StartEffect"/> is not sent at once: the request
        /// is retried, and the failure is sent only when the retry limits run out.
        /// </summary>
        protected bool Respond(EffectRequest request, EffectStatus status, string message = null, SITimeSpan? timeRemaining = null)
        {
            // Only during this request's own StartEffect is the outcome recorded for Run; any
            // other status is still sent immediately, and only FailTemporary is held back.
            if (_attempts.TryGetValue(request.ID, out var entry) && entry.Attempting)
            {
                entry.Status = status;
                entry.Message = message;
                if (status == EffectStatus.FailTemporary) return true;
            }
            return Send(new EffectResponse(request.ID, status, message, timeRemaining));
        }

        /// <summary>Tries the request again after <paramref name="delay"/> (the retry interval if null), without counting an attempt.</summary>
        protected bool DelayEffect(EffectRequest request, SITimeSpan? delay = null)
        {
            // Has an effect only during the request's StartEffect; called at any other time, it
            // returns false and changes nothing.
            if (!_attempts.TryGetValue(request.ID, out var entry) || !entry.Attempting) return false;
            entry.Delay = delay ?? RetryInterval.Min;
            return true;
        }

        /// <summary>Runs <paramref name="action"/> if <paramref name="condition"/> holds; success or a temporary failure is sent.</summary>
        protected bool TryEffect(EffectRequest request, Func<bool> condition, Func<bool> action, Action followUp = null)
        {
            // The action is not run when the condition fails, and either failure is reported as a
            // temporary one, which makes Run retry the request.
            if (!condition() || !action())
            {
                Respond(request, EffectStatus.FailTemporary, "The effect could not be applied now.");
                return false;
            }
            Respond(request, EffectStatus.Success);
            // Runs only after Success has been passed to Respond.
            followUp?.Invoke();
            return true;
        }

        /// <summary>
        /// Starts a timed effect: <paramref name="start"/> now, <paramref name="end"/> after the duration (given, else
        /// the request's, else the effect's) or when stopped; answered Success, then Finished.
        /// </summary>
        protected bool StartTimed(EffectRequest request, Func<bool> condition, Func<bool> start, Action end, SITimeSpan? duration = null)
        {
            // The given duration wins, then the request's, then the effect's; with none, the
            // length is zero and Finished follows almost at once.
            SITimeSpan length = duration ?? request.Duration ?? GetEffect(request)?.Duration ?? SITimeSpan.Zero;
            if (!condition() || !start())
            {
                Respond(request, EffectStatus.FailTemporary, "The effect could not be started now.");
                return false;
            }
            // Registered before Success is sent, so StopEffect can already find the effect by the
            // time the Success reply goes out.
            var active = Activate(request, end);
            Respond(request, EffectStatus.Success, null, length);
            // Finish cancels this token, so a stop before the end cancels the delay and the
            // continuation skips a second Finish.
            Task.Delay(length, active.Cancel.Token).ContinueWith(t => { if (!t.IsCanceled) Finish(request.ID); });
            return true;
        }

        /// <summary>
        /// Runs <paramref name="action"/> now and every <paramref name="interval"/> until the duration ends, the
        /// action fails or the effect is stopped; answered Success, then Finished.
        /// </summary>
        protected bool RepeatAction(EffectRequest request, Func<bool> condition, Func<bool> action, SITimeSpan interval, SITimeSpan? duration = null)
        {
            SITimeSpan length = duration ?? request.Duration ?? GetEffect(request)?.Duration ?? SITimeSpan.Zero;
            if (!condition() || !action())
            {
                Respond(request, EffectStatus.FailTemporary, "The effect could not be started now.");
                return false;
            }
            // No end action: stopping a repeating effect only stops further runs.
            var active = Activate(request, null);
            Respond(request, EffectStatus.Success, null, length);
            Task.Run(async () =>
            {
                DateTime end = DateTime.UtcNow + length;
                try
                {
                    // Only waits again if the next run still falls inside the duration. Length 10
                    // s with interval 3 s: runs at 0, 3, 6 and 9 s, then 9 + 3 > 10 ends the loop
                    // and Finished is sent at about 9 s.
                    while (DateTime.UtcNow + interval <= end)
                    {
                        await Task.Delay(interval, active.Cancel.Token);
                        // A failed repeat ends the effect early; it still gets Finished below.
                        if (!action()) break;
                    }
                }
                catch (OperationCanceledException) { return; }
                Finish(request.ID);
            });
            return true;
        }

        /// <summary>
        /// Counts the request as a bid of its quantity for the option named in its parameters. The option that
        /// leads the bid war of this effect is applied; a bid for another option is answered FailBidWar.
        /// </summary>
        protected bool BidWar(EffectRequest request, Dictionary<string, Func<bool>> options)
        {
            // The option is the first element when Parameters is a JSON array, otherwise
            // Parameters itself as text.
            string option = (request.Parameters is JArray array ? array.FirstOrDefault() : request.Parameters)?.ToString();
            if (option == null || !options.ContainsKey(option))
            {
                Respond(request, EffectStatus.FailPermanent, "Unknown bid war option.");
                return false;
            }
            // Adds this request's quantity to its option's total before the leader is chosen, so a
            // losing bid still counts.
            _bids.AddOrUpdate((request.Code, option), request.Quantity, (_, total) => total + request.Quantity);
            // Options with no bids count as zero. On a tie, the option that comes first in the
            // dictionary's key order leads, since the ordering is stable. Totals A = 5 and B = 3,
            // then a bid of 3 for B: B reaches 6 and is applied.
            string leader = options.Keys.OrderByDescending(o => _bids.GetValueOrDefault((request.Code, o))).First();
            if (leader != option)
            {
                Respond(request, EffectStatus.FailBidWar, $"The bid was counted; {leader} is still ahead.");
                return false;
            }
            // The condition always holds here; only the option's action decides between Success
            // and a temporary failure.
            return TryEffect(request, () => true, options[option]);
        }

        /// <summary>Ends a running timed or repeating effect, or drops the request if it is still waiting.</summary>
        public virtual bool StopEffect(EffectRequest request)
        {
            // A running timed or repeating effect is ended first; only if there is none is a
            // still-waiting request cancelled.
            if (Finish(request.ID)) return true;
            var entry = EffectScheduler.Find(request.ID);
            if (entry == null) return false;
            Cancel(entry, "The effect was stopped.");
            return true;
        }

        public Task<bool> StopEffect(Guid requestID)
        {
            // Looks among running effects first, then among waiting requests; an unknown ID yields
            // false.
            EffectRequest request = _active.TryGetValue(requestID, out var active) ? active.Request : EffectScheduler.Find(requestID)?.Request;
            return Task.FromResult(request != null && StopEffect(request));
        }

        /// <summary>Ends every running timed or repeating effect.</summary>
        public virtual bool StopAllEffects()
        {
            bool success = true;
            // The compound & evaluates Finish for every ID even after one fails; the result is
            // false if any end action threw or an effect was finished concurrently.
            foreach (Guid id in _active.Keys) success &= Finish(id);
            return success;
        }

        /// <summary>Drops the waiting requests for one effect and ends its running instances.</summary>
        public bool CancelOngoingEffects(string effectID)
        {
            bool success = true;
            // Effect codes are matched case-insensitively, both here and for running effects
            // below.
            foreach (var entry in EffectScheduler.Entries.Where(e => string.Equals(e.Request.Code, effectID, StringComparison.OrdinalIgnoreCase)))
                Cancel(entry, "The effect was stopped.");
            foreach (var active in _active.Values.Where(a => string.Equals(a.Request.Code, effectID, StringComparison.OrdinalIgnoreCase)))
                success &= Finish(active.Request.ID);
            return success;
        }

        private ActiveEffect Activate(EffectRequest request, Action end)
        {
            // Each activation gets its own token source, so stopping one effect never cancels
            // another's timer.
            var active = new ActiveEffect { Request = request, End = end, Cancel = new CancellationTokenSource() };
            _active[request.ID] = active;
            return active;
        }

        private bool Finish(Guid requestID)
        {
            // TryRemove lets only one caller go on, so the end action runs and Finished is sent at
            // most once per activation.
            if (!_active.TryRemove(requestID, out var active)) return false;
            active.Cancel.Cancel();
            bool success = true;
            // An end action that throws is logged and makes the result false, but Finished is
            // still sent.
            try { active.End?.Invoke(); }
            catch (Exception e)
            {
                Log.Error(e);
                success = false;
            }
            Send(new EffectResponse(requestID, EffectStatus.Finished));
            return success;
        }
        #endregion

        /// <summary>
        /// A null effect code is looked up as the empty string, and an unknown code gives null.
        /// </summary>
        protected Effect GetEffect(EffectRequest request) => Effects.TryGetValue(request.Code ?? string.Empty, out var effect) ? effect : null;

        protected bool Send(PriroTiaBlock block) => _response_handler?.Invoke(block) ?? false;

        /// <summary>
        /// An effect is unsupported when it is disabled, or when a connector registered with the
        /// same runtime type as the attached one has an ID matching one of its incompatible
        /// connectors, compared case-insensitively. With no incompatible list or no connector, it
        /// counts as supported.
        /// </summary>
        private bool IsSupported(Effect effect)
        {
            if (effect.Disabled) return false;
            if (effect.IncompatibleConnectors == null || _connector == null) return true;
            Type type = _connector.GetType();
            return !ConnectorFactory.Available.SelectMany(set => set.Value.Values)
                .Any(p => p.Type == type && effect.IncompatibleConnectors.Any(c => string.Equals(c.ToString(), p.ID, StringComparison.OrdinalIgnoreCase)));
        }

        private void OnConnectorStatusChanged(ConnectionStatus status, string message)
        {
            // Only Open makes the pack Ready; Error maps to Error, and every other status maps to
            // NotReady.
            PackState state = status switch
            {
                ConnectionStatus.Open => PackState.Ready,
                ConnectionStatus.Error => PackState.Error,
                _ => PackState.NotReady
            };
            // A status that maps to the current state raises nothing and leaves the game state
            // unrefreshed.
            if (state == _pack_state) return;
            _pack_state = state;
            // Pack state is announced first, and the game state is refreshed after, since the
            // default GetGameState depends on the new pack state.
            PackStateChanged?.Invoke(this, state);
            _status_update?.Invoke(state);
            RefreshGameState();
        }

        private GameState RefreshGameState()
        {
            // Asks the pack afresh on each call, including each read of GameState, but raises
            // events and the status callback only when the value changes.
            GameState state = GetGameState();
            if (state != _game_state)
            {
                _game_state = state;
                GameStateChanged?.Invoke(this, state);
                _status_update?.Invoke(state);
            }
            return state;
        }
    }
}
