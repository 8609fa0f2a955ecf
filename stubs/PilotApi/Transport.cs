// Replacement for the document server's client library (not served here): the transport, JSON
// messages over one WebSocket, both ways.
using System.Net.WebSockets;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Ascon.Pilot.Transport
{
    public interface IConnectionLostListener
    {
        void ConnectionLost(Exception ex = null);
    }

    /// <summary>The document server could not be reached or went away; trying again may help.</summary>
    public class TransportException : Exception
    {
        public TransportException(string message, Exception inner = null) : base(message, inner) { }
    }

    /// <summary>
    /// A call is {"id", "method", "args"}, its answer {"id", "result"} or {"id", "error"}, and a
    /// notification {"method", "args"} with no id.
    /// </summary>
    public static class MessageSocket
    {
        public static async Task SendAsync(WebSocket socket, SemaphoreSlim sendLock, JObject message)
        {
            var bytes = Encoding.UTF8.GetBytes(message.ToString(Newtonsoft.Json.Formatting.None));
            await sendLock.WaitAsync();
            try
            {
                await socket.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None);
            }
            finally
            {
                sendLock.Release();
            }
        }

        /// <summary>Returns null when the other side closed the socket.</summary>
        public static async Task<JObject> ReceiveAsync(WebSocket socket)
        {
            var buffer = new byte[64 * 1024];
            using var message = new MemoryStream();
            while (true)
            {
                var result = await socket.ReceiveAsync(buffer, CancellationToken.None);
                if (result.MessageType == WebSocketMessageType.Close)
                    return null;
                message.Write(buffer, 0, result.Count);
                if (result.EndOfMessage)
                    return JObject.Parse(Encoding.UTF8.GetString(message.ToArray()));
            }
        }
    }
}
