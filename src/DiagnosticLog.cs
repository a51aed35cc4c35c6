/*
 * Static logging front end over Unity's Debug log that adds a fixed prefix to each message. Info
 * and Verbose are gated by switchable flags, while warnings and errors are always written.
 */
using UnityEngine;

namespace MiSideMultiplayer
{
    internal static class DiagnosticLog
    {
        public static bool Enabled = true;
        public static bool VerboseEnabled = false;

        private const string Prefix = "[MiSideMultiplayer] ";
        private const string VerbosePrefix = "[MiSideMultiplayer][V] ";

        public static void Info(string message)
        {
            if (!Enabled) return;
            Debug.Log(Prefix + message);
        }

        public static void Verbose(string message)
        {
            // Verbose output needs both flags set, so clearing Enabled silences it even when
            // VerboseEnabled is true.
            if (!Enabled || !VerboseEnabled) return;
            Debug.Log(VerbosePrefix + message);
        }

        /// <summary>
        /// Not gated by Enabled, so warnings still appear when info logging is off.
        /// </summary>
        public static void Warning(string message)
        {
            Debug.LogWarning(Prefix + message);
        }

        public static void Error(string message)
        {
            Debug.LogError(Prefix + message);
        }
    }
}
