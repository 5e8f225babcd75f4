/*
 * Adds diagnostic-only Harmony patches to a game type and to a nested helper type, so that
 * NullReferenceExceptions thrown while a string field is received are logged with context and then
 * rethrown unchanged. TryPatch resolves both types by name, patches the matching methods, and
 * keeps a flag per target, so repeated calls retry only the targets still missing and report true
 * once both are in place. The prefix logs the first call that carries a string argument. The
 * finalizers log the argument values and up to twelve instance fields. All output goes through
 * CoopNetLog, and one-shot flags limit each status message to a single emission per process.
 */
using FishNet;
using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;

namespace Alviria.S1.MoreWorkers
{
    internal static class ConfigurationReplicatorPatches
    {
        /// <summary>
        /// Each flag is set once at least one matching method on its target has been patched;
        /// nothing resets them, so later TryPatch calls skip targets that are already done.
        /// </summary>
        private static bool _receiveStringFieldPatched;
        private static bool _doMethodPatched;

        /// <summary>
        /// One-shot guards that keep each status message, and the "seen" message, to at most one
        /// emission even when TryPatch is called many times.
        /// </summary>
        private static bool _loggedPatchedOnce;
        private static bool _loggedNotFoundReceiveOnce;
        private static bool _loggedNotFoundDoOnce;
        private static bool _loggedFullyPatchedOnce;
        private static bool _loggedSeenOnce;

        internal static bool TryPatch(Harmony harmony)
        {
            if (harmony == null) return false;
            // When both targets are already patched, this returns at once, so calling TryPatch
            // again does not stack duplicate patches.
            if (_receiveStringFieldPatched && _doMethodPatched) return true;

            int receivePatched = 0;
            int doPatched = 0;

            // Closure type (log-only, target only that NRE)
            if (!_doMethodPatched)
            {
                // A count of zero (type not found, no matching method, or a caught error) leaves
                // the flag false, so the next call tries this target again.
                doPatched = TryPatchDoMethod(harmony, "ScheduleOne.Management.ConfigurationReplicator+<>c__DisplayClass19_0");
                if (doPatched > 0)
                    _doMethodPatched = true;
            }

            // Main type: ReceiveStringField (log-only)
            if (!_receiveStringFieldPatched)
            {
                receivePatched = TryPatchReceiveStringField(harmony, "ScheduleOne.Management.ConfigurationReplicator");
                if (receivePatched > 0)
                    _receiveStringFieldPatched = true;
            }

            if (CoopNetLog.Enabled && !_loggedPatchedOnce)
            {
                // The counts cover only this call, so this message appears on the first call that
                // patches anything, possibly while only one of the two flags is true.
                if (receivePatched > 0 || doPatched > 0)
                {
                    _loggedPatchedOnce = true;
                    CoopNetLog.Msg("Load",
                        $"ConfigurationReplicator instrumentation patched (receive={_receiveStringFieldPatched} do={_doMethodPatched}) methods=receive:{receivePatched} do:{doPatched}");
                }
            }
            // Each not-found warning is emitted once, even if later retries keep failing.
            if (CoopNetLog.Enabled && !_receiveStringFieldPatched && !_loggedNotFoundReceiveOnce)
            {
                _loggedNotFoundReceiveOnce = true;
                // Non-fatal: type may not be loaded yet, or game version changed/removed this method.
                CoopNetLog.Warning("Load", "ConfigurationReplicator.ReceiveStringField not found yet; will retry after scene load.");
            }
            if (CoopNetLog.Enabled && !_doMethodPatched && !_loggedNotFoundDoOnce)
            {
                _loggedNotFoundDoOnce = true;
                CoopNetLog.Warning("Load", "ConfigurationReplicator ReceiveStringField closure not found yet; will retry after scene load.");
            }
            if (CoopNetLog.Enabled && !_loggedFullyPatchedOnce && _receiveStringFieldPatched && _doMethodPatched)
            {
                _loggedFullyPatchedOnce = true;
                CoopNetLog.Msg("Load", "ConfigurationReplicator instrumentation fully patched (ReceiveStringField + closure).");
            }

            // Returns true only when both targets are patched; false tells the caller that another
            // attempt is still needed.
            return _receiveStringFieldPatched && _doMethodPatched;
        }

