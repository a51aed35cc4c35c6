/*
 * Holds a fixed, ordered table of relay endpoints and hands out host, port and name by index,
 * wrapping any integer index onto the table so callers can step through failover candidates by
 * incrementing. A player's ID hashes to a repeatable start position, and a host and port pair can
 * be mapped back to its position.
 */
using System;

namespace MiSideMultiplayer
{
    internal static class QBRelayFailover
    {
        public const float HandshakeTimeoutSeconds = 6.0f;

        private static readonly Endpoint[] Endpoints = new Endpoint[]
        {
            new Endpoint("203.0.113.10", 16289, "Server 1"),
            new Endpoint("203.0.113.11", 12434, "Server 2"),
            new Endpoint("203.0.113.12", 16585, "Server 3"),
            new Endpoint("203.0.113.10", 16295, "Server 4"),
            new Endpoint("203.0.113.13", 16715, "Server 5")
        };

        public static string InitialHost
        {
            get
            {
                return GetHost(0);
            }
        }

        public static int InitialPort
        {
            get
            {
                return GetPort(0);
            }
        }

        public static int EndpointCount
        {
            get
            {
                return Endpoints.Length;
            }
        }

        public static string GetHost(int index)
        {
            return Endpoints[NormalizeIndex(index)].Host;
        }

        public static int GetPort(int index)
        {
            return Endpoints[NormalizeIndex(index)].Port;
        }

        public static string GetName(int index)
        {
            return Endpoints[NormalizeIndex(index)].Name;
        }

        /// <summary>
        /// Uses 32-bit FNV-1a over upper-cased characters, so IDs differing only in case pick the
        /// same starting endpoint, while null or empty IDs start at 0. The uint multiply wraps on
        /// overflow, and the final modulo keeps the result within 0 to EndpointCount-1.
        /// </summary>
        public static int GetStableStartIndex(string playerId)
        {
            if (string.IsNullOrEmpty(playerId))
            {
                return 0;
            }

            uint hash = 2166136261u;
            for (int i = 0; i < playerId.Length; i++)
            {
                hash ^= char.ToUpperInvariant(playerId[i]);
                hash *= 16777619u;
            }

            return (int)(hash % (uint)EndpointCount);
        }

        public static int GetIndex(string host, int port)
        {
            for (int i = 0; i < Endpoints.Length; i++)
            {
                if (string.Equals(Endpoints[i].Host, host, StringComparison.OrdinalIgnoreCase) && Endpoints[i].Port == port)
                {
                    return i;
                }
            }

            // -1 means no match, since the host comparison ignores case but the port must match
            // exactly.
            return -1;
        }

        private static int NormalizeIndex(int index)
        {
            if (EndpointCount == 0)
            {
                return 0;
            }

            // C# remainder keeps the sign of the dividend, so with five endpoints index -1 gives
            // -1, corrected to 4, while index 7 gives 2.
            int normalized = index % EndpointCount;
            return normalized < 0 ? normalized + EndpointCount : normalized;
        }

        private sealed class Endpoint
        {
            public readonly string Host;
            public readonly int Port;
            public readonly string Name;

            public Endpoint(string host, int port, string name)
            {
                Host = host;
                Port = port;
                Name = name;
            }
        }
    }
}
