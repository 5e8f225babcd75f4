/*
 * Installs Harmony hooks on the ReceiveStringField overloads of ConfigurationReplicator, and on
 * methods of one nested type of it whose names contain the ReceiveStringField Do marker, so that a
 * NullReferenceException thrown there is logged with context. TryPatch can be called many times:
 * per-target flags record success, so each target is patched once and later calls retry only what
 * was not found yet. The prefix logs the first call that has a string argument, once. The
 * finalizers log a NullReferenceException with the formatted arguments and a bounded dump of the
 * instance's fields, then hand the exception back unchanged. All output goes through CoopNetLog,
 * and ShouldLog adds the network manager's client and server state to each line.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Il2CppFishNet;
using Il2CppFishNet.Managing;
using Il2CppSteamworks;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Management;
using MelonLoader;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Alviria.S1.MoreWorkers
{
    /// <summary>
    /// Targeted diagnostics for ConfigurationReplicator NRE during co-op sync.
    ///
    /// Captures minimal context at the time the NRE is thrown:
    /// - method args (best-effort short string)
    /// - replicator instance field snapshot (best-effort, short)
    ///
    /// Logging is gated by MoreWorkersPreferences.EnableCoopNetLoggingEffective.
    /// </summary>
    internal static class ConfigurationReplicatorPatches
    {
        /// <summary>
        /// Set once at least one ReceiveStringField overload is patched and never cleared, so later
        /// TryPatch calls skip this target and don't patch it twice.
        /// </summary>
        private static bool _receiveStringFieldPatched;
        /// <summary>
        /// Same rule for the methods of the nested type that carry the Do marker.
        /// </summary>
        private static bool _doMethodPatched;

        // Avoid spamming logs when the type doesn't exist early on.
        private static bool _loggedPatchedOnce;
        private static bool _loggedNotFoundReceiveOnce;
        private static bool _loggedNotFoundDoOnce;
        /// <summary>
        /// Becomes true only once both targets are patched, so the summary line appears at most
        /// once.
        /// </summary>
        private static bool _loggedFullyPatchedOnce;

        /// <summary>
        /// Shared by every hooked ReceiveStringField call: after the first call with a string
        /// argument is logged, the prefix returns early for the rest of the process.
        /// </summary>
        private static bool _loggedSeenOnce;

        /// <summary>
        /// Returns true only when both targets are patched. It returns false on a null harmony or
        /// while either type or method is still missing, so the caller can call again later, as the
        /// warnings say, after a scene load.
        /// </summary>
        internal static bool TryPatch(HarmonyLib.Harmony harmony)
        {
            if (harmony == null)
            {
                return false;
            }

            // This early exit keeps repeated calls cheap and keeps the same methods from being
            // hooked twice.
            if (_receiveStringFieldPatched && _doMethodPatched)
            {
                return true;
            }

            const string typeName = "Il2CppScheduleOne.Management.ConfigurationReplicator";

            // The counts cover this call only: a target patched by an earlier call adds 0 here, so
            // the message below reports only this call's work.
            int receiveCount = 0;
            int doCount = 0;

            if (!_doMethodPatched)
            {
                // If no type with this exact name is found, the count stays 0, the flag stays
                // false and a warning is logged below.
                doCount += TryPatchDoMethod(harmony, "Il2CppScheduleOne.Management.ConfigurationReplicator+<>c__DisplayClass19_0");
                if (doCount > 0)
                {
                    _doMethodPatched = true;
                }
            }

            if (!_receiveStringFieldPatched)
            {
                receiveCount += TryPatchReceiveStringField(harmony, typeName);
                if (receiveCount > 0)
                {
                    _receiveStringFieldPatched = true;
                }
            }

            // This logs only if logging is on at the call that patches something. If it is off
            // then, the message is never printed, because later calls either patch nothing or
            // return early.
            if (CoopNetLog.Enabled && !_loggedPatchedOnce)
            {
                if (receiveCount > 0 || doCount > 0)
                {
                    _loggedPatchedOnce = true;
                    CoopNetLog.Msg(
                        "Load",
                        $"ConfigurationReplicator instrumentation patched (receive={_receiveStringFieldPatched} do={_doMethodPatched}) methods=receive:{receiveCount} do:{doCount}");
                }
            }

            // Each not-found warning is printed once per target, and only when logging is on at
            // that call.
            if (CoopNetLog.Enabled && !_receiveStringFieldPatched && !_loggedNotFoundReceiveOnce)
            {
                _loggedNotFoundReceiveOnce = true;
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

            return _receiveStringFieldPatched && _doMethodPatched;
        }

        /// <summary>
        /// Patches every instance method named exactly ReceiveStringField, whatever its parameters,
        /// with the prefix and the finalizer, and returns how many it patched. Any reflection or
        /// Harmony exception is swallowed and gives 0.
        /// </summary>
        private static int TryPatchReceiveStringField(HarmonyLib.Harmony harmony, string typeName)
        {
            try
            {
                Type type = AccessTools.TypeByName(typeName);
                if (type == null)
                {
                    return 0;
                }

                // Static methods are not searched, so a static overload with that name is never
                // hooked.
                const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                MethodInfo[] methods = type.GetMethods(flags);
                if (methods == null)
                {
                    return 0;
                }

                // Both hook methods are private static, so the lookup needs Static together with
                // NonPublic.
                HarmonyMethod pre = new HarmonyMethod(typeof(ConfigurationReplicatorPatches).GetMethod(
                    nameof(ReceiveStringFieldPrefix),
                    BindingFlags.Static | BindingFlags.NonPublic));
                HarmonyMethod fin = new HarmonyMethod(typeof(ConfigurationReplicatorPatches).GetMethod(
                    nameof(ReceiveStringFieldFinalizer),
                    BindingFlags.Static | BindingFlags.NonPublic));

                int patched = 0;
                for (int i = 0; i < methods.Length; i++)
                {
                    MethodInfo m = methods[i];
                    if (m == null)
                    {
                        continue;
                    }

                    // Ordinal equality: a different case or any extra text in the name is skipped.
                    if (!string.Equals(m.Name, "ReceiveStringField", StringComparison.Ordinal))
                    {
                        continue;
                    }

                    harmony.Patch(m, prefix: pre, finalizer: fin);
                    patched++;
                }

                return patched;
            }
            catch
            {
            }

            return 0;
        }

        /// <summary>
        /// Adds only a finalizer. Matching is by substring rather than equality, so every instance
        /// method of the nested type whose name contains the marker is hooked, and the count says
        /// how many were.
        /// </summary>
        private static int TryPatchDoMethod(HarmonyLib.Harmony harmony, string displayClassTypeName)
        {
            try
            {
                Type type = AccessTools.TypeByName(displayClassTypeName);
                if (type == null)
                {
                    return 0;
                }

                const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                MethodInfo[] methods = type.GetMethods(flags);
                if (methods == null)
                {
                    return 0;
                }

                HarmonyMethod fin = new HarmonyMethod(typeof(ConfigurationReplicatorPatches).GetMethod(
                    nameof(DoFinalizer),
                    BindingFlags.Static | BindingFlags.NonPublic));

                int patched = 0;
                for (int i = 0; i < methods.Length; i++)
                {
                    MethodInfo m = methods[i];
                    if (m == null)
                    {
                        continue;
                    }

                    // A null name becomes empty, so IndexOf returns -1 and the method is skipped.
                    string name = m.Name ?? string.Empty;
                    if (name.IndexOf("<ReceiveStringField>g__Do|", StringComparison.Ordinal) < 0)
                    {
                        continue;
                    }

                    harmony.Patch(m, finalizer: fin);
                    patched++;
                }

                return patched;
            }
            catch
            {
            }

            return 0;
        }

        /// <summary>
        /// Returns false only when logging is off and true otherwise. netState is then, for
        /// example, "NetworkManager=ok client=True server=False", "NetworkManager=null", or
        /// "NetworkManager=exception" if reading the manager throws.
        /// </summary>
        private static bool ShouldLog(out string netState)
        {
            netState = string.Empty;
            if (!CoopNetLog.Enabled)
            {
                return false;
            }

            try
            {
                NetworkManager nm = InstanceFinder.NetworkManager;
                if (nm == null)
                {
                    netState = "NetworkManager=null";
                    return true;
                }

                netState = "NetworkManager=ok client=" + nm.IsClient.ToString() + " server=" + nm.IsServer.ToString();
                return true;
            }
            catch
            {
                netState = "NetworkManager=exception";
                return true;
            }
        }

        /// <summary>
        /// Logs one sample call to show that the hook is live. Calls without a string argument are
        /// ignored, and once one call has been logged it does nothing more. Exceptions are
        /// swallowed so the game's call goes on.
        /// </summary>
        private static void ReceiveStringFieldPrefix(MethodBase __originalMethod, object __instance, object[] __args)
        {
            if (!ShouldLog(out string netState))
            {
                return;
            }

            try
            {
                if (_loggedSeenOnce)
                {
                    return;
                }

                if (__args == null || __args.Length == 0)
                {
                    return;
                }

                // Only log for the string overload (avoid flooding logs for int/float overloads).
                bool isStringArg = false;
                // A string argument in any position counts; a null argument fails the "is string"
                // test, so a call whose only string argument is null is not logged.
                for (int i = 0; i < __args.Length; i++)
                {
                    if (__args[i] is string)
                    {
                        isStringArg = true;
                        break;
                    }
                }

                if (!isStringArg)
                {
                    return;
                }

                // The flag is set before the message is built, so a throw while formatting still
                // stops any second attempt.
                _loggedSeenOnce = true;
                CoopNetLog.Msg("Load", $"{netState}; seen {__originalMethod?.DeclaringType?.FullName ?? "(unknown)"}.{__originalMethod?.Name}: args={FormatArgs(__args)}");
            }
            catch
            {
            }
        }

        /// <summary>
        /// Harmony uses the returned value in place of the thrown exception: returning null when
        /// nothing was thrown lets the call finish normally, and returning __exception rethrows it
        /// unchanged. Only a NullReferenceException is logged, and only while logging is on.
        /// </summary>
        private static Exception ReceiveStringFieldFinalizer(
            Exception __exception,
            MethodBase __originalMethod,
            object __instance,
            object[] __args)
        {
            if (__exception == null)
            {
                return null;
            }

            if (!ShouldLog(out string netState))
            {
                return __exception;
            }

            // Any other exception passes through without being logged.
            if (__exception is not NullReferenceException)
            {
                return __exception;
            }

            try
            {
                string methodName = (__originalMethod?.DeclaringType?.FullName ?? "(unknown)") + "." + (__originalMethod?.Name ?? "(unknown)");
                string instanceInfo = DumpFields(__instance);
                string argInfo = FormatArgs(__args);
                // The key is fixed, so only the first NRE from any ReceiveStringField overload is
                // written; later ones still propagate but are not logged.
                CoopNetLog.ExceptionOnce(
                    "ConfigReplicator.ReceiveStringField.NRE",
                    __exception,
                    "Load",
                    $"{netState}; NRE in {methodName}; args={argInfo}; captured={instanceInfo}");
            }
            catch
            {
            }

            return __exception;
        }

        /// <summary>
        /// Same flow as the ReceiveStringField finalizer but with no arguments and its own
        /// once-key, so an NRE here and one in ReceiveStringField are each reported once.
        /// </summary>
        private static Exception DoFinalizer(
            Exception __exception,
            MethodBase __originalMethod,
            object __instance)
        {
            if (__exception == null)
            {
                return null;
            }

            if (!ShouldLog(out string netState))
            {
                return __exception;
            }

            if (__exception is not NullReferenceException)
            {
                return __exception;
            }

            try
            {
                string methodName = (__originalMethod?.DeclaringType?.FullName ?? "(unknown)") + "." + (__originalMethod?.Name ?? "(unknown)");
                string instanceInfo = DumpFields(__instance);
                CoopNetLog.ExceptionOnce(
                    "ConfigReplicator.ReceiveStringField.Do.NRE",
                    __exception,
                    "Load",
                    $"{netState}; NRE in {methodName}; captured={instanceInfo}");
            }
            catch
            {
            }

            return __exception;
        }

        /// <summary>
        /// Formats at most the first six arguments: eight arguments give six values followed by ",
        /// ...]", and a null or empty array gives "(null)" or "[]".
        /// </summary>
        private static string FormatArgs(object[] args)
        {
            try
            {
                if (args == null)
                {
                    return "(null)";
                }

                if (args.Length == 0)
                {
                    return "[]";
                }

                int max = Math.Min(args.Length, 6);
                string[] formatted = new string[max];
                for (int i = 0; i < max; i++)
                {
                    formatted[i] = FormatValue(args[i]);
                }

                if (args.Length > max)
                {
                    return "[" + string.Join(", ", formatted) + ", ...]";
                }

                return "[" + string.Join(", ", formatted) + "]";
            }
            catch
            {
                return "(format failed)";
            }
        }

        /// <summary>
        /// Lists up to 12 instance fields of the runtime type. Each value is read in its own try,
        /// so a field that can't be read shows as null instead of ending the dump. For example, 15
        /// fields give 12 name=value pairs and a ", ..." tail.
        /// </summary>
        private static string DumpFields(object instance)
        {
            try
            {
                if (instance == null)
                {
                    return "(instance=null)";
                }

                Type t = instance.GetType();
                const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                FieldInfo[] fields = t.GetFields(flags);
                if (fields == null || fields.Length == 0)
                {
                    return "type=" + t.FullName + " fields=0";
                }

                int max = Math.Min(fields.Length, 12);
                string[] pairs = new string[max];
                for (int i = 0; i < max; i++)
                {
                    FieldInfo f = fields[i];
                    object v = null;
                    try
                    {
                        v = f.GetValue(instance);
                    }
                    catch
                    {
                    }

                    pairs[i] = f.Name + "=" + FormatValue(v);
                }

                string tail = fields.Length > max ? ", ..." : string.Empty;
                return "type=" + t.FullName + " " + string.Join(", ", pairs) + tail;
            }
            catch
            {
                return "(dump failed)";
            }
        }

        /// <summary>
        /// Strings longer than 120 characters are cut: a 300-character string becomes its first 120
        /// characters, then ..." and (len=300).
        /// </summary>
        private static string FormatValue(object v)
        {
            if (v == null)
            {
                return "null";
            }

            // IL2CPP strings can be long; truncate.
            if (v is string s)
            {
                if (s.Length <= 120)
                {
                    return "\"" + s + "\"";
                }

                return "\"" + s.Substring(0, 120) + "...\"(len=" + s.Length + ")";
            }

            // UnityEngine.Object wrappers
            if (v is UnityEngine.Object uo)
            {
                try
                {
                    // The != here is Unity's overloaded null check, so a destroyed object reports
                    // "(null)" as its name instead of failing when .name is read.
                    string name = uo != null ? uo.name : "(null)";
                    string typeName = uo?.GetType().Name ?? "UnityObject";
                    return typeName + "('" + name + "')";
                }
                catch
                {
                    return "UnityObject(?)";
                }
            }

            // ToString may throw on a wrapped value; falling back to the type name keeps the rest
            // of the log line.
            try
            {
                return v.GetType().Name + "(" + v.ToString() + ")";
            }
            catch
            {
                return v.GetType().Name;
            }
        }
    }
}
