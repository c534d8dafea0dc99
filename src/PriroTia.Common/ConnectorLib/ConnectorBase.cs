/*
 * Holds a connector's status and the values it keeps frozen in memory, while subclasses supply the
 * link itself. Connect and Disconnect move Status through its states and raise StatusChanged on
 * each change. Freeze records an address and its bytes in a shared map and starts a single timer
 * that rewrites every entry about every 50 ms. Disconnect empties the map and waits for the timer
 * to stop before closing the link.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace ConnectorLib
{
    /// <summary>
    /// A link to a game's memory. The sized calls (Read8, Write16, Freeze32, ...) are in
    /// <see cref="ConnectorExtensions"/>.
    /// </summary>
    public abstract class ConnectorBase
    {
        /// <summary>
        /// One byte array per address; freezing the same address again replaces its bytes instead
        /// of adding a second entry.
        /// </summary>
        private readonly ConcurrentDictionary<ulong, byte[]> _freezes = new ConcurrentDictionary<ulong, byte[]>();
        private Timer _freeze_timer;

        public ConnectionStatus Status { get; private set; } = ConnectionStatus.Closed;

        public event Action<ConnectionStatus, string> StatusChanged;

        public bool Connect()
        {
            // Opening is raised before Open runs, so listeners see the attempt even if Open
            // blocks.
            SetStatus(ConnectionStatus.Opening, string.Empty);
            bool success = Open(out string message);
            SetStatus(success ? ConnectionStatus.Open : ConnectionStatus.Error, message);
            return success;
        }

        public void Disconnect()
        {
            _freezes.Clear();
            // Clearing the map first leaves a running callback less to write; Dispose with a wait
            // handle signals once any callback in progress ends, so no write reaches the link
            // after Close.
            using (ManualResetEvent stopped = new ManualResetEvent(false))
                if (_freeze_timer?.Dispose(stopped) == true) stopped.WaitOne();
            _freeze_timer = null;
            Close();
            SetStatus(ConnectionStatus.Closed, string.Empty);
        }

        protected abstract bool Open(out string message);

        protected abstract void Close();

        public abstract bool ReadBytes(ulong address, int count, out byte[] value);

        public abstract bool WriteBytes(ulong address, byte[] value);

        /// <summary>
        /// Writes the value now and again every 50 ms until <see cref="Unfreeze"/>.
        /// </summary>
        public bool Freeze(ulong address, byte[] value)
        {
            _freezes[address] = value;
            // The timer fires once and Refreeze schedules the next tick, so one pass must finish
            // before the next starts and passes never overlap.
            _freeze_timer ??= new Timer(Refreeze, null, 50, Timeout.Infinite);
            return WriteBytes(address, value);
        }

        private void Refreeze(object _)
        {
            foreach (var f in _freezes) WriteBytes(f.Key, f.Value);
            // If Disconnect disposed the timer during this pass, rescheduling throws
            // ObjectDisposedException, which is swallowed so the freeze loop simply ends.
            try { _freeze_timer?.Change(50, Timeout.Infinite); }
            catch (ObjectDisposedException) { }
        }

        /// <summary>
        /// Returns false if the address was not frozen; the timer keeps running even when the map
        /// becomes empty.
        /// </summary>
        public bool Unfreeze(ulong address) => _freezes.TryRemove(address, out _);

        private void SetStatus(ConnectionStatus status, string message)
        {
            Status = status;
            StatusChanged?.Invoke(status, message);
        }
    }
}
