/*
 * Installs a Harmony finalizer on each parameterless instance Invoke method of
 * UnityEngine.Events.InvokableCall, so that when a UnityEvent listener throws a
 * NullReferenceException, diagnostic context is logged and the exception still propagates.
 * TryPatch is given a Harmony instance and records success in _patched, so later calls return true
 * without patching again. On a failing call, the finalizer pulls the delegate out of the invokable
 * by reflection and keeps only configuration-replicator closures. It then builds a message from
 * the network state and capped field dumps. Each helper catches its own exceptions, so the
 * diagnostics never replace the original error.
 */
using System;
using System.Reflection;
using FishNet;
using HarmonyLib;
using UnityEngine;

namespace Alviria.S1.MoreWorkers
{
    internal static class UnityEventInvokePatches
    {
        /// <summary>
        /// Set only after at least one method was patched, so a failed attempt leaves it false and
        /// a later call tries again.
        /// </summary>
        private static bool _patched;
        /// <summary>
        /// Keeps the missing-type warning to one log line even if TryPatch is retried many times.
        /// </summary>
        private static bool _warnedMissingTypeOnce;

        internal static bool TryPatch(HarmonyLib.Harmony harmony)
        {
            if (harmony == null) return false;
            // Early return on repeat calls keeps finalizers from being stacked on the same
            // methods.
            if (_patched) return true;

            try
            {
                // UnityEvent.Invoke() eventually calls InvokableCall.Invoke() before user code.
                Type invokableCallType = AccessTools.TypeByName("UnityEngine.Events.InvokableCall");
                if (invokableCallType == null)
                {
                    if (CoopNetLog.Enabled && !_warnedMissingTypeOnce)
                    {
                        _warnedMissingTypeOnce = true;
                        CoopNetLog.Warning("Load", "UnityEngine.Events.InvokableCall not found; cannot instrument UnityEvent invocation.");
                    }
                    return false;
                }

                const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                // Only instance methods of any visibility are listed, so static Invoke members are
                // never patched.
                MethodInfo[] methods = invokableCallType.GetMethods(flags);
                if (methods == null) return false;

                // Needs NonPublic | Static because the finalizer is a private static method of
                // this class.
                var finalizer = new HarmonyLib.HarmonyMethod(typeof(UnityEventInvokePatches).GetMethod(nameof(InvokeFinalizer), BindingFlags.NonPublic | BindingFlags.Static));

                int patched = 0;
                for (int i = 0; i < methods.Length; i++)
                {
                    MethodInfo m = methods[i];
                    if (m == null) continue;
                    if (!string.Equals(m.Name, "Invoke", StringComparison.Ordinal)) continue;

                    ParameterInfo[] p = m.GetParameters();
                    if (p == null || p.Length != 0) continue; // avoid non-parameterless Invoke(params...)

                    // A finalizer runs after the original method whether it returned normally or
                    // threw, and receives the thrown exception.
                    harmony.Patch(m, finalizer: finalizer);
                    patched++;
                }

                // If no parameterless Invoke exists, the method falls through to return false and
                // _patched stays false.
                if (patched > 0)
                {
                    _patched = true;
                    if (CoopNetLog.Enabled)
                        CoopNetLog.Msg("Load", $"UnityEvent invocation instrumentation patched methods={patched}");
                    return true;
                }
            }
            catch
            {
                // ignore
            }

            // Also reached when type lookup or patching throws, since that exception is swallowed
            // above.
            return false;
        }

        // Harmony finalizer: perform instrumentation and rethrow the original exception.
        private static Exception InvokeFinalizer(Exception __exception, MethodBase __originalMethod, object __instance)
        {
            // Only log when we actually hit an exception.
            if (__exception == null) return null;
            // Returning the exception unchanged makes Harmony rethrow it, while the earlier null
            // return keeps a normal call normal.
            if (!CoopNetLog.Enabled) return __exception;

            // We only want to instrument likely native-wrapper exceptions.
            if (!(__exception is NullReferenceException)) return __exception;

            try
            {
                // Gathered before the filters, so it is computed even when the failure is later
                // ignored.
                string net = GetNetState();

                // With no delegate field on the invokable, nothing is logged.
                if (!TryDescribeInvokable(__instance, out string invokedMethod, out object target, out string invokableDump))
                    return __exception;

                // Attribute to the game's closure if we can see it.
                if (!LooksLikeConfigReplicatorClosure(invokedMethod, target))
                    return __exception;

                // Lists the closure object's fields, including any captured values that are null.
                string targetDump = DumpFields(target);

                CoopNetLog.ExceptionOnce(
                    "UnityEvent.InvokableCall.ConfigReplicator.NRE",
                    __exception,
                    "Load",
                    $"{net}; NRE during UnityEvent invoke; method={invokedMethod}; target=" + targetDump + "; invokable=" + invokableDump);
            }
            catch
            {
                // ignore
            }

            // Every non-null path ends by returning the same exception, so callers always see the
            // original failure.
            return __exception;
        }

        private static string GetNetState()
        {
            try
            {
                var nm = InstanceFinder.NetworkManager;
                if (nm == null) return "NetworkManager=null";
                // A pure client, for example, yields "NetworkManager=ok client=True server=False".
                return $"NetworkManager=ok client={nm.IsClient} server={nm.IsServer}";
            }
            catch
            {
                return "NetworkManager=exception";
            }
        }

