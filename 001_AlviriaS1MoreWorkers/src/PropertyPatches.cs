/*
 * Adjusts employee capacity and idle points of game property objects. It attaches one Harmony
 * postfix to the base property Awake, to selected derived Awake methods and to some Start methods.
 * Every postfix call goes to ProcessInstance, which first deduplicates by instance ID and by name.
 * On the authoritative side it then applies authored overrides and extra points, sets
 * EmployeeCapacity from idle points or employees, and notifies the network layer;
 * non-authoritative peers apply a cached layout instead. All member access goes through reflection
 * handles cached per concrete type, the sewer office is handled by a timed retry, and
 * ReapplyCapacityForAll recomputes capacity for instances found later.
 */
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Il2CppFishNet;
using Il2CppFishNet.Managing;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.Property;
using UnityEngine;
using UnityEngine.AI;          // NavMesh.SamplePosition
using UnityEngine.SceneManagement;
using MelonLoader;

namespace Alviria.S1.MoreWorkers
{
    /// <summary>
    /// All patch state lives in static fields, so the HashSets and the deferred sewer timer are
    /// shared by every patched instance. They are cleared only by ClearProcessed,
    /// ClearProcessedNames or the timer's own expiry.
    /// </summary>
    internal static class PropertyPatches
    {
        // Prevent double patching the same instance when both base/derived Awake fire
        private static readonly HashSet<int> _processed = new HashSet<int>();
        /// <summary>
        /// Name-based guard used only for Sweatshop, Motel Room and RV in ProcessInstance; it
        /// compares case-insensitively and, unlike _processed, is emptied only by
        /// ClearProcessedNames.
        /// </summary>
        private static readonly HashSet<string> _processedByName = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Properties whose PropertyName matches one of these, ignoring case, are left untouched by
        /// both ProcessInstance and ReapplyCapacityForInstance.
        /// </summary>
        private static readonly HashSet<string> _excludedNames =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { "Laundromat", "Taco Ticklers", "Post Office", "Car Wash" };

        // Cache reflection accessors per type so we don't resolve each Awake
        private static readonly Dictionary<Type, MemberHandles> _memberCache = new();
        /// <summary>
        /// Each member is looked up both as a property and as a field. The accessors prefer the
        /// property and fall back to the field. Either may be null when the type lacks that member,
        /// in which case reads return default and writes do nothing.
        /// </summary>
        private class MemberHandles
        {
            public PropertyInfo NameProp;
            public FieldInfo NameField;

            public PropertyInfo CapacityProp;
            public FieldInfo CapacityField;

            public PropertyInfo IdleProp;
            public FieldInfo IdleField;
        }

        /// <summary>
        /// Delay between sewer office attempts and total window after scheduling; with these values
        /// one schedule allows at most 59 attempts, at 0.5 s steps up to 29.5 s.
        /// </summary>
        private const float DeferredSewerRetrySeconds = 0.5f;
        private const float DeferredSewerTimeoutSeconds = 30f;
        /// <summary>
        /// Timer state for the deferred sewer office. Times are on Time.realtimeSinceStartup, so
        /// they advance even while the game's time scale is zero.
        /// </summary>
        private static bool _deferredSewerPending;
        private static float _deferredSewerNextAttempt;
        private static float _deferredSewerDeadline;

        /// <summary>
        /// Returns the cached handle set for t, resolving the three members once per concrete
        /// runtime type. Derived types get their own entry because callers pass the instance's
        /// actual type.
        /// </summary>
        private static MemberHandles Handles(Type t)
        {
            if (_memberCache.TryGetValue(t, out var h)) return h;

            const BindingFlags BF = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

            h = new MemberHandles
            {
                NameProp = t.GetProperty("PropertyName", BF),
                NameField = t.GetField("PropertyName", BF),

                CapacityProp = t.GetProperty("EmployeeCapacity", BF),
                CapacityField = t.GetField("EmployeeCapacity", BF),

                IdleProp = t.GetProperty("EmployeeIdlePoints", BF),
                IdleField = t.GetField("EmployeeIdlePoints", BF),
            };

            // Cached even when every handle is null, so a type without these members is not
            // reflected on again.
            _memberCache[t] = h;
            return h;
        }