        /// <summary>
        /// Patches every instance method, of any visibility, named exactly ReceiveStringField with
        /// both the logging prefix and the NRE finalizer, and returns how many were patched;
        /// returns 0 when the type cannot be resolved or reflection throws.
        /// </summary>
        private static int TryPatchReceiveStringField(Harmony harmony, string typeName)
        {
            try
            {
                var t = AccessTools.TypeByName(typeName);
                if (t == null) return 0;

                BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                var methods = t.GetMethods(flags);
                if (methods == null) return 0;

                var prefix = new HarmonyMethod(typeof(ConfigurationReplicatorPatches).GetMethod(nameof(ReceiveStringFieldPrefix),
                    BindingFlags.Static | BindingFlags.NonPublic));
                var final = new HarmonyMethod(typeof(ConfigurationReplicatorPatches).GetMethod(nameof(ReceiveStringFieldFinalizer),
                    BindingFlags.Static | BindingFlags.NonPublic));

                int patched = 0;
                foreach (var mi in methods)
                {
                    if (mi == null) continue;
                    if (!string.Equals(mi.Name, "ReceiveStringField", StringComparison.Ordinal)) continue;
                    harmony.Patch(mi, prefix: prefix, finalizer: final);
                    patched++;
                }

                return patched;
            }
            catch
            {
                // ignore errors; patch should never break the game
            }

            return 0;
        }

        /// <summary>
        /// Attaches only DoFinalizer to every instance method whose name contains the marker text
        /// anywhere (ordinal match), so each matching method is patched and counted.
        /// </summary>
        private static int TryPatchDoMethod(Harmony harmony, string displayClassTypeName)
        {
            try
            {
                var t = AccessTools.TypeByName(displayClassTypeName);
                if (t == null) return 0;

                BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                var methods = t.GetMethods(flags);
                if (methods == null) return 0;

                var finalizer = new HarmonyMethod(typeof(ConfigurationReplicatorPatches).GetMethod(nameof(DoFinalizer), BindingFlags.Static | BindingFlags.NonPublic));

                int patched = 0;
                foreach (var mi in methods)
                {
                    if (mi == null) continue;
                    // A null name is replaced with an empty string so that IndexOf cannot throw.
                    string name = mi.Name ?? string.Empty;

                    // Target only the local function "Do" of ReceiveStringField.
                    if (name.IndexOf("<ReceiveStringField>g__Do|", StringComparison.Ordinal) < 0) continue;

                    harmony.Patch(mi, finalizer: finalizer);
                    patched++;
                }

                return patched;
            }
            catch
            {
                // ignore errors; patch should never break the game
            }

            return 0;
        }

        /// <summary>
        /// While logging is enabled this always returns true, whatever the network state; the out
        /// string only describes the FishNet NetworkManager for the log line (null, its
        /// client/server flags, or an exception while reading it). When logging is disabled it
        /// returns false with an empty string.
        /// </summary>
        private static bool ShouldLog(out string netState)
        {
            netState = string.Empty;
            if (!CoopNetLog.Enabled) return false;

            try
            {
                var nm = InstanceFinder.NetworkManager;
                if (nm == null)
                {
                    netState = "NetworkManager=null";
                    // Still log; the network manager may not exist yet at mod load time.
                    return true;
                }

                netState = $"NetworkManager=ok client={nm.IsClient} server={nm.IsServer}";
                return true;
            }
            catch
            {
                netState = "NetworkManager=exception";
                return true;
            }
        }

