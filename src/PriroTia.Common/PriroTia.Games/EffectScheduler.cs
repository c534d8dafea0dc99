using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PriroTia.Common;

namespace PriroTia.Games
{
    /// <summary>
    /// The requests of a pack that are waiting to start (queued or between retries), with the queue limits.
    /// </summary>
    public class EffectScheduler
    {
        private readonly object _lock = new object();
        private readonly List<Entry> _queue = new List<Entry>();
        private readonly Dictionary<string, int> _limits = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private int? _limit;

        internal class Entry
        {
            public EffectRequest Request;
            public readonly CancellationTokenSource Cancel = new CancellationTokenSource();
            public string CancelMessage;
            public bool Attempting;
            public EffectStatus? Status;
            public string Message;
            public SITimeSpan? Delay;
            public Task Task = Task.CompletedTask;
        }

        /// <summary>
        /// Limits how many requests may wait at once: for one effect (<paramref name="id"/> with
        /// <see cref="IdentifierType.Code"/>) or for all effects (<paramref name="id"/> null). A null length lifts the limit.
        /// </summary>
        public void SetQueueLimit(string id, IdentifierType type, int? length)
        {
            lock (_lock)
            {
                if (id == null) _limit = length;
                else if (length == null) _limits.Remove(id);
                else _limits[id] = length.Value;
            }
        }

        public int Count
        {
            get { lock (_lock) return _queue.Count; }
        }

        internal bool TryAdd(Entry entry)
        {
            lock (_lock)
            {
                if (_queue.Count >= _limit) return false;
                if (_limits.TryGetValue(entry.Request.Code ?? string.Empty, out int limit) &&
                    _queue.Count(e => string.Equals(e.Request.Code, entry.Request.Code, StringComparison.OrdinalIgnoreCase)) >= limit)
                    return false;
                _queue.Add(entry);
                return true;
            }
        }

        internal void Remove(Entry entry)
        {
            lock (_lock) _queue.Remove(entry);
        }

        internal Entry Find(Guid requestID)
        {
            lock (_lock) return _queue.FirstOrDefault(e => e.Request.ID == requestID);
        }

        internal Entry[] Entries
        {
            get { lock (_lock) return _queue.ToArray(); }
        }
    }

    /// <summary>
    /// The wait between retries: it starts at <see cref="Min"/> and doubles up to <see cref="Max"/>.
    /// </summary>
    public readonly struct RetryInterval
    {
        public SITimeSpan Min { get; }
        public SITimeSpan Max { get; }

        public RetryInterval(SITimeSpan min, SITimeSpan max)
        {
            Min = min;
            Max = max;
        }

        /// <summary>The wait after the given (1-based) failed attempt.</summary>
        public TimeSpan After(uint attempt)
        {
            double seconds = Min.TotalSeconds * Math.Pow(2, Math.Min(attempt, 31u) - 1);
            return TimeSpan.FromSeconds(Math.Max(Min.TotalSeconds, Math.Min(seconds, Max.TotalSeconds)));
        }
    }
}
