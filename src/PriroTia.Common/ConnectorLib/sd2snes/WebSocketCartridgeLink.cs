/*
 * Links to a cartridge through the sd2snes connection manager's WebSocket on the loopback address,
 * blocking on each asynchronous call. Each Exchange sends one text message and waits for the next
 * whole message as its reply, and a closed connection surfaces as an IOException. Open must
 * succeed before Exchange is called.
 */
using System;
using System.IO;
using System.Net.WebSockets;
using System.Threading;

namespace ConnectorLib.sd2snes
{
    /// <summary>
    /// A cartridge behind the sd2snes connection manager's WebSocket on this machine.
    /// </summary>
    public class WebSocketCartridgeLink : CartridgeLink
    {
        private readonly Uri _uri;
        private ClientWebSocket _socket;

        public WebSocketCartridgeLink(int port) => _uri = new Uri($"ws://127.0.0.1:{port}/");

        public override bool Open(out string message)
        {
            try
            {
                _socket = new ClientWebSocket();
                _socket.ConnectAsync(_uri, CancellationToken.None).GetAwaiter().GetResult();
                message = string.Empty;
                return true;
            }
            catch (WebSocketException e)
            {
                message = $"The sd2snes connection manager was not reached at {_uri}: {e.Message}";
                return false;
            }
        }

        public override void Close()
        {
            // A close handshake is sent only on an open socket, and the socket is disposed either
            // way.
            if (_socket?.State == WebSocketState.Open) _socket.CloseAsync(WebSocketCloseStatus.NormalClosure, string.Empty, CancellationToken.None).GetAwaiter().GetResult();
            _socket?.Dispose();
        }

        public override string Exchange(string request)
        {
            WebSocketText.Send(_socket, request).GetAwaiter().GetResult();
            return WebSocketText.Receive(_socket).GetAwaiter().GetResult() ?? throw new IOException("The sd2snes connection manager closed the connection.");
        }
    }
}
