/*
 * Relays WebSocket clients to a single sd2snes cartridge. The constructor starts an HttpListener
 * and the accept loop, and each WebSocket client then gets its own receive loop. Every text
 * request goes through the shared TCP cartridge link under a lock, so requests from different
 * clients reach the device one at a time and each reply returns to the client that asked. The
 * device is opened on the first request and opened again after any failure.
 */
using System;
using System.Net;
using System.Net.WebSockets;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PriroTia.Common;

namespace ConnectorLib.sd2snes
{
    /// <summary>
    /// Serves local clients on ws://127.0.0.1:{SD2SNES_PORT}/ (default 47400) and relays each of their
    /// messages to the sd2snes cartridge on local port SD2SNES_DEVICE_PORT (default 47401), one at a time.
    /// </summary>
    public class sd2snesConnectionManager
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly TcpCartridgeLink _device = new TcpCartridgeLink(Settings.Port(Settings.SD2SNES_DEVICE_PORT, 47401));
        private readonly Task _serving;
        /// <summary>
        /// True only while the link is believed open; it is cleared whenever an exchange throws.
        /// </summary>
        private bool _device_open;

        public sd2snesConnectionManager()
        {
            int port = Settings.Port(Settings.SD2SNES_PORT, 47400);
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _listener.Start();
            Log.Message($"Serving sd2snes clients on ws://127.0.0.1:{port}/");
            // Serve keeps running after the constructor returns, and its task is kept for
            // WaitForTermination.
            _serving = Serve();
        }

        /// <summary>
        /// Blocks until the listener stops.
        /// </summary>
        public void WaitForTermination() => _serving.Wait();

        private async Task Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context = await _listener.GetContextAsync();
                // Plain HTTP requests get status 400 and the loop moves on to the next request.
                if (!context.Request.IsWebSocketRequest)
                {
                    context.Response.StatusCode = 400;
                    context.Response.Close();
                    continue;
                }
                // Not awaited, so the loop can accept the next client while this one is being
                // served.
                _ = ServeClient(context);
            }
        }

        private async Task ServeClient(HttpListenerContext context)
        {
            try
            {
                WebSocket socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
                string request;
                // The loop ends when the client closes, because Receive then returns null.
                while ((request = await WebSocketText.Receive(socket)) != null)
                    await WebSocketText.Send(socket, Relay(request));
                await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, string.Empty, default);
            }
            catch (WebSocketException e)
            {
                Log.Message($"An sd2snes client left: {e.Message}");
            }
        }

        private string Relay(string request)
        {
            // Locking on the link object serialises Open and Exchange across all clients.
            lock (_device)
            {
                string message = string.Empty;
                try
                {
                    // Open runs only when the link is not already open, and its result is stored
                    // in the flag; if it fails, the message it gave becomes the error reply.
                    if (_device_open || (_device_open = _device.Open(out message)))
                        return _device.Exchange(request);
                }
                catch (Exception e)
                {
                    // Dropping the broken connection makes the next request open a new one.
                    _device.Close();
                    _device_open = false;
                    message = e.Message;
                }
                // The failure reply is compact JSON, for example {"ok":false,"error":"..."}.
                return new JObject { ["ok"] = false, ["error"] = message }.ToString(Formatting.None);
            }
        }
    }
}
