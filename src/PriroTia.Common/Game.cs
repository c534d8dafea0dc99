namespace PriroTia.Common
{
    public class Game
    {
        public string ID { get; }
        public string Name { get; }
        public string Path { get; }
        public ConnectorType Connector { get; }

        /// <param name="id">Game ID; by convention also the pack's class and file name.</param>
        /// <param name="name">Display name.</param>
        /// <param name="path">Platform, e.g. "SNES".</param>
        /// <param name="connector">The connector kind the game is reached through.</param>
        public Game(string id, string name, string path, ConnectorType connector)
        {
            ID = id;
            Name = name;
            Path = path;
            Connector = connector;
        }
    }
}
