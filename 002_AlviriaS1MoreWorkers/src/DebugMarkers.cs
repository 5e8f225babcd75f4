/*
 * Draws idle-point markers in the scene for authoring: a flat cylinder for each worker idle point
 * and an optional floating index number. Points already on the object are blue, manual points that
 * snapped onto the NavMesh are green, those that did not are red, and the selected point is
 * yellow. RebuildAll gathers properties from the game's static property list, from PropertyIndex
 * entries and, failing those, from a reflection scan of scene components, and passes each one to
 * DrawForInstance. DrawForInstance clears and redraws that property's marker root and registers
 * its positions with PropertyIndex. When a manual point misses the NavMesh, the property is queued
 * in a shared dictionary, and UpdatePendingMarkerRefreshes redraws it on a backoff schedule. Every
 * draw path returns early unless authoring mode and point visualization are both on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.AI;

namespace Alviria.S1.MoreWorkers;

internal static class DebugMarkers
{
    /// <summary>
    /// Roots are found again only by these exact names: the global one through GameObject.Find, and
    /// local ones by ordinal, case-sensitive comparison in ClearAll.
    /// </summary>
    private const string GlobalRootName = "MoreWorkers_DebugMarkers_Global";
    private const string LocalRootName = "MoreWorkers_DebugMarkers";
    /// <summary>
    /// Retry timing for manual points that miss the NavMesh: the first redraw comes 1 s after
    /// queuing, then waits of 2 s, 4 s and 4 s follow, with at most 4 attempts and none after 12 s.
    /// Traced from a queue time of 0, attempts run at 1, 3, 7 and 11 s, and the fourth ends the
    /// entry. These are lower bounds, since each wait counts from when the update actually runs.
    /// </summary>
    private const float InitialNavMeshRetryDelaySeconds = 1f;
    private const float NavMeshRetryTimeoutSeconds = 12f;
    private const int MaxNavMeshRetryAttempts = 4;
 
    /// <summary>
    /// Blue for existing points, green for manual points placed on the NavMesh, red for manual
    /// points that were not, yellow for the selected point; each label uses the same colour as its
    /// marker.
    /// </summary>
    private static readonly Color ExistingColor = new Color(0.2f, 0.6f, 1f, 0.85f);
    private static readonly Color ManualOkColor = new Color(0.2f, 0.9f, 0.3f, 0.9f);
    private static readonly Color ManualBadColor = new Color(1f, 0.25f, 0.25f, 0.95f);
    private static readonly Color HighlightColor = new Color(1f, 0.95f, 0.25f, 0.95f);
    /// <summary>
    /// Tried in order; the first shader that is found and supported backs all four materials.
    /// </summary>
    private static readonly string[] MarkerShaderNames = new[] { "Unlit/Color", "Sprites/Default", "UI/Default" };
 
    /// <summary>
    /// Created lazily by EnsureMaterials and shared by every marker. One may stay null when no
    /// shader was found; callers then skip the cylinder but still draw the label.
    /// </summary>
    private static Material _matExisting;
    private static Material _matManualOk;
    private static Material _matManualBad;
    private static Material _matHighlight;
    /// <summary>
    /// Limits the missing-shader warning to one log line until a shader is found again.
    /// </summary>
    private static bool _missingMarkerShaderWarningLogged;
    /// <summary>
    /// Queued NavMesh retries keyed by property name, case-insensitively, so names differing only
    /// in case share one entry.
    /// </summary>
    private static readonly Dictionary<string, PendingMarkerRefresh> _pendingMarkerRefreshes = new Dictionary<string, PendingMarkerRefresh>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// One queued redraw: the instance and type to redraw, the earliest time the next attempt may
    /// run, the absolute time after which no attempt is made, and how many attempts have run. All
    /// times are Time.realtimeSinceStartup seconds.
    /// </summary>
    private sealed class PendingMarkerRefresh
    {
        public object Instance;
        public Type Type;
        public float NextAttemptAt;
        public float DeadlineAt;
        public int Attempts;

        public PendingMarkerRefresh(object instance, Type type, float now)
        {
            Instance = instance;
            Type = type;
            NextAttemptAt = now + InitialNavMeshRetryDelaySeconds;
            DeadlineAt = now + NavMeshRetryTimeoutSeconds;
        }
    }

    /// <summary>
    /// Returns at once when all four materials exist. Otherwise it picks a shader and recreates
    /// only the missing materials, so a surviving material keeps its object. Exceptions from
    /// Shader.Find are swallowed per name, so one failed lookup does not stop the next.
    /// </summary>
    private static void EnsureMaterials()
    {
        if (!IsMissing(_matExisting) && !IsMissing(_matManualOk) && !IsMissing(_matManualBad) && !IsMissing(_matHighlight))
            return;
        Shader shader = null;
        for (int i = 0; i < MarkerShaderNames.Length; i++)
        {
            try
            {
                Shader candidate = Shader.Find(MarkerShaderNames[i]);
                if (candidate != null && candidate.isSupported)
                {
                    shader = candidate;
                    break;
                }
            }
            catch
            {
            }
        }
        // With no usable shader the materials stay null, and the lookup is tried again on the next
        // draw.
        if (shader == null)
        {
            if (!_missingMarkerShaderWarningLogged)
            {
                _missingMarkerShaderWarningLogged = true;
                Log.Warning("Idle-point marker cylinders could not be drawn: no supported unlit shader was found.");
            }
            return;
        }
        // Reset so that a later loss of every shader would be reported again.
        _missingMarkerShaderWarningLogged = false;
        if (IsMissing(_matExisting))
        {
            _matExisting = new Material(shader);
            _matExisting.color = ExistingColor;
        }
        if (IsMissing(_matManualOk))
        {
            _matManualOk = new Material(shader);
            _matManualOk.color = ManualOkColor;
        }
        if (IsMissing(_matManualBad))
        {
            _matManualBad = new Material(shader);
            _matManualBad.color = ManualBadColor;
        }
        if (IsMissing(_matHighlight))
        {
            _matHighlight = new Material(shader);
            _matHighlight.color = HighlightColor;
        }
    }

    /// <summary>
    /// Redraws markers for every known property and returns how many properties it drew. Sources
    /// run in order: the game's static property list, then PropertyIndex entries holding a live
    /// Component, then name-only entries drawn from manual definitions. The case-insensitive
    /// drawnNames set stops a name from being drawn twice. Any exception is logged and the result
    /// becomes 0.
    /// </summary>
    public static int RebuildAll()
    {
        try
        {
            var authoringMode = MoreWorkersPreferences.AuthoringMode;
            // Switching either preference off wipes every marker and the retry queue rather than
            // leaving stale visuals.
            if (authoringMode == null || !authoringMode.Value) { ClearAll(); return 0; }
            if (!MoreWorkersPreferences.VisualizeIdlePointsEffective) { ClearAll(); return 0; }
 
            int drawn = 0;
 
            PropertyIndex.Entry[] registered = PropertyIndex.Snapshot();
            HashSet<string> drawnNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int drawnFromPropertyList = 0;
            int drawnFromRegistered = 0;
            int drawnFromOverride = 0;
 
            // Null when neither game type name is loaded; then only the registered entries and the
            // scene scan can draw.
            Type propType = ResolvePropertyType();
            if (propType != null)
            {
                foreach (object prop in EnumerateProperties(propType))
                {
                    if (prop == null) continue;
                    DrawForInstance(prop, propType);
                    // The name is recorded after drawing, so an unnamed property is still drawn
                    // but cannot block a later duplicate.
                    string nm = SafeGet<string>(prop, propType, "PropertyName");
                    if (!string.IsNullOrWhiteSpace(nm)) drawnNames.Add(nm);
                    drawnFromPropertyList++;
                }
                drawn += drawnFromPropertyList;
            }
 
            if (registered != null && registered.Length > 0)
            {
                for (int i = 0; i < registered.Length; i++)
                {
                    PropertyIndex.Entry e = registered[i];
                    if (e == null) continue;
                    // Typed as Component, the null check also skips destroyed components through
                    // Unity's == operator. The name falls back to the stored entry name when the
                    // live object reports none.
                    Component prop = e.Instance as Component;
                    if (prop == null) continue;
                    string nm = SafeGet<string>(prop, prop.GetType(), "PropertyName") ?? e.Name;
                    if (!string.IsNullOrWhiteSpace(nm) && drawnNames.Contains(nm)) continue;
                    DrawForInstance(prop);
                    if (!string.IsNullOrWhiteSpace(nm)) drawnNames.Add(nm);
                    drawnFromRegistered++;
                }
                drawn += drawnFromRegistered;
                // The second pass covers entries whose instance is not a Component. An entry
                // holding a destroyed Component still passes the `is Component` test, so it is
                // skipped in both passes.
                for (int i = 0; i < registered.Length; i++)
                {
                    PropertyIndex.Entry e = registered[i];
                    if (e == null) continue;
                    if (e.Instance is Component) continue;
                    string nm = e.Name;
                    if (string.IsNullOrWhiteSpace(nm)) continue;
                    if (drawnNames.Contains(nm)) continue;
                    DrawForNameOnly(nm, e.IdlePoints);
                    drawnNames.Add(nm);
                    drawnFromOverride++;
                }
                drawn += drawnFromOverride;
            }
 
            // Fallback if no properties found
            if (drawnFromPropertyList + drawnFromRegistered == 0)
            {
                // The scene scan runs only when the first two sources drew nothing, even if
                // name-only entries were drawn. It shares drawnNames, so it skips names already
                // handled.
                drawn += ProbeSceneAndDraw(drawnNames);
                if (drawn > 0) return drawn;
            }
 
            if (drawn > 0) return drawn;
 
            // With nothing drawn at all, the type is resolved again if needed and its list
            // enumerated once more, and each entry is drawn without the name check.
            if (propType == null) propType = ResolvePropertyType();
            if (propType == null) return 0;
            foreach (object prop in EnumerateProperties(propType))
            {
                DrawForInstance(prop, propType);
                drawn++;
            }
            return drawn;
        }
        catch (Exception ex)
        {
            Log.Warning($"Marker rebuild failed: {ex}");
            return 0;
        }
    }
 
    /// <summary>
    /// Removes the retry queue, the global root and every local root anywhere in the scene. Passing
    /// true to FindObjectsOfType includes inactive objects, so roots under disabled properties are
    /// cleared too. Children are destroyed before their root; Unity defers Destroy to the end of
    /// the frame, so the objects exist until then.
    /// </summary>
    public static void ClearAll()
    {
        try
        {
            // Cleared first so that a queued retry cannot redraw markers right after they are
            // removed.
            _pendingMarkerRefreshes.Clear();

            var global = GameObject.Find(GlobalRootName);
            if (global != null) UnityEngine.Object.Destroy(global);
            try
            {
                Transform[] all = UnityEngine.Object.FindObjectsOfType<Transform>(true);
                foreach (var t in all)
                {
                    if (t == null) continue;
                    if (!string.Equals(t.name, LocalRootName, StringComparison.Ordinal)) continue;
                    for (int i = t.childCount - 1; i >= 0; i--)
                    {
                        UnityEngine.Object.Destroy(t.GetChild(i).gameObject);
                    }
                    UnityEngine.Object.Destroy(t.gameObject);
                }
            }
            catch { }
        }
        catch (Exception ex) { Log.Warning($"Marker clear failed: {ex}"); }
    }
 
    /// <summary>
    /// Entry point for callers outside the rebuild. Reflection runs on the runtime type, so
    /// instance must not be null.
    /// </summary>
    public static void DrawForInstance(object instance)
    {
        DrawForInstance(instance, instance.GetType());
    }

    /// <summary>
    /// Draws, then updates the retry queue with the outcome. A null PropertyName becomes
    /// "(unknown)", which serves as both the retry key and the object name under the global root.
    /// </summary>
    private static void DrawForInstance(object instance, Type type)
    {
        string name = SafeGet<string>(instance, type, "PropertyName") ?? "(unknown)";
        bool retryNeeded = DrawForInstanceCore(instance, type, name);
        UpdatePendingMarkerRefresh(instance, type, name, retryNeeded);
    }

    /// <summary>
    /// Clears the property's marker root, redraws it, then registers its positions with
    /// PropertyIndex. Returns true only when snapping is on and at least one manual point or
    /// definition failed to land on the NavMesh. The retry queue waits on that result. Retries call
    /// this method directly so they do not reset their own schedule.
    /// </summary>
    private static bool DrawForInstanceCore(object instance, Type type, string name)
    {
        var authoringMode = MoreWorkersPreferences.AuthoringMode;
        if (authoringMode == null || !authoringMode.Value) return false;
        if (!MoreWorkersPreferences.VisualizeIdlePointsEffective) return false;
 
        EnsureMaterials();
 
        // For a Component the root sits under that component's transform; for anything else it
        // sits under the global root, found by name.
        Transform parent = GetOrCreateParent(instance, name);
 
        // Clear old visuals
        for (int i = parent.childCount - 1; i >= 0; i--) UnityEngine.Object.Destroy(parent.GetChild(i).gameObject);
 
        // Override-derived world points (used for dedupe)
        List<Vector3> overrideWorlds = null;
        // Manual definitions for this name are snapped the same way as manual points, so IsNearAny
        // compares positions produced by the same rule.
        List<ManualIdlePoints.IdlePointWorld> idlePointsDef = ManualIdlePoints.GetForProperty(name);
        if (idlePointsDef != null && idlePointsDef.Count > 0)
        {
            overrideWorlds = new List<Vector3>(idlePointsDef.Count);
            for (int i = 0; i < idlePointsDef.Count; i++)
            {
                Vector3 wp = idlePointsDef[i].Position;
                if (MoreWorkersPreferences.SnapToGroundEffective)
                    wp = SnapToGroundPosition(wp, out _);
                overrideWorlds.Add(wp);
            }
        }

        Vector3 firstPosForRegister = default;
        bool firstSet = false;
 
        var flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        // Read by reflection, property first and then field, public or not. A value that is not an
        // IEnumerable<Transform> leaves arr null, and the definitions branch below draws instead.
        var pi = type.GetProperty("EmployeeIdlePoints", flags);
        var fi = pi == null ? type.GetField("EmployeeIdlePoints", flags) : null;
        Transform[] arr = ((pi != null ? pi.GetValue(instance) : fi != null ? fi.GetValue(instance) : null) as IEnumerable<Transform>)?.ToArray();

        if (arr != null)
        {
            for (int i = 0; i < arr.Length; i++)
            {
                Transform t = arr[i];
                if (t == null) continue;
 
                // Points whose object name contains "MW_MANUAL" are manual and get a second pass,
                // so existing points are numbered first; both kinds are labelled by their array
                // index.
                bool isManualChild = false;
                try
                {
                    var go = t.gameObject;
                    if (go != null)
                    {
                        string goName = go.name;
                        if (!string.IsNullOrEmpty(goName) && goName.Contains("MW_MANUAL")) isManualChild = true;
                    }
                }
                catch { }
 
                if (isManualChild) continue;
 
                // An existing point within 0.08 m of any snapped definition position gets no
                // marker or label and cannot become the registered first position.
                if (overrideWorlds != null && IsNearAny(t.position, overrideWorlds, 0.08f))
                    continue;
 
                // The selection is matched on the raw array index i, which counts manual and null
                // entries too, and the label shown is also i.
                bool isSelectedExisting = AuthoringTools.SelectedExistingIndex == i && !string.IsNullOrWhiteSpace(AuthoringTools.SelectedExistingPropertyName) && string.Equals(AuthoringTools.SelectedExistingPropertyName, name, StringComparison.Ordinal);
 
                // The marker sits 0.05 m above the point and keeps only its yaw, so tilted points
                // still give upright cylinders; the label floats 0.35 m up.
                if (_matExisting != null)
                    MakeMarker(parent, t.position + Vector3.up * 0.05f, Quaternion.Euler(0f, t.rotation.eulerAngles.y, 0f), isSelectedExisting ? (_matHighlight ?? _matExisting) : _matExisting);
 
                if (MoreWorkersPreferences.ShowIndexLabelsEffective)
                {
                    Color labelColor = isSelectedExisting ? HighlightColor : ExistingColor;
                    MakeLabel(parent, t.position + Vector3.up * 0.35f, i, labelColor);
                }
 
                if (!firstSet && t != null)
                {
                    firstPosForRegister = t.position;
                    firstSet = true;
                }
            }
        }
 
        // idx numbers only the definitions branch; the array passes label each point by its array
        // index i.
        int idx = 0;
        bool retryNeeded = false;
        if (arr != null)
        {
            for (int i = 0; i < arr.Length; i++)
            {
                Transform t = arr[i];
                if (t == null) continue;
 
                bool isManualChild = false;
                try
                {
                    var go = t.gameObject;
                    if (go != null)
                    {
                        string goName = go.name;
                        if (!string.IsNullOrEmpty(goName) && goName.Contains("MW_MANUAL")) isManualChild = true;
                    }
                }
                catch { }
 
                if (!isManualChild) continue;
 
                Vector3 manualPos = t.position;
                bool onNav = false;
                // With snapping off, onNav stays false, so every manual point shows red and no
                // retry is queued.
                if (MoreWorkersPreferences.SnapToGroundEffective)
                {
                    manualPos = SnapToGroundPosition(manualPos, out onNav);
                    if (!onNav)
                        retryNeeded = true;
                }
                // Green only when NavMesh.SamplePosition placed the point; a raycast hit or a
                // plain lift leaves it red and requests a retry.
                Material mat = onNav ? _matManualOk : _matManualBad;
 
                // Selection matches the property name case-sensitively and the raw array index i.
                bool isSelectedManual = AuthoringTools.SelectedManualIdleIndex >= 0 && !string.IsNullOrWhiteSpace(AuthoringTools.SelectedManualPropertyName) && string.Equals(AuthoringTools.SelectedManualPropertyName, name, StringComparison.Ordinal) && AuthoringTools.SelectedManualIdleIndex == i;
                Color labelColorManual = onNav ? ManualOkColor : ManualBadColor;
                Color idxColor = isSelectedManual ? HighlightColor : labelColorManual;
 
                if (mat != null)
                    MakeMarker(parent, manualPos + Vector3.up * 0.05f, Quaternion.Euler(0f, t.rotation.eulerAngles.y, 0f), isSelectedManual ? (_matHighlight ?? mat) : mat);
 
                if (MoreWorkersPreferences.ShowIndexLabelsEffective)
                {
                    MakeLabel(parent, manualPos + Vector3.up * 0.35f, i, idxColor);
                }
 
                if (!firstSet)
                {
                    firstPosForRegister = manualPos;
                    firstSet = true;
                }
            }
        }
        else if (idlePointsDef != null)
        {
            // Reached only when the instance exposes no idle-point array. Definitions are drawn in
            // list order and labelled 0, 1, 2 and so on, with the same colour and retry rules as
            // manual points but no selection highlight.
            foreach (var d in idlePointsDef)
            {
                Vector3 wp = d.Position;
                bool onNav = false;
                if (MoreWorkersPreferences.SnapToGroundEffective)
                {
                    wp = SnapToGroundPosition(wp, out onNav);
                    if (!onNav)
                        retryNeeded = true;
                }
                Material mat = onNav ? _matManualOk : _matManualBad;
                if (mat != null)
                    MakeMarker(parent, wp + Vector3.up * 0.05f, Quaternion.Euler(0f, d.Rotation.eulerAngles.y, 0f), mat);
                if (MoreWorkersPreferences.ShowIndexLabelsEffective)
                {
                    Color idxColor = onNav ? ManualOkColor : ManualBadColor;
                    MakeLabel(parent, wp + Vector3.up * 0.35f, idx, idxColor);
                }
 
                if (!firstSet)
                {
                    firstPosForRegister = wp;
                    firstSet = true;
                }
                idx++;
            }
        }
 
        // When no point was drawn, a Component's own position becomes the first position so the
        // property is still registered. A non-Component with nothing drawn is not registered.
        if (!firstSet)
        {
            var comp = instance as Component;
            if (comp != null)
            {
                firstPosForRegister = comp.transform.position;
                firstSet = true;
            }
        }
 
        if (firstSet)
        {
            // Registered positions are the raw, unsnapped positions of every non-null array entry,
            // including manual and skipped points. An array holding only nulls yields an empty
            // array, which still blocks the definition fallback below.
            Vector3[] arrPositions = null;
            if (arr != null && arr.Length > 0)
            {
                List<Vector3> tmp = new List<Vector3>(arr.Length);
                foreach (var t in arr) { if (t != null) tmp.Add(t.position); }
                arrPositions = tmp.ToArray();
            }
            if (arrPositions == null && idlePointsDef != null && idlePointsDef.Count > 0)
            {
                List<Vector3> tmp = new List<Vector3>(idlePointsDef.Count);
                foreach (var d in idlePointsDef) tmp.Add(d.Position);
                arrPositions = tmp.ToArray();
            }
 
            PropertyIndex.Register(instance, name, firstPosForRegister, arrPositions);
        }

        return retryNeeded;
    }

    /// <summary>
    /// Runs the retries that are due and reschedules them. It does nothing when the queue is empty
    /// and drops the whole queue once authoring or visualization is off. Time.realtimeSinceStartup
    /// keeps the schedule independent of Time.timeScale.
    /// </summary>
    internal static void UpdatePendingMarkerRefreshes()
    {
        if (_pendingMarkerRefreshes.Count == 0) return;
        if (MoreWorkersPreferences.AuthoringMode?.Value != true ||
            !MoreWorkersPreferences.VisualizeIdlePointsEffective)
        {
            _pendingMarkerRefreshes.Clear();
            return;
        }

        float now = Time.realtimeSinceStartup;
        // Keys are copied because entries are removed inside the loop, which would break
        // enumeration of the dictionary itself.
        List<string> names = new List<string>(_pendingMarkerRefreshes.Keys);
        for (int i = 0; i < names.Count; i++)
        {
            string name = names[i];
            if (!_pendingMarkerRefreshes.TryGetValue(name, out PendingMarkerRefresh pending)) continue;
            if (now < pending.NextAttemptAt) continue;
            // Unity's == reports a destroyed Component as null, so a property whose object is gone
            // leaves the queue without another attempt.
            if (pending.Instance is Component comp && comp == null)
            {
                _pendingMarkerRefreshes.Remove(name);
                continue;
            }

            bool retryNeeded;
            // An exception counts as still needing a retry, so a failing draw also runs out by
            // attempt count or deadline.
            try { retryNeeded = DrawForInstanceCore(pending.Instance, pending.Type, name); }
            catch { retryNeeded = true; }
            pending.Attempts++;
            // The entry ends when the draw succeeded, after the fourth attempt, or once the
            // deadline has passed at attempt time.
            if (!retryNeeded || pending.Attempts >= MaxNavMeshRetryAttempts || now >= pending.DeadlineAt)
            {
                _pendingMarkerRefreshes.Remove(name);
                continue;
            }

            // Attempts has already been incremented: 1 gives 2 s, 2 gives 4 s, and 3 would give 8
            // s but is capped at 4 s.
            float delay = Math.Min(4f, (float)Math.Pow(2, pending.Attempts));
            pending.NextAttemptAt = now + delay;
        }
    }

    /// <summary>
    /// Keeps the queue in step with the latest draw. Success removes the entry. Failure adds an
    /// entry, or updates an existing entry's instance and type while leaving its schedule as it
    /// was.
    /// </summary>
    private static void UpdatePendingMarkerRefresh(object instance, Type type, string name, bool retryNeeded)
    {
        // Blank names of any kind share the "(unknown)" key.
        string key = string.IsNullOrWhiteSpace(name) ? "(unknown)" : name;
        if (!retryNeeded)
        {
            _pendingMarkerRefreshes.Remove(key);
            return;
        }

        float now = Time.realtimeSinceStartup;
        if (_pendingMarkerRefreshes.TryGetValue(key, out PendingMarkerRefresh pending))
        {
            pending.Instance = instance;
            pending.Type = type;
            // Repeated rebuilds must not starve pending NavMesh retry attempts.
            if (pending.DeadlineAt <= now)
            {
                pending.Attempts = 0;
                pending.NextAttemptAt = now + InitialNavMeshRetryDelaySeconds;
                pending.DeadlineAt = now + NavMeshRetryTimeoutSeconds;
            }
            return;
        }

        _pendingMarkerRefreshes[key] = new PendingMarkerRefresh(instance, type, now);
    }

    /// <summary>
    /// Draws a property known only by name from its manual definitions, numbered in list order. It
    /// neither queues a retry nor registers with PropertyIndex, and with snapping off every point
    /// is red.
    /// </summary>
    private static void DrawForNameOnly(string propertyName, Vector3[] existingPoints)
    {
        var authoringMode = MoreWorkersPreferences.AuthoringMode;
        if (authoringMode == null || !authoringMode.Value) return;
        if (!MoreWorkersPreferences.VisualizeIdlePointsEffective) return;
 
        EnsureMaterials();
        // A string is never a Component, so the parent is always the child of the global root
        // named after the property.
        Transform parent = GetOrCreateParent(propertyName, propertyName);
 
        for (int i = parent.childCount - 1; i >= 0; i--) UnityEngine.Object.Destroy(parent.GetChild(i).gameObject);
 
        List<ManualIdlePoints.IdlePointWorld> def = ManualIdlePoints.GetForProperty(propertyName);
        int idx = 0;
        if (def != null)
        {
            foreach (var d in def)
            {
                Vector3 wp = d.Position;
                bool onNav = false;
                if (MoreWorkersPreferences.SnapToGroundEffective)
                {
                    wp = SnapToGroundPosition(wp, out onNav);
                }
                Material mat = onNav ? _matManualOk : _matManualBad;
                if (mat != null)
                    MakeMarker(parent, wp + Vector3.up * 0.05f, Quaternion.Euler(0f, d.Rotation.eulerAngles.y, 0f), mat);
                if (MoreWorkersPreferences.ShowIndexLabelsEffective)
                {
                    Color idxColor = onNav ? ManualOkColor : ManualBadColor;
                    MakeLabel(parent, wp + Vector3.up * 0.35f, idx, idxColor);
                }
                idx++;
            }
        }
    }
 
    /// <summary>
    /// Scans every Transform in the loaded scenes, inactive ones included, and draws any component
    /// whose type has both a PropertyName and an EmployeeIdlePoints member, as property or field.
    /// Names already in drawnNames are skipped and new names are added. A failure of the scan
    /// itself ends it quietly and returns the count reached so far.
    /// </summary>
    private static int ProbeSceneAndDraw(HashSet<string> drawnNames)
    {
        int drawn = 0;
        try
        {
            Transform[] all = UnityEngine.Object.FindObjectsOfType<Transform>(true);
            foreach (var t in all)
            {
                if (t == null) continue;
                Component[] comps;
                try { comps = t.GetComponents<Component>(); }
                catch { continue; }
 
                for (int i = 0; i < comps.Length; i++)
                {
                    var c = comps[i];
                    // Unity returns null entries for components whose script is missing.
                    if (c == null) continue;
 
                    Type ctype = c.GetType();
 
                    var propPi = ctype.GetProperty("PropertyName", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    var propFi = ctype.GetField("PropertyName", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    if (propPi == null && propFi == null) continue;
 
 
                    var idlePointsPi = ctype.GetProperty("EmployeeIdlePoints", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    var idlePointsFi = ctype.GetField("EmployeeIdlePoints", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    if (idlePointsPi == null && idlePointsFi == null) continue;
 
                    string nm = SafeGet<string>(c, ctype, "PropertyName");
                    if (!string.IsNullOrWhiteSpace(nm) && drawnNames.Contains(nm)) continue;
 
                    DrawForInstance(c, ctype);
                    if (!string.IsNullOrWhiteSpace(nm)) drawnNames.Add(nm);
                    drawn++;
                }
            }
        }
        catch { }
        return drawn;
    }
 
    /// <summary>
    /// Compares squared distances to avoid square roots: 0.08 m becomes 0.0064, so a point 0.05 m
    /// away (0.0025) is near and one 0.1 m away (0.01) is not. An empty list is never near.
    /// </summary>
    private static bool IsNearAny(Vector3 pos, List<Vector3> list, float epsilon)
    {
        float e2 = epsilon * epsilon;
        for (int i = 0; i < list.Count; i++)
        {
            if ((list[i] - pos).sqrMagnitude <= e2) return true;
        }
        return false;
    }
 
    /// <summary>
    /// Components get a child root of their own. Other instances get an object named after the
    /// property under the global root, found again on the next call so the caller clears its old
    /// children.
    /// </summary>
    private static Transform GetOrCreateParent(object instance, string propertyName)
    {
        Transform local = GetLocalRoot(instance);
        if (local != null) return local;
 
        // GameObject.Find returns only active objects. The property child is looked up by exact
        // name directly under the root. SetParent with false places a new child at the root's
        // origin.
        GameObject global = GameObject.Find(GlobalRootName) ?? new GameObject(GlobalRootName);
        Transform t = global.transform.Find(propertyName) ?? new GameObject(propertyName).transform;
        t.SetParent(global.transform, false);
        return t;
    }
 
    /// <summary>
    /// Returns null for non-Components. Transform.Find with a plain name checks direct children
    /// only, so an existing root is reused. Otherwise a new root is created at zero local offset
    /// and follows the component as it moves.
    /// </summary>
    private static Transform GetLocalRoot(object instance)
    {
        var comp = instance as Component;
        if (comp == null) return null;
 
        Transform t = comp.transform.Find(LocalRootName);
        if (t == null)
        {
            GameObject go = new GameObject(LocalRootName);
            go.transform.SetParent(comp.transform, false);
            t = go.transform;
        }
        return t;
    }
 
    /// <summary>
    /// Unity's default cylinder is 1 unit wide and 2 tall, so this scale gives a marker 0.2 m
    /// across and 0.3 m high. World position and rotation are set after parenting, so the parent's
    /// transform does not shift them.
    /// </summary>
    private static void MakeMarker(Transform parent, Vector3 pos, Quaternion rot, Material mat)
    {
        GameObject m = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
        m.transform.SetParent(parent, false);
        m.transform.position = pos;
        m.transform.rotation = rot;
        m.transform.localScale = new Vector3(0.2f, 0.15f, 0.2f);
        Renderer r = m.GetComponent<Renderer>();
        if (r != null) r.material = mat;
        // A disabled collider keeps the marker out of physics queries, including the downward
        // raycast in SnapToGroundPosition.
        Collider col = m.GetComponent<Collider>();
        if (col != null) col.enabled = false;
    }
 
    /// <summary>
    /// Adds a TextMeshPro number named after its index at the given world position. Any failure is
    /// swallowed, so markers still draw without labels.
    /// </summary>
    private static void MakeLabel(Transform parent, Vector3 pos, int index, Color color)
    {
        try
        {
            GameObject go = new GameObject("idx_" + index);
            go.transform.SetParent(parent, false);
            go.transform.position = pos;
            go.transform.localScale = new Vector3(0.2f, 0.2f, 0.2f);
            var tmp = go.AddComponent<TMPro.TextMeshPro>();
            tmp.text = index.ToString();
            tmp.alignment = TMPro.TextAlignmentOptions.Center;
            tmp.color = color;
            tmp.textWrappingMode = TMPro.TextWrappingModes.NoWrap;
            tmp.fontSize = 5f;
        }
        catch { }
    }
 
    /// <summary>
    /// Prefers the nearest NavMesh point within the snap radius (at least 0.1 m), and only that
    /// case sets onNav. Failing that, a ray cast from 2 m above the point travels 10 m down,
    /// reaching 8 m below it, and the result lands 0.02 m above the hit. With no hit, the point is
    /// lifted 0.02 m. An exception returns the input unchanged with onNav false.
    /// </summary>
    private static Vector3 SnapToGroundPosition(Vector3 pos, out bool onNav)
    {
        onNav = false;
        try
        {
            float radius = Math.Max(0.1f, MoreWorkersPreferences.SnapRadiusMetersEffective);
            if (NavMesh.SamplePosition(pos, out NavMeshHit hit, radius, NavMesh.AllAreas))
            {
                onNav = true;
                return hit.position;
            }
 
            // The mask ~0 includes every layer, and triggers are ignored so that trigger volumes
            // do not count as ground.
            if (Physics.Raycast(new Ray(pos + Vector3.up * 2f, Vector3.down), out RaycastHit info, 10f, ~0, QueryTriggerInteraction.Ignore))
            {
                return info.point + Vector3.up * 0.02f;
            }
 
            return new Vector3(pos.x, pos.y + 0.02f, pos.z);
        }
        catch { return pos; }
    }
 
    /// <summary>
    /// Reads an instance property, then an instance field, public or not, by name. A missing
    /// member, a value of another type (null included) or any exception gives default, which is
    /// null for string.
    /// </summary>
    private static T SafeGet<T>(object instance, Type type, string name)
    {
        try
        {
            var pi = type.GetProperty(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (pi != null)
            {
                var v = pi.GetValue(instance, null);
                return v is T ? (T)v : default;
            }
            var fi = type.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (fi != null)
            {
                var v = fi.GetValue(instance);
                return v is T ? (T)v : default;
            }
        }
        catch { }
        return default;
    }
 
    /// <summary>
    /// Reads a static collection named Properties or OwnedProperties, fields before properties, and
    /// yields its non-null items. Being an iterator, it does the reflection only when enumeration
    /// starts; a value that is not enumerable yields nothing.
    /// </summary>
    private static IEnumerable<object> EnumerateProperties(Type type)
    {
        object propsVal = null;
        var flags = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        var fi = type.GetField("Properties", flags) ?? type.GetField("OwnedProperties", flags);
        if (fi != null) propsVal = fi.GetValue(null);
        if (propsVal == null)
        {
            var pi = type.GetProperty("Properties", flags) ?? type.GetProperty("OwnedProperties", flags);
            if (pi != null) propsVal = pi.GetValue(null, null);
        }
        var enumerable = propsVal as System.Collections.IEnumerable;
        if (enumerable == null) yield break;
        foreach (var p in enumerable)
        {
            if (p == null) continue;
            yield return p;
        }
    }
 
    /// <summary>
    /// The two full names are tried in this order, and the first match wins.
    /// </summary>
    private static Type ResolvePropertyType()
    {
        return FindTypeByNames(
            "ScheduleOne.Property.Property",
            "Il2CppScheduleOne.Property.Property");
    }
 
    /// <summary>
    /// Type.GetType with a name that has no assembly part searches only the calling assembly and
    /// mscorlib, so every loaded assembly is then searched name by name. The first match wins, and
    /// any exception gives null.
    /// </summary>
    private static Type FindTypeByNames(params string[] names)
    {
        try
        {
            foreach (var n in names)
            {
                var t = Type.GetType(n, throwOnError: false);
                if (t != null) return t;
            }
 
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

    /// <summary>
    /// Unity's == treats a destroyed Material as null, so EnsureMaterials recreates a material
    /// destroyed elsewhere.
    /// </summary>
    internal static bool IsMissing(Material material)
    {
        return material == null;
    }
}