        // Try to patch now; returns false if the type isn't ready yet.
        public static bool TryPatchNow(HarmonyLib.Harmony harmony)
        {
            // Returns false only when the base Awake cannot be found or an exception escapes, so
            // the caller can retry later. Patches for derived types and Start methods are
            // best-effort, and types that are not found are passed over.
            try
            {
                var target = ResolveAwakeMethod();
                if (target == null)
                {
                    Log.Warning("Target type/method not yet loaded. Will retry later.");
                    return false;
                }

                // One postfix built from the private static Postfix is shared by every patched
                // method, so all routes converge on ProcessInstance.
                var post = new HarmonyMethod(typeof(PropertyPatches)
                    .GetMethod(nameof(Postfix), BindingFlags.Static | BindingFlags.NonPublic));

                harmony.Patch(target, postfix: post);
                Log.Msg($"Patched: {target.DeclaringType?.FullName}.Awake");

                // Resolve base Property type and derived Awake methods by exact declaring type
                var baseType = ResolveBasePropertyType();
                // Derived Awake methods are looked up only when the base type resolves.
                // ResolveDerivedAwakeMethodsTargeted returns only methods declared on the derived
                // type itself, so the base Awake is not added again through inheritance.
                if (baseType != null)
                {
                    var targets = ResolveDerivedAwakeMethodsTargeted(baseType);
                    foreach (var m in targets)
                    {
                        // A failure on one derived type is logged and the remaining types are
                        // still patched.
                        try
                        {
                            harmony.Patch(m, postfix: post);
                        }
                        catch (Exception ex)
                        {
                            Log.Warning($"Failed to patch derived Awake {m.DeclaringType?.FullName}: {ex.Message}");
                        }
                    }

                    // Also patch Start() where overridden (Sweatshop/RV/MotelRoom)
                    var sweatshopType = FindTypeByNames("Il2CppScheduleOne.Property.Sweatshop", "ScheduleOne.Property.Sweatshop");
                    // Start postfixes give these types a second pass through the same processing.
                    // Repeats on one instance are stopped by the ID guard in ProcessInstance, and
                    // for Sweatshop, Motel Room and RV also by the name guard.
                    if (sweatshopType != null)
                    {
                        var startMethod = sweatshopType.GetMethod("Start", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                        if (startMethod != null)
                        {
                            harmony.Patch(startMethod, postfix: post);
                        }
                    }
                    var rvType = FindTypeByNames("Il2CppScheduleOne.Property.RV", "ScheduleOne.Property.RV");
                    if (rvType != null)
                    {
                        var startMethod = rvType.GetMethod("Start", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                        if (startMethod != null) harmony.Patch(startMethod, postfix: post);
                    }
                    var motelRoomType = FindTypeByNames("Il2CppScheduleOne.Property.MotelRoom", "ScheduleOne.Property.MotelRoom");
                    if (motelRoomType != null)
                    {
                        var startMethod = motelRoomType.GetMethod("Start", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                        if (startMethod != null) harmony.Patch(startMethod, postfix: post);
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Error($"Patch failed: {ex}");
                return false;
            }
        }

        /// <summary>
        /// Arms the sewer office retry: the first attempt is due 0.5 s from now and attempts stop
        /// 30 s from now. Calling it again restarts both times.
        /// </summary>
        internal static void ScheduleDeferredSewerOffice()
        {
            float now = Time.realtimeSinceStartup;
            _deferredSewerPending = true;
            _deferredSewerNextAttempt = now + DeferredSewerRetrySeconds;
            _deferredSewerDeadline = now + DeferredSewerTimeoutSeconds;
        }

        /// <summary>
        /// Does work only when a retry is armed and due. Each due call either disarms at the
        /// deadline, or pushes the next attempt 0.5 s out before trying. Example: armed at t=10, a
        /// call at t=10.2 does nothing; t=10.6 tries and sets the next attempt to 11.1; any call at
        /// t≥40 disarms without trying.
        /// </summary>
        internal static void UpdateDeferredSewerOffice()
        {
            if (!_deferredSewerPending) return;
            float now = Time.realtimeSinceStartup;
            if (now < _deferredSewerNextAttempt) return;
            if (now >= _deferredSewerDeadline)
            {
                _deferredSewerPending = false;
                return;
            }

            _deferredSewerNextAttempt = now + DeferredSewerRetrySeconds;
            if (TryProcessDeferredSewerOffice())
            {
                // Disarmed only on success; a failed attempt leaves the retry armed until the
                // deadline.
                _deferredSewerPending = false;
                Log.Msg("Sewer office initialized via deferred scene processing.");
            }
        }

        /// <summary>
        /// Finds one sewer office, preferring the base type's static list and falling back to a
        /// scene search, then runs ProcessInstance on it. Returns false, and so keeps the retry
        /// armed, when no office is found, its PropertyName is still blank, or processing throws.
        /// </summary>
        private static bool TryProcessDeferredSewerOffice()
        {
            object target = null;

            // Prefer the static property list
            try
            {
                var baseType = ResolveBasePropertyType();
                if (baseType != null)
                {
                    // The first match in list order wins; any exception while reading the list
                    // falls through to the scene search.
                    foreach (var candidate in EnumeratePropertiesByList(baseType))
                    {
                        if (!IsSewerOfficeInstance(candidate)) continue;
                        target = candidate;
                        break;
                    }
                }
            }
            catch { }

            // Fallback: direct scene scan for SewerOffice objects
            if (target == null)
            {
                try
                {
                    // The true argument includes inactive objects; only the first result is used.
                    var offices = UnityEngine.Object.FindObjectsOfType<SewerOffice>(true);
                    if (offices != null && offices.Length > 0)
                    {
                        target = offices[0];
                    }
                }
                catch { }
            }

            if (target == null)
            {
                return false;
            }

            try
            {
                var type = target.GetType();
                // A blank name is treated as not yet initialised, so processing waits for a later
                // attempt instead of handling the office as (unknown).
                var name = GetMemberValue<string>(target, type, nameof(SewerOffice.PropertyName));
                if (string.IsNullOrWhiteSpace(name))
                {
                    return false;
                }
                // Passes null as the original method, since this call does not come from a patched
                // method. ProcessInstance's ID guard makes later calls on the same office return
                // true without redoing the work.
                return ProcessInstance(target, null);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Matches by simple name or by either of two full names, ordinal and case-sensitive, so a
        /// type named SewerOffice in any namespace counts.
        /// </summary>
        private static bool IsSewerOfficeInstance(object instance)
        {
            if (instance == null) return false;
            try
            {
                Type t = instance.GetType();
                if (string.Equals(t.Name, "SewerOffice", StringComparison.Ordinal)) return true;
                if (string.Equals(t.FullName, "ScheduleOne.Property.SewerOffice", StringComparison.Ordinal)) return true;
                if (string.Equals(t.FullName, "Il2CppScheduleOne.Property.SewerOffice", StringComparison.Ordinal)) return true;
            }
            catch
            {
                return false;
            }
            return false;
        }

        /// <summary>
        /// Harmony binds __instance and __originalMethod by parameter name. Sewer offices return
        /// here without processing because they go through the deferred retry instead.
        /// </summary>
        private static void Postfix(object __instance, MethodBase __originalMethod)
        {
            if (IsSewerOfficeInstance(__instance)) return;
            ProcessInstance(__instance, __originalMethod);
        }

        /// <summary>
        /// Returns true when the instance is handled or deliberately skipped, and false only when
        /// an exception escapes. On the host the steps run in order: overrides move existing
        /// points, authored points are appended, capacity is recomputed from the grown array, and
        /// the network layer is told. Clients apply a cached layout instead. Both sides then
        /// register the instance in PropertyIndex.
        /// </summary>
        private static bool ProcessInstance(object instance, MethodBase originalMethod)
        {
            int id = 0;
            try
            {
                try
                {
                    // Components use Unity's instance ID; other objects use the runtime identity
                    // hash. If this throws, id stays 0 and the ID guard is bypassed for this call.
                    id = (instance as UnityEngine.Component)?.GetInstanceID()
                         ?? System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(instance);
                }
                catch { }
                if (id != 0)
                {
                    // The ID is recorded before any work, so excluded and name-deduplicated
                    // instances are also marked as processed.
                    if (_processed.Contains(id)) { /* Already handled */ return true; }
                    _processed.Add(id);
                }

                var type = instance.GetType();
                // A missing or empty name becomes (unknown), which then matches neither the name
                // guard nor the exclusion list.
                string propName = GetMemberValue<string>(instance, type, nameof(Property.PropertyName)) is string s && !string.IsNullOrEmpty(s) ? s : "(unknown)";

                // Prevent double patching by property name as well (some game paths construct multiple instances)
                if (string.Equals(propName, "Sweatshop", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(propName, "Motel Room", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(propName, "RV", StringComparison.OrdinalIgnoreCase))
                {
                    // Only the first instance with one of these three names is processed until
                    // ClearProcessedNames is called. Later instances with the same name return
                    // true untouched, even when they are distinct objects.
                    if (_processedByName.Contains(propName))
                    { /* Already handled */ return true; }
                    _processedByName.Add(propName);
                }

                // Skip unwanted properties outright
                if (_excludedNames.Contains(propName))
                { /* skip */ return true; }

                // Read before any points are added, so the capacity log shows the original value.
                var cap = GetMemberValue<int>(instance, type, nameof(Property.EmployeeCapacity));
                bool isAuthoritative = IsAuthoritativeInstance("PropertyPatches.Postfix");
                // Warns when authority was granted only because NetworkManager is null. The flag
                // is set once and never cleared in this class, so this appears at most once.
                if (MoreWorkersPreferences.EnableCoopNetLoggingEffective && isAuthoritative && !_warnedAuthoritativeWithNullNetworkManager)
                {
                    try
                    {
                        if (InstanceFinder.NetworkManager == null)
                        {
                            _warnedAuthoritativeWithNullNetworkManager = true;
                            string scene = "(unknown)";
                            try { scene = SceneManager.GetActiveScene().name; } catch { }
                            // This usually means FishNet isn't initialized/started yet (offline path or timing). We still patch best-effort.
                            CoopNetLog.Warning("Authority", $"NetworkManager is null; treating instance as authoritative (scene='{scene}', property='{propName}')");
                        }
                    }
                    catch
                    {
                    }
                }
                // Overrides run before the append below, so their indices refer to the points the
                // property already had.
                if (isAuthoritative && MoreWorkersPreferences.OverrideExistingIdlePointsEffective)
                {
                    try
                    {
                        ApplyExistingOverrides(instance, type, propName);
                    }
                    catch (Exception ex)
                    {
                        CoopNetLog.ExceptionOnce("PropertyPatches.ApplyExistingOverrides", ex, "Authority", "ApplyExistingOverrides failed");
                    }
                }

                // Appended points are counted by the capacity step that follows, so authored
                // points raise capacity in the same pass.
                if (isAuthoritative && MoreWorkersPreferences.UseManualIdlePointsEffective)
                {
                    AppendManualPoints(instance, type, propName);
                }

                if (isAuthoritative)
                {
                    // Employees is read by reflection. When the value is not an ICollection, a
                    // Count property is read reflectively instead, and any failure leaves the
                    // count at 0.
                    int employeeCount = 0;
                    try
                    {
                        const BindingFlags BF = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                        var empProp = type.GetProperty("Employees", BF);
                        if (empProp != null)
                        {
                            var empVal = empProp.GetValue(instance, null);
                            if (empVal != null)
                            {
                                if (empVal is ICollection coll) employeeCount = coll.Count;
                                else
                                {
                                    var countProp = empVal.GetType().GetProperty("Count", BF);
                                    if (countProp != null) { try { employeeCount = (int)(countProp.GetValue(empVal, null) ?? 0); } catch { } }
                                }
                            }
                        }
                    }
                    catch { }
                    int idleCount = GetIdleCountSafe(instance, type);
                    // Target is the larger of the idle point count and the current employee count.
                    // Example: 4 points and 6 employees give target 6 and missing 2. With 8 points
                    // and 3 employees, target is 8 and nothing is cloned.
                    int target = idleCount;
                    if (employeeCount > target) target = employeeCount;

                    // Only add a few extra idle points if needed (cheap growth).
                    int missing = target - idleCount;
                    if (missing > 0)
                    {
                        // When cloning fails, target falls back to the real point count: with 4
                        // points and 6 employees, capacity becomes 4.
                        if (!EnsureIdlePoints(instance, type, missing))
                        {
                            // Couldn't add points; clamp capacity to what the property actually has.
                            idleCount = GetIdleCountSafe(instance, type);
                            if (target > idleCount) target = idleCount;
                            Log.Msg($"{propName}: no idle points template available; capacity clamped to {target}.");
                        }
                    }

                    // Written only on change. Example: cap 2 and target 8 logs EmployeeCapacity 2
                    // -> 8 (+6); a drop from 10 to 8 logs (+-2).
                    if (target != cap)
                    {
                        SetMemberValue(instance, type, nameof(Property.EmployeeCapacity), target);
                        Log.Msg($"{propName}: EmployeeCapacity {cap} -> {target} (+{target - cap})");
                    }
                    try
                    {
                        // Sent after every host pass, even when capacity did not change. Failures
                        // are logged once per key and do not stop the pass.
                        MoreWorkersNet.NotifyHostPropertyChanged(instance, propName);
                    }
                    catch (Exception ex)
                    {
                        CoopNetLog.ExceptionOnce("PropertyPatches.NotifyHostPropertyChanged", ex, "Sync", "NotifyHostPropertyChanged failed");
                    }
                }
                else
                {
                    try
                    {
                        // Non-authoritative peers change nothing themselves and take the layout
                        // cached for this property name, if any.
                        MoreWorkersNet.TryApplyCachedLayoutToInstance(instance, type, propName);
                    }
                    catch (Exception ex)
                    {
                        CoopNetLog.ExceptionOnce("PropertyPatches.TryApplyCachedLayoutToInstance", ex, "Layout", "TryApplyCachedLayoutToInstance failed");
                    }
                }

                // Markers are drawn only when authoring mode and idle point visualisation are both
                // on.
                if ((MoreWorkersPreferences.AuthoringMode?.Value ?? false) && MoreWorkersPreferences.VisualizeIdlePointsEffective)
                {
                    DebugMarkers.DrawForInstance(instance);
                }

                // ---- Property index registration (authoring fast path) ----
                try
                {
                    // Anchor is the mean of the non-null idle point positions; e.g. points at
                    // (0,0,0) and (2,0,4) give (1,0,2). With no usable points, the component's own
                    // position is used and idlePositions stays null. Objects that are not
                    // components are not registered. Errors here are swallowed so they never fail
                    // the pass.
                    Vector3 anchor = Vector3.zero;
                    bool anchorSet = false;
                    Vector3[] idlePositions = null;
                    var h = Handles(type);
                    object idleValue = h.IdleProp != null ? h.IdleProp.GetValue(instance) : h.IdleField?.GetValue(instance);
                    if (idleValue is Il2CppReferenceArray<Transform> idleArr && idleArr.Length > 0)
                    {
                        Vector3 sum = Vector3.zero;
                        int count = 0;
                        var positions = new List<Vector3>(idleArr.Length);
                        for (int i = 0; i < idleArr.Length; i++)
                        {
                            Transform tr = idleArr[i];
                            if (tr != null) { sum += tr.position; count++; positions.Add(tr.position); }
                        }
                        if (count > 0)
                        {
                            anchor = sum / count;
                            anchorSet = true;
                            idlePositions = positions.ToArray();
                        }
                    }
                    if (!anchorSet)
                    {
                        // fallback: component/root position
                        if (instance is Component comp) { anchor = comp.transform.position; anchorSet = true; }
                    }
                    if (anchorSet)
                    {
                        PropertyIndex.Register(instance, propName, anchor, idlePositions);
                    }
                }
                catch { }

                return true;
            }
            catch (Exception ex)
            {
                Log.Error($"Failed to adjust workers: {ex}");
                // Forgetting the ID lets a later Awake, Start or deferred call retry this
                // instance. A name guard entry, if one was added, stays.
                if (id != 0) _processed.Remove(id);
                return false;
            }
        }

        // Ensure the array has enough idle points. If it doesn't, clone an existing point a few times.
        private static bool EnsureIdlePoints(object instance, Type type, int toAdd)
        {
            // Returns true when nothing is needed or all clones were added. Returns false when the
            // type has no idle member, the array is missing or empty, or every entry is null; the
            // caller then clamps capacity.
            if (toAdd <= 0) return true;

            var h = Handles(type);
            var idleMember = (MemberInfo)h.IdleProp ?? h.IdleField;
            if (idleMember == null) return false;

            var raw = h.IdleProp != null ? h.IdleProp.GetValue(instance) : h.IdleField?.GetValue(instance);
            if (raw is not Il2CppReferenceArray<Transform> idleArray || idleArray.Length == 0)
            {
                return false;
            }

            // Find a non-null template to clone
            Transform template = null;
            // The first non-null entry serves as the template for every clone.
            for (int i = 0; i < idleArray.Length; i++)
            {
                if (idleArray[i] != null) { template = idleArray[i]; break; }
            }
            if (template == null) return false;

            // Clone with small offsets so chairs/desks don't perfectly overlap
            for (int i = 0; i < toAdd; i++)
            {
                // Each clone sits 0 to 2 m from the template on X and Z, chosen at random, with
                // identity rotation and no parent set here.
                var offset = new Vector3(UnityEngine.Random.Range(0f, 2f), 0f, UnityEngine.Random.Range(0f, 2f));
                var clone = UnityEngine.Object.Instantiate(template, template.position + offset, Quaternion.identity);
                // Append builds a new array each time; the result is written back to the instance
                // only once, after the loop.
                idleArray = Append(idleArray, clone);
            }

            if (h.IdleProp != null) h.IdleProp.SetValue(instance, idleArray);
            else h.IdleField.SetValue(instance, idleArray);
            return true;
        }

        // ---------- Core reflection helpers (cached) ----------
        private static T GetMemberValue<T>(object instance, Type type, string name)
        {
            // Only the three known member names are served, trying the property and then the
            // field. Any other name, or a member the type lacks, returns default(T). Found values
            // are cast directly to T.
            var h = Handles(type);
            if (name == nameof(Property.PropertyName))
            {
                if (h.NameProp != null) return (T)h.NameProp.GetValue(instance);
                if (h.NameField != null) return (T)h.NameField.GetValue(instance);
                return default;
            }
            if (name == nameof(Property.EmployeeCapacity))
            {
                if (h.CapacityProp != null) return (T)h.CapacityProp.GetValue(instance);
                if (h.CapacityField != null) return (T)h.CapacityField.GetValue(instance);
                return default;
            }
            if (name == nameof(Property.EmployeeIdlePoints))
            {
                if (h.IdleProp != null) return (T)h.IdleProp.GetValue(instance);
                if (h.IdleField != null) return (T)h.IdleField.GetValue(instance);
                return default;
            }
            return default;
        }

        private static void SetMemberValue(object instance, Type type, string name, object value)
        {
            // Only EmployeeCapacity and EmployeeIdlePoints can be written; other names, including
            // PropertyName, are ignored silently.
            var h = Handles(type);
            if (name == nameof(Property.EmployeeCapacity))
            {
                if (h.CapacityProp != null) h.CapacityProp.SetValue(instance, value);
                else if (h.CapacityField != null) h.CapacityField.SetValue(instance, value);
                return;
            }
            if (name == nameof(Property.EmployeeIdlePoints))
            {
                if (h.IdleProp != null) h.IdleProp.SetValue(instance, value);
                else if (h.IdleField != null) h.IdleField.SetValue(instance, value);
                return;
            }
        }

        // ---------- Il2Cpp array helpers ----------
        private static Il2CppReferenceArray<Transform> Append(Il2CppReferenceArray<Transform> arr, Transform item)
        {
            // Copies arr into a new array one longer and puts item last; a null arr yields a
            // one-element array. The input array is left as it was.
            int len = arr?.Length ?? 0;
            var next = new Il2CppReferenceArray<Transform>(len + 1);
            if (arr != null)
                for (int i = 0; i < len; i++) next[i] = arr[i];
            next[len] = item;
            return next;
        }

        private static int GetIdleCount(object instance, Type type)
        {
            // Counts slots in the idle array, null entries included. A missing member, or a value
            // that is not a Transform array, counts as 0.
            var h = Handles(type);
            var m = (MemberInfo)h.IdleProp ?? h.IdleField;
            if (m == null) return 0;

            var v = h.IdleProp != null ? h.IdleProp.GetValue(instance) : h.IdleField?.GetValue(instance);
            return (v as Il2CppReferenceArray<Transform>)?.Length ?? 0;
        }

        private static int GetIdleCountSafe(object instance, Type type)
        {
            try
            {
                // Reflection errors read as zero points, so callers can treat the count as always
                // available.
                return GetIdleCount(instance, type);
            }
            catch
            {
                return 0;
            }
        }

        private static void ApplyExistingOverrides(object instance, Type type, string propertyName)
        {
            // Each override names an index into the current idle array. Entries that are null,
            // lack an index, fall outside 0..Length-1 or point at a null Transform are skipped. A
            // position needs at least three floats (x, y, z). A yaw replaces the whole rotation
            // with a pure Y rotation, clearing any pitch or roll.
            var overrides = ManualIdlePoints.GetExistingOverrides(propertyName);
            if (overrides == null || overrides.Count == 0) return;

            var h = Handles(type);
            // read current idle array
            var raw = h.IdleProp != null ? h.IdleProp.GetValue(instance) : h.IdleField?.GetValue(instance);
            if (raw is not Il2CppReferenceArray<Transform> arr || arr.Length == 0) return;

            for (int i = 0; i < overrides.Count; i++)
            {
                var ov = overrides[i];
                if (ov == null) continue;
                if (!ov.idx.HasValue) continue;
                int idx = ov.idx.Value;
                if (idx < 0 || idx >= arr.Length) continue;
                var t = arr[idx];
                if (t == null) continue;

                if (ov.pos != null && ov.pos.Length >= 3)
                {
                    t.position = new Vector3(ov.pos[0], ov.pos[1], ov.pos[2]);
                }
                if (ov.yaw.HasValue)
                {
                    t.rotation = Quaternion.Euler(0f, ov.yaw.Value, 0f);
                }
            }
        }

        // Append authored points to the end of EmployeeIdlePoints.
        // Duplicates are skipped by position (snapped if snapping is on).
        private static int AppendManualPoints(object instance, Type type, string propertyName)
        {
            // Authored points for this property name; when there are none, nothing is appended.
            // The return value is the number of points actually added.
            var pts = ManualIdlePoints.GetForProperty(propertyName);
            if (pts == null || pts.Count == 0) return 0;

            // Two points within 0.15 m count as the same point. Comparing squared distances
            // against 0.0225 avoids a square root; e.g. points 0.1 m apart have sqrMagnitude 0.01
            // and are treated as duplicates.
            const float SNAP_R = 0.15f;
            const float SNAP_R2 = SNAP_R * SNAP_R;

            var typeHandles = Handles(type);
            MemberInfo idleMember = (MemberInfo)typeHandles.IdleProp ?? typeHandles.IdleField;
            if (idleMember == null) return 0;

            object idleValue = typeHandles.IdleProp != null ? typeHandles.IdleProp.GetValue(instance) : typeHandles.IdleField?.GetValue(instance);
            Il2CppReferenceArray<Transform> idleArray = idleValue as Il2CppReferenceArray<Transform>;

            // Allow bootstrapping when an instance has 0 idle points.
            if (idleArray == null || idleArray.Length == 0)
            {
                // Bootstrap path: with no existing points there is no template to clone, so plain
                // GameObjects are created under the property's transform. This requires the
                // instance to be a Component.
                var comp = instance as Component;
                if (comp == null) return 0;

                var positions = new List<ManualIdlePoints.IdlePointWorld>(pts.Count);
                for (int i = 0; i < pts.Count; i++)
                {
                    var p = pts[i];
                    Vector3 pos = p.Position;
                    if ((MoreWorkersPreferences.AuthoringMode?.Value ?? false) && MoreWorkersPreferences.SnapToGroundEffective)
                    {
                        pos = SnapToGroundPosition(pos);
                    }

                    // Duplicates are checked only among the authored points themselves, after
                    // optional snapping.
                    bool dup = false;
                    for (int j = 0; j < positions.Count; j++)
                    {
                        if ((positions[j].Position - pos).sqrMagnitude <= SNAP_R2) { dup = true; break; }
                    }
                    if (dup) continue;

                    // Rotation comes straight from the authored point; only the position is
                    // snapped.
                    positions.Add(new ManualIdlePoints.IdlePointWorld { Position = pos, Rotation = p.Rotation });
                }

                int n = positions.Count;
                if (n == 0) return 0;

                // The new array replaces whatever was there, so the property ends up with only the
                // authored points.
                var createdPoints = new Il2CppReferenceArray<Transform>((long)n);
                for (int i = 0; i < n; i++)
                {
                    var w = positions[i];
                    var pos = w.Position;
                    var rot = w.Rotation;

                    var go = new GameObject($"EmployeeIdlePoint_{i}");
                    var t = go.transform;
                    // Parented without keeping world position, then placed with world-space
                    // position and rotation. The point lands at the authored spot and moves with
                    // the property afterwards.
                    t.SetParent(comp.transform, false);
                    t.position = pos;
                    t.rotation = rot;

                    try
                    {
                        // Avoid relying on go.name (null in Il2Cpp).
                        if (t.gameObject != null) t.gameObject.name = $"EmployeeIdlePoint_{i} (MW_MANUAL)";
                    }
                    catch { }

                    createdPoints[i] = t;
                }

                if (typeHandles.IdleProp != null) typeHandles.IdleProp.SetValue(instance, createdPoints);
                else typeHandles.IdleField.SetValue(instance, createdPoints);
                return n;
            }

            // Template for cloning: the first non-null existing idle point.
            Transform template = null;
            // Normal path: authored points are cloned from the first non-null existing point, so
            // each copy carries the template's components and children.
            for (int i = 0; i < idleArray.Length; i++)
            {
                if (idleArray[i] != null) { template = idleArray[i]; break; }
            }
            if (template == null) return 0;

            int added = 0;
            foreach (var wp in pts)
            {
                Vector3 pos = wp.Position;
                if ((MoreWorkersPreferences.AuthoringMode?.Value ?? false) && MoreWorkersPreferences.SnapToGroundEffective)
                {
                    pos = SnapToGroundPosition(pos);
                }

                // Duplicate check by position against existing array
                bool dup = false;
                // The check runs against the growing array, so each authored point is compared
                // with the original points and with those added earlier in this loop.
                for (int i = 0; i < idleArray.Length; i++)
                {
                    var t = idleArray[i];
                    if (t == null) continue;
                    if ((t.position - pos).sqrMagnitude <= SNAP_R2) { dup = true; break; }
                }
                if (dup) continue;

                // Cloned at the authored world position and rotation, with no parent given.
                var clone = UnityEngine.Object.Instantiate(template, pos, wp.Rotation);
                if (clone == null) continue;

                try
                {
                    // Avoid relying on go.name (null in Il2Cpp).
                    if (clone.gameObject != null) clone.gameObject.name = (template.gameObject?.name ?? "IdlePoint") + " (MW_MANUAL)";
                }
                catch { }

                // The local array grows here, but the instance still holds the old array until the
                // write-back below.
                idleArray = Append(idleArray, clone);
                added++;
            }

            // Write back array once
            if (typeHandles.IdleProp != null) typeHandles.IdleProp.SetValue(instance, idleArray);
            else typeHandles.IdleField.SetValue(instance, idleArray);

            return added;
        }

        // ---------- Targeted resolution ----------
        private static MethodBase ResolveAwakeMethod()
        {
            // Property.Awake expected
            var baseType =
                FindTypeByNames("ScheduleOne.Property.Property", "Il2CppScheduleOne.Property.Property");

            // The primary target is the base Property type's own Awake, found under either
            // namespace.
            var m = baseType?.GetMethod("Awake", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (m != null) return m;

            // Fallback: scan CSharp assembly only
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                // Fallback scans only assemblies whose name contains Assembly-CSharp. It looks for
                // a type named Property that has all three members and returns its Awake.
                // Assemblies whose GetTypes throws are skipped, and the first match wins.
                var nm = asm.GetName().Name ?? string.Empty;
                if (nm.IndexOf("Assembly-CSharp", StringComparison.OrdinalIgnoreCase) < 0) continue;

                Type[] types;
                try { types = asm.GetTypes(); } catch { continue; }

                foreach (var t in types)
                {
                    if (!string.Equals(t.Name, "Property", StringComparison.Ordinal)) continue;

                    const BindingFlags BF = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
                    var hasName = t.GetProperty("PropertyName", BF) != null || t.GetField("PropertyName", BF) != null;
                    var hasCap = t.GetProperty("EmployeeCapacity", BF) != null || t.GetField("EmployeeCapacity", BF) != null;
                    var hasIdle = t.GetProperty("EmployeeIdlePoints", BF) != null || t.GetField("EmployeeIdlePoints", BF) != null;
                    if (!hasName || !hasCap || !hasIdle) continue;

                    var mi = t.GetMethod("Awake", BF);
                    if (mi != null) return mi;
                }
            }
            return null;
        }

        // Attempt to sample a valid NavMesh position near 'pos' and return it.
        // Falls back to a small downward ray cast if NavMesh unavailable.
        private static Vector3 SnapToGroundPosition(Vector3 pos)
        {
            try
            {
                // Search radius is the snap preference but never below 0.1 m. NavMesh sampling is
                // tried first. If it fails, a ray is cast straight down from 2 m above the point
                // on all layers, ignoring triggers. With no hit at all, the point is only raised
                // 0.02 m, and any exception returns it unchanged.
                float radius = Math.Max(0.1f, MoreWorkersPreferences.SnapRadiusMetersEffective);
                // Try NavMesh sampling first
                if (NavMesh.SamplePosition(pos, out NavMeshHit hit, radius, NavMesh.AllAreas))
                {
                    return hit.position;
                }

                // Fallback: short vertical ray cast to find ground
                Ray ray = new Ray(pos + Vector3.up * 2.0f, Vector3.down);
                // A 10 m ray from 2 m above covers from 2 m above to 8 m below the original point.
                if (Physics.Raycast(ray, out RaycastHit rh, 10f, ~0, QueryTriggerInteraction.Ignore))
                {
                    return rh.point + Vector3.up * 0.02f; // small lift to avoid z-fighting
                }
                return new Vector3(pos.x, pos.y + 0.02f, pos.z);
            }
            catch { }
            return pos;
        }

        private static Type ResolveBasePropertyType()
        {
            return FindTypeByNames("ScheduleOne.Property.Property", "Il2CppScheduleOne.Property.Property");
        }

        private static IEnumerable<MethodBase> ResolveDerivedAwakeMethodsTargeted(Type baseType)
        {
            // Only three Il2Cpp-namespaced candidates are considered. A type is kept when it
            // exists, derives from baseType and declares its own Awake. Types that inherit Awake
            // unchanged are left out because the base patch already runs for them.
            var results = new List<MethodBase>();
            var candidateNames = new[]
            {
                "Il2CppScheduleOne.Property.Bungalow",
                "Il2CppScheduleOne.Property.Business",
                "Il2CppScheduleOne.Property.Manor"
            };
            foreach (var nm in candidateNames)
            {
                var t = FindTypeByNames(nm);
                if (t == null || t == baseType) continue;
                try
                {
                    if (!baseType.IsAssignableFrom(t)) continue;
                    var mi = t.GetMethod("Awake", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    if (mi != null && mi.DeclaringType == t) results.Add(mi);
                }
                catch { }
            }
            return results;
        }

        private static Type FindTypeByNames(params string[] names)
        {
            try
            {
                // 1) direct type query
                foreach (var n in names)
                {
                    // Type.GetType with a plain name searches only the calling assembly and the
                    // core library, so the per-assembly loop below is what usually finds game
                    // types. Names are tried in the order given, the first hit wins, and errors
                    // yield null.
                    var t = Type.GetType(n, throwOnError: false);
                    if (t != null) return t;
                }
                // 2) exact match across all assemblies
                var asms = AppDomain.CurrentDomain.GetAssemblies();
                foreach (var asm in asms)
                {
                    foreach (var n in names)
                    {
                        var t = asm.GetType(n, throwOnError: false);
                        if (t != null) return t;
                    }
                }
            }
            catch { }
            return null;
        }

        internal static void ClearProcessed()
        {
            // Called on scene load so instance IDs from the previous scene are forgotten
            _processed.Clear();
        }

        internal static void ClearProcessedNames()
        {
            // Separate from ClearProcessed, so the Sweatshop, Motel Room and RV guard survives
            // scene loads unless this is also called.
            _processedByName.Clear();
        }

        // Host-only: re-apply capacity computed from layout for all current property instances.
        // This avoids relying on late patch application when the property already initialized.
        internal static int ReapplyCapacityForAll()
        {
            // Returns 0 at once on non-authoritative peers. Otherwise it returns how many
            // instances had EmployeeCapacity changed.
            if (!IsAuthoritativeInstance("PropertyPatches.ReapplyCapacityForAll")) return 0;

            int touched = 0;
            try
            {
                // Gather candidates from multiple sources: index, the base type's static list, and a scene scan
                var seen = new HashSet<int>();
                var instances = new List<object>();

                // 1) From index snapshot
                try
                {
                    var entries = PropertyIndex.Snapshot();
                    if (entries != null)
                    {
                        for (int i = 0; i < entries.Length; i++)
                        {
                            var e = entries[i];
                            var c = e?.Instance as Component;
                            if (c == null) continue;
                            int id = 0;
                            try { id = c.GetInstanceID(); } catch { }
                            // Instances are deduplicated by instance ID across all sources. An ID
                            // of 0 cannot be checked, so such an instance is always added.
                            if (id == 0 || seen.Add(id))
                            {
                                instances.Add(c);
                            }
                        }
                    }
                }
                catch { }

                // 2) From base type Properties/OwnedProperties static list
                try
                {
                    var baseType = ResolveBasePropertyType();
                    if (baseType != null)
                    {
                        foreach (var inst in EnumeratePropertiesByList(baseType))
                        {
                            var comp = inst as Component;
                            int id = 0;
                            try { id = comp != null ? comp.GetInstanceID() : System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(inst); } catch { }
                            if (id == 0 || seen.Add(id)) instances.Add(inst);
                        }
                    }
                }
                catch { }

                // 3) Fallback: scan scene Transforms for components that look like property instances
                if (instances.Count == 0)
                {
                    // The full scene probe runs only when neither the index nor the static list
                    // produced any instance.
                    foreach (var comp in ProbeSceneForPropertyComponents())
                    {
                        int id = 0; try { id = comp.GetInstanceID(); } catch { }
                        if (id == 0 || seen.Add(id)) instances.Add(comp);
                    }
                }

                // Apply
                for (int i = 0; i < instances.Count; i++)
                {
                    try
                    {
                        // Each instance is handled in isolation; one failure does not stop the
                        // rest.
                        if (ReapplyCapacityForInstance(instances[i])) touched++;
                    }
                    catch { }
                }
            }
            catch { }
            return touched;
        }

        private static bool ReapplyCapacityForInstance(object instance)
        {
            // Unlike ProcessInstance, this ignores the processed-ID and name guards and never adds
            // or moves points. It only sets capacity to the larger of idle count and employee
            // count. Example: cap 4, 6 points and 2 employees gives 6 and returns true; equal
            // values return false.
            var type = instance.GetType();
            var propName = GetMemberValue<string>(instance, type, nameof(Property.PropertyName));
            if (string.IsNullOrEmpty(propName)) propName = "(unknown)";
            if (_excludedNames.Contains(propName)) return false;

            // Compute current and desired sizes using canonical logic
            int cap = GetMemberValue<int>(instance, type, nameof(Property.EmployeeCapacity));
            int idle = GetIdleCountSafe(instance, type);
            int employeeCount = 0;
            try
            {
                const BindingFlags BF = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                var empProp = type.GetProperty("Employees", BF);
                if (empProp != null)
                {
                    var empVal = empProp.GetValue(instance, null);
                    if (empVal != null)
                    {
                        if (empVal is ICollection coll) employeeCount = coll.Count;
                        else
                        {
                            var countProp = empVal.GetType().GetProperty("Count", BF);
                            if (countProp != null) { try { employeeCount = (int)(countProp.GetValue(empVal, null) ?? 0); } catch { } }
                        }
                    }
                }
            }
            catch { }

            int target = idle;
            if (employeeCount > target) target = employeeCount;
            if (target != cap)
            {
                SetMemberValue(instance, type, nameof(Property.EmployeeCapacity), target);
                return true;
            }
            return false;
        }

        // Authority helper: prefer to treat as authoritative if not in a session
        private static bool IsAuthoritativeInstance()
        {
            return IsAuthoritativeInstance("PropertyPatches.IsAuthoritativeInstance");
        }

        /// <summary>
        /// Last logged authority state. Logging happens only when the state string changes, so
        /// repeated calls in the same situation stay quiet.
        /// </summary>
        private static string _lastAuthorityDebugState = string.Empty;
        private static bool _warnedAuthoritativeWithNullNetworkManager;
        private static bool _warnedIsAuthoritativeException;

        private static bool IsAuthoritativeInstance(string context)
        {
            try
            {
                // Authoritative when NetworkManager is null, when this peer is not a client, or
                // when it is a server. So offline play, a host and a dedicated server count as
                // authoritative, and a pure client does not. If IsClient or IsServer throws, it
                // reads as false; a failed IsClient read therefore yields authoritative.
                var nm = InstanceFinder.NetworkManager;
                bool nmNull = nm == null;
                bool isClient = false;
                bool isServer = false;
                if (nm != null)
                {
                    try { isClient = nm.IsClient; } catch { }
                    try { isServer = nm.IsServer; } catch { }
                }
                // If NetworkManager is null: treat as authoritative (no session active / offline).
                bool authoritative = nmNull || (!isClient || isServer);

                if (MoreWorkersPreferences.EnableCoopNetLoggingEffective)
                {
                    string scene = "(unknown)";
                    try { scene = SceneManager.GetActiveScene().name; } catch { }
                    var state = $"ctx={context}; nm={(nmNull ? "null" : $"client={isClient} server={isServer}")}; authoritative={authoritative}; scene='{scene}'";
                    if (!string.Equals(state, _lastAuthorityDebugState, StringComparison.Ordinal))
                    {
                        _lastAuthorityDebugState = state;
                        CoopNetLog.Msg("Authority", state);
                    }
                }

                return authoritative;
            }
            catch (Exception ex)
            {
                // Log once to help diagnose FishNet API shape issues without spamming.
                if (MoreWorkersPreferences.EnableCoopNetLoggingEffective && !_warnedIsAuthoritativeException)
                {
                    // Any exception yields true; the warning is issued once, and only with co-op
                    // logging on.
                    _warnedIsAuthoritativeException = true;
                    CoopNetLog.Warning("Authority", $"IsAuthoritativeInstance threw; defaulting to authoritative. {ex.Message}");
                }
                // Extremely defensive: never throw; assume offline/authority
                return true;
            }
        }

        // Enumerate property instances using static Properties/OwnedProperties
        private static IEnumerable<object> EnumeratePropertiesByList(Type baseType)
        {
            // Tries a static field named Properties, and OwnedProperties only when no Properties
            // field exists. If the field's value is null, static properties with the same names
            // are tried in the same order. Null items are skipped. As an iterator it runs only
            // when enumerated, so reflection errors surface there and are caught by callers.
            object list = null;
            var f = baseType.GetField("Properties", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic) ?? baseType.GetField("OwnedProperties", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            if (f != null) list = f.GetValue(null);
            if (list == null)
            {
                var p = baseType.GetProperty("Properties", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic) ?? baseType.GetProperty("OwnedProperties", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                if (p != null) list = p.GetValue(null, null);
            }
            if (list is IEnumerable en)
            {
                foreach (var it in en) { if (it != null) yield return it; }
            }
        }

        // Scan the scene transform tree and return components that look like property instances
        private static IEnumerable<Component> ProbeSceneForPropertyComponents()
        {
            // Walks every Transform, inactive ones included, and every component on each. It keeps
            // components whose type has both a PropertyName and an EmployeeIdlePoints member, at
            // the cost of reflection lookups per component. Like the list enumerator, it runs
            // lazily.
            var transforms = UnityEngine.Object.FindObjectsOfType<Transform>(true);
            for (int i = 0; i < transforms.Length; i++)
            {
                var t = transforms[i];
                if (t == null) continue;
                Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase<Component> comps;
                // A Transform whose GetComponents call throws is skipped rather than ending the
                // scan.
                try { comps = t.GetComponents<Component>(); } catch { continue; }
                for (int k = 0; k < comps.Length; k++)
                {
                    var c = comps[k];
                    if (c == null) continue;
                    var ct = c.GetType();
                    bool hasPropName = ct.GetProperty("PropertyName", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance) != null || ct.GetField("PropertyName", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance) != null;
                    bool hasIdle = ct.GetProperty("EmployeeIdlePoints", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance) != null || ct.GetField("EmployeeIdlePoints", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance) != null;
                    if (hasPropName && hasIdle) yield return c;
                }
            }
        }
    }
}
