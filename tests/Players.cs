using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using StandIn.Servers;
using Xunit;

namespace MiSideMultiplayer.Tests
{
    /// <summary>
    /// One player: the host example (BepInEx, the game and the Unity player) in its own process,
    /// with its own config folder, driven through its typed commands as a person drives it.
    /// </summary>
    public sealed class Player : IDisposable
    {
        private readonly Process _process;
        private readonly List<string> _lines = new List<string>();
        private int _read;

        /// <summary>
        /// A new player, or (with config) the same player started again with its settings; extra
        /// are more of the host example's arguments.
        /// </summary>
        public Player(string name, string config = null, params string[] extra)
        {
            Config = config ?? Path.Combine(Path.GetTempPath(), "mpmp-tests", name + "-" + Guid.NewGuid().ToString("N").Substring(0, 6));
            var args = new List<string> { Path.Combine(AppContext.BaseDirectory, "Host.dll"), "--config", Config, "--fps", "60",
                "--set", "Relay.CentralHost=127.0.0.1" };
            if (config == null) args.AddRange(new[] { "--set", "General.DisplayName=" + name });
            args.AddRange(extra);
            var info = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
            foreach (string a in args) info.ArgumentList.Add(a);
            _process = Process.Start(info);
            _process.OutputDataReceived += (_, e) =>
            {
                if (e.Data == null) return;
                lock (_lines) _lines.Add(e.Data);
            };
            _process.BeginOutputReadLine();
            Name = name;
        }

        public string Name { get; }

        public string Config { get; }

        /// <summary>Keeps the config folder when the player quits, to start it again.</summary>
        public bool KeepConfig { get; set; }

        public string Log
        {
            get { lock (_lines) return string.Join("\n", _lines); }
        }

        public void Send(params string[] commands)
        {
            foreach (string c in commands) _process.StandardInput.WriteLine(c);
            _process.StandardInput.Flush();
        }

        /// <summary>Waits for a line (read after the last one matched) that matches the pattern.</summary>
        public string WaitFor(string pattern, double seconds = 20)
        {
            var regex = new Regex(pattern);
            DateTime deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < deadline)
            {
                lock (_lines)
                {
                    for (; _read < _lines.Count; _read++)
                    {
                        if (regex.IsMatch(_lines[_read])) return _lines[_read++];
                    }
                }
                if (_process.HasExited) break;
                Thread.Sleep(20);
            }
            throw new Xunit.Sdk.XunitException(Name + ": no line matching '" + pattern + "' in " + seconds + " s. Last lines:\n"
                + string.Join("\n", Log.Split('\n').TakeLast(40)));
        }

        /// <summary>Runs a printing command (page, screen, tree) and returns what it printed.</summary>
        public string Print(string command)
        {
            string marker = "# end of " + Guid.NewGuid().ToString("N");
            Send(command, marker);
            WaitFor("^> " + Regex.Escape(command) + "$");
            int start;
            lock (_lines) start = _read;
            WaitFor("^> " + marker);
            lock (_lines) return string.Join("\n", _lines.Skip(start).Take(_read - start - 1));
        }

        /// <summary>The shown page: its name, title and entries, as the host's page command prints them.</summary>
        public string Page() => Print("page");

        /// <summary>Polls the page until it shows the text (a page name, title or entry).</summary>
        public string WaitForPage(string text, double seconds = 15)
        {
            DateTime deadline = DateTime.UtcNow.AddSeconds(seconds);
            string page;
            do
            {
                page = Page();
                if (page.Contains(text, StringComparison.Ordinal)) return page;
                Thread.Sleep(200);
            }
            while (DateTime.UtcNow < deadline);
            throw new Xunit.Sdk.XunitException(Name + ": page never showed '" + text + "'. Last page:\n" + page);
        }

        public void Dispose()
        {
            try
            {
                Send("quit");
                if (!_process.WaitForExit(5000)) _process.Kill();
            }
            catch (Exception)
            {
                if (!_process.HasExited) _process.Kill();
            }
            if (!KeepConfig)
            {
                try { Directory.Delete(Config, true); } catch (IOException) { }
            }
        }
    }

    /// <summary>The stand-in relays and version server, on this machine's loopback.</summary>
    public sealed class Servers : IDisposable
    {
        private readonly List<RelayServer> _relays = new List<RelayServer>();

        public Servers()
        {
            StartRelays();
            StartVersion(Program.DefaultVersion);
        }

        public void StartRelays()
        {
            _relays.Clear();
            foreach (int port in Program.CentralPorts) _relays.Add(new RelayServer(port, false));
            _relays.Add(new RelayServer(Program.DirectConnectPort, true));
            foreach (RelayServer relay in _relays) relay.Start();
        }

        public VersionServer Version { get; private set; }

        public void StartVersion(string version)
        {
            Version?.Stop();
            Version = new VersionServer(Program.VersionPort, version);
            Version.Start();
        }

        /// <summary>One central relay goes down (its index in QBRelayFailover's order).</summary>
        public void StopRelay(int index) => _relays[index].Stop();

        public void StopRelays()
        {
            foreach (RelayServer relay in _relays) relay.Stop();
        }

        public void Dispose()
        {
            StopRelays();
            Version?.Stop();
        }
    }

    /// <summary>Every test runs its players against the one set of servers, one test at a time.</summary>
    [CollectionDefinition("relay", DisableParallelization = true)]
    public sealed class RelayCollection : ICollectionFixture<Servers>
    {
    }
}
