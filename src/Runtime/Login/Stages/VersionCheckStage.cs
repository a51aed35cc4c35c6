/*
 * Stage 0 asks the version service whether the installed mod version is supported. OnExecute
 * starts the network check on a worker task, and each Poll from the stage controller waits for it
 * to complete. Poll then either reports the stage finished or throws, and the controller turns a
 * throw into a failed login. Unavailable service and version mismatch are thrown as distinct
 * exception types.
 */
using System;
using System.Threading.Tasks;

namespace MiSideMultiplayer.Runtime.Login.Stages
{
    /// <summary>
    /// First login stage that talks to the standalone version service instead
    /// of the game's multiplayer relay.
    /// </summary>
    public sealed class VersionCheckStage : LoginStage, ILoginStagePollable
    {
        private Task<VersionCheckResult> _checkTask;

        public VersionCheckStage()
            : base(0)
        {
        }

        protected override void OnExecute()
        {
            DiagnosticLog.Info("LoginStage[0]: checking mod version with the standalone version server.");

            string modVersion = "1.0.2-beta.1";
            // Runs on the thread pool so the blocking TCP connect and reads in VersionCheckClient
            // do not stall the frame.
            _checkTask = Task.Run(() => VersionCheckClient.Check(modVersion));
        }

        public void Poll(float dt)
        {
            // Does nothing until OnExecute has started the task and the task has completed.
            if (_checkTask == null || !_checkTask.IsCompleted)
            {
                return;
            }

            VersionCheckResult result;
            try
            {
                // Check already turns its own exceptions into an unavailable result, so this catch
                // covers only faults that escape it.
                result = _checkTask.GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                string error = $"Version check failed: {ex.Message}";
                DiagnosticLog.Warning(error);
                // Rethrown for the controller's Tick, which calls Fail with this exception.
                throw new VersionCheckUnavailableException(error);
            }

            if (result == null || !result.Available)
            {
                string error = result != null ? result.Error : "No version response was received.";
                DiagnosticLog.Warning(error);
                throw new VersionCheckUnavailableException(error);
            }

            DiagnosticLog.Info(
                $"Version check answered by standalone service: installed='1.0.2-beta.1', supported='{result.SupportedVersion}', matches={result.Matches}.");

            if (!result.Matches)
            {
                // A mismatch carries the version the service reported, so failure listeners can
                // show what is required.
                throw new VersionMismatchException(result.SupportedVersion);
            }

            DiagnosticLog.Info($"LoginStage[0]: version accepted ('{result.SupportedVersion}').");
            ReportFinished();
        }
    }

    internal sealed class VersionCheckUnavailableException : Exception
    {
        public VersionCheckUnavailableException(string message)
            : base(message)
        {
        }
    }

    internal sealed class VersionMismatchException : Exception
    {
        public string RequiredVersion { get; private set; }

        public VersionMismatchException(string requiredVersion)
            : base($"Installed mod version is outdated; server requires '{requiredVersion}'.")
        {
            RequiredVersion = requiredVersion;
        }
    }
}
