/*
 * Talks to a cartridge over a TCP connection to a port on the loopback address, sending each
 * request as one line and taking the next line read as its reply. Open must succeed before
 * Exchange is called, and Exchange blocks until the reply line arrives.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace ConnectorLib
{
    /// <summary>
    /// A cartridge on its USB link, reached as a local TCP port: one message per line.
    /// </summary>
    public class TcpCartridgeLink : CartridgeLink
    {
        private readonly int _port;
        private TcpClient _client;
        private StreamReader _reader;
        private StreamWriter _writer;

        public TcpCartridgeLink(int port) => _port = port;

        public override bool Open(out string message)
        {
            try
            {
                _client = new TcpClient();
                _client.Connect(IPAddress.Loopback, _port);
                _reader = new StreamReader(_client.GetStream());
                // AutoFlush sends each line as soon as it is written, so Exchange never waits for
                // a reply to a request still held in the writer's buffer.
                _writer = new StreamWriter(_client.GetStream()) { AutoFlush = true };
                message = string.Empty;
                return true;
            }
            catch (SocketException e)
            {
                // Only socket errors become a message; any other exception propagates to the
                // caller.
                message = $"The cartridge was not reached on port {_port}: {e.Message}";
                return false;
            }
        }

        public override void Close() => _client?.Dispose();

        public override string Exchange(string request)
        {
            _writer.WriteLine(request);
            // ReadLine returns null once the other end has closed the stream.
            return _reader.ReadLine() ?? throw new IOException("The cartridge closed the connection.");
        }
    }
}
