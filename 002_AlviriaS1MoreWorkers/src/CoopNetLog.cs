/*
 * Sends coop-network diagnostics to Log with a "[COOPNET]" or "[COOPNET][subsystem]" prefix, all
 * gated by an effective preference, and keeps a process-wide key set so ExceptionOnce reports each
 * key only once.
 */
using System.Collections.Generic;

namespace Alviria.S1.MoreWorkers
{
    internal static class CoopNetLog
    {
        /// <summary>
        /// Keys already reported by ExceptionOnce; nothing ever clears this set.
        /// </summary>
        private static readonly HashSet<string> _once = new HashSet<string>(System.StringComparer.Ordinal);
        public static bool Enabled => MoreWorkersPreferences.EnableCoopNetLoggingEffective;

        private static string Prefix(string subsystem)
        {
            if (string.IsNullOrWhiteSpace(subsystem)) return "[COOPNET]";
            return "[COOPNET][" + subsystem.Trim() + "]";
        }

        public static string MaskSteamId(ulong steamId)
        {
            if (steamId == 0) return "0";
            // Keeps only the last four digits, zero-padded: 123456789 gives "****6789" and 100042
            // gives "****0042".
            return "****" + (steamId % 10000).ToString("D4");
        }

        public static void Msg(string subsystem, string message)
        {
            if (!Enabled) return;
            Log.Msg(Prefix(subsystem) + " " + message);
        }

        public static void Warning(string subsystem, string message)
        {
            if (!Enabled) return;
            Log.Warning(Prefix(subsystem) + " " + message);
        }

        /// <summary>
        /// The key alone decides deduplication, and blank keys all share "(unknown)". The key is
        /// not recorded while logging is disabled, so the first report after logging is enabled
        /// still appears.
        /// </summary>
        public static void ExceptionOnce(string key, System.Exception ex, string tag, string context)
        {
            if (!Enabled) return;
            if (string.IsNullOrWhiteSpace(key)) key = "(unknown)";
            if (!_once.Add(key)) return;
            Log.Warning(Prefix(tag) + " " + context + ": " + ex.GetType().Name + ": " + ex.Message);
        }
    }
}