        /// <summary>
        /// The prefix returns void, so the original method always runs. Only the first call with at
        /// least one string argument is logged; calls with no arguments or no string argument do
        /// not use up the one-shot flag.
        /// </summary>
        private static void ReceiveStringFieldPrefix(MethodBase __originalMethod, object __instance, object[] __args)
        {
            if (!ShouldLog(out string net)) return;
            try
            {
                if (_loggedSeenOnce) return;
                if (__args == null || __args.Length == 0) return;

                // Only log when this looks like the actual string-field receive (should include a string pattern).
                bool hasString = false;
                for (int i = 0; i < __args.Length; i++)
                {
                    if (__args[i] is string) { hasString = true; break; }
                }
                if (!hasString) return;

                // The flag is set before the message is built, so a failed log attempt still
                // counts as the single allowed one.
                _loggedSeenOnce = true;
                CoopNetLog.Msg("Load", $"{net}; seen {__originalMethod?.DeclaringType?.FullName ?? "(unknown)"}.{__originalMethod?.Name}: args={FormatArgs(__args)}");
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// In a Harmony finalizer, returning null swallows the exception. This one returns null
        /// only when there was no exception and otherwise hands back the same exception object, so
        /// the original behaviour is kept. Only NullReferenceExceptions are logged.
        /// </summary>
        private static Exception ReceiveStringFieldFinalizer(Exception __exception, MethodBase __originalMethod, object __instance, object[] __args)
        {
            if (__exception == null) return null;
            if (!ShouldLog(out string net)) return __exception;

            // Only log NullReferenceException for this method; rethrow unchanged.
            if (!(__exception is NullReferenceException)) return __exception;

            try
            {
                string method = (__originalMethod?.DeclaringType?.FullName ?? "(unknown)") + "." + (__originalMethod?.Name ?? "(unknown)");
                string instanceDump = DumpFields(__instance);
                string args = FormatArgs(__args);
                // All patched overloads share this key, so ExceptionOnce reports only the first
                // NRE from any of them.
                CoopNetLog.ExceptionOnce("ConfigReplicator.ReceiveStringField.NRE",
                    __exception,
                    "Load",
                    $"{net}; NRE in {method}; args={args}; captured={instanceDump}");
            }
            catch
            {
                // ignore
            }

            return __exception;
        }

        /// <summary>
        /// Same pattern as ReceiveStringFieldFinalizer, but without arguments; it dumps the patched
        /// object's fields, and its separate key lets its first NRE be reported independently.
        /// </summary>
        private static Exception DoFinalizer(Exception __exception, MethodBase __originalMethod, object __instance)
        {
            if (__exception == null) return null;
            if (!ShouldLog(out string net)) return __exception;
            if (!(__exception is NullReferenceException)) return __exception;

            try
            {
                string method = (__originalMethod?.DeclaringType?.FullName ?? "(unknown)") + "." + (__originalMethod?.Name ?? "(unknown)");
                string instanceDump = DumpFields(__instance);
                CoopNetLog.ExceptionOnce("ConfigReplicator.ReceiveStringField.Do.NRE",
                    __exception,
                    "Load",
                    $"{net}; NRE in {method}; captured={instanceDump}");
            }
            catch
            {
                // ignore
            }

            return __exception;
        }

        /// <summary>
        /// Formats at most the first six arguments; for example, eight arguments produce six
        /// entries followed by ", ...". A null array gives "(null)" and an empty one gives "[]".
        /// </summary>
        private static string FormatArgs(object[] args)
        {
            try
            {
                if (args == null) return "(null)";
                if (args.Length == 0) return "[]";

                int n = Math.Min(args.Length, 6);
                var parts = new string[n];
                for (int i = 0; i < n; i++) parts[i] = FormatValue(args[i]);
                if (args.Length > n) return "[" + string.Join(", ", parts) + ", ...]";
                return "[" + string.Join(", ", parts) + "]";
            }
            catch
            {
                return "(format failed)";
            }
        }

        /// <summary>
        /// Lists up to twelve public and non-public instance fields as name=value, in the order
        /// reflection returns them, and adds ", ..." when more fields exist.
        /// </summary>
        private static string DumpFields(object instance)
        {
            try
            {
                if (instance == null) return "(instance=null)";
                var t = instance.GetType();

                BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                var fields = t.GetFields(flags);
                if (fields == null || fields.Length == 0) return $"type={t.FullName} fields=0";

                int n = Math.Min(fields.Length, 12);
                var parts = new string[n];
                for (int i = 0; i < n; i++)
                {
                    var fi = fields[i];
                    object v = null;
                    // A field whose read throws keeps v null and prints "null" instead of aborting
                    // the whole dump.
                    try { v = fi.GetValue(instance); } catch { }
                    parts[i] = fi.Name + "=" + FormatValue(v);
                }

                string suffix = fields.Length > n ? ", ..." : string.Empty;
                return $"type={t.FullName} " + string.Join(", ", parts) + suffix;
            }
            catch
            {
                return "(dump failed)";
            }
        }

        /// <summary>
        /// Strings over 120 characters are cut; for example, a 300-character string prints its
        /// first 120 characters followed by ...\"(len=300).
        /// </summary>
        private static string FormatValue(object v)
        {
            if (v == null) return "null";
            if (v is string s)
            {
                // Avoid gigantic log lines
                if (s.Length <= 120) return "\"" + s + "\"";
                return "\"" + s.Substring(0, 120) + $"...\"(len={s.Length})";
            }

            // The uo != null check uses Unity's overloaded equality, so a destroyed object prints
            // the name "(null)" instead of throwing when .name is read.
            if (v is UnityEngine.Object uo)
            {
                try
                {
                    string name = uo != null ? uo.name : "(null)";
                    return (uo?.GetType().Name ?? "UnityObject") + "('" + name + "')";
                }
                catch
                {
                    return "UnityObject(?)";
                }
            }

            try
            {
                // ToString can throw on arbitrary game objects; in that case only the type name is
                // returned.
                return v.GetType().Name + "(" + v.ToString() + ")";
            }
            catch
            {
                return v.GetType().Name;
            }
        }
    }
}
