/*
 * Decides whether a co-op network log line is written, from the preference behind Enabled, and
 * puts a [COOPNET] prefix with an optional trimmed subsystem tag in front of it. ExceptionOnce
 * keeps a process-wide set of keys, so each key writes at most one exception warning.
 */
using System;
using System.Collections.Generic;
using MelonLoader;

namespace Alviria.S1.MoreWorkers
{
    internal static class CoopNetLog
    {
        /// <summary>
        /// Keys are compared ordinally and are never removed.
        /// </summary>
        private static readonly HashSet<string> _once =
            new HashSet<string>(StringComparer.Ordinal);

        public static bool Enabled => MoreWorkersPreferences.EnableCoopNetLoggingEffective;

        /// <summary>
        /// A blank subsystem gives "[COOPNET]"; " Load " gives "[COOPNET][Load]".
        /// </summary>
        private static string Prefix(string subsystem)
        {
            if (string.IsNullOrWhiteSpace(subsystem))
            {
                return "[COOPNET]";
            }

            return "[COOPNET][" + subsystem.Trim() + "]";
        }

        /// <summary>
        /// Keeps the last four digits, zero-padded: 123456 gives ****3456, 7 gives ****0007, and 0
        /// stays 0.
        /// </summary>
        public static string MaskSteamId(ulong steamId)
        {
            if (steamId == 0UL)
            {
                return "0";
            }

            return "****" + (steamId % 10000UL).ToString("D4");
        }

        public static void Msg(string subsystem, string message)
        {
            if (!Enabled)
            {
                return;
            }

            Log.Msg(Prefix(subsystem) + " " + message);
        }

        public static void Warning(string subsystem, string message)
        {
            if (!Enabled)
            {
                return;
            }

            Log.Warning(Prefix(subsystem) + " " + message);
        }

        public static void ExceptionOnce(string key, Exception ex, string subsystem, string message)
        {
            if (!Enabled)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(key))
            {
                key = "(unknown)";
            }

            // Add returns false for a key already seen, so repeats are dropped.
            if (!_once.Add(key))
            {
                return;
            }

            // Only the exception's type name and message are written, with no stack trace.
            Log.Warning(Prefix(subsystem) + " " + message + $": {ex.GetType().Name}: {ex.Message}");
        }
    }
}
