/*
 * Sends and receives whole UTF-8 text messages over a WebSocket, for both the cartridge link and
 * the connection manager.
 */
using System;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ConnectorLib.sd2snes
{
    /// <summary>
    /// Whole UTF-8 text messages over a WebSocket.
    /// </summary>
    internal static class WebSocketText
    {
        /// <returns>The message, or null when the other side closed.</returns>
        public static async Task<string> Receive(WebSocket socket)
        {
            byte[] buffer = new byte[16384];
            using MemoryStream message = new MemoryStream();
            WebSocketReceiveResult result;
            do
            {
                // One message can span several frames; the parts are gathered until EndOfMessage,
                // so messages longer than the buffer still arrive whole.
                result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                // A close frame yields null even in the middle of a message, and any bytes already
                // gathered are discarded.
                if (result.MessageType == WebSocketMessageType.Close) return null;
                message.Write(buffer, 0, result.Count);
            }
            while (!result.EndOfMessage);
            return Encoding.UTF8.GetString(message.ToArray());
        }

        public static Task Send(WebSocket socket, string text) =>
            socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(text)), WebSocketMessageType.Text, true, CancellationToken.None);
    }
}
