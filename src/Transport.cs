/*
 * Opens client connections over TCP, WebSocket or HTTP polling, each transport doing its network
 * work in its constructor by blocking on the async call, so a constructed transport is already
 * connected and the calling thread waits until then. The caller's cancellation token reaches every
 * network call, and the TCP transport also sends a MessagePack-serialized connect payload once
 * connected.
 */
namespace App.Messaging
{
    using System;
    using System.Net.Http;
    using System.Net.Sockets;
    using System.Net.WebSockets;
    using System.Threading;
    using MessagePack;

    internal abstract class FactoryBase
    {
    }

    internal abstract class Transport
    {
    }

    internal sealed record Endpoint(string Host, int Port);

    internal sealed class MessageEnvelope
    {
        private readonly DotLib.Data.Message message;

        public MessageEnvelope(DotLib.Data.Message message)
        {
            this.message = message;
        }

        public DotLib.Data.Message A()
        {
            return message;
        }
    }

    internal sealed class TcpTransport : Transport
    {
        private readonly TcpClient client = new TcpClient();

        public TcpTransport(Endpoint endpoint, DotLib.Data.Connect connect, CancellationToken cancellationToken)
        {
            client.ConnectAsync(endpoint.Host, endpoint.Port, cancellationToken).AsTask().GetAwaiter().GetResult();
            // Runs only after the connect above has finished; the serialized payload goes out as
            // one write with no length prefix or framing around it.
            client.GetStream().WriteAsync(MessagePackSerializer.Serialize(connect), cancellationToken).AsTask().GetAwaiter().GetResult();
        }
    }

    internal sealed class WebSocketTransport : Transport
    {
        private readonly ClientWebSocket socket = new ClientWebSocket();

        public WebSocketTransport(string url, CancellationToken cancellationToken)
        {
            socket.ConnectAsync(new Uri(url), cancellationToken).GetAwaiter().GetResult();
        }
    }

    internal sealed class PollingTransport : Transport
    {
        private readonly HttpClient client;

        public PollingTransport(string url, CancellationToken cancellationToken)
        {
            client = new HttpClient { BaseAddress = new Uri(url) };
            // The response is awaited but never examined, so any HTTP status, error codes
            // included, still completes construction.
            client.GetAsync(client.BaseAddress, cancellationToken).GetAwaiter().GetResult();
        }
    }
}
