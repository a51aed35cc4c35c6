/*
 * Performs a one-shot version handshake over TCP. CheckServer connects with a timeout and writes
 * one newline-terminated JSON request with a fresh request id. It then reads lines until one is a
 * result for that same id or the deadline passes. Check wraps everything so callers always get a
 * VersionCheckResult, with Available false and an error text instead of an exception.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading.Tasks;

namespace MiSideMultiplayer.Runtime.Login
{
    /// <summary>
    /// Available is false when no valid answer arrived, and Matches is meaningful only when
    /// Available is true.
    /// </summary>
    internal sealed class VersionCheckResult
    {
        public bool Available;
        public bool Matches;
        public string SupportedVersion;
        public string Error;
    }

    internal static class VersionCheckClient
    {
        private const int ConnectTimeoutMs = 5000;
        private const int ResponseTimeoutMs = 8000;
        /// <summary>
        /// Each blocking read gives up after 1 s, so the response loop can recheck its 8 s
        /// deadline.
        /// </summary>
        private const int ReadPollTimeoutMs = 1000;
        private const string VersionServerHost = "203.0.113.20";
        private const int VersionServerPort = 14930;
        private const string RequestEvent = "miside.version.check";
        private const string ResultEvent = "miside.version.result";

        /// <summary>
        /// The camelCase policy leaves the already lower-case property names unchanged, and
        /// case-insensitive reading also accepts, for example, SupportedVersion.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true
        };

        private sealed class VersionCheckRequest
        {
            public string eventName { get; set; }
            public string requestId { get; set; }
            public string modVersion { get; set; }
        }

        private sealed class VersionCheckResponse
        {
            public string eventName { get; set; }
            public string requestId { get; set; }
            public string supportedVersion { get; set; }
            public bool matches { get; set; }
        }

        /// <summary>
        /// Never throws: any exception from connecting, writing or reading becomes a result whose
        /// error names the host, the port and the exception type.
        /// </summary>
        public static VersionCheckResult Check(string modVersion)
        {
            try
            {
                return CheckServer(modVersion);
            }
            catch (Exception ex)
            {
                string error =
                    $"Version server {MiSideMultiplayerPlugin.GetCentralHost(VersionServerHost)}:{VersionServerPort} failed: {ex.GetType().Name}: {ex.Message}";
                return new VersionCheckResult { Available = false, Matches = false, Error = error };
            }
        }

        private static VersionCheckResult CheckServer(string modVersion)
        {
            // Format "N" gives 32 hex digits without hyphens. Responses carrying any other id are
            // skipped.
            string requestId = Guid.NewGuid().ToString("N");

            using (var client = new TcpClient())
            {
                client.NoDelay = true;
                Task connectTask = client.ConnectAsync(MiSideMultiplayerPlugin.GetCentralHost(VersionServerHost), VersionServerPort);
                // Bounds the connect to 5 s; the timeout exception ends up in Check's catch.
                if (!connectTask.Wait(ConnectTimeoutMs))
                {
                    throw new TimeoutException("TCP connect timed out.");
                }
                // After a completed wait, this rethrows any connect fault, such as a refused
                // connection, as its own exception rather than an AggregateException.
                connectTask.GetAwaiter().GetResult();

                using (NetworkStream stream = client.GetStream())
                using (var reader = new StreamReader(stream))
                using (var writer = new StreamWriter(stream) { AutoFlush = true, NewLine = "\n" })
                {
                    // With a 1 s read timeout, ReadLine throws IOException periodically instead of
                    // blocking, which lets the loop notice the deadline.
                    stream.ReadTimeout = ReadPollTimeoutMs;
                    stream.WriteTimeout = ConnectTimeoutMs;

                    string request = JsonSerializer.Serialize(
                        new VersionCheckRequest
                        {
                            eventName = RequestEvent,
                            requestId = requestId,
                            modVersion = modVersion
                        },
                        JsonOptions);
                    // AutoFlush and the "\n" line ending send the whole request as one line at
                    // once; the exchange is one JSON object per line.
                    writer.WriteLine(request);

                    // Example: the 8000 ms budget with 1 s reads allows roughly eight idle read
                    // attempts. Unrelated or malformed lines also spend it.
                    DateTime deadline = DateTime.UtcNow.AddMilliseconds(ResponseTimeoutMs);
                    while (DateTime.UtcNow < deadline)
                    {
                        string line;
                        try
                        {
                            line = reader.ReadLine();
                        }
                        catch (IOException)
                        {
                            continue;
                        }

                        if (line == null)
                        {
                            // A null line means the server closed the stream. The loop stops early
                            // and falls through to the timeout exception.
                            break;
                        }

                        VersionCheckResponse response;
                        try
                        {
                            response = JsonSerializer.Deserialize<VersionCheckResponse>(line, JsonOptions);
                        }
                        catch
                        {
                            continue;
                        }

                        // Skips lines that are not a result for this request or that lack a
                        // supported version.
                        if (response == null ||
                            response.eventName != ResultEvent ||
                            response.requestId != requestId ||
                            string.IsNullOrWhiteSpace(response.supportedVersion))
                        {
                            continue;
                        }

                        string required = response.supportedVersion.Trim();
                        // Both conditions must hold: the server's flag, and a trimmed
                        // case-insensitive match. Example: installed " Beta " against supported
                        // "beta" matches when the server also says true, but a server false always
                        // gives false.
                        bool matches = response.matches &&
                                       string.Equals(
                                           modVersion.Trim(),
                                           required,
                                           StringComparison.OrdinalIgnoreCase);
                        return new VersionCheckResult
                        {
                            Available = true,
                            Matches = matches,
                            SupportedVersion = required
                        };
                    }
                }
            }

            // Reached on deadline expiry and on a closed stream alike. Check converts it into an
            // unavailable result carrying this message.
            throw new TimeoutException("The standalone version server did not answer the request.");
        }
    }
}
