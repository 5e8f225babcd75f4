/*
 * Adds Harmony postfixes to the property base type's Awake, to selected derived Awake methods, and
 * to Start on three named kinds; each postfix hands the instance to ProcessInstance. On the
 * authoritative side, ProcessInstance applies configured idle-point overrides, injects manual idle
 * points, clones extra points, raises or lowers EmployeeCapacity to fit, notifies clients and
 * registers the instance in PropertyIndex; a non-authoritative client instead applies a cached
 * host layout. Static sets remember processed instances and names until ClearProcessed or
 * ClearProcessedNames runs, and reflection handles are cached per runtime type. The postfix skips
 * the sewer office, which is handled after ScheduleDeferredSewerOffice by repeated calls to
 * UpdateDeferredSewerOffice. ReapplyCapacityForAll later recomputes capacity for every instance it
 * can find, without adding points.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;
using FishNet;

namespace Alviria.S1.MoreWorkers
{
    /// <summary>
    /// All state here is static and shared by every patched instance, so clearing a set or cache
    /// affects all properties at once.
    /// </summary>
    internal static class PropertyPatches
    {
        /// <summary>
        /// Keys are Unity instance IDs for components and runtime identity hashes for other
        /// objects; a key of 0 is never stored, so such an instance is not deduplicated here.
        /// </summary>
        private static readonly HashSet<int> _processed = new HashSet<int>();
        /// <summary>
        /// Holds the first-seen name for each of the three kinds that reach the postfix through
        /// both Awake and Start; a later instance with the same name returns early until
        /// ClearProcessedNames runs. Matching ignores case.
        /// </summary>
        private static readonly HashSet<string> _processedByName = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Properties with these names keep their capacity and idle points untouched, both in
        /// ProcessInstance and in ReapplyCapacityForAll; matching ignores case.
        /// </summary>
        private static readonly HashSet<string> _excludedNames = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
        {
            "Laundromat",
            "Taco Ticklers",
            "Post Office",
            "Car Wash"
        };
        // Cache reflection handles per type so the Postfix avoids repeated GetProperty/GetField lookups.
        private class MemberHandles
        {
            /// <summary>
            /// Each member has a property lookup and a field lookup; readers try the property first
            /// and fall back to the field, and both stay null when the type has neither.
            /// </summary>
            public PropertyInfo NameProp;
            public FieldInfo NameField;
            public PropertyInfo CapacityProp;
            public FieldInfo CapacityField;
            public PropertyInfo IdleProp;
            public FieldInfo IdleField;
        }
        /// <summary>
        /// Keyed by the runtime type, so a derived type gets its own entry even when the members
        /// are inherited; entries are never removed.
        /// </summary>
        private static readonly Dictionary<System.Type, MemberHandles> _memberCache = new Dictionary<System.Type, MemberHandles>();
        /// <summary>
        /// Builds all six lookups, public and non-public instance members alike, the first time a
        /// type is seen, and returns that same object on later calls. Reflection does not return
        /// private members declared on a base class, so such members show up here as null.
        /// </summary>
        private static MemberHandles Handles(System.Type t)
        {
            MemberHandles h;
            if (_memberCache.TryGetValue(t, out h)) return h;
            h = new MemberHandles
            {
                NameProp = t.GetProperty("PropertyName", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic),
                NameField = t.GetField("PropertyName", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic),
                CapacityProp = t.GetProperty("EmployeeCapacity", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic),
                CapacityField = t.GetField("EmployeeCapacity", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic),
                IdleProp = t.GetProperty("EmployeeIdlePoints", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic),
                IdleField = t.GetField("EmployeeIdlePoints", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            };
            _memberCache[t] = h;
            return h;
        }

        /// <summary>
        /// Returns false when the base Awake cannot be found yet, so the caller can retry later,
        /// and also when patching throws; returns true once the base Awake is patched, even if none
        /// of the extra targets exist.
        /// </summary>
        public static bool TryPatchNow(Harmony harmony)
        {
            try
            {
                var original = ResolveAwakeMethod();
                if (original == null)
                {
                    Log.Warning("Target type/method not yet loaded. Will retry later.");
                    return false;
                }

                // Postfix is private and static, hence those binding flags; every target below
                // reuses this one HarmonyMethod, so all of them run the same Postfix.
                var postfix = new HarmonyMethod(typeof(PropertyPatches).GetMethod(nameof(Postfix), BindingFlags.NonPublic | BindingFlags.Static));
                harmony.Patch(original, postfix: postfix);
                Log.Msg("Patched: " + original.DeclaringType?.FullName + ".Awake");

                // Try to also patch common derived types like Bungalow that may override or shadow Awake
                var baseType = ResolveBasePropertyType();
                // The derived Awake and Start patches are tried only when the base type resolves
                // by one of its two full names; an Awake found by the assembly scan alone gets no
                // extra targets.
                if (baseType != null)
                {
                    // Each derived patch has its own try, so one failure is logged and the
                    // remaining targets are still patched.
                    foreach (var alsoPatch in ResolveDerivedAwakeMethodsTargeted(baseType))
                    {
                        try
                        {
                            harmony.Patch(alsoPatch, postfix: postfix);
                        }
                        catch (Exception e2)
                        {
                            Log.Warning($"Failed to patch derived Awake {alsoPatch.DeclaringType?.FullName}: {e2.Message}");
                        }
                    }

                    // These Start patches have no try of their own; a throw here reaches the outer
                    // catch, which returns false although the base Awake is already patched.
                    // Instances of these kinds can reach ProcessInstance from both Awake and
                    // Start, which the processed sets absorb.
                    var sweatshopType = FindTypeByNames("ScheduleOne.Property.Sweatshop", "Il2CppScheduleOne.Property.Sweatshop");
                    if (sweatshopType != null)
                    {
                        var startMethod = sweatshopType.GetMethod("Start", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                        if (startMethod != null)
                        {
                            harmony.Patch(startMethod, postfix: postfix);
                        }
                    }

                    var rvType = FindTypeByNames("ScheduleOne.Property.RV", "Il2CppScheduleOne.Property.RV");
                    if (rvType != null)
                    {
                        var startMethod = rvType.GetMethod("Start", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                        if (startMethod != null)
                        {
                            harmony.Patch(startMethod, postfix: postfix);
                        }
                    }

                    var motelRoomType = FindTypeByNames("ScheduleOne.Property.MotelRoom", "Il2CppScheduleOne.Property.MotelRoom");
                    if (motelRoomType != null)
                    {
                        var startMethod = motelRoomType.GetMethod("Start", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                        if (startMethod != null)
                        {
                            harmony.Patch(startMethod, postfix: postfix);
                        }
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                Log.Error($"Patch failed: {e}");
                return false;
            }
        }

        // Some property types (including SewerOffice/Sewer) can initialize after scene load.
        // Retry briefly until we can process that instance.
        private const float DeferredSewerRetrySeconds = 0.5f;
        /// <summary>
        /// With the half-second interval, a schedule made at 10 s gets attempts from about 10.5 s
        /// until the deadline at 40 s, roughly 59 tries if the update runs every frame.
        /// </summary>
        private const float DeferredSewerTimeoutSeconds = 30f;
        /// <summary>
        /// The pending flag, the next attempt time and the deadline all use realtimeSinceStartup,
        /// so pausing or changing the time scale does not stretch the retry window.
        /// </summary>
        private static bool _deferredSewerPending;
        private static float _deferredSewerNextAttempt;
        private static float _deferredSewerDeadline;

        /// <summary>
        /// Calling this again while a retry is pending restarts both the interval and the 30 s
        /// window.
        /// </summary>
        internal static void ScheduleDeferredSewerOffice()
        {
            float now = Time.realtimeSinceStartup;
            _deferredSewerPending = true;
            _deferredSewerNextAttempt = now + DeferredSewerRetrySeconds;
            _deferredSewerDeadline = now + DeferredSewerTimeoutSeconds;
        }

        /// <summary>
        /// Meant to be called repeatedly, for example once per frame; it does nothing unless a
        /// retry is scheduled. The interval is checked before the deadline, so expiry is only
        /// noticed at an attempt time.
        /// </summary>
        internal static void UpdateDeferredSewerOffice()
        {
            if (!_deferredSewerPending)
            {
                return;
            }

            float now = Time.realtimeSinceStartup;
            if (now < _deferredSewerNextAttempt)
            {
                return;
            }

            // Past the deadline the retry stops silently, with no log entry.
            if (now >= _deferredSewerDeadline)
            {
                _deferredSewerPending = false;
                return;
            }

            // The next attempt time is set before trying, so a failed attempt always waits a full
            // interval before the next one.
            _deferredSewerNextAttempt = now + DeferredSewerRetrySeconds;
            if (TryProcessDeferredSewerOffice())
            {
                _deferredSewerPending = false;
                Log.Msg("Sewer office initialized via deferred scene processing.");
            }
        }

        /// <summary>
        /// First looks through the base type's static property list, then falls back to a scene
        /// search for the SewerOffice component; it succeeds only when the found instance already
        /// has a non-blank PropertyName and ProcessInstance returns true.
        /// </summary>
        private static bool TryProcessDeferredSewerOffice()
        {
            object instance = null;

            try
            {
                var baseType = ResolveBasePropertyType();
                if (baseType != null)
                {
                    foreach (var candidate in EnumeratePropertiesByList(baseType))
                    {
                        if (IsSewerOfficeInstance(candidate))
                        {
                            instance = candidate;
                            break;
                        }
                    }
                }
            }
            catch
            {
                // best effort
            }

            if (instance == null)
            {
                try
                {
                    // The true argument includes inactive objects; only the first result is used,
                    // even when the scene holds several.
                    var objs = UnityEngine.Object.FindObjectsOfType<ScheduleOne.Property.SewerOffice>(true);
                    if (objs != null && objs.Length > 0)
                    {
                        instance = objs[0];
                    }
                }
                catch
                {
                    // part of expected init races; ignore
                }
            }

            if (instance == null)
            {
                return false;
            }

            try
            {
                var type = instance.GetType();
                string propertyName = GetMemberValue<string>(instance, type, "PropertyName");
                // A blank name means the instance has not finished initializing, so returning
                // false keeps the retry running.
                if (string.IsNullOrWhiteSpace(propertyName))
                {
                    return false;
                }

                // ProcessInstance does not read its second argument, so passing null changes
                // nothing.
                return ProcessInstance(instance, null);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Matches the short type name or either full namespace spelling, case-sensitively, so a
        /// type named SewerOffice in any namespace is also caught by the short-name test.
        /// </summary>
        private static bool IsSewerOfficeInstance(object instance)
        {
            if (instance == null)
            {
                return false;
            }

            try
            {
                var type = instance.GetType();
                // Any exception while reading the type counts as not a sewer office.
                return string.Equals(type.Name, "SewerOffice", StringComparison.Ordinal)
                    || string.Equals(type.FullName, "ScheduleOne.Property.SewerOffice", StringComparison.Ordinal)
                    || string.Equals(type.FullName, "Il2CppScheduleOne.Property.SewerOffice", StringComparison.Ordinal);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Harmony fills __instance and __originalMethod by parameter name; the result of
        /// ProcessInstance is discarded here.
        /// </summary>
        private static void Postfix(object __instance, MethodBase __originalMethod)
        {
            // Retry path handles Sewer/SewerOffice separately after scene init.
            // Skip the common Awake postfix here to avoid duplicate patch noise.
            if (IsSewerOfficeInstance(__instance))
            {
                return;
            }

            ProcessInstance(__instance, __originalMethod);
        }

        /// <summary>
        /// Returns true when the instance was handled or deliberately skipped (already seen,
        /// duplicate name, excluded), and false only when an exception escapes, after unmarking the
        /// instance. The deferred retry depends on that true to stop.
        /// </summary>
        private static bool ProcessInstance(object instance, MethodBase originalMethod)
        {
            // Prevent double-processing this exact instance
            int key = 0;
            try
            {
                // A null instance gives an identity hash of 0, so it is not marked, and the later
                // GetType call throws into the outer catch.
                try { key = (instance as Component)?.GetInstanceID() ?? System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(instance); } catch { }
                if (key != 0)
                {
                    // An instance seen before counts as success, so repeated Awake or Start calls
                    // do no further work.
                    if (_processed.Contains(key)) return true;
                    // The instance is marked before any work happens; one that throws later is
                    // unmarked again, so the postfix or the deferred retry processes it anew.
                    _processed.Add(key);
                }

                var type = instance.GetType();
                string name = GetMemberValue<string>(instance, type, "PropertyName");
                // An unnamed instance carries on under the placeholder, which is then used for the
                // exclusion check, the manual-point lookup and the logs.
                if (string.IsNullOrEmpty(name))
                {
                    name = "(unknown)";
                }

                // Prevent duplicates for known duplicate-prone names
                // Only suppress for names that we know can trigger multiple Awake calls
                if (string.Equals(name, "Sweatshop", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(name, "Motel Room", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(name, "RV", StringComparison.OrdinalIgnoreCase))
                {
                    // The first Sweatshop, Motel Room or RV processed claims its name; later
                    // instances with the same name return early without any change.
                    if (_processedByName.Contains(name)) return true;
                    _processedByName.Add(name);
                }

                // The exclusion check comes after the instance was marked, so an excluded instance
                // stays in _processed and is not looked at again until ClearProcessed runs.
                if (_excludedNames.Contains(name))
                {
                    return true;
                }

                // Read before any change so the log can show old and new values; when neither
                // member exists the value stays 0.
                int original = GetMemberValue<int>(instance, type, "EmployeeCapacity");

                // Determine whether this instance is allowed to author the property changes.
                bool authoritative = IsAuthoritativeInstance("PropertyPatches.Postfix");
                // The null-manager warning is written at most once, since the flag set below is
                // never reset in this class.
                if (MoreWorkersPreferences.EnableCoopNetLoggingEffective && authoritative && _warnedAuthoritativeWithNullNetworkManager == false)
                {
                    try
                    {
                        // A missing network manager counts as authoritative, which is how
                        // single-player sessions reach the host path.
                        if (InstanceFinder.NetworkManager == null)
                        {
                            _warnedAuthoritativeWithNullNetworkManager = true;

                            string scene = "(unknown)";
                            try { scene = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name; } catch { }

                            // Warning: treating as authority even though networking manager isn't present.
                            CoopNetLog.Warning(
                                "Authority",
                                $"NetworkManager is null; treating instance as authoritative (scene='{scene}', property='{name}')");
                        }
                    }
                    catch
                    {
                        // ignore debug path failures
                    }
                }

                // Overwrite existing authored overrides
                if (authoritative && MoreWorkersPreferences.OverrideExistingIdlePointsEffective)
                {
                    // Overrides index into the idle array as it stands before manual points and
                    // clones are appended, so indices address the original points; a failure is
                    // logged once and processing continues.
                    try { ApplyExistingOverrides(instance, type, name); }
                    catch (Exception e) { CoopNetLog.ExceptionOnce("PropertyPatches.ApplyExistingOverrides", e, "Authority", "ApplyExistingOverrides failed"); }
                }

                // Manual injection BEFORE capacity logic so it contributes to the new capacity
                if (authoritative && MoreWorkersPreferences.UseManualIdlePointsEffective)
                {
                    // No try of its own: a throw here reaches the outer catch, which unmarks the
                    // instance and returns false. Its return count is ignored; the added points
                    // show up in the idle count read below.
                    AppendManualPoints(instance, type, name);
                }

                if (authoritative)
                {
                    // Compute desired capacity as the maximum of:
                    // 1) count of existing idle points, and
                    // 2) number already employed (so we never shrink below current employment).
                int employedCount = 0;
                // Employees is counted through ICollection or a reflected Count property; any
                // failure leaves 0, so the capacity then follows the idle points alone.
                try
                {
                    var bf = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                    var employedProp = type.GetProperty("Employees", bf);
                    if (employedProp != null)
                    {
                        var employedVal = employedProp.GetValue(instance, null);
                        if (employedVal != null)
                        {
                            if (employedVal is System.Collections.ICollection coll)
                            {
                                employedCount = coll.Count;
                            }
                            else
                            {
                                var countProp = employedVal.GetType().GetProperty("Count", bf);
                                if (countProp != null)
                                {
                                    // The cast unboxes, so a Count of a type other than int throws
                                    // and is swallowed, leaving 0.
                                    try { employedCount = (int)(countProp.GetValue(employedVal, null) ?? 0); } catch { }
                                }
                            }
                        }
                    }
                }
                catch { }
                // For example, 6 idle points and 8 employees give desired 8 and two clones, while
                // 10 points and 3 employees give desired 10 with no cloning; an original capacity
                // of 12 in that case is lowered to 10.
                int idleCap = GetIdleCountSafe(instance, type);
                int desired = idleCap;
                if (employedCount > desired)
                {
                    desired = employedCount;
                }
                if (desired > idleCap)
                {
                    int toAdd = desired - idleCap;
                    // When cloning fails the count is read again and the target is clamped to it:
                    // 0 idle points with 8 employees re-reads 0 and sets capacity 0.
                    if (!EnsureIdlePoints(instance, type, toAdd))
                    {
                        idleCap = GetIdleCountSafe(instance, type);
                        if (desired > idleCap)
                        {
                            desired = idleCap;
                        }
                        Log.Msg($"{name}: no idle points template available; capacity clamped to {desired}.");
                    }
                }
                    // Capacity is written only when it differs from the value read at the start.
                    if (desired != original)
                    {
                        SetMemberValue(instance, type, "EmployeeCapacity", desired);
                        Log.Msg($"{name}: EmployeeCapacity {original} -> {desired} (+{desired - original})");
                    }

                // Sync authored idle points to clients without relying on name-specific replication calls.
                try { MoreWorkersNet.NotifyHostPropertyChanged(instance, name); }
                catch (Exception e) { CoopNetLog.ExceptionOnce("PropertyPatches.NotifyHostPropertyChanged", e, "Sync", "NotifyHostPropertyChanged failed"); }
                }
                else
                {
                    // Non-host clients can apply a host-provided layout as a last resort
                    try { MoreWorkersNet.TryApplyCachedLayoutToInstance(instance, type, name); }
                    catch (Exception e) { CoopNetLog.ExceptionOnce("PropertyPatches.TryApplyCachedLayoutToInstance", e, "Layout", "TryApplyCachedLayoutToInstance failed"); }
                }

                // Markers are drawn only when authoring mode is explicitly on (a null preference
                // counts as off) and visualization is enabled, on hosts and clients alike.
                if (MoreWorkersPreferences.AuthoringMode?.Value == true && MoreWorkersPreferences.VisualizeIdlePointsEffective)
                {
                    DebugMarkers.DrawForInstance(instance);
                }

                // Cache a PropertyIndex entry so this instance can be targeted later.
                try
                {
                    // Members are read fresh here rather than through Handles, so the array
                    // includes any clones and manual points just added. The anchor is the centroid
                    // of the non-null points: points at (0,0,0) and (2,0,4) give (1,0,2).
                    Vector3 anchor = Vector3.zero;
                    var idleProp = type.GetProperty("EmployeeIdlePoints", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    var idleField = type.GetField("EmployeeIdlePoints", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    var idleValue = idleProp != null ? idleProp.GetValue(instance) : idleField?.GetValue(instance);
                    var idleArr = idleValue as Transform[];
                    bool anchorSet = false;
                    Vector3[] slotPositions = null;
                    if (idleArr != null && idleArr.Length > 0)
                    {
                        Vector3 sum = Vector3.zero;
                        int n = 0;
                        var slotBuf = new System.Collections.Generic.List<Vector3>(idleArr.Length);
                        foreach (var t in idleArr)
                        {
                            if (t != null) { sum += t.position; n++; slotBuf.Add(t.position); }
                        }
                        if (n > 0) { anchor = sum / n; anchorSet = true; slotPositions = slotBuf.ToArray(); }
                    }
                    // Without usable points the component's own position is the anchor and slot
                    // positions stay null; a non-component with no points is never registered.
                    if (!anchorSet)
                    {
                        var comp = instance as Component;
                        if (comp != null) { anchor = comp.transform.position; anchorSet = true; }
                    }
                    if (anchorSet)
                    {
                        PropertyIndex.Register(instance, name, anchor, slotPositions);
                    }
                }
                catch { }

                return true;
            }
            catch (Exception e)
            {
                Log.Error($"Failed to adjust workers: {e}");
                // Unmarking lets a later Awake or Start postfix, or the deferred retry, try this
                // instance again; any name claimed in _processedByName above is kept.
                if (key != 0) _processed.Remove(key);
                return false;
            }
        }

        /// <summary>
        /// Clones the first non-null idle point toAdd times and writes the grown array back once.
        /// Returns true for toAdd of zero or less without touching anything, and false when the
        /// member is missing, the value is not a non-empty Transform array, or every entry is null.
        /// </summary>
        private static bool EnsureIdlePoints(object instance, System.Type type, int toAdd)
        {
            if (toAdd <= 0)
            {
                return true;
            }

            var member = (MemberInfo?)Handles(type).IdleProp ?? Handles(type).IdleField;
            if (member == null)
            {
                return false;
            }

            // A member whose value is some other collection type casts to null and is treated like
            // an empty array.
            var arr = (Handles(type).IdleProp != null ? Handles(type).IdleProp.GetValue(instance) : Handles(type).IdleField?.GetValue(instance)) as Transform[];
            if (arr == null || arr.Length == 0)
            {
                return false;
            }

            // Use the first non-null element as a template
            Transform? template = null;
            for (int i = 0; i < arr.Length; i++)
            {
                var t = arr[i];
                if (t != null) { template = t; break; }
            }

            if (template == null)
            {
                return false;
            }

            for (int i = 0; i < toAdd; i++)
            {
                // Both offsets are drawn from 0 to 2 m, so each clone lands in a 2 by 2 m square
                // on the positive X and Z side of the template and clones can overlap. Rotation is
                // reset to identity whatever the template's rotation.
                var offset = new Vector3(UnityEngine.Random.Range(0f, 2f), 0f, UnityEngine.Random.Range(0f, 2f));
                // Instantiating a Transform copies its whole GameObject with its children and
                // components; without a parent argument the clone sits at the scene root.
                var clone = UnityEngine.Object.Instantiate(template, template.position + offset, Quaternion.identity);
                arr = Append(arr, clone);
            }

            if (Handles(type).IdleProp != null)
            {
                Handles(type).IdleProp!.SetValue(instance, arr);
            }
            else
            {
                Handles(type).IdleField!.SetValue(instance, arr);
            }
            return true;
        }

        /// <summary>
        /// Only PropertyName, EmployeeCapacity and EmployeeIdlePoints are recognized; any other
        /// name, or a type with neither member, yields default(T). The cast unboxes, so T must
        /// match the member type exactly, int for EmployeeCapacity.
        /// </summary>
        private static T GetMemberValue<T>(object instance, System.Type type, string name)
        {
            var h = Handles(type);
            if (name == "PropertyName")
            {
                if (h.NameProp != null)
                {
                    return (T)h.NameProp.GetValue(instance)!;
                }
                if (h.NameField != null)
                {
                    return (T)h.NameField.GetValue(instance)!;
                }
                return default!;
            }
            if (name == "EmployeeCapacity")
            {
                if (h.CapacityProp != null)
                {
                    return (T)h.CapacityProp.GetValue(instance)!;
                }
                if (h.CapacityField != null)
                {
                    return (T)h.CapacityField.GetValue(instance)!;
                }
                return default!;
            }
            if (name == "EmployeeIdlePoints")
            {
                if (h.IdleProp != null)
                {
                    return (T)h.IdleProp.GetValue(instance)!;
                }
                if (h.IdleField != null)
                {
                    return (T)h.IdleField.GetValue(instance)!;
                }
                return default!;
            }
            return default!;
        }

        /// <summary>
        /// Does nothing when the name is not one of the two recognized ones or the type has neither
        /// member. The boxed value must suit the member type, otherwise reflection throws.
        /// </summary>
        private static void SetMemberValue(object instance, System.Type type, string name, object value)
        {
            var h = Handles(type);
            if (name == "EmployeeCapacity")
            {
                if (h.CapacityProp != null)
                {
                    h.CapacityProp.SetValue(instance, value);
                    return;
                }
                if (h.CapacityField != null)
                {
                    h.CapacityField.SetValue(instance, value);
                    return;
                }
            }
            if (name == "EmployeeIdlePoints")
            {
                if (h.IdleProp != null)
                {
                    h.IdleProp.SetValue(instance, value);
                    return;
                }
                if (h.IdleField != null)
                {
                    h.IdleField.SetValue(instance, value);
                    return;
                }
            }
        }

        /// <summary>
        /// A null array counts as empty: appending c to [a, b] returns a new [a, b, c] and leaves
        /// the old array untouched, so callers must write the result back. Appending n items one by
        /// one copies the array n times.
        /// </summary>
        private static Transform[] Append(Transform[] arr, Transform item)
        {
            int len = arr != null ? arr.Length : 0;
            var result = new Transform[len + 1];
            if (len > 0) System.Array.Copy(arr, result, len);
            result[len] = item;
            return result;
        }

        /// <summary>
        /// Counts array slots, including null entries, so three slots with one null still give 3; a
        /// value that is not a Transform array counts as 0.
        /// </summary>
        private static int GetIdleCount(object instance, System.Type type)
        {
            var member = (MemberInfo?)Handles(type).IdleProp ?? Handles(type).IdleField;
            if (member == null)
            {
                return 0;
            }

            var arr = (Handles(type).IdleProp != null ? Handles(type).IdleProp.GetValue(instance) : Handles(type).IdleField?.GetValue(instance)) as Transform[];
            return arr?.Length ?? 0;
        }

        /// <summary>
        /// Any reflection failure yields 0, which the capacity logic then treats as having no idle
        /// points.
        /// </summary>
        private static int GetIdleCountSafe(object instance, System.Type type)
        {
            try { return GetIdleCount(instance, type); } catch { return 0; }
        }

        /// <summary>
        /// Each override may move one existing point by index and set its yaw; later overrides for
        /// the same index win, and position and yaw are applied independently.
        /// </summary>
        private static void ApplyExistingOverrides(object instance, System.Type type, string propertyName)
        {
            var overrides = ManualIdlePoints.GetExistingOverrides(propertyName);
            if (overrides == null || overrides.Count == 0)
            {
                return;
            }

            var h = Handles(type);
            var arr = (h.IdleProp != null ? h.IdleProp.GetValue(instance) : h.IdleField?.GetValue(instance)) as Transform[];
            if (arr == null || arr.Length == 0)
            {
                return;
            }

            for (int i = 0; i < overrides.Count; i++)
            {
                var ov = overrides[i];
                if (ov == null) continue;

                // A missing index becomes -1 and, like any index outside the array, is skipped.
                int index = ov.idx ?? -1;
                if (index < 0 || index >= arr.Length) continue;

                var t = arr[index];
                if (t == null) continue;

                // Only the first three numbers are used as world X, Y and Z; a shorter array
                // leaves the position alone.
                if (ov.pos != null && ov.pos.Length >= 3)
                {
                    t.position = new Vector3(ov.pos[0], ov.pos[1], ov.pos[2]);
                }

                if (ov.yaw.HasValue)
                {
                    // Only yaw is applied, so pitch and roll are reset to zero.
                    t.rotation = Quaternion.Euler(0f, ov.yaw.Value, 0f);
                }
            }
        }

        /// <summary>
        /// Adds configured points for this property name and returns how many were added. With no
        /// engine points it builds plain child GameObjects; otherwise it clones the first non-null
        /// engine point at each configured position.
        /// </summary>
        private static int AppendManualPoints(object instance, System.Type type, string propertyName)
        {
            var points = ManualIdlePoints.GetForProperty(propertyName);
            if (points == null || points.Count == 0)
            {
                return 0;
            }

            var member = (MemberInfo?)Handles(type).IdleProp ?? Handles(type).IdleField;
            if (member == null)
            {
                return 0;
            }

            var existing = (Handles(type).IdleProp != null ? Handles(type).IdleProp.GetValue(instance) : Handles(type).IdleField?.GetValue(instance)) as Transform[];

            // Some property types may not have any engine-authored idle points.
            // In those cases, allow manual injection by creating simple child transforms from JSON.
            if (existing == null || existing.Length == 0)
            {
                // The new points are parented to the property, so this path needs the instance to
                // be a component.
                var ownerComponent = instance as Component;
                if (ownerComponent == null)
                {
                    return 0;
                }

                // Dedup manual points by position
                var uniquePoints = new List<ManualIdlePoints.IdlePointWorld>(points.Count);
                // Points are snapped first when authoring mode and snapping are on, then compared
                // with the ones already kept; within 0.15 m (0.0225 squared) the later point is
                // dropped. Points at x 0 and 0.1 keep only the first; 0 and 0.2 keep both.
                for (int i = 0; i < points.Count; i++)
                {
                    var p = points[i];
                    var pos = p.Position;
                    if (MoreWorkersPreferences.AuthoringMode?.Value == true && MoreWorkersPreferences.SnapToGroundEffective)
                    {
                        pos = SnapToGroundPosition(pos);
                    }

                    bool duplicate = false;
                    for (int uIdx = 0; uIdx < uniquePoints.Count; uIdx++)
                    {
                        if ((uniquePoints[uIdx].Position - pos).sqrMagnitude <= 0.15f * 0.15f)
                        {
                            duplicate = true;
                            break;
                        }
                    }

                    if (!duplicate)
                    {
                        uniquePoints.Add(new ManualIdlePoints.IdlePointWorld { Position = pos, Rotation = p.Rotation });
                    }
                }

                var createdPoints = new Transform[uniquePoints.Count];
                for (int i = 0; i < uniquePoints.Count; i++)
                {
                    var p = uniquePoints[i];
                    var pos = p.Position;
                    var rot = p.Rotation;

                    var go = new GameObject($"EmployeeIdlePoint_{i}");
                    var t = go.transform;
                    // Passing false and then setting the world position and rotation places the
                    // point exactly at the configured world pose, whatever the parent's transform.
                    t.SetParent(ownerComponent.transform, false);
                    t.position = pos;
                    t.rotation = rot;

                    // Tag the runtime-created GameObject, not the Transform component.
                    try
                    {
                        var tagOwner = t.gameObject;
                        if (tagOwner != null)
                        {
                            // The MW_MANUAL suffix replaces the name given at creation, so
                            // injected points can be told apart from engine points by name.
                            tagOwner.name = $"EmployeeIdlePoint_{i} (MW_MANUAL)";
                        }
                    }
                    catch { }

                    // createdPoints lines up one to one with uniquePoints, so no null gaps appear
                    // in the written array.
                    createdPoints[i] = t;
                }

                // Only set if we actually created something
                if (uniquePoints.Count > 0)
                {
                    existing = createdPoints;
                    if (Handles(type).IdleProp != null)
                    {
                        Handles(type).IdleProp!.SetValue(instance, existing);
                    }
                    else
                    {
                        Handles(type).IdleField!.SetValue(instance, existing);
                    }
                    return uniquePoints.Count;
                }

                return 0;
            }


            // DEDUP: For manual points, we check if there's already an engine point very close by to avoid duplicates.
            Transform? template = null;
            // The first non-null engine point is the template; clones carry its components and
            // children. An array of only nulls adds nothing and returns 0.
            for (int i = 0; i < existing.Length; i++)
            {
                var t = existing[i];
                if (t != null) { template = t; break; }
                }
            if (template == null)
            {
                return 0;
            }

            int added = 0;
            foreach (var p in points)
            {
                var pos = p.Position;
                if (MoreWorkersPreferences.AuthoringMode?.Value == true && MoreWorkersPreferences.SnapToGroundEffective)
                {
                    pos = SnapToGroundPosition(pos);
                }

                // Dedup: check if position is too close to an existing point
                bool duplicate = false;
                // The check runs against the growing array, so a manual point is dropped when it
                // lies within 0.15 m of an engine point or of a manual point added earlier in this
                // loop.
                for (int i = 0; i < existing.Length; i++)
                {
                    var e = existing[i];
                    if (e != null && (e.position - pos).sqrMagnitude <= 0.15f * 0.15f)
                    {
                        duplicate = true;
                        break;
                    }
                }

                if (duplicate) continue;

                // The clone takes the configured rotation and, with no parent given, sits at the
                // scene root rather than under the template's parent.
                var clone = UnityEngine.Object.Instantiate(template, pos, p.Rotation);
                if (clone == null)
                {
                    continue;
                }

                // Tag the runtime-created GameObject, not the Transform component.
                try
                {
                    var tagOwner = clone.gameObject;
                    if (tagOwner != null)
                    {
                        // The clone is named after the template plus the MW_MANUAL suffix, or
                        // IdlePoint plus the suffix when the template's GameObject is null.
                        tagOwner.name = $"{template.gameObject?.name ?? "IdlePoint"} (MW_MANUAL)";
                    }
                }
                catch { }

                existing = Append(existing, clone);
                added++;
            }

            // The array is written back even when nothing was added, reassigning the same array.
            if (Handles(type).IdleProp != null)
            {
                Handles(type).IdleProp!.SetValue(instance, existing);
            }
            else
            {
                Handles(type).IdleField!.SetValue(instance, existing);
            }

            return added;
        }

        /// <summary>
        /// Tries the base type under either namespace spelling; when it is absent or has no Awake,
        /// it scans assemblies for a type named Property that has all three members and an Awake.
        /// Returns the first match, or null so TryPatchNow can retry.
        /// </summary>
        private static MethodBase ResolveAwakeMethod()
        {
            // Prefer base type; this picks up Bungalow/Business/Manor/Free Warehouse instances
            var baseType = FindTypeByNames(
                "ScheduleOne.Property.Property",
                "Il2CppScheduleOne.Property.Property");
            var m = baseType?.GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (m != null) return m;

            // Fallback: scan assemblies containing 'Assembly-CSharp' and look for a 'Property' type with the expected members
            foreach (var asm in System.AppDomain.CurrentDomain.GetAssemblies())
            {
                var an = asm.GetName().Name ?? string.Empty;
                // Only assemblies whose name contains Assembly-CSharp, in any case, are scanned.
                if (an.IndexOf("Assembly-CSharp", System.StringComparison.OrdinalIgnoreCase) < 0) continue;
                System.Type[] types;
                // GetTypes throws when some types cannot load, and such an assembly is skipped
                // entirely.
                try { types = asm.GetTypes(); } catch { continue; }
                foreach (var t in types)
                {
                    // The type name must be exactly Property, case-sensitive, in any namespace.
                    if (!string.Equals(t.Name, "Property", System.StringComparison.Ordinal)) continue;
                    var hasProps = t.GetProperty("PropertyName", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic) != null
                                || t.GetField("PropertyName", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic) != null;
                    if (!hasProps) continue;
                    hasProps = t.GetProperty("EmployeeCapacity", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic) != null
                                        || t.GetField("EmployeeCapacity", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic) != null;
                    if (!hasProps) continue;
                    hasProps = t.GetProperty("EmployeeIdlePoints", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic) != null
                                        || t.GetField("EmployeeIdlePoints", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic) != null;
                    if (!hasProps) continue;
                    var mi = t.GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (mi != null) return mi;
                }
            }
            return null;
        }

        /// <summary>
        /// Tries three ways in turn: the nearest navmesh point within the snap radius, a downward
        /// ray cast, and finally a 2 cm lift. Any exception returns the position unchanged.
        /// </summary>
        private static Vector3 SnapToGroundPosition(Vector3 pos)
        {
            try
            {
                // Radii below 0.1 m are raised to 0.1 m, so a setting of 0 still searches a small
                // area.
                float radius = Math.Max(0.1f, MoreWorkersPreferences.SnapRadiusMetersEffective);
                if (NavMesh.SamplePosition(pos, out var hit, radius, NavMesh.AllAreas))
                {
                    return hit.position;
                }

                // Raycast down to find the floor
                var ray = new Ray(pos + Vector3.up * 2.0f, Vector3.down);
                // The ray starts 2 m above the point and reaches 10 m, so it covers floors from 2
                // m above to 8 m below, on every layer, ignoring triggers. A point at y 1.5 over a
                // floor at y 0 becomes y 0.02.
                if (Physics.Raycast(ray, out var rhit, 10.0f, ~0, QueryTriggerInteraction.Ignore))
                {
                    return rhit.point + Vector3.up * 0.02f;
                }

                // Nudge up slightly as a last resort
                return new Vector3(pos.x, pos.y + 0.02f, pos.z);
            }
            catch
            {
                return pos;
            }
        }

        /// <summary>
        /// Uses the same two names as the first step of ResolveAwakeMethod; returns null while the
        /// type is not loaded.
        /// </summary>
        private static System.Type? ResolveBasePropertyType()
        {
            return FindTypeByNames(
                "ScheduleOne.Property.Property",
                "Il2CppScheduleOne.Property.Property"
            );
        }

        /// <summary>
        /// Only three derived types under one namespace spelling are tried. Each is kept only when
        /// it derives from the base type and declares Awake itself, because an inherited Awake is
        /// the base method that is already patched.
        /// </summary>
        private static IEnumerable<MethodBase> ResolveDerivedAwakeMethodsTargeted(System.Type baseType)
        {
            // Only patch derived methods when they are declared on the derived type, and keep the
            // list tight (Bungalow/Business/Manor).
            var list = new List<MethodBase>();
            var names = new string[]
            {
                "ScheduleOne.Property.Bungalow",
                "ScheduleOne.Property.Business",
                "ScheduleOne.Property.Manor"
            };

            for (int i = 0; i < names.Length; i++)
            {
                var t = FindTypeByNames(names[i]);
                // A name that does not resolve, or resolves to the base type itself, is skipped.
                if (t == null || t == baseType) continue;

                // If not a subclass of the detected base type, skip
                try
                {
                    if (!baseType.IsAssignableFrom(t)) continue;
                    var mi = t.GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (mi != null && mi.DeclaringType == t) list.Add(mi);
                }
                catch { }
            }

            return list;
        }

        /// <summary>
        /// Names are tried in order, first with Type.GetType and then in each loaded assembly; the
        /// first assembly that contains any of the names wins. Any exception returns null.
        /// </summary>
        private static System.Type? FindTypeByNames(params string[] names)
        {
            try
            {
                // Non-generic Type.GetType(string) does a fast AQN bind
                foreach (var n in names)
                {
                    // Without an assembly-qualified name, Type.GetType only looks in the calling
                    // assembly and the core library, so types from other assemblies are found by
                    // the scan below.
                    var t = Type.GetType(n, false);
                    if (t != null) return t;
                }

                // Fallback: scan currently loaded assemblies for full name matches
                foreach (var asm in System.AppDomain.CurrentDomain.GetAssemblies())
                {
                    foreach (var n in names)
                    {
                        var t = asm.GetType(n, false);
                        if (t != null) return t;
                    }
                }
            }
            catch { }
            return null;
        }
        /// <summary>
        /// Clears only instance keys; the name set is cleared separately by ClearProcessedNames.
        /// </summary>
        internal static void ClearProcessed()
        {
            _processed.Clear();
        }

        internal static void ClearProcessedNames()
        {
            _processedByName.Clear();
        }
        /// <summary>
        /// Holds the last logged authority description so only changes are logged.
        /// </summary>
        private static string _lastAuthorityDebugState = string.Empty;
        private static bool _warnedAuthoritativeWithNullNetworkManager = false;
        private static bool _warnedIsAuthoritativeException = false;

        /// <summary>
        /// Walk every known Property instance and set its EmployeeCapacity to the larger of the
        /// count of EmployeeIdlePoints and the number of current employees.
        /// </summary>
        internal static int ReapplyCapacityForAll()
        {
            // Clients that are not authoritative get 0 at once and never change capacity here.
            // Unlike ProcessInstance, this pass does not clone or inject points and ignores both
            // processed sets, so capacity can also drop.
            if (!IsAuthoritativeInstance("PropertyPatches.ReapplyCapacityForAll"))
            {
                return 0;
            }

            int adjusted = 0;
            try
            {
                // Gather the Property instances from the PropertyIndex and from the static
                // Properties / OwnedProperties list on the Property base type.
                try
                {
                    // Instances are deduplicated across the sources by instance ID or identity
                    // hash; an instance with key 0 is added without any check.
                    var seen = new HashSet<int>();
                    var instances = new List<object>();

                    // 1) Instances already registered in the PropertyIndex.
                    try
                    {
                        var entries = PropertyIndex.Snapshot();
                        if (entries != null)
                        {
                            for (int i = 0; i < entries.Length; i++)
                            {
                                var comp = entries[i]?.Instance as Component;
                                if (comp == null) continue;
                                int key = 0;
                                try { key = comp.GetInstanceID(); } catch { }
                                // Non-component index entries are skipped because the cast yields
                                // null.
                                if (key == 0 || seen.Add(key)) instances.Add(comp);
                            }
                        }
                    }
                    catch { }

                    // 2) Static Properties/OwnedProperties list on the Property base type.
                    try
                    {
                        var baseType = ResolveBasePropertyType();
                        if (baseType != null)
                        {
                            foreach (var prop in EnumeratePropertiesByList(baseType))
                            {
                                Component comp = prop as Component;
                                int key = 0;
                                try { key = comp != null ? comp.GetInstanceID() : System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(prop); }
                                catch { }
                                if (key == 0 || seen.Add(key)) instances.Add(prop);
                            }
                        }
                    }
                    catch { }

                    // 3) Component probe: last resort if both other sources return nothing.
                    if (instances.Count == 0)
                    {
                        // The scene probe runs only when both sources gave nothing, since it walks
                        // every transform in the scene, inactive ones included.
                        foreach (var comp in ProbeSceneForPropertyComponents())
                        {
                            int key = 0;
                            try { key = comp.GetInstanceID(); } catch { }
                            if (key == 0 || seen.Add(key)) instances.Add(comp);
                        }
                    }

                    for (int i = 0; i < instances.Count; i++)
                    {
                        // A failure on one instance is swallowed so the rest are still handled;
                        // adjusted counts only instances whose capacity was written.
                        try { if (ReapplyCapacityForInstance(instances[i])) adjusted++; } catch { }
                    }
                }
                catch { }
            }
            catch { }

            return adjusted;
        }

        /// <summary>
        /// For example, 4 idle points, 6 employees and a capacity of 10 give 6, which is written,
        /// and true is returned; a capacity of 6 already would return false.
        /// </summary>
        private static bool ReapplyCapacityForInstance(object instance)
        {
            var type = instance.GetType();
            string name = GetMemberValue<string>(instance, type, "PropertyName");
            if (string.IsNullOrEmpty(name)) name = "(unknown)";
            if (_excludedNames.Contains(name)) return false;

            int originalCap = GetMemberValue<int>(instance, type, "EmployeeCapacity");
            int idleCap = GetIdleCountSafe(instance, type);

            // Desired capacity is the max of idle count and employee count.
            int employedCount = 0;
            try
            {
                var bf = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                var employedProp = type.GetProperty("Employees", bf);
                if (employedProp != null)
                {
                    var val = employedProp.GetValue(instance, null);
                    if (val != null)
                    {
                        if (val is System.Collections.ICollection coll)
                        {
                            employedCount = coll.Count;
                        }
                        else
                        {
                            var countProp = val.GetType().GetProperty("Count", bf);
                            if (countProp != null)
                            {
                                try { employedCount = (int)(countProp.GetValue(val, null) ?? 0); } catch { }
                            }
                        }
                    }
                }
            }
            catch { }

            int desired = idleCap;
            if (employedCount > desired) desired = employedCount;

            if (desired != originalCap)
            {
                SetMemberValue(instance, type, "EmployeeCapacity", desired);
                return true;
            }

            return false;
        }

        private static bool IsAuthoritativeInstance()
        {
            return IsAuthoritativeInstance("PropertyPatches.IsAuthoritativeInstance");
        }

        private static bool IsAuthoritativeInstance(string context)
        {
            try
            {
                var nm = InstanceFinder.NetworkManager;

                // Authority truth table: no manager gives true, a pure client false, a host
                // (client and server) true, a dedicated server true, and a manager that is neither
                // true.
                bool isNull = (nm == null);
                bool isClient = false;
                bool isServer = false;

                // Each getter has its own catch, so a throw leaves that flag false; a failing
                // IsClient counts as not a client and makes the instance authoritative.
                if (nm != null)
                {
                    try { isClient = nm.IsClient; } catch { }
                    try { isServer = nm.IsServer; } catch { }
                }

                // Authoritative when there is no network manager, when not running as a client,
                // or when running as the server.
                bool authoritative = isNull || !isClient || isServer;

                if (MoreWorkersPreferences.EnableCoopNetLoggingEffective)
                {
                    string scene = "(unknown)";
                    try { scene = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name; } catch { }

                    // The context is part of the description, so alternating callers each count as
                    // a change and are logged.
                    var desc = $"ctx={context}; nm={(isNull ? "null" : $"client={isClient} server={isServer}")}; authoritative={authoritative}; scene='{scene}'";

                    // Print only on transitions.
                    if (!string.Equals(desc, _lastAuthorityDebugState, System.StringComparison.Ordinal))
                    {
                        _lastAuthorityDebugState = desc;
                        CoopNetLog.Msg("Authority", desc);
                    }
                }

                return authoritative;
            }
            catch (Exception e)
            {
                // If this path fails, prefer treating as authoritative to avoid breaking SP mode.
                if (MoreWorkersPreferences.EnableCoopNetLoggingEffective && _warnedIsAuthoritativeException == false)
                {
                    _warnedIsAuthoritativeException = true;
                    CoopNetLog.Warning("Authority", $"IsAuthoritativeInstance threw; defaulting to authoritative. {e.Message}");
                }
                // Falling back to true keeps single-player capacity changes working when the
                // networking check fails; the warning is logged only once.
                return true;
            }
        }

        /// <summary>
        /// Reads a static field named Properties, then OwnedProperties, then static properties with
        /// those names, and yields the non-null items of any enumerable found. As an iterator it
        /// runs only when enumerated, so its exceptions surface inside the caller's loop and try.
        /// </summary>
        private static IEnumerable<object> EnumeratePropertiesByList(System.Type baseType)
        {
            object container = null;

            // The fallback only applies when no Properties field exists; a Properties field
            // holding null skips OwnedProperties and goes on to the property lookups.
            FieldInfo field = baseType.GetField("Properties", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                ?? baseType.GetField("OwnedProperties", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            if (field != null)
            {
                container = field.GetValue(null);
            }

            if (container == null)
            {
                PropertyInfo prop = baseType.GetProperty("Properties", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                    ?? baseType.GetProperty("OwnedProperties", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                if (prop != null)
                {
                    container = prop.GetValue(null, null);
                }
            }

            if (container is System.Collections.IEnumerable ie)
            {
                foreach (var item in ie)
                {
                    if (item != null)
                    {
                        yield return item;
                    }
                }
            }
        }

        // Scan scene transforms for components carrying both PropertyName and EmployeeIdlePoints.
        private static IEnumerable<Component> ProbeSceneForPropertyComponents()
        {
            // Includes inactive objects, and a component qualifies by having PropertyName and
            // EmployeeIdlePoints members, without any check for EmployeeCapacity.
            var transforms = UnityEngine.Object.FindObjectsOfType<Transform>(true);
            for (int i = 0; i < transforms.Length; i++)
            {
                var t = transforms[i];
                if (t == null) continue;
                Component[] comps;
                // A transform whose components cannot be read is skipped rather than ending the
                // probe.
                try { comps = t.GetComponents<Component>(); }
                catch { continue; }
                for (int c = 0; c < comps.Length; c++)
                {
                    var comp = comps[c];
                    if (comp == null) continue;
                    var ct = comp.GetType();
                    bool hasName = ct.GetProperty("PropertyName", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic) != null
                                || ct.GetField("PropertyName", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic) != null;
                    if (!hasName) continue;
                    bool hasIdle = ct.GetProperty("EmployeeIdlePoints", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic) != null
                                || ct.GetField("EmployeeIdlePoints", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic) != null;
                    if (!hasIdle) continue;
                    yield return comp;
                }
            }
        }
    }
}
