// Stand-in for the product's version server, written from the plug-in's caller
// (src/Runtime/Login/VersionCheckClient.cs). Answers every check with the version it was started with.
using System;
using System.Text.Json;

namespace StandIn.Servers
{
    public sealed class VersionServer : LineServer
    {
        private readonly string _version;

        public VersionServer(int port, string version) : base(port, "version server " + version)
        {
            _version = version;
        }

        protected override void Serve(Link link)
        {
            string line;
            while ((line = link.ReadLine()) != null)
            {
                JsonElement msg;
                try
                {
                    msg = JsonDocument.Parse(line).RootElement;
                }
                catch (JsonException)
                {
                    continue;
                }
                if (Str(msg, "eventName") != "miside.version.check")
                {
                    continue;
                }

                string modVersion = Str(msg, "modVersion");
                bool matches = string.Equals(modVersion, _version, StringComparison.OrdinalIgnoreCase);
                Log("check " + link.Remote + " modVersion=" + modVersion + " matches=" + matches);
                link.Send(JsonSerializer.Serialize(new
                {
                    eventName = "miside.version.result",
                    requestId = Str(msg, "requestId"),
                    supportedVersion = _version,
                    matches = matches
                }));
            }
        }
    }
}
