using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using ConnectorLib;
using PriroTia.Common;
using PriroTia.Games;

namespace PriroTia.Client.Slim
{
    /// <summary>
    /// A loaded pack with its assembly facts and its connector; it passes the pack's blocks and
    /// state changes on to the session.
    /// </summary>
    public class PackContainer : IDisposable
    {
        public event Func<PriroTiaBlock, bool>? Receiver;
        public event EventHandler<(ConnectionStatus, string)>? ConnectionStatusChanged;
        public event EventHandler<PackState>? PackStateChanged;
        public event EventHandler<GameState>? GameStateChanged;
        public event Action<IEnumerable<KeyValuePair<string, object>>>? MetadataChanged;
        public event Action<string, string, IEnumerable<string>>? OnEffectDataDesynchronized;

        public IGUIProvider? DialogProvider { get; set; }

        public EffectPack LoadedPack { get; }

        public Type PackType { get; }

        public AssemblyName AssemblyName => PackType.Assembly.GetName();

        /// <summary>
        /// The names of every pack class in the assembly.
        /// </summary>
        public string[] Packs { get; }

        public ConnectorBase? Connector => LoadedPack.GameConnector;

        public (ConnectionStatus, string) LastConnectionState { get; private set; } = (ConnectionStatus.Closed, string.Empty);

        /// <summary>
        /// The public methods the pack class itself declares; packRemoteFunction calls them by name.
        /// </summary>
        public IEnumerable<(string, MethodInfo)> MenuActions =>
            PackType.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)
                .Where(m => !m.IsSpecialName)
                .Select(m => (m.Name, m));

        public PackContainer(Type packType, UserRecord player)
        {
            PackType = packType;
            Packs = packType.Assembly.GetTypes().Where(t => !t.IsAbstract && typeof(EffectPack).IsAssignableFrom(t)).Select(t => t.Name).ToArray();
            LoadedPack = (EffectPack)Activator.CreateInstance(packType, player, new Func<PriroTiaBlock, bool>(block => Receiver?.Invoke(block) ?? false), new Action<object>(OnStatusUpdate))!;
            LoadedPack.PackStateChanged += (_, state) => PackStateChanged?.Invoke(this, state);
            LoadedPack.GameStateChanged += (_, state) => GameStateChanged?.Invoke(this, state);
        }

        private static void OnStatusUpdate(object status) => Log.Message($"Pack status: {status}");

        /// <summary>
        /// Creates the connector and tries to open it up to <paramref name="attempts"/> times, waiting
        /// <paramref name="interval"/> between tries; on success the pack uses it.
        /// </summary>
        public async Task<(bool, string)> TryLoadConnector(Type profileType, uint attempts, SITimeSpan interval, object[] args)
        {
            // The connector in use is closed first, so its status changes end before the new one's begin.
            LoadedPack.GameConnector?.Disconnect();

            var connector = (ConnectorBase)Activator.CreateInstance(profileType, args)!;
            connector.StatusChanged += (status, message) =>
            {
                LastConnectionState = (status, message);
                ConnectionStatusChanged?.Invoke(this, LastConnectionState);
            };

            for (uint attempt = 1; attempt <= attempts; attempt++)
            {
                if (connector.Connect())
                {
                    LoadedPack.GameConnector = connector;
                    return (true, LastConnectionState.Item2);
                }

                if (attempt < attempts)
                    await Task.Delay(interval);
            }

            return (false, LastConnectionState.Item2);
        }

        public void Dispose()
        {
            LoadedPack.GameConnector?.Disconnect();
            (LoadedPack as IDisposable)?.Dispose();
        }
    }
}
