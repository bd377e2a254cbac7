/*
 * Creates message transports, writes level-filtered console logs, and converts envelopes and
 * connection data to and from MessagePack bytes. TransportFactory returns a TCP transport when
 * given an endpoint and connect data. Given a URL, it tries a WebSocket transport and falls back
 * to polling. Logger is a static gate: a message prints only when Enabled is true and the current
 * level is at or above that message's severity.
 */
namespace App.Messaging
{
    using System;
    using System.Threading;

    internal sealed class TransportFactory : FactoryBase
    {
        public Transport CreateChannel(Endpoint endpoint, DotLib.Data.Connect connect, CancellationToken cancellationToken)
        {
            return new TcpTransport(endpoint, connect, cancellationToken);
        }

        /// <summary>
        /// The polling fallback happens only when building the WebSocket transport throws
        /// PlatformNotSupportedException; any other exception reaches the caller.
        /// </summary>
        public Transport CreateChannel(string url, CancellationToken cancellationToken)
        {
            try
            {
                return new WebSocketTransport(url, cancellationToken);
            }
            catch (PlatformNotSupportedException)
            {
                return new PollingTransport(url, cancellationToken);
            }
        }
    }
}
namespace App.Messaging
{
    using System;
    using System.Diagnostics;

    internal static class Logger
    {
        /// <summary>
        /// Output needs both this flag and a level above Off; either one alone prints nothing.
        /// </summary>
        public static bool Enabled = false;
        private static LogLevel level = LogLevel.Off;
        private static readonly Stopwatch stopwatch = new Stopwatch();

        /// <summary>
        /// Restarting makes timestamps count from the latest level change; until this is first
        /// called the stopwatch is not running and every timestamp reads 0s.
        /// </summary>
        public static void SetLevel(LogLevel newLevel = LogLevel.Off)
        {
            level = newLevel;
            stopwatch.Restart();
        }

        private static void Write(string message)
        {
            if (Enabled)
            {
                // Elapsed time is shown in seconds to three decimals, e.g. 1234 ms prints as
                // [1.234s].
                Console.WriteLine($"[{Math.Round(stopwatch.ElapsedMilliseconds / 1000.0, 3)}s] {message}");
            }
        }

        public static void Fatal(string message)
        {
            // Enum comparison follows declaration order, so with level Info (4) the Fatal, Error,
            // Warn and Info messages print while Debug (5) does not.
            if (level.CompareTo(LogLevel.Fatal) >= 0)
            {
                Write("Fatal: " + message);
            }
        }

        public static void Error(string message)
        {
            if (level.CompareTo(LogLevel.Error) >= 0)
            {
                Write("Error: " + message);
            }
        }

        public static void Warn(string message)
        {
            if (level.CompareTo(LogLevel.Warn) >= 0)
            {
                Write("Warn: " + message);
            }
        }

        public static void Info(string message)
        {
            if (level.CompareTo(LogLevel.Info) >= 0)
            {
                Write("Info: " + message);
            }
        }

        public static void Debug(string message)
        {
            if (level.CompareTo(LogLevel.Debug) >= 0)
            {
                Write("Debug: " + message);
            }
        }
    }
}
namespace App.Messaging
{
    /// <summary>
    /// Values rise with verbosity, and Logger's comparisons depend on this order.
    /// </summary>
    internal enum LogLevel
    {
        Off = 0,

        Fatal,

        Error,

        Warn,

        Info,

        Debug
    }
}
namespace App.Messaging
{
    using System;
    using MessagePack;
    using MessagePack.Resolvers;

    internal static class MessageSerializer
    {
        internal static MessageEnvelope DeserializeEnvelope(byte[] data)
        {
            // The contractless resolver reads types that carry no MessagePack attributes, keyed by
            // member name.
            return new MessageEnvelope(MessagePackSerializer.Deserialize<DotLib.Data.Message>(data, ContractlessStandardResolver.Instance));
        }

        internal static DotLib.Data.Connect DeserializeConnect(byte[] data)
        {
            return MessagePackSerializer.Deserialize<DotLib.Data.Connect>(data, ContractlessStandardResolver.Instance);
        }

        internal static byte[] SerializeEnvelope(MessageEnvelope envelope)
        {
            return MessagePackSerializer.Serialize<DotLib.Data.Message>(envelope.A());
        }

        internal static ArraySegment<byte> ToSegment(MessageEnvelope envelope)
        {
            // The segment spans the whole freshly serialized array.
            return new ArraySegment<byte>(SerializeEnvelope(envelope));
        }

        internal static byte[] SerializePlatform(DotLib.Data.Platform platform)
        {
            return MessagePackSerializer.Serialize<DotLib.Data.Platform>(platform);
        }
    }
}
