/*
 * Lets a developer add, remove, select and move employee idle points for game properties with
 * hotkeys, and does nothing unless authoring mode is on. On each call, OnUpdate reads the hotkeys.
 * A capture saves the reference transform's position and flattened yaw to ManualIdlePoints and
 * also adds a matching transform to the property's live EmployeeIdlePoints array, which is reached
 * by reflection. A remove pops the last saved point and deletes the last live transform whose
 * GameObject name contains "MW_MANUAL", the tag that marks authoring-created points. Shift+F8
 * records a selected manual or existing point in static fields, F8 moves it, and OnSceneLoaded
 * resets those fields. OnGUI draws a HUD showing the selected property, the current pose and the
 * point counts.
 */
using Il2CppFishNet;
using MelonLoader;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.AI;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace Alviria.S1.MoreWorkers
{
    // Developer authoring tools to capture and manage idle points in-world.
    // Controls (configurable via preferences):
    // - F9 (Capture): adds one idle point for the nearest property, anchored at camera/player.
    //   In-game, pressing this multiple times along a counter/table will add multiple points.
    // - F10 (Reload): reloads points.json and rebuilds debug markers.
    // - F11 (Remove): removes the last manual idle point of the nearest property.
    // - Shift + F8: select an existing idle point (nearest) to edit.
    // - F8 (with selection): move selected idle point to current position and yaw.
    internal static class AuthoringTools
    {
        // Currently selected property, cached between presses. Cleared at scene load so
        // capture re-derives the nearest property to the player in the new scene.
        private static object _selectedInstance;
        /// <summary>
        /// Property name used as the key into ManualIdlePoints and for name lookups. Null or
        /// whitespace means nothing is selected, and EnsureSelectionFromNearest returns early
        /// whenever it is set, so callers null it first to force the nearest property to be chosen
        /// again.
        /// </summary>
        private static string _selectedName;

        // Idle point selection state (existing scene point or manual point).
        private static string _selectedExistingProperty;
        /// <summary>
        /// Property that owns the selected manual point. It is paired with the two manual indices
        /// below, and all three are set or cleared together by selection and by a completed move.
        /// </summary>
        private static string _selectedManualProperty;
        /// <summary>
        /// Index into the property's live EmployeeIdlePoints array of the selected untagged point.
        /// It also keys the override that UpsertExistingOverride stores. -1 means no existing point
        /// is selected.
        /// </summary>
        private static int _selectedExistingIndex = -1;
        /// <summary>
        /// Index into the ManualIdlePoints list of the selected property. It differs from the live
        /// array index because the live array also holds the scene's own points.
        /// </summary>
        private static int _selectedManualIndex = -1;
        /// <summary>
        /// Index into the live EmployeeIdlePoints array of the tagged transform matched to the
        /// selected manual point. It is used to move that transform live and to skip it in the
        /// too-close check.
        /// </summary>
        private static int _selectedManualIdleIndex = -1;

        // Cached backing texture + style for the opaque overlay background, built once and
        // reused every frame. If building the texture ever fails, the overlay is simply
        // drawn without a backdrop -- drawing never throws.
        private static Texture2D _bgTex;            // backing 1x1 texture for the overlay background
        private static GUIStyle _bgStyle;           // style that paints _bgTex (created once)
        private static bool _backgroundFailureLogged; // gate so a failing texture creation warns once

        // Called from MoreWorkersMod.OnSceneWasLoaded so selection re-derives in-scene after travel.
        internal static void OnSceneLoaded()
        {
            // Every index here points into arrays of the scene that was just left, so all seven
            // fields are cleared. A stale index could otherwise move or override the wrong
            // transform in the new scene.
            _selectedInstance = null;
            _selectedName = null;
            _selectedExistingIndex = -1;
            _selectedExistingProperty = null;
            _selectedManualIndex = -1;
            _selectedManualProperty = null;
            _selectedManualIdleIndex = -1;
        }

        /// <summary>
        /// Minimum spacing between idle points. Callers square it (0.25 × 0.25 = 0.0625) and
        /// compare against sqrMagnitude, which avoids a square root. A gap of exactly 0.25 m counts
        /// as too close.
        /// </summary>
        private const float MinManualIdleDistanceMeters = 0.25f;

        /// <summary>
        /// Handles capture, reload, remove, then select/move, in that order. Any branch that
        /// returns (a client-only refusal, a failed selection or a Shift+F8 select) ends the call,
        /// so later keys pressed in the same frame are not handled until they are pressed again.
        /// </summary>
        internal static void OnUpdate()
        {
            // Authoring is a developer workflow, not a player feature: only act when explicitly enabled.
            if (MoreWorkersPreferences.AuthoringMode?.Value != true) return;

            // The hotkey gate is a separate preference from authoring mode. With authoring on and
            // hotkeys off, the HUD still draws but no key does anything.
            if (MoreWorkersPreferences.EnableHotkeysEffective)
            {
                // Resolve each configured hotkey with a safe default (F9 capture / F10 reload / F11 remove).
                var capKey = MoreWorkersPreferences.CaptureKey?.Value ?? KeyCode.F9;
                var reloadKey = MoreWorkersPreferences.ReloadKey?.Value ?? KeyCode.F10;
                var removeKey = MoreWorkersPreferences.RemoveKey?.Value ?? KeyCode.F11;

                // GetKeyDown is true only in the frame the key goes down, so holding the key
                // captures one point, not one per frame.
                if (Input.GetKeyDown(capKey))
                {
                    // A pure client does not own points.json. The check runs before any selection
                    // or store change, so a refused capture leaves all state untouched.
                    if (IsClientOnly())
                    {
                        Log.Msg("Authoring is host-only in multiplayer; ask the host to add idle points.");
                        try { MoreWorkersSms.NotifyHostOnlyAuthoring(); } catch { /* best-effort */ }
                        return;
                    }
                    // Re-derive selection from scratch on each capture so the target property is
                    // always the one nearest the local player, regardless of old selection state.
                    _selectedInstance = null;
                    _selectedName = null;
                    if (!EnsureSelectionFromNearest()) { Log.Msg("No properties available for capture."); return; }

                    // Anchor point/yaw from the reference transform.
                    Transform t = GetRefTransform();
                    if (t == null) { Log.Msg("Capture failed: no camera/player."); return; }
                    Vector3 pos = t.position;
                    // The forward vector is flattened to the horizontal plane so only heading is
                    // kept. When looking straight up or down the flattened vector is near zero, so
                    // it falls back to world forward, which gives a yaw of 0.
                    Vector3 f = t.forward; f.y = 0f; if (f.sqrMagnitude < 1e-6f) f = Vector3.forward;
                    // Atan2(x, z) measures yaw clockwise from +Z. Facing (1,0,0) gives Atan2(1,0)
                    // = 90°, and facing (0,0,-1) gives Atan2(0,-1) = 180°.
                    float yaw = Mathf.Atan2(f.x, f.z) * Mathf.Rad2Deg;
                    if (MoreWorkersPreferences.SnapToGroundEffective)
                    {
                        // The sample starts half a metre below the reference position. The hit
                        // flag from SnapToGroundPosition is discarded, so a navmesh miss quietly
                        // falls back to the raycast or nudge result.
                        pos = SnapToGroundPosition(pos - Vector3.up * 0.5f, out _);
                    }
                    // EnsureSelectionFromNearest can set a name with a null instance when an index
                    // entry's Instance is not a Component, so the instance is looked up by name
                    // instead.
                    var selectedInstance = _selectedInstance ?? TryResolveInstanceByName(_selectedName);
                    // The spacing test covers every live transform, tagged or not. When no
                    // instance can be resolved, the test is skipped and the point is saved anyway.
                    if (selectedInstance != null && HasIdleWithinDistance(selectedInstance, pos, MinManualIdleDistanceMeters * MinManualIdleDistanceMeters))
                    {
                        Log.Msg($"Cannot add idle point: too close (<{MinManualIdleDistanceMeters:F1}m) to an existing idle point for '{_selectedName}'.");
                        try { MoreWorkersSms.NotifyIdlePointTooClose(_selectedName); } catch { /* best-effort */ }
                        return;
                    }

                    // Append manual point for this property name (normal capture)
                    if (ManualIdlePoints.AppendPoint(_selectedName, pos, yaw))
                    {
                        Log.Msg($"Captured point -> '{_selectedName}'.");

                        // Live-add the same point so you can use it without scene travel
                        try { TryAppendLivePoint(_selectedInstance ?? TryResolveInstanceByName(_selectedName), pos, yaw); } catch { /* scene may not be ready */ }

                        // Refresh debug markers and rebalance live counts
                        DebugMarkers.RebuildAll();
                        // Runs after the live array has grown, so the capacity recalculation can
                        // see the added idle point in this scene.
                        try { PropertyPatches.ReapplyCapacityForAll(); } catch { /* best-effort */ }

                        // Multiplayer: push an idle update so the live property rebuilds and
                        // clients see the new point.
                        try { MoreWorkersNet.NotifyHostPropertyChanged(_selectedInstance ?? TryResolveInstanceByName(_selectedName), _selectedName); } catch { /* best-effort */ }
                    }
                    else
                    {
                        Log.Msg($"Failed to append point for '{_selectedName}'.");
                    }
                }

                if (Input.GetKeyDown(reloadKey))
                {
                    if (IsClientOnly())
                    {
                        Log.Msg("Authoring reload is host-only in multiplayer; ask the host to refresh idle points.");
                        try { MoreWorkersSms.NotifyHostOnlyAuthoring(); } catch { /* best-effort */ }
                        return;
                    }
                    // The store is reloaded before the markers are rebuilt so the markers reflect
                    // the file as it now is, not the old in-memory points.
                    ManualIdlePoints.Reload();
                    DebugMarkers.RebuildAll();
                    // Re-select nearest for consistency with the reloaded point store.
                    _selectedInstance = null;
                    _selectedName = null;
                    // A failure here leaves the selection empty, and the HUD then shows "(None)"
                    // until the next capture, remove or select sets a property again.
                    try { EnsureSelectionFromNearest(); } catch { /* ignore */ }
                    Log.Msg("Reloaded points.json and rebuilt markers.");

                    // Multiplayer: reload is a host-only authoring action (points.json is the
                    // host's file). Notify connected clients so they refresh their live idle
                    // points instead of diverging from the host.
                    try { MoreWorkersNet.NotifyHostAllChanged(); } catch { /* best-effort */ }
                }

                if (Input.GetKeyDown(removeKey))
                {
                    if (IsClientOnly())
                    {
                        Log.Msg("Authoring is host-only in multiplayer; ask the host to remove idle points.");
                        try { MoreWorkersSms.NotifyHostOnlyAuthoring(); } catch { /* best-effort */ }
                        return;
                    }
                    // Clearing first makes remove act on the property nearest the player now, not
                    // on whatever was selected before.
                    _selectedInstance = null;
                    _selectedName = null;
                    if (!EnsureSelectionFromNearest()) { Log.Msg("No properties available for remove."); return; }
                    if (string.IsNullOrWhiteSpace(_selectedName)) return;

                    var propName = _selectedName;
                    // This resolves the same way as capture. Unlike capture, a live instance is
                    // required here because removal edits the live array and checks employee
                    // assignments.
                    var instance = _selectedInstance ?? TryResolveInstanceByName(propName);
                    if (instance == null)
                    {
                        Log.Msg($"Unable to resolve property instance for '{propName}'. Cannot remove idle point live.");
                        return;
                    }
                    // On a false result (nothing to remove, point in use, store write failed)
                    // markers, capacity and network are left alone, since nothing changed.
                    if (TryRemoveLastManualIdlePointLive(propName, instance))
                    {
                        DebugMarkers.RebuildAll();
                        try { PropertyPatches.ReapplyCapacityForAll(); } catch { /* best-effort */ }

                        // Multiplayer: a host-only authoring action. Push an idle update to
                        // connected clients (best-effort).
                        try { MoreWorkersNet.NotifyHostPropertyChanged(instance, propName); } catch { /* best-effort */ }
                    }
                }

                // Selection keys (only when authoring is on)
                var overrideKey = MoreWorkersPreferences.OverrideExistingKey?.Value ?? KeyCode.F8;
                // Shift is read with GetKey, not GetKeyDown, so it only needs to be held while the
                // F8-equivalent key goes down.
                bool shiftHeld = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);

                // The same key both selects and moves: with Shift held it selects and returns,
                // without Shift it moves whatever was selected last.
                if (Input.GetKeyDown(overrideKey))
                {
                    if (shiftHeld)
                    {
                        TrySelectIdlePoint();
                        return;
                    }

                    TryMoveSelectedIdlePoint();
                }

            }
        }

        /// <summary>
        /// Builds four text lines each time it is called and draws them over a tinted box. Both
        /// authoring mode and the overlay preference must be on, and a main camera must exist.
        /// </summary>
        internal static void OnGUI()
        {
            // Overlay HUD is tied to authoring; hide it otherwise.
            if (MoreWorkersPreferences.AuthoringMode?.Value != true) return;
            if (!MoreWorkersPreferences.ShowOverlayHUDEffective) return;

            Camera cam = Camera.main;
            if (cam == null) return;
            // The styles are built from the current skin on each call. The shadow style copies the
            // text style but uses 60% black, so the two differ only in colour.
            GUIStyle style = new GUIStyle(GUI.skin.label);
            style.fontSize = 20;
            style.normal.textColor = Color.white;
            GUIStyle shadow = new GUIStyle(style);
            shadow.normal.textColor = new Color(0f, 0f, 0f, 0.6f);
            var selectedLabel = _selectedName ?? "(None)";
            Vector3 p = cam.transform.position;
            // Normalizing is optional for Atan2, which only needs the ratio of x to z. The guard
            // avoids normalizing a zero vector when looking straight down.
            Vector3 f = cam.transform.forward; f.y = 0f; if (f.sqrMagnitude > 1e-6f) f.Normalize();
            float pYaw = Mathf.Atan2(f.x, f.z) * Mathf.Rad2Deg;
            var snapLabel = MoreWorkersPreferences.SnapToGroundEffective ? "On" : "Off";

            // Compute next idle index hint (existing + manual points)
            var nextIdle = 0;
            var rawExisting = 0;
            var rawManual = 0;
            // Without a selected property both counts stay 0, so the hint reads "Next idx: 0
            // (existing 0 + manual 0)".
            if (!string.IsNullOrWhiteSpace(_selectedName))
            {
                rawManual = ManualIdlePoints.GetForProperty(_selectedName)?.Count ?? 0;
                if (_selectedInstance != null)
                {
                    // Tagged transforms are left out of the existing count so each captured point
                    // is counted once, from the store. For example, an array of 5 with 2 tagged,
                    // plus 2 stored points, gives existing 3 + manual 2 = next 5.
                    rawExisting = GetExistingIdleCountFiltered(_selectedInstance, _selectedName);
                }
                else
                {
                    var inst = TryResolveInstanceByName(_selectedName);
                    if (inst != null) rawExisting = GetExistingIdleCountFiltered(inst, _selectedName);
                }
            }
            nextIdle = rawExisting + rawManual;

            var editSuffix = string.Empty;
            // A manual selection wins over an existing one in the suffix. Either suffix only shows
            // when the selection belongs to the property currently shown, compared with
            // case-sensitive ordinal equality.
            if (_selectedManualIndex >= 0 && !string.IsNullOrWhiteSpace(_selectedManualProperty) && string.Equals(_selectedManualProperty, _selectedName, StringComparison.Ordinal))
            {
                editSuffix = $" | Editing manual #{_selectedManualIndex}";
            }
            else if (_selectedExistingIndex >= 0 && !string.IsNullOrWhiteSpace(_selectedExistingProperty) && string.Equals(_selectedExistingProperty, _selectedName, StringComparison.Ordinal))
            {
                editSuffix = $" | Editing existing #{_selectedExistingIndex}";
            }
            var l1 = "Authoring ON | Property: " + selectedLabel;
            // Position is shown to two decimals and yaw to one decimal, matching the values that
            // capture would save before any ground snap.
            var l2 = $"Pos: {p.x:F2}, {p.y:F2}, {p.z:F2} | Yaw: {pYaw:F1}° | Snap: {snapLabel}";
            var l3 = $"Next idx: {nextIdle} (existing {rawExisting} + manual {rawManual}){editSuffix}";
            var keyCap = MoreWorkersPreferences.CaptureKey?.Value ?? KeyCode.F9;
            var keyReload = MoreWorkersPreferences.ReloadKey?.Value ?? KeyCode.F10;
            var keyRemove = MoreWorkersPreferences.RemoveKey?.Value ?? KeyCode.F11;
            var l4 = $"[{keyCap}] Capture  [{keyReload}] Reload  [{keyRemove}] Remove";
            // Absolute layout for overlay
            float x = 10f;
            // The overlay top is at least 80 px and at least 40 px below the safe area's top edge.
            // For example, with safeArea.yMin = 60, y = max(80, 100) = 100.
            float y = Mathf.Max(80f, Screen.safeArea.yMin + 40f);
            // With fontSize 20 each row is 26 px tall, so four rows take 104 px before padding.
            float lineH = style.fontSize + 6f;
            string[] lines = new[] { l1, l2, l3, l4 };
            // Auto-size background to the widest line so long selection paths don't overflow.
            float maxWidth = 0f;
            for (int i = 0; i < lines.Length; i++)
            {
                Vector2 sz = style.CalcSize(new GUIContent(lines[i]));
                if (sz.x > maxWidth) maxWidth = sz.x;
            }
            // The usable width is the safe area's right edge minus the 10 px left margin and a 10
            // px right margin, but never less than 100 px, even on very narrow screens.
            float maxAvailW = Mathf.Max(100f, Screen.safeArea.xMax - x - 10f);
            // The widest line gets 2 px of slack and is then capped. For example, a 402 px line on
            // a 1920 px safe area stays 404, while on a 300 px area it becomes 280.
            maxWidth = Mathf.Min(maxWidth + 2f, maxAvailW);
            float pad = 6f;
            // The box extends 6 px beyond the text on each side. With maxWidth 404 it is 416 × 116
            // px (26 × 4 + 12), placed at (4, y − 6).
            Rect boxR = new Rect(x - pad, y - pad, maxWidth + pad * 2f, lineH * lines.Length + pad * 2f);

            // Save and set GUI state safely
            Color prevColor = GUI.color;
            // GUI.color is global IMGUI state. Restoring it in finally stops the overlay's white
            // from tinting GUI drawn by other code after this call, even if a label throws.
            try
            {
                // The background is drawn before the labels so that the text is painted on top of
                // it.
                DrawOpaqueBackground(boxR, new Color(0f, 0f, 0f, 0.6f));

                // Ensure foreground color is opaque
                GUI.color = Color.white;

                // Draw overlay labels line by line with explicit shadow
                DrawShadowedLabel(new Rect(x, y, maxWidth, lineH), l1, style, shadow); y += lineH;
                DrawShadowedLabel(new Rect(x, y, maxWidth, lineH), l2, style, shadow); y += lineH;
                DrawShadowedLabel(new Rect(x, y, maxWidth, lineH), l3, style, shadow); y += lineH;
                DrawShadowedLabel(new Rect(x, y, maxWidth, lineH), l4, style, shadow);
            }
            finally
            {
                GUI.color = prevColor;
            }
        }

        /// <summary>
        /// The shadow copy is drawn first, 1 px right and down, and the main text is then drawn
        /// over it, leaving a thin dark edge at the bottom right.
        /// </summary>
        private static void DrawShadowedLabel(Rect r, string text, GUIStyle style, GUIStyle shadow)
        {
            Rect shadowRect = r;
            shadowRect.x += 1f;
            shadowRect.y += 1f;
            GUI.Label(shadowRect, text, shadow);
            GUI.Label(r, text, style);
        }

        // Draws a simple opaque rectangle behind the HUD using a cached 1x1 texture.
        // The texture and style are built once (lazily on first use) and reused every frame.
        // Any failure building the texture is caught: the overlay is drawn without a backdrop,
        // and a one-time warning is logged rather than throwing out of OnGUI.
        // GUI.color is always restored in the finally block.
        private static void DrawOpaqueBackground(Rect r, Color color)
        {
            // GUI.color is changed to tint the box, so it is saved here and restored in finally on
            // both success and failure.
            Color prevColor = GUI.color;
            try
            {
                // The texture is a single white pixel, so the fill colour comes entirely from
                // GUI.color. The 60% black passed in becomes the visible backdrop.
                if (_bgTex == null)
                {
                    _bgTex = new Texture2D(1, 1, TextureFormat.RGBA32, false);
                    _bgTex.SetPixel(0, 0, Color.white);
                    _bgTex.Apply();
                }
                if (_bgStyle == null)
                {
                    _bgStyle = new GUIStyle(GUI.skin.label);
                }
                // The background is assigned on every call, which keeps the style pointed at the
                // cached texture even when the style was built earlier.
                _bgStyle.normal.background = _bgTex;

                GUI.color = color;
                // An empty label with this style paints only the stretched background texture
                // inside the rectangle.
                GUI.Label(r, string.Empty, _bgStyle);
            }
            catch (Exception ex) { if (!_backgroundFailureLogged) { _backgroundFailureLogged = true; Log.Warning("Authoring overlay background could not be drawn: " + ex.GetType().Name + ": " + ex.Message); } }
            finally
            {
                GUI.color = prevColor;
            }
        }

        /// <summary>
        /// Routes F8 to one of two move paths. A manual selection is checked first, so when both
        /// selection kinds are set the manual point is moved. With neither set, only a hint is
        /// logged.
        /// </summary>
        private static void TryMoveSelectedIdlePoint()
        {
            try
            {
                if (MoreWorkersPreferences.AuthoringMode?.Value != true) return;
                if (IsClientOnly())
                {
                    Log.Msg("Authoring is host-only in multiplayer; ask the host to move idle points.");
                    try { MoreWorkersSms.NotifyHostOnlyAuthoring(); } catch { /* best-effort */ }
                    return;
                }

                // If we have a selected manual idle point, prefer moving that.
                // Otherwise, if an existing idle point is selected, move that.
                if (_selectedManualIndex >= 0 && !string.IsNullOrWhiteSpace(_selectedManualProperty))
                {
                    TryMoveSelectedManualIdlePoint();
                    return;
                }

                if (_selectedExistingIndex >= 0 && !string.IsNullOrWhiteSpace(_selectedExistingProperty))
                {
                    TryMoveSelectedExistingIdlePoint();
                    return;
                }

                Log.Msg("No idle point selected. Use Shift+F8 to select one first.");
            }
            catch { /* swallow */ }
        }

        /// <summary>
        /// Adds one transform at pos/yaw to the property's live EmployeeIdlePoints, which is read
        /// as a property and, if no such property exists, as a field. Any exception is swallowed,
        /// so the caller cannot tell whether a point was added.
        /// </summary>
        private static void TryAppendLivePoint(object instanceObj, Vector3 pos, float yaw)
        {
            if (instanceObj == null) return;

            try
            {
                var t = instanceObj.GetType();
                var flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                var propInfo = t.GetProperty("EmployeeIdlePoints", flags);
                var fldInfo = propInfo == null ? t.GetField("EmployeeIdlePoints", flags) : null;

                // The "as" cast gives null for a missing member or a value of another type, and
                // null is handled the same as an empty array below.
                var arr = (propInfo != null ? propInfo.GetValue(instanceObj, null) : fldInfo?.GetValue(instanceObj)) as Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<UnityEngine.Transform>;

                // With no live points there is nothing to clone, so a bare GameObject is created
                // as a child of the property. SetParent with worldPositionStays false is followed
                // by setting the world position and rotation directly, so the final pose matches
                // the capture.
                if (arr == null || arr.Length == 0)
                {
                    var propComponent = instanceObj as UnityEngine.Component;
                    if (propComponent == null) return;
                    var rot = Quaternion.Euler(0f, yaw, 0f);

                    // Create an idle marker under the property so there is a transform to use.
                    var go = new GameObject("EmployeeIdlePoint_0");
                    var newTr = go.transform;
                    newTr.SetParent(propComponent.transform, false);
                    newTr.position = pos;
                    newTr.rotation = rot;

                    try
                    {
                        // The tag is placed in the name because the selection, counting and
                        // removal code all detect authoring points by "MW_MANUAL" appearing in the
                        // GameObject name.
                        if (newTr.gameObject != null)
                            newTr.gameObject.name = "EmployeeIdlePoint_0 (MW_MANUAL)";
                    }
                    catch { }

                    // Replace array with the newly created point
                    var newArr = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<UnityEngine.Transform>(1);
                    newArr[0] = newTr;
                    if (propInfo != null) propInfo.SetValue(instanceObj, newArr, null);
                    else fldInfo.SetValue(instanceObj, newArr);
                    return;
                }

                // Clone the first existing non-null idle point so the cloned transform exists,
                // but refuse the operation if it would be within a minimum distance of an existing point.
                Transform template = null;
                // The first non-null entry becomes the clone template. An array made only of null
                // entries ends the method at the next check.
                for (int i = 0; i < arr.Length; i++)
                {
                    var candidate = arr[i];
                    if (candidate != null)
                    {
                        template = candidate;
                        break;
                    }
                }
                if (template == null) return;

                // Prevent creating points that are "too close" to existing ones.
                float minSqr = MinManualIdleDistanceMeters * MinManualIdleDistanceMeters;

                // This repeats the caller's spacing test against the array actually being
                // extended. A point within 0.25 m returns without changing the array.
                for (int i = 0; i < arr.Length; i++)
                {
                    var other = arr[i];
                    if (other == null) continue;
                    if ((other.position - pos).sqrMagnitude <= minSqr)
                        return;
                }

                var rot2 = Quaternion.Euler(0f, yaw, 0f);
                // Instantiate copies the template with all its components and children at the
                // given position and rotation.
                var newTransform = UnityEngine.Object.Instantiate(template, pos, rot2);
                if (newTransform == null) return;

                // Tag the newly created manual idle point so existing-idle selection and scene repopulation cannot
                // mistake it for an original property idle marker. The original template transform remains untagged.
                try
                {
                    if (newTransform.gameObject != null)
                        newTransform.gameObject.name = (template.gameObject?.name ?? "IdlePoint") + " (MW_MANUAL)";
                }
                catch { }

                // Il2Cpp arrays have a fixed length, so a new array one longer is built. The new
                // point is appended last, which leaves every existing index, and any override
                // keyed by index, unchanged.
                int oldLen = arr.Length;
                var newArr2 = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<UnityEngine.Transform>(oldLen + 1);
                for (int i = 0; i < oldLen; i++) newArr2[i] = arr[i];
                newArr2[oldLen] = newTransform;

                // The new array only takes effect once it is written back to the property's
                // member, because the old array cannot grow.
                if (propInfo != null) propInfo.SetValue(instanceObj, newArr2, null);
                else fldInfo.SetValue(instanceObj, newArr2);
            }
            catch { }
        }

        // ---- Override-aware helpers ----

	        private static int GetExistingIdleCount(object instance)
	        {
	            // Counts every slot of the live array, null and tagged entries included. It
	            // returns 0 when the array is missing or reflection throws.
	            try
	            {
	                var t = instance.GetType();
	                var flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
	                var pi = t.GetProperty("EmployeeIdlePoints", flags);
	                var fi = pi == null ? t.GetField("EmployeeIdlePoints", flags) : null;
	                var arr = (pi != null ? pi.GetValue(instance, null) : fi?.GetValue(instance)) as Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<UnityEngine.Transform>;
	                return arr?.Length ?? 0;
	            }
	            catch { return 0; }
	        }

        /// <summary>
        /// Counts only live, non-null, untagged transforms. It returns 0 when the array is missing
        /// or empty, when every entry is tagged or null, or when anything throws.
        /// </summary>
        private static int GetExistingIdleCountFiltered(object instance, string propertyName)
        {
            try
            {
                // Exclude any transforms whose GameObject names include our manual tag
                // so we don't double-count points that were added by the authoring tool.
                var positions = GetIdlePositions(instance, excludeManualTagged: true);
                if (positions == null || positions.Count == 0) return 0;
                // Manual points are stored separately (ManualIdlePoints) and are counted
                // on their own, so they must not be counted as "existing" here.
                return positions.Count;
            }
            catch { return 0; }
        }

	        /// <summary>
	        /// Distances are compared squared, and the test is inclusive. With epsilon 0.25, a
	        /// point 0.25 m away counts as near, while one 0.26 m away (0.0676 &gt; 0.0625) does
	        /// not.
	        /// </summary>
	        private static bool IsNearAny(in Vector3 pos, List<Vector3> list, float epsilon)
	        {
	            float sqr = epsilon * epsilon;
	            for (int i = 0; i < list.Count; i++)
	                if ((list[i] - pos).sqrMagnitude <= sqr)
	                    return true;
	            return false;
	        }

	        /// <summary>
	        /// Read-only views of the selection state for code outside this class. An index of -1
	        /// and a null name mean that kind of point is not selected.
	        /// </summary>
	        internal static int SelectedExistingIndex => _selectedExistingIndex;
	        internal static string SelectedExistingPropertyName => _selectedExistingProperty;

	        internal static int SelectedManualIndex => _selectedManualIndex;
	        internal static string SelectedManualPropertyName => _selectedManualProperty;
	        internal static int SelectedManualIdleIndex => _selectedManualIdleIndex;

        /// <summary>
        /// Selects the property under the screen centre. A ray is cast up to 1000 m on all layers,
        /// triggers are ignored, and the hierarchy is walked up from the hit until a PropertyName
        /// is found.
        /// </summary>
        private static void TryRaycastSelect()
        {
            try
            {
                var cam = Camera.main;
                if (cam == null) return;
                var ray = cam.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0f));
                if (Physics.Raycast(ray, out var hit, 1000f, ~0, QueryTriggerInteraction.Ignore))
                {
                    // The hit collider is often on a child object, so the search starts at the hit
                    // transform and climbs toward the root.
                    var comp = FindPropertyComponentUpwards(hit.transform);
                    if (comp != null)
                    {
                        var name = GetPropertyName(comp);
                        if (!string.IsNullOrWhiteSpace(name))
                        {
                            _selectedInstance = comp;
                            _selectedName = name;
                            Log.Msg($"Selected property: '{name}'.");
                        }
                    }
                }
            }
            catch { /* ignore */ }
        }

        /// <summary>
        /// Shift+F8 handler. It finds the nearest property, then the nearest tagged and the nearest
        /// untagged live transform. The tagged one is mapped to a stored manual point, and one
        /// candidate is recorded for a later F8 move.
        /// </summary>
        private static void TrySelectIdlePoint()
        {
            try
            {
                if (MoreWorkersPreferences.AuthoringMode?.Value != true)
                    return;

                if (IsClientOnly())
                {
                    Log.Msg("Idle point selection is host-only in multiplayer; clients are view-only.");
                    try { MoreWorkersSms.NotifyHostOnlyAuthoring(); } catch { /* best-effort */ }
                    return;
                }

                // Re-run selection context
                _selectedInstance = null;
                _selectedName = null;
                // Selection is cleared just above, so this always picks the property nearest the
                // reference transform now, never a stale one.
                if (!EnsureSelectionFromNearest()) { Log.Msg("No properties available to select an idle point."); return; }
                if (string.IsNullOrWhiteSpace(_selectedName)) return;

                string propName = _selectedName;

                // Resolve instance
                object instance = _selectedInstance ?? TryResolveInstanceByName(propName);
                if (instance == null)
                {
                    Log.Msg($"Unable to resolve property instance for '{propName}'.");
                    return;
                }

                var refT = GetRefTransform();
                if (refT == null) { Log.Msg("Cannot select idle point: no camera/player reference available."); return; }

                // 1) Find nearest "our" manual idle transform (name contains MW_MANUAL)
                int manualNearestIdx = -1;
                float manualNearestDist = float.MaxValue;

                // 2) Find nearest existing idle transform (non-manual) — for editing (non-destructive) when enabled
                int existingNearestIdx = -1;
                float existingNearestDist = float.MaxValue;

	                try
	                {
	                    var t = instance.GetType();
	                    var flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
	                    var pi = t.GetProperty("EmployeeIdlePoints", flags);
	                    var fi = pi == null ? t.GetField("EmployeeIdlePoints", flags) : null;
	                    var arr = (pi != null ? pi.GetValue(instance, null) : fi?.GetValue(instance)) as Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<UnityEngine.Transform>;
                    // A single pass sorts each non-null transform into the tagged or untagged
                    // group and tracks the nearest of each.
                    if (arr != null && arr.Length > 0)
                    {
                        var refPos = refT.position;
                        for (int i = 0; i < arr.Length; i++)
                        {
                            var tr = arr[i];
                            if (tr == null) continue;

                            bool isManual = false;
                            try
                            {
                                var go = tr.gameObject;
                                if (go != null)
                                {
                                    var name = go.name;
                                    if (!string.IsNullOrEmpty(name) && name.Contains("MW_MANUAL"))
                                        isManual = true;
                                }
                            }
                            catch { /* best-effort tagging */ }

                            // Uses strict less-than, so on equal distances the lower array index
                            // is kept.
                            float d = Vector3.Distance(refPos, tr.position);
                            if (isManual)
                            {
                                if (d < manualNearestDist)
                                {
                                    manualNearestDist = d;
                                    manualNearestIdx = i;
                                }
                            }
                            else
                            {
                                if (d < existingNearestDist)
                                {
                                    existingNearestDist = d;
                                    existingNearestIdx = i;
                                }
                            }
                        }
                    }
                }
                catch { /* ignore */ }

                // If a manual idle transform was found, map it to the captured manual point
                // (points.json) closest to that transform's position.
                int manualCapturedIdx = -1;
                if (manualNearestIdx >= 0)
                {
                    try
                    {
                        // Array indices and store indices do not line up, because the array also
                        // holds scene points. The chosen tagged transform is therefore matched to
                        // the stored point closest to its position. For example, with stored
                        // points at x = 1 and x = 4 and the transform at x = 3.9, store index 1 is
                        // chosen.
                        var points = ManualIdlePoints.GetForProperty(propName);
                        if (points != null && points.Count > 0)
                        {
                            // Re-resolve the idle container to read the chosen manual transform position reliably
                            var t = instance.GetType();
                            var flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                            var pi = t.GetProperty("EmployeeIdlePoints", flags);
                            var fi = pi == null ? t.GetField("EmployeeIdlePoints", flags) : null;
                            var arr2 = (pi != null ? pi.GetValue(instance, null) : fi?.GetValue(instance)) as Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<UnityEngine.Transform>;
                            if (arr2 != null && manualNearestIdx >= 0 && manualNearestIdx < arr2.Length)
                            {
                                var trManual = arr2[manualNearestIdx];
                                if (trManual != null)
                                {
                                    var manualPos = trManual.position;
                                    float bestD = float.MaxValue;
                                    int bestCapIdx = -1;
                                    for (int c = 0; c < points.Count; c++)
                                    {
                                        float d = Vector3.Distance(manualPos, points[c].Position);
                                        if (d < bestD) { bestD = d; bestCapIdx = c; }
                                    }
                                    manualCapturedIdx = bestCapIdx;
                                }
                            }
                        }
                    }
                    catch { /* best-effort fallback */ }
                }

                // Decide which to select:
                // - Without override, only captured manual points can be selected.
                // - With override and both candidates present, pick whichever is closer to the player.
                int chosenManualIdx = manualCapturedIdx;

                int chosenExistingIdx = -1;
                // With the override preference off, untagged scene points are never candidates, so
                // only captured manual points can be selected.
                if (MoreWorkersPreferences.OverrideExistingIdlePointsEffective) chosenExistingIdx = existingNearestIdx;

                // When there is no candidate, every selection field is cleared so that a following
                // F8 does not move a point selected earlier.
                if (chosenManualIdx < 0 && chosenExistingIdx < 0)
                {
                    Log.Msg($"No idle points found for '{propName}' to edit.");
                    _selectedExistingIndex = -1;
                    _selectedExistingProperty = null;
                    _selectedManualIndex = -1;
                    _selectedManualProperty = null;
                    _selectedManualIdleIndex = -1;
                    return;
                }

                bool chooseManual;
                // With override off, the existing candidate is -1 at this point, so any remaining
                // candidate is manual.
                if (!MoreWorkersPreferences.OverrideExistingIdlePointsEffective)
                {
                    chooseManual = chosenManualIdx >= 0;
                }
                else if (chosenManualIdx >= 0 && chosenExistingIdx >= 0)
                {
                    // The manual distance uses the stored position while the existing distance
                    // uses the live transform. A lookup that fails leaves float.MaxValue, which
                    // loses the comparison.
                    var refPos = refT.position;
                    float mManual = float.MaxValue;
                    float mExisting = float.MaxValue;

                    // distance for captured manual point (authoring)
                    var pointsM = ManualIdlePoints.GetForProperty(propName);
                    if (pointsM != null && chosenManualIdx >= 0 && chosenManualIdx < pointsM.Count)
                        mManual = Vector3.Distance(refPos, pointsM[chosenManualIdx].Position);

                    // distance for non-manual existing idle transform
                    try
                    {
                        var t = instance.GetType();
                    var flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                    var pi = t.GetProperty("EmployeeIdlePoints", flags);
                    var fi = pi == null ? t.GetField("EmployeeIdlePoints", flags) : null;
                    var arrE = (pi != null ? pi.GetValue(instance, null) : fi?.GetValue(instance)) as Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<UnityEngine.Transform>;
                        if (arrE != null && chosenExistingIdx >= 0 && chosenExistingIdx < arrE.Length)
                        {
                            var trE = arrE[chosenExistingIdx];
                            if (trE != null) mExisting = Vector3.Distance(refPos, trE.position);
                        }
                    }
                    catch { }

                    // Ties go to the manual point. For example, 1.2 m to the manual point against
                    // 1.2 m to the existing one selects manual.
                    chooseManual = mManual <= mExisting;
                }
                else
                {
                    chooseManual = chosenManualIdx >= 0;
                }

                if (chooseManual && chosenManualIdx >= 0)
                {
                    _selectedManualIndex = chosenManualIdx;
                    _selectedManualProperty = propName;
                    // Both manual indices are stored: the store index for UpdateManualPoint and
                    // the live index for moving the transform and skipping it in the spacing test.
                    _selectedManualIdleIndex = manualNearestIdx;
                    _selectedExistingIndex = -1;
                    _selectedExistingProperty = null;
                    Log.Msg($"Selected manual idle point #{chosenManualIdx} for '{propName}'. Press F8 to move it.");
                }
                else
                {
                    // Reached when only an existing candidate remains, or when override is on and
                    // the existing point is strictly closer. Clearing the manual fields makes the
                    // F8 router take the existing path.
                    _selectedExistingIndex = chosenExistingIdx;
                    _selectedExistingProperty = propName;
                    _selectedManualIndex = -1;
                    _selectedManualProperty = null;
                    Log.Msg($"Selected existing idle point #{chosenExistingIdx} for '{propName}'. Press F8 to move it.");
                }

                // Selection changed: rebuild markers so the annotations refresh immediately.
                try { DebugMarkers.RebuildAll(); } catch { /* best-effort */ }
            }
            catch { /* ignore */ }
        }

        /// <summary>
        /// Returns the array index of the nearest non-null, untagged live transform. It returns -1
        /// for a missing or empty array, when every entry is tagged or null, or on failure.
        /// </summary>
        private static int FindNearestExistingIdleIndex(object instance, Vector3 refPos)
        {
            try
            {
                var t = instance.GetType();
                var flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                var pi = t.GetProperty("EmployeeIdlePoints", flags);
                var fi = pi == null ? t.GetField("EmployeeIdlePoints", flags) : null;
                var arr = (pi != null ? pi.GetValue(instance, null) : fi?.GetValue(instance)) as Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<UnityEngine.Transform>;
                if (arr == null || arr.Length == 0) return -1;

                int best = -1;
                float bestD = float.MaxValue;
                for (int i = 0; i < arr.Length; i++)
                {
                    var tr = arr[i];
                    if (tr == null) continue;

                    // Skip manual/custom idle markers (the same ones authoring may have inserted)
                    // so selection/editing can only target "existing" (original) idle points.
                    try
                    {
                        var go = tr.gameObject;
                        if (go != null)
                        {
                            var name = go.name;
                            if (!string.IsNullOrEmpty(name) && name.Contains("MW_MANUAL"))
                                continue;
                        }
                    }
                    catch { /* best-effort tagging */ }

                    float d = Vector3.Distance(refPos, tr.position);
                    if (d < bestD) { bestD = d; best = i; }
                }
                return best;
            }
            catch { return -1; }
        }

        /// <summary>
        /// Returns the store index of the property's saved point nearest refPos, or -1 when the
        /// property has no saved points or the lookup throws.
        /// </summary>
        private static int FindNearestManualIdleIndex(string propertyName, Vector3 refPos)
        {
            try
            {
                var points = ManualIdlePoints.GetForProperty(propertyName);
                if (points == null || points.Count == 0) return -1;

                int best = -1;
                float bestD = float.MaxValue;
                for (int i = 0; i < points.Count; i++)
                {
                    var d = Vector3.Distance(refPos, points[i].Position);
                    if (d < bestD) { bestD = d; best = i; }
                }
                return best;
            }
            catch { return -1; }
        }

        /// <summary>
        /// Moves an untagged scene point by saving an index-keyed override and moving the live
        /// transform too. It needs the override preference, a selection, a resolvable instance and
        /// a reference transform, and returns early otherwise.
        /// </summary>
        private static void TryMoveSelectedExistingIdlePoint()
        {
            try
            {
                if (MoreWorkersPreferences.AuthoringMode?.Value != true)
                    return;

                if (IsClientOnly())
                {
                    Log.Msg("Authoring is host-only in multiplayer; ask the host to move existing idle points.");
                    return;
                }

                // Returns without a message when the override preference is off, even if an
                // existing point was selected while it was on.
                if (!MoreWorkersPreferences.OverrideExistingIdlePointsEffective) return;
                if (_selectedExistingIndex < 0 || string.IsNullOrWhiteSpace(_selectedExistingProperty))
                {
                    Log.Msg("No existing idle point selected. Use Shift+F8 to select one first.");
                    return;
                }

                string propName = _selectedExistingProperty;
                // A capture, reload or remove since the selection may have bound another property.
                object instance = (string.Equals(_selectedName, propName, StringComparison.Ordinal) ? _selectedInstance : null) ?? TryResolveInstanceByName(propName);
                // An instance that cannot be found makes the saved index meaningless, so the
                // existing selection is dropped and Shift+F8 is needed again.
                if (instance == null)
                {
                    Log.Msg($"Unable to resolve property instance for '{propName}'.");
                    _selectedExistingIndex = -1;
                    _selectedExistingProperty = null;
                    return;
                }

                var refT = GetRefTransform();
                if (refT == null) { Log.Msg("Cannot move existing idle point: no camera/player reference available."); return; }

                Vector3 pos = refT.position;
                // The heading is flattened and converted exactly as in capture, so a moved point's
                // yaw matches what a fresh capture would save.
                Vector3 fwd = refT.forward; fwd.y = 0f; if (fwd.sqrMagnitude < 1e-6f) fwd = Vector3.forward;
                float yaw = Mathf.Atan2(fwd.x, fwd.z) * Mathf.Rad2Deg;

                if (MoreWorkersPreferences.SnapToGroundEffective)
                {
                    pos = SnapToGroundPosition(pos - Vector3.up * 0.5f, out _);
                }

                // Prevent moving the selected existing point to within a minimum distance of another point.
                try
                {
                    var t = instance.GetType();
                    var flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                    var pi = t.GetProperty("EmployeeIdlePoints", flags);
                    var fi = pi == null ? t.GetField("EmployeeIdlePoints", flags) : null;
                    var arr = (pi != null ? pi.GetValue(instance, null) : fi?.GetValue(instance)) as Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<UnityEngine.Transform>;
                    if (arr != null && arr.Length > 0)
                    {
                        // Skips the point's own index so that a small adjustment near its old
                        // position is not rejected. Tagged transforms are still counted as
                        // neighbours.
                        float minSqr = MinManualIdleDistanceMeters * MinManualIdleDistanceMeters;
                        for (int i = 0; i < arr.Length; i++)
                        {
                            if (i == _selectedExistingIndex) continue;
                            var other = arr[i];
                            if (other == null) continue;
                            if ((other.position - pos).sqrMagnitude <= minSqr)
                            {
                                Log.Msg($"Cannot move existing idle point #{_selectedExistingIndex} for '{propName}': too close (<{MinManualIdleDistanceMeters:F1}m) to another idle point.");
                                return;
                            }
                        }
                    }
                }
                catch { /* best-effort guard; fall through to update if anything fails */ }

                // Store override instead of modifying the scene transform.
                if (!ManualIdlePoints.UpsertExistingOverride(propName, _selectedExistingIndex, pos, yaw))
                {
                    // If the override could not be saved, the live transform is left unmoved, so
                    // the scene never shows a move that was not stored.
                    Log.Msg($"Failed to update existing idle point #{_selectedExistingIndex} for '{propName}'.");
                    return;
                }

                // Also move the live scene transform immediately so the change is visible without travel.
                try
                {
                    var t = instance.GetType();
                    var flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                    var pi = t.GetProperty("EmployeeIdlePoints", flags);
                    var fi = pi == null ? t.GetField("EmployeeIdlePoints", flags) : null;
                    var arr = (pi != null ? pi.GetValue(instance, null) : fi?.GetValue(instance)) as Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<UnityEngine.Transform>;
                    // The saved index is checked against the current array length because the
                    // array may have been replaced since selection, for example by a capture or a
                    // remove.
                    if (arr != null && _selectedExistingIndex >= 0 && _selectedExistingIndex < arr.Length)
                    {
                        var tr = arr[_selectedExistingIndex];
                        if (tr != null)
                        {
                            tr.position = pos;
                            tr.rotation = Quaternion.Euler(0f, yaw, 0f);
                        }
                    }
                }
                catch { /* best effort */ }

                Log.Msg($"Moved existing idle point #{_selectedExistingIndex} for '{propName}'.");

                // Clear selection after successful move (single selection per capture)
                _selectedExistingIndex = -1;
                _selectedExistingProperty = null;

                // Refresh debug markers
                DebugMarkers.RebuildAll();

                // Multiplayer: host owns points.json; push an idle update so clients see
                // the moved point. Best-effort.
                try { MoreWorkersNet.NotifyHostPropertyChanged(instance, propName); } catch { /* best-effort */ }
            }
            catch { /* ignore */ }
        }

        /// <summary>
        /// Moves a captured point in both the store and the live array. Three values are needed:
        /// the property, the store index and the live array index, and a missing one logs a hint.
        /// </summary>
        private static void TryMoveSelectedManualIdlePoint()
        {
            try
            {
                if (MoreWorkersPreferences.AuthoringMode?.Value != true)
                    return;

                // A live index of -1 also blocks the move, since the live transform could not be
                // moved or skipped in the spacing test without it.
                if (_selectedManualIndex < 0 || string.IsNullOrWhiteSpace(_selectedManualProperty) || _selectedManualIdleIndex < 0)
                {
                    Log.Msg("No manual idle point selected. Use Shift+F8 to select one first.");
                    return;
                }

                string propName = _selectedManualProperty;

                // A capture, reload or remove since the selection may have bound another property.
                object instance = (string.Equals(_selectedName, propName, StringComparison.Ordinal) ? _selectedInstance : null) ?? TryResolveInstanceByName(propName);
                if (instance == null)
                {
                    Log.Msg($"Unable to resolve property instance for '{propName}'.");
                    // Only the store index and property are cleared here, and
                    // _selectedManualIdleIndex keeps its value. The HUD suffix and the router both
                    // rely on _selectedManualIndex, so the selection no longer counts either way.
                    _selectedManualIndex = -1;
                    _selectedManualProperty = null;
                    return;
                }

                var refT = GetRefTransform();
                if (refT == null) { Log.Msg("Cannot move manual idle point: no camera/player reference available."); return; }

                Vector3 pos = refT.position;
                Vector3 fwd = refT.forward; fwd.y = 0f; if (fwd.sqrMagnitude < 1e-6f) fwd = Vector3.forward;
                float yaw = Mathf.Atan2(fwd.x, fwd.z) * Mathf.Rad2Deg;

                if (MoreWorkersPreferences.SnapToGroundEffective)
                {
                    pos = SnapToGroundPosition(pos - Vector3.up * 0.5f, out _);
                }

                // Prevent moving the selected manual point to within a minimum distance of another idle point.
                try
                {
                    var t = instance.GetType();
                    var flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                    var pi = t.GetProperty("EmployeeIdlePoints", flags);
                    var fi = pi == null ? t.GetField("EmployeeIdlePoints", flags) : null;
                    var arr = (pi != null ? pi.GetValue(instance, null) : fi?.GetValue(instance)) as Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<UnityEngine.Transform>;
                    if (arr != null && arr.Length > 0)
                    {
                        float minSqr = MinManualIdleDistanceMeters * MinManualIdleDistanceMeters;
                        for (int i = 0; i < arr.Length; i++)
                        {
                            var tr = arr[i];
                            if (tr == null) continue;
                            // Skips the selected point's own live transform so that a small nudge
                            // is allowed. Every other live point, scene or tagged, still enforces
                            // the 0.25 m spacing.
                            if (i == _selectedManualIdleIndex) continue;
                            if ((tr.position - pos).sqrMagnitude <= minSqr)
                            {
                                Log.Msg($"Cannot move manual idle point #{_selectedManualIndex} for '{propName}': too close (<{MinManualIdleDistanceMeters:F1}m) to another idle point.");
                                return;
                            }
                        }
                    }
                }
                catch { /* best-effort guard; fall through to update if anything fails */ }

                // Update stored manual point
                if (!ManualIdlePoints.UpdateManualPoint(propName, _selectedManualIndex, pos, yaw))
                {
                    // If updating the store fails, the live transform stays where it was and the
                    // selection is kept, so F8 can be pressed again.
                    Log.Msg($"Failed to update manual idle point #{_selectedManualIndex} for '{propName}'.");
                    return;
                }

                // Also move the live scene transform immediately so the change is visible without travel.
                try
                {
                    var t = instance.GetType();
                    var flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                    var pi = t.GetProperty("EmployeeIdlePoints", flags);
                    var fi = pi == null ? t.GetField("EmployeeIdlePoints", flags) : null;
                    var arr = (pi != null ? pi.GetValue(instance, null) : fi?.GetValue(instance)) as Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<UnityEngine.Transform>;
                    // The live index was captured at selection time and is checked against the
                    // current length, because captures and removes rebuild the array.
                    if (arr != null && arr.Length > 0 && _selectedManualIdleIndex >= 0 && _selectedManualIdleIndex < arr.Length)
                    {
                        var tr = arr[_selectedManualIdleIndex];
                        if (tr != null)
                        {
                            tr.position = pos;
                            tr.rotation = Quaternion.Euler(0f, yaw, 0f);
                        }
                    }
                }
                catch { /* best effort */ }

                Log.Msg($"Moved manual idle point #{_selectedManualIndex} for '{propName}'.");

                // Clear selection after successful move (single selection per capture)
                _selectedManualIndex = -1;
                _selectedManualProperty = null;
                _selectedManualIdleIndex = -1;

                // Refresh debug markers
                DebugMarkers.RebuildAll();

                // Multiplayer: host owns points.json; push an idle update so clients see
                // the moved point. Best-effort.
                try { MoreWorkersNet.NotifyHostPropertyChanged(instance, propName); } catch { /* best-effort */ }
            }
            catch { /* ignore */ }
        }

        /// <summary>
        /// Returns true if any non-null live transform lies within √minSqr of pos, with the
        /// boundary counted as inside. A missing array or any exception gives false, which lets the
        /// caller go ahead with the capture.
        /// </summary>
        private static bool HasIdleWithinDistance(object instance, Vector3 pos, float minSqr)
        {
            try
            {
                var t = instance.GetType();
                var flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                var pi = t.GetProperty("EmployeeIdlePoints", flags);
                var fi = pi == null ? t.GetField("EmployeeIdlePoints", flags) : null;
                var arr = (pi != null ? pi.GetValue(instance, null) : fi?.GetValue(instance)) as Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<UnityEngine.Transform>;
                if (arr == null || arr.Length == 0) return false;
                for (int i = 0; i < arr.Length; i++)
                {
                    var tr = arr[i];
                    if (tr == null) continue;
                    if ((tr.position - pos).sqrMagnitude <= minSqr)
                        return true;
                }
            }
            catch { /* best-effort */ }
            return false;
        }

        /// <summary>
        /// Returns true only for a connected pure client. No NetworkManager (single player) and a
        /// host, which is both server and client, both return false, so authoring stays available
        /// there.
        /// </summary>
        private static bool IsClientOnly()
        {
            try
            {
                var nm = InstanceFinder.NetworkManager;
                if (nm == null) return false;
                return nm.IsClient && !nm.IsServer;
            }
            catch { return false; }
        }

        /// <summary>
        /// Removes one authoring-created live transform and the last stored point. It refuses when
        /// either side is empty, when no tagged transform exists, or when an employee uses the
        /// transform. A true result means both the store and the scene changed.
        /// </summary>
        private static bool TryRemoveLastManualIdlePointLive(string propertyName, object instance)
        {
            if (string.IsNullOrWhiteSpace(propertyName)) return false;
            try
            {
                var points = ManualIdlePoints.GetForProperty(propertyName);
                // The store is checked first, so a property with no saved points is refused before
                // any reflection on the live instance.
                if (points == null || points.Count == 0)
                {
                    Log.Msg($"No manual points to remove for '{propertyName}'.");
                    return false;
                }

                var t = instance.GetType();
                var flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                var pi = t.GetProperty("EmployeeIdlePoints", flags);
                var fi = pi == null ? t.GetField("EmployeeIdlePoints", flags) : null;
                var arr = (pi != null ? pi.GetValue(instance, null) : fi?.GetValue(instance)) as Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<UnityEngine.Transform>;
                if (arr == null || arr.Length == 0)
                {
                    Log.Msg($"Property '{propertyName}' has no live idle points; cannot remove idle point in this scene.");
                    return false;
                }

                // Find last point with "MW_MANUAL" in name
                int remIdx = -1;
                UnityEngine.Transform remTr = null;
                // Scans from the end because appended points go last, so the highest-indexed
                // tagged transform is the most recently added live point.
                for (int i = arr.Length - 1; i >= 0; i--)
                {
                    var tr = arr[i];
                    if (tr == null) continue;
                    bool manual = false;
                    try
                    {
                        var go = tr.gameObject;
                        if (go != null)
                        {
                            var name = go.name;
                            if (!string.IsNullOrEmpty(name) && name.Contains("MW_MANUAL"))
                                manual = true;
                        }
                    }
                    catch { }
                    if (manual) { remIdx = i; remTr = tr; break; }
                }
                if (remIdx < 0 || remTr == null)
                {
                    Log.Msg($"No MW_MANUAL idle transform found to remove for '{propertyName}'.");
                    return false;
                }

                // Removing a transform that an employee is using as an idle point could leave that
                // employee pointing at a destroyed object, so removal is blocked and an SMS notice
                // is attempted.
                if (IsIdlePointInUseByEmployees(instance, remTr))
                {
                    Log.Msg($"Cannot remove idle point for '{propertyName}': an employee is assigned to it.");
                    try { MoreWorkersSms.NotifyIdlePointInUse(propertyName); } catch { /* best-effort */ }
                    return false;
                }

                // Remove last from JSON (authoring persistence)
                if (!ManualIdlePoints.PopLast(propertyName))
                {
                    // Reached when PopLast returns false. It happens before the live array is
                    // touched, so a failed store update leaves the scene as it was.
                    Log.Msg($"Failed to update points.json while removing idle point for '{propertyName}'.");
                    return false;
                }

                // Remove in-scene: compact array without remIdx
                var newArr = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<UnityEngine.Transform>(arr.Length - 1);
                int write = 0;
                for (int i = 0; i < arr.Length; i++)
                {
                    if (i == remIdx) continue;
                    newArr[write++] = arr[i];
                }
                // Written back through the member that was read, which is the property when it
                // exists and otherwise the field.
                if (pi != null) pi.SetValue(instance, newArr, null);
                else fi.SetValue(instance, newArr);

                // Destroy scene GameObject of removed point
                try
                {
                    // Object.Destroy is deferred until the end of the frame. The transform has
                    // already been taken out of the array, so nothing here reads it again.
                    var go = remTr.gameObject;
                    if (go != null) UnityEngine.Object.Destroy(go);
                }
                catch { /* best effort */ }

                Log.Msg("Removed last manual idle point for '" + propertyName + "' (live + JSON).");
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Walks the property's Employees collection and compares each employee's
        /// WaitOutside.IdlePoint with the candidate. Null input, a missing member or any exception
        /// give false.
        /// </summary>
        private static bool IsIdlePointInUseByEmployees(object propertyInstance, UnityEngine.Transform candidate)
        {
            if (propertyInstance == null || candidate == null) return false;
            try
            {
                var propType = propertyInstance.GetType();
                var flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                // Only a property named "Employees" is looked up. A field with that name is not
                // considered, and the result is then "not in use".
                var employeesProp = propType.GetProperty("Employees", flags);
                if (employeesProp == null) return false;

                var employeesObj = employeesProp.GetValue(propertyInstance, null);
                if (employeesObj == null) return false;

                // Some Il2CppInterop collection shapes preserve IEnumerable; keep that sync fast path first.
                if (employeesObj is System.Collections.IEnumerable enumerable)
                {
                    foreach (var empObj in enumerable)
                    {
                        if (empObj == null) continue;
                        var idlePoint = TryGetIdlePointForEmployee(empObj);
                        if (idlePoint == null) continue;
                        // == on Unity objects compares object identity, so only an employee
                        // holding this exact transform blocks the removal.
                        if (idlePoint == candidate) return true;
                    }
                    return false;
                }

                // Otherwise use the Count/indexer accessors of the Il2Cpp list (main thread).
                var listTypeEmp = employeesObj.GetType();
                var countPropEmp = listTypeEmp.GetProperty("Count", flags);
                // The indexer is looked up as "Item" with a single int parameter, which is how C#
                // indexers appear to reflection.
                var itemPropEmp = listTypeEmp.GetProperty("Item", flags, null, null, new Type[] { typeof(int) }, null);
                if (countPropEmp == null || itemPropEmp == null) return false;
                int n = 0;
                // A Count that cannot be read leaves n at 0, which is treated as no employees.
                try { n = (int)(countPropEmp.GetValue(employeesObj, null) ?? 0); } catch { }
                if (n <= 0) return false;
                for (int i = 0; i < n; i++)
                {
                    object empObj = null;
                    try { empObj = itemPropEmp.GetValue(employeesObj, new object[] { i }); } catch { }
                    if (empObj == null) continue;
                    var idlePoint = TryGetIdlePointForEmployee(empObj);
                    if (idlePoint == null) continue;
                    if (idlePoint == candidate) return true;
                }
            }
            catch { /* best-effort safety check */ }
            return false;
        }

        /// <summary>
        /// Follows Employee.WaitOutside.IdlePoint by reflection. Any missing member, a null value
        /// along the way, or a value that is not a Transform returns null.
        /// </summary>
        private static UnityEngine.Transform TryGetIdlePointForEmployee(object empObj)
        {
            if (empObj == null) return null;
            try
            {
                var empType = empObj.GetType();
                var flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                var waitProp = empType.GetProperty("WaitOutside", flags);
                if (waitProp == null) return null;
                var waitObj = waitProp.GetValue(empObj, null);
                if (waitObj == null) return null;
                var waitType = waitObj.GetType();
                var idleProp = waitType.GetProperty("IdlePoint", flags);
                if (idleProp == null) return null;
                return idleProp.GetValue(waitObj, null) as UnityEngine.Transform;
            }
            catch { return null; }
        }

	        /// <summary>
	        /// Picks the index entry nearest the reference transform and stores its name and
	        /// instance. Each entry scores its closest idle point, or its Anchor when it has no
	        /// idle points. An empty snapshot changes nothing.
	        /// </summary>
	        private static void TrySelectNearestFromIndex()
	        {
	            try
	            {
	                var refT = GetRefTransform();
	                if (refT == null) return;
	                var entries = PropertyIndex.Snapshot();
	                if (entries.Length == 0) return;
	                string bestName = null;
	                Component bestInst = null;
	                float best = float.MaxValue;
	                for (int i = 0; i < entries.Length; i++)
	                {
	                    var e = entries[i];
                    float d;
                    if (e.IdlePoints != null && e.IdlePoints.Length > 0)
                    {
                        float m = float.MaxValue;
                        for (int k = 0; k < e.IdlePoints.Length; k++)
                        {
                            float dd = Vector3.Distance(refT.position, e.IdlePoints[k]);
                            if (dd < m) m = dd;
                        }
                        d = m;
                    }
                    else
                    {
                        d = Vector3.Distance(refT.position, e.Anchor);
                    }
	                    if (d < best) { best = d; bestName = e.Name; bestInst = e.Instance as Component; }
	                }
	                if (!string.IsNullOrWhiteSpace(bestName))
	                {
	                    _selectedName = bestName;
	                    _selectedInstance = bestInst;
	                }
	            }
	            catch { /* ignore */ }
	        }

	        /// <summary>
	        /// Makes sure a property is selected and returns whether one is. It tries the property
	        /// index snapshot first, then a reflective live scan. Callers that want a fresh choice
	        /// must clear _selectedName before calling.
	        /// </summary>
	        private static bool EnsureSelectionFromNearest()
	        {
	            // Any existing name counts as a selection, even one left over from an earlier
	            // choice. That is why capture, remove and select all null the name first.
	            if (!string.IsNullOrWhiteSpace(_selectedName)) return true;

	            var refT = GetRefTransform();
	            if (refT == null) return false;

	            // Prefer index (fast and does not depend on Il2Cpp collection APIs)
	            var entries = PropertyIndex.Snapshot();
	            if (entries.Length > 0)
	            {
	                string bestName = null;
	                Component bestInst = null;
	                float best = float.MaxValue;
	                for (int i = 0; i < entries.Length; i++)
                {
                    var e = entries[i];
                    float d;
                    // An entry's score is its closest idle point, not its anchor. For example, a
                    // player 10 m from an anchor but 1 m from one of that property's idle points
                    // scores 1.
                    if (e.IdlePoints != null && e.IdlePoints.Length > 0)
                    {
                        float m = float.MaxValue;
                        for (int k = 0; k < e.IdlePoints.Length; k++)
                        {
                            float dd = Vector3.Distance(refT.position, e.IdlePoints[k]);
                            if (dd < m) m = dd;
                        }
                        d = m;
                    }
                    else
                    {
                        d = Vector3.Distance(refT.position, e.Anchor);
                    }
	                    // The instance is stored only when it is a Component, so a non-Component
	                    // entry leaves _selectedInstance null and later code resolves it by name.
	                    if (d < best) { best = d; bestName = e.Name; bestInst = e.Instance as Component; }
	                }
	                if (!string.IsNullOrWhiteSpace(bestName))
	                {
                    _selectedName = bestName;
                    _selectedInstance = bestInst;
                    return true;
                }
            }

            // Fallback: live scan (best-effort)
            var type = ResolvePropertyType();
            if (type == null) return false;

            Component liveBest = null;
            string liveBestName = null;
            float liveBestDist = float.MaxValue;

            foreach (var obj in EnumerateProperties(type))
            {
                string name = null;
                try
                {
                    var c = obj as Component;
                    // Components use GetPropertyName, other objects use the object variant. Both
                    // read a member called PropertyName.
                    name = c != null ? GetPropertyName(c) : GetPropertyNameViaObject(obj);
                }
                catch { }
                if (string.IsNullOrWhiteSpace(name)) continue;
                // The live scan ranks by nearest untagged idle point when one exists, so
                // authoring-added points do not pull the selection toward a property.
                var d = DistanceToProperty(refT.position, obj);
                if (d < liveBestDist) { liveBestDist = d; liveBestName = name; liveBest = obj as Component; }
            }

            if (!string.IsNullOrWhiteSpace(liveBestName))
            {
                _selectedInstance = liveBest;
                _selectedName = liveBestName;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns the first GameObject tagged "Player", then one tagged "LocalPlayer", then the
        /// main camera. Null means nothing is available, and callers abort on it.
        /// </summary>
        private static Transform GetRefTransform()
        {
            // Prefer a local player GameObject when available; fallback to camera.
            try
            {
                // FindWithTag throws for a tag that is not defined in the project, so the try
                // block lets an undefined tag fall through to the camera.
                var playerGo = GameObject.FindWithTag("Player") ?? GameObject.FindWithTag("LocalPlayer");
                if (playerGo != null) return playerGo.transform;
            }
            catch { }

            var cam = Camera.main;
            if (cam != null) return cam.transform;
            return null;
        }

        /// <summary>
        /// Reads PropertyName from any object, preferring a property over a field. A non-string
        /// value is converted with ToString, and a missing member or an exception gives null.
        /// </summary>
        private static string GetPropertyNameViaObject(object inst)
        {
            try
            {
                var t = inst.GetType();
                var flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                var prop = t.GetProperty("PropertyName", flags);
                if (prop != null)
                {
                    var v = prop.GetValue(inst, null);
                    return v as string ?? v?.ToString();
                }
                var fld = t.GetField("PropertyName", flags);
                if (fld != null)
                {
                    var v = fld.GetValue(inst);
                    return v as string ?? v?.ToString();
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// A Component uses its own transform position. Any other object gets the mean of its
        /// non-null idle points. For example, points at (0,0,0) and (2,0,4) give (1,0,2). It
        /// returns null when neither applies.
        /// </summary>
        private static Vector3? TryGetAnchor(object inst)
        {
            try
            {
                // If the object is a Component, use its own transform's position
                if (inst is Component c && c != null) return c.transform.position;

                // Else use the average of the existing idle points
                var t = inst.GetType();
                var flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                var pi = t.GetProperty("EmployeeIdlePoints", flags);
                var fi = pi == null ? t.GetField("EmployeeIdlePoints", flags) : null;
                var arr = (pi != null ? pi.GetValue(inst) : fi?.GetValue(inst)) as Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<UnityEngine.Transform>;
                if (arr != null && arr.Length > 0)
                {
                    Vector3 acc = Vector3.zero;
                    int cnt = 0;
                    for (int i = 0; i < arr.Length; i++)
                    {
                        var tr = arr[i];
                        if (tr != null) { acc += tr.position; cnt++; }
                    }
                    if (cnt > 0) return acc / cnt;
                }
            }
            catch { }
            return null;
        }

        // Get all current idle point positions for a property instance
        private static List<Vector3> GetIdlePositions(object inst, bool excludeManualTagged = false)
        {
            try
            {
                // Returns null for a missing or empty array, but an empty list when every entry is
                // null or filtered out, so callers check both.
                var t = inst.GetType();
                var flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                var pi = t.GetProperty("EmployeeIdlePoints", flags);
                var fi = pi == null ? t.GetField("EmployeeIdlePoints", flags) : null;
                var arr = (pi != null ? pi.GetValue(inst) : fi?.GetValue(inst)) as Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<UnityEngine.Transform>;

                // Original scene points
                if (arr != null && arr.Length > 0)
                {
                    var list = new List<Vector3>(arr.Length);
                    for (int i = 0; i < arr.Length; i++)
                    {
                        var tr = arr[i];
                        if (tr == null) continue;

                        // Filtering is optional: counting and distance callers pass true to leave
                        // out authoring points, and the default keeps every non-null transform.
                        if (excludeManualTagged)
                        {
                            try
                            {
                                var go = tr.gameObject;
                                if (go != null)
                                {
                                    var name = go.name;
                                    if (!string.IsNullOrEmpty(name) && name.Contains("MW_MANUAL"))
                                        continue; // skip points we marked as authoring-inserted
                                }
                            }
                            catch { }
                        }

                        list.Add(tr.position);
                    }

                    return list;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Tries three measures in order: the nearest untagged idle point, then a Component's
        /// transform, then the averaged anchor. float.MaxValue means no measure could be taken, so
        /// that object never wins a nearest search.
        /// </summary>
        private static float DistanceToProperty(Vector3 refPos, object inst)
        {
            if (inst == null) return float.MaxValue;
            try
            {
                // Prefer the nearest existing idle point if available
                var idlePoints = GetIdlePositions(inst, excludeManualTagged: true);
                if (idlePoints != null && idlePoints.Count > 0)
                {
                    float m = float.MaxValue;
                    for (int k = 0; k < idlePoints.Count; k++)
                    {
                        float d = Vector3.Distance(refPos, idlePoints[k]);
                        if (d < m) m = d;
                    }
                    return m;
                }
                // Else use Component transform if available
                var c = inst as Component;
                if (c != null) return Vector3.Distance(refPos, c.transform.position);
                // Else use computed anchor from idle points transform if any
                var anchor = TryGetAnchor(inst);
                if (anchor != null) return Vector3.Distance(refPos, anchor.Value);
            }
            catch { }
            return float.MaxValue;
        }

        /// <summary>
        /// Picks a property from the main camera. Among properties inside a forward cone it prefers
        /// the closest, breaking near-ties by alignment. If none is in the cone, it falls back to
        /// the overall closest. Only Components are considered.
        /// </summary>
        private static void TrySelectNearestToCamera()
        {
            try
            {
                var cam = Camera.main;
                if (cam == null) return;
                var camPos = cam.transform.position;
                var camFwd = cam.transform.forward; camFwd.y = 0f; if (camFwd.sqrMagnitude > 1e-6f) camFwd.Normalize();

                var type = ResolvePropertyType();
                if (type == null) return;

                float bestScore = -1f; // alignment tie-breaker
                float bestDist = float.MaxValue;

                Component best = null; // prefer aligned by default
                // Track pure nearest regardless of alignment as a fallback
                Component nearest = null;
                float nearestDist = float.MaxValue;

                foreach (var obj in EnumerateProperties(type))
                {
                    var c = obj as Component;
                    if (c == null) continue;
                    var pos = c.transform.position;
                    // Objects at the camera position are skipped so the division below never
                    // divides by zero.
                    var to = pos - camPos; var dist = to.magnitude; if (dist <= 0.0001f) continue;
                    var dir = to / dist; dir.y = 0f; if (dir.sqrMagnitude > 1e-6f) dir.Normalize();
                    // Alignment in [-1,1], higher is better
                    float align = Vector3.Dot(dir, camFwd);

                    // Track nearest regardless of alignment
                    if (dist < nearestDist) { nearestDist = dist; nearest = c; }

                    // The alignment is the cosine of the horizontal angle to the camera's heading.
                    // 0.35 keeps anything within about 69.5° either side, so an object 90° to the
                    // side (align 0) is left out.
                    if (align <= 0.35f) continue; // mostly within view cone

                    // Prefer the closest aligned property. If multiple are similarly close, prefer more aligned.
                    if (best == null)
                    {
                        best = c; bestDist = dist; bestScore = align; // store align as tie-breaker
                        continue;
                    }

                    // Distance decides first. Only when Mathf.Approximately treats two distances
                    // as equal does the better-aligned property replace the current choice.
                    if (dist < bestDist || (Mathf.Approximately(dist, bestDist) && align > bestScore))
                    {
                        best = c; bestDist = dist; bestScore = align;
                    }
                }

                // The nearest property overall is used only when no aligned property was found.
                var chosen = best ?? nearest;
                if (chosen != null)
                {
                    var name = GetPropertyName(chosen);
                    if (!string.IsNullOrWhiteSpace(name))
                    {
                        _selectedInstance = chosen;
                        _selectedName = name;
                        Log.Msg($"Selected nearest property: '{name}'.");
                    }
                }
            }
            catch { }
        }

        // Resolve the runtime property type by name
        private static Type ResolvePropertyType()
        {
            // Two namespace spellings are tried, the plain one and the Il2Cpp-prefixed one, and
            // the first that resolves wins.
            return FindTypeByNames(
                "ScheduleOne.Property.Property",
                "Il2CppScheduleOne.Property.Property");
        }

        /// <summary>
        /// Finds a live Component for a property name, case-insensitively. It tries the index
        /// snapshot first, then the reflective live scan. Null means no Component matched.
        /// </summary>
        private static Component TryResolveInstanceByName(string name)
        {
            try
            {
                var entries = PropertyIndex.Snapshot();
                for (int i = 0; i < entries.Length; i++)
                {
                    var e = entries[i];
                    // The index comparison ignores case, so "Barn" matches "barn" here even though
                    // the HUD and move code compare names with case-sensitive ordinal equality.
                    if (string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase))
                    {
                        var cand = e.Instance as Component;
                        if (cand != null) return cand;
                    }
                }
            }
            catch { /* ignore and fallback to live scan */ }

            try
            {
                var type = ResolvePropertyType();
                if (type == null) return null;

                foreach (var obj in EnumerateProperties(type))
                {
                    var c = obj as Component;
                    string pName = c != null ? GetPropertyName(c) : GetPropertyNameViaObject(obj);
                    if (string.IsNullOrWhiteSpace(pName)) continue;
                    if (string.Equals(pName, name, StringComparison.OrdinalIgnoreCase))
                        return c;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Returns the first type found for any of the given full names, or null.
        /// </summary>
        private static Type FindTypeByNames(params string[] names)
        {
            try
            {
                foreach (var n in names)
                {
                    var type = Type.GetType(n, throwOnError: false);
                    if (type != null) return type;
                }
                // Fallback: scan loaded assemblies
                var asms = AppDomain.CurrentDomain.GetAssemblies();
                foreach (var asm in asms)
                {
                    foreach (var n in names)
                    {
                        var type = asm.GetType(n, throwOnError: false);
                        if (type != null) return type;
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Yields the non-null items of a static collection named Properties or OwnedProperties,
        /// checked first as fields and then as properties. The method is lazy: nothing runs until
        /// the caller iterates it.
        /// </summary>
        private static IEnumerable<object> EnumerateProperties(Type type)
        {
            object store = null;
            try
            {
                // Prefer commonly named collections first
                var field = type.GetField("Properties", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)
                            ?? type.GetField("OwnedProperties", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                if (field != null) store = field.GetValue(null);

                if (store == null)
                {
                    var prop = type.GetProperty("Properties", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)
                               ?? type.GetProperty("OwnedProperties", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                    if (prop != null) store = prop.GetValue(null, null);
                }
            }
            catch { }

            // C# does not allow yield return inside a try with a catch, so only the lookup is
            // guarded. An exception thrown while iterating the collection reaches the caller.
            var enumerable = store as System.Collections.IEnumerable;
            if (enumerable != null)
            {
                foreach (var p in enumerable)
                {
                    if (p != null) yield return p;
                }
            }
        }

        /// <summary>
        /// Climbs the hierarchy from t and returns the first Component that has a non-empty
        /// PropertyName. At most 12 levels are checked, counting t itself.
        /// </summary>
        private static Component FindPropertyComponentUpwards(Transform t)
        {
            // Walk up the hierarchy to find any Component that looks like a property with PropertyName
            Transform cur = t;
            int guard = 0;
            // The guard counts 0 through 11, so the starting transform and at most 11 ancestors
            // are checked before giving up with null.
            while (cur != null && guard++ < 12)
            {
                Component[] comps;
                try
                {
                    comps = cur.GetComponents<Component>();
                }
                catch
                {
                    comps = Array.Empty<Component>();
                }

                foreach (var c in comps)
                {
                    if (c == null) continue;
                    var name = GetPropertyName(c);
                    if (!string.IsNullOrWhiteSpace(name)) return c;
                }
                cur = cur.parent;
            }
            return null;
        }

        /// <summary>
        /// Reads PropertyName from a Component, preferring a property over a field. A non-string
        /// value is converted with ToString. A missing member, a null value or an exception gives
        /// null.
        /// </summary>
        private static string GetPropertyName(Component c)
        {
            try
            {
                var t = c.GetType();
                var flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

                object v = null;
                var prop = t.GetProperty("PropertyName", flags);
                if (prop != null) v = prop.GetValue(c, null);
                else
                {
                    var fld = t.GetField("PropertyName", flags);
                    if (fld != null) v = fld.GetValue(c);
                }

                return v as string ?? v?.ToString();
            }
            catch { return null; }
        }

	        /// <summary>
	        /// Moves pos onto walkable ground. It first tries the nearest navmesh point within the
	        /// snap radius, then a downward physics ray, and otherwise lifts pos by 2 cm. onNav is
	        /// true only for a navmesh hit.
	        /// </summary>
	        private static Vector3 SnapToGroundPosition(Vector3 pos, out bool onNav)
	        {
	            onNav = false;
	            try
	            {
	                // The radius is never below 0.1 m, so a zero or negative preference still
	                // gives a small search area.
	                float radius = Math.Max(0.1f, MoreWorkersPreferences.SnapRadiusMetersEffective);
	                // First try navmesh sampling
	                if (NavMesh.SamplePosition(pos, out var hit, maxDistance: radius, areaMask: NavMesh.AllAreas))
	                {
	                    onNav = true;
	                    return hit.position;
	                }

                // Fallback: short downward ray to find ground
                var ray = new Ray(pos + Vector3.up * 2f, Vector3.down);
                // The ray starts 2 m above pos and reaches 10 m, covering from 2 m above to 8 m
                // below it. The hit is raised 2 cm so the point sits just above the surface.
                if (Physics.Raycast(ray, out var rhit, maxDistance: 10f, layerMask: ~0, QueryTriggerInteraction.Ignore))
                {
                    return rhit.point + Vector3.up * 0.02f;
                }

                // As a last resort, just nudge slightly above current pos
                return new Vector3(pos.x, pos.y + 0.02f, pos.z);
            }
            catch { }
            // Reached only when something above throws. pos is returned unchanged, without the 2
            // cm lift.
            return pos;
        }
    }
}
