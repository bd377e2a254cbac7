/*
 * Tests serializer round trips, logger level filtering and time stamps, and transport creation
 * against real loopback listeners for TCP, WebSocket and HTTP. Each network test starts a local
 * server first, then drives the client so the server side can check what arrived.
 */
namespace App.Messaging
{
    using System;
    using System.Globalization;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using System.Net.WebSockets;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Threading.Tasks;
    using DotLib.Data;
    using MessagePack;
    using Xunit;

    public class MessagingTests
    {
        [Fact]
        public void SerializerRoundTrips()
        {
            var envelope = new MessageEnvelope(new Message { Text = "hi" });
            Assert.Equal("hi", MessageSerializer.DeserializeEnvelope(MessageSerializer.SerializeEnvelope(envelope)).A().Text);
            Assert.Equal("hi", MessageSerializer.DeserializeEnvelope(MessageSerializer.ToSegment(envelope).Array).A().Text);
            Assert.Equal("c", MessageSerializer.DeserializeConnect(MessagePackSerializer.Serialize(new Connect { Name = "c" })).Name);
            Assert.Equal("p", MessagePackSerializer.Deserialize<Platform>(MessageSerializer.SerializePlatform(new Platform { Name = "p" })).Name);
        }

        [Fact]
        public void LoggerFiltersByLevelAndStampsSecondsSinceSetLevel()
        {
            var output = new StringWriter();
            Console.SetOut(output);
            Logger.Enabled = true;
            Logger.SetLevel(LogLevel.Warn);
            // The stamp is measured from SetLevel, so sleeping 200 ms makes it at least 0.2
            // seconds; the upper bound of 10 allows for slow machines.
            Thread.Sleep(200);
            Logger.Warn("shown");
            Logger.Info("hidden");
            Logger.Enabled = false;
            Logger.Fatal("off");
            // The pattern is anchored to the whole output, so it fails if the Info line below the
            // Warn level or the Fatal line written after disabling produced any text.
            var match = Regex.Match(output.ToString(), @"^\[([\d.]+)s\] Warn: shown\s*$");
            Assert.True(match.Success, output.ToString());
            Assert.InRange(double.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture), 0.2, 10);
        }

        [Fact]
        public void CreateChannelSendsConnectOverTcp()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // Port 0 lets the OS pick a free port, which is read back here for the client.
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            new TransportFactory().CreateChannel(new Endpoint("127.0.0.1", port), new Connect { Name = "me" }, CancellationToken.None);
            var buffer = new byte[256];
            // Waits for at least one byte; the assertion below passes the whole 256-byte buffer,
            // so the zero bytes after the payload must be ignored by the deserializer.
            listener.AcceptTcpClient().GetStream().ReadAtLeast(buffer, 1);
            Assert.Equal("me", MessageSerializer.DeserializeConnect(buffer).Name);
            listener.Stop();
        }

        [Fact]
        public async Task CreateChannelOpensWebSocketAndPollingGets()
        {
            // Binding to port 0 and stopping again finds a free port that the HttpListener can
            // then claim.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            var port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();

            // CreateChannel blocks until the handshake finishes, so it runs on a pool thread while
            // this test accepts the upgrade request.
            var channel = Task.Run(() => new TransportFactory().CreateChannel($"ws://127.0.0.1:{port}/", CancellationToken.None));
            var context = await listener.GetContextAsync();
            var server = await context.AcceptWebSocketAsync(null);
            Assert.IsType<WebSocketTransport>(await channel);
            Assert.Equal(WebSocketState.Open, server.WebSocket.State);

            var polling = Task.Run(() => new PollingTransport($"http://127.0.0.1:{port}/poll", CancellationToken.None));
            context = await listener.GetContextAsync();
            Assert.Equal("GET /poll", context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath);
            // Closing the response is what lets the blocked GET in the PollingTransport
            // constructor return.
            context.Response.Close();
            await polling;

            listener.Stop();
            // With the listener stopped nothing accepts the connection, and the failure surfaces
            // from CreateChannel itself, because the connect is awaited inside the constructor.
            Assert.Throws<WebSocketException>(() => new TransportFactory().CreateChannel($"ws://127.0.0.1:{port}/", CancellationToken.None));
        }
    }
}