        private static bool LooksLikeConfigReplicatorClosure(string invokedMethod, object target)
        {
            // Matches text of the form "DeclaringType.FullName.MethodName" as built by
            // TryDescribeInvokable.
            if (invokedMethod.IndexOf("<ReceiveStringField>g__Do|", StringComparison.Ordinal) >= 0) return true;
            if (invokedMethod.IndexOf("ScheduleOne.Management.ConfigurationReplicator", StringComparison.Ordinal) >= 0) return true;

            try
            {
                // A null target gives an empty name, which fails both checks below.
                string tname = target?.GetType()?.FullName ?? string.Empty;
                if (tname.IndexOf("ConfigurationReplicator+<>c__DisplayClass19_0", StringComparison.Ordinal) >= 0) return true;
                if (tname.IndexOf("Il2CppScheduleOne.Management.ConfigurationReplicator+<>c__DisplayClass19_0", StringComparison.Ordinal) >= 0) return true;
            }
            catch
            {
                // ignore
            }

            return false;
        }

        private static bool TryDescribeInvokable(object invokable, out string invokedMethod, out object target, out string invokableDump)
        {
            // Defaults are assigned first so every out parameter has a value on all return paths,
            // including the catch.
            invokedMethod = "(unknown)";
            target = null;
            invokableDump = "(unknown)";

            try
            {
                // A null invokable yields "(instance=null)" here, after which GetType throws and
                // the catch returns false.
                invokableDump = DumpFields(invokable);

                // Find any delegate-typed field (commonly m_Call).
                Delegate del = null;
                const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                // The first field whose value is a delegate wins; fields are taken in the order
                // GetFields returns them.
                FieldInfo[] fields = invokable.GetType().GetFields(flags);
                if (fields != null)
                {
                    for (int i = 0; i < fields.Length; i++)
                    {
                        FieldInfo f = fields[i];
                        if (f == null) continue;

                        object v = null;
                        // A field that cannot be read counts as null and is skipped.
                        try { v = f.GetValue(invokable); } catch { }

                        if (v is Delegate d)
                        {
                            del = d;
                            break;
                        }
                    }
                }

                if (del == null) return false;

                try
                {
                    MethodInfo mi = del.Method;
                    // Produces "Namespace.Type.Method", with "(unknown)" for any part that is
                    // missing.
                    invokedMethod = $"{mi?.DeclaringType?.FullName ?? "(unknown)"}.{mi?.Name ?? "(unknown)"}";
                }
                catch
                {
                    // ignore
                }

                // Target is null for a delegate bound to a static method.
                try { target = del.Target; } catch { target = null; }
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static string DumpFields(object instance)
        {
            try
            {
                if (instance == null) return "(instance=null)";

                Type t = instance.GetType();
                const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                FieldInfo[] fields = t.GetFields(flags);
                if (fields == null || fields.Length == 0)
                    return "type=" + t.FullName + " fields=0";

                // At most 12 fields are printed; with 15 fields, 12 entries are listed and ", ..."
                // is appended.
                int max = Math.Min(fields.Length, 12);
                var parts = new string[max];
                for (int i = 0; i < max; i++)
                {
                    FieldInfo f = fields[i];
                    object v = null;
                    // A field that cannot be read prints as "null" rather than ending the dump.
                    try { v = f.GetValue(instance); } catch { }
                    parts[i] = f.Name + "=" + FormatValue(v);
                }

                string tail = fields.Length > max ? ", ..." : string.Empty;
                // Example result: type=Some.Type a=null, b="hi".
                return "type=" + t.FullName + " " + string.Join(", ", parts) + tail;
            }
            catch
            {
                return "(dump failed)";
            }
        }

        private static string FormatValue(object v)
        {
            if (v == null) return "null";

            if (v is string s)
            {
                // A 300-character string prints as its first 120 characters, then ...(len=300).
                if (s.Length <= 120) return "\"" + s + "\"";
                return $"\"{s.Substring(0, 120)}...\"(len={s.Length})";
            }

            if (v is UnityEngine.Object uo)
            {
                try
                {
                    // Unity's overloaded != treats a destroyed object as null, so its name is not
                    // read. The ?. below uses a plain reference check, so the type name is still
                    // printed.
                    string name = uo != null ? uo.name : "(null)";
                    return (uo?.GetType().Name ?? "UnityObject") + "('" + name + "')";
                }
                catch
                {
                    return "UnityObject(?)";
                }
            }

            if (v is Delegate del)
            {
                try
                {
                    // Reports only the target method's declaring type and name, not the delegate's
                    // target.
                    MethodInfo mi = del.Method;
                    string declaring = mi?.DeclaringType?.FullName ?? "(unknown)";
                    string name = mi?.Name ?? "(unknown)";
                    return "Delegate(" + declaring + "." + name + ")";
                }
                catch
                {
                    return "Delegate(?)";
                }
            }

            try
            {
                // ToString can throw on arbitrary objects; the catch then falls back to the bare
                // type name.
                return v.GetType().Name + "(" + v.ToString() + ")";
            }
            catch
            {
                return v.GetType().Name;
            }
        }
    }
}
