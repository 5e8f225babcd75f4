/*
 * Lets the host place, move and remove employee idle points for properties while the game runs,
 * using hotkeys read each frame in OnUpdate and an on-screen HUD drawn in OnGUI. Every action
 * first binds the nearest property: from the PropertyIndex snapshot if it has entries, otherwise
 * from a reflective scan of the game's static property list. New points are written to
 * ManualIdlePoints first and then added to the property's live EmployeeIdlePoints Transform array,
 * where they are marked by the "MW_MANUAL" text in their GameObject name. After a change, markers
 * are rebuilt, capacity is reapplied and the network layer is told. Selection lives in static
 * fields that OnSceneLoaded resets, and Shift plus the override key must select a point before the
 * override key alone can move it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace Alviria.S1.MoreWorkers;

/// <summary>
/// All state is static. Most bodies catch and discard every exception, so a failed reflection
/// lookup or game call ends that action without a message instead of propagating into the frame
/// loop.
/// </summary>
internal static class AuthoringTools
{
    /// <summary>
    /// Component bound to the current property selection. It can be null while _selectedName is
    /// set, for example when the nearest property came from a non-Component item; callers then fall
    /// back to TryResolveInstanceByName. After a scene change it may hold a destroyed Unity object,
    /// which IsDestroyedUnityComponent detects.
    /// </summary>
    private static object? _selectedInstance;
    /// <summary>
    /// Key used for ManualIdlePoints lookups and in log text. Capture, remove and select clear it
    /// and resolve it again before they act.
    /// </summary>
    private static string? _selectedName;
    /// <summary>
    /// -1 means nothing is selected. Only TrySelectIdlePoint sets it, and only while overriding
    /// existing points is enabled. A successful move clears it, so each move needs a new selection.
    /// </summary>
    private static int _selectedExistingIndex = -1; // index within EmployeeIdlePoints
    private static string? _selectedExistingProperty; // property name for which _selectedExistingIndex is valid
    /// <summary>
    /// This index points into the JSON list and is not the same as the live array index in
    /// _selectedManualIdleIndex. TrySelectIdlePoint sets the two together, and the manual move
    /// needs both to be valid.
    /// </summary>
    private static int _selectedManualIndex = -1; // index within manual points.json for a property
    private static string? _selectedManualProperty; // property name for which _selectedManualIndex is valid
    private static int _selectedManualIdleIndex = -1; // index into live EmployeeIdlePoints for a selected manual idle transform
    /// <summary>
    /// Resets all seven selection fields, so indices found against a previous scene's arrays are
    /// not applied to the new scene's property instances.
    /// </summary>
    internal static void OnSceneLoaded()
    {
        try
        {
            _selectedInstance = null;
            _selectedName = null;
            _selectedExistingIndex = -1;
            _selectedExistingProperty = null;
            _selectedManualIndex = -1;
            _selectedManualProperty = null;
            _selectedManualIdleIndex = -1;
        }
        catch { }
    }
    /// <summary>
    /// Minimum spacing between idle points. Every check compares squared distances against 0.25 ×
    /// 0.25 = 0.0625, which avoids a square root.
    /// </summary>
    private const float MinManualIdleDistanceMeters = 0.25f;

    /// <summary>
    /// Runs every frame and does nothing unless authoring mode is on and hotkeys are enabled. Each
    /// key is tested on its own, but a return inside any handler leaves the whole method. For
    /// example, a client-only capture press also skips the reload, remove and override checks in
    /// that frame.
    /// </summary>
    internal static void OnUpdate()
    {
        try
        {
            if (MoreWorkersPreferences.AuthoringMode?.Value != true) { return; }

            if (MoreWorkersPreferences.EnableHotkeysEffective)
            {
                // A null preference entry falls back to the default keys F9, F10 and F11.
                var captureKey = MoreWorkersPreferences.CaptureKey?.Value ?? KeyCode.F9;
                var reloadKey = MoreWorkersPreferences.ReloadKey?.Value ?? KeyCode.F10;
                var removeKey = MoreWorkersPreferences.RemoveKey?.Value ?? KeyCode.F11;

                // Capture: always ensure a valid selection, then append
                if (Input.GetKeyDown(captureKey))
                {
                    try
                    {
                        // True only when a FishNet manager exists and reports client without
                        // server. Single-player, with no manager, and the host both pass.
                        if (IsClientOnly())
                        {
                            Log.Msg("Authoring is host-only in multiplayer; ask the host to add idle points.");
                            try { MoreWorkersSms.NotifyHostOnlyAuthoring(); } catch { }
                            return;
                        }
                        // Re-resolve from nearest before capture to avoid stale selection
                        _selectedInstance = null;
                        _selectedName = null;
                        // Because the name was just cleared, this always does a fresh nearest
                        // search. It returns false when there is no reference transform or no
                        // property can be found.
                        if (!EnsureSelectionFromNearest())
                        {
                            Log.Msg("No properties available for capture.");
                            return;
                        }
                        // Prefers a tagged player object and falls back to the main camera.
                        var t = GetRefTransform();
                        if (t == null) { Log.Msg("Capture failed: no camera/player."); return; }
                        Vector3 pos = t.position;
                        // Flattens the facing direction onto the ground plane. Looking straight up
                        // or down leaves almost no horizontal part, so +Z is used, which gives a
                        // yaw of 0.
                        Vector3 fwd = t.forward; fwd.y = 0; if (fwd.sqrMagnitude < 0.000001f) { fwd = Vector3.forward; }
                        // Yaw is measured from +Z toward +X. A forward of (1,0,0) gives 90°,
                        // (0,0,-1) gives 180° and (-1,0,0) gives -90°.
                        float yaw = Mathf.Atan2(fwd.x, fwd.z) * Mathf.Rad2Deg;
                        // Optional snap using helper below
                        if (MoreWorkersPreferences.SnapToGroundEffective)
                        {
                            // The sample point starts 0.5 m below the reference position. With
                            // snapping off, the reference position is stored unchanged.
                            pos = SnapToGroundPosition(pos - Vector3.up * 0.5f, out _);
                        }
                        // Prevent accidental duplicate tiny positions (too-close to any existing idle point, including manual ones)
                        var prop = _selectedInstance ?? TryResolveInstanceByName(_selectedName!);
                        // The check reads the live array, which holds both built-in transforms and
                        // MW_MANUAL transforms, so either kind blocks the capture. If no instance
                        // resolves, the check is skipped and the point is still appended to JSON.
                        if (prop != null && HasIdleWithinDistance(prop, pos, MinManualIdleDistanceMeters * MinManualIdleDistanceMeters))
                        {
                            Log.Msg($"Cannot add idle point: too close (<{MinManualIdleDistanceMeters:F1}m) to an existing idle point for '{_selectedName}'.");
                            try { MoreWorkersSms.NotifyIdlePointTooClose(_selectedName!); } catch { }
                            return;
                        }
                        // The JSON entry is written first. The live array, markers, capacity and
                        // network notice are updated only when the write succeeds.
                        if (ManualIdlePoints.AppendPoint(_selectedName!, pos, yaw))
                        {
                            Log.Msg($"Captured point -> '{_selectedName}'.");
                            // TryAppendLivePoint may add nothing, for example when every entry in
                            // a non-empty live array is null. The JSON entry stays in either case.
                            try { TryAppendLivePoint(_selectedInstance ?? TryResolveInstanceByName(_selectedName!), pos, yaw); } catch { }
                            DebugMarkers.RebuildAll();
                            // Called after the live array may have grown, so capacity is worked
                            // out again from the current points.
                            try { PropertyPatches.ReapplyCapacityForAll(); } catch { }
                            // Passes both the instance and the name. The instance may be null if
                            // the property could not be resolved to a Component.
                            try { MoreWorkersNet.NotifyHostPropertyChanged(_selectedInstance ?? TryResolveInstanceByName(_selectedName!), _selectedName!); } catch { }
                        }
                        else { Log.Msg($"Failed to append point for '{_selectedName}'."); }
                    }
                    catch { }
                }

                // Reload points.json and rebuild markers
                if (Input.GetKeyDown(reloadKey))
                {
                    try
                    {
                        // Reloading is host-only too, as it would otherwise replace local data
                        // that the host owns.
                        if (IsClientOnly())
                        {
                            Log.Msg("Authoring reload is host-only in multiplayer; ask the host to refresh idle points.");
                            try { MoreWorkersSms.NotifyHostOnlyAuthoring(); } catch { }
                            return;
                        }
                        // Reloads the file, then rebuilds the markers, in that order, so the
                        // markers are built from the reloaded data.
                        ManualIdlePoints.Reload();
                        DebugMarkers.RebuildAll();
                        // Clear the stale selection after reloading points.json and reselect the nearest property now
                        _selectedInstance = null;
                        _selectedName = null;
                        // Only the property selection is reset here. The idle-point indices stay,
                        // and the move methods resolve their instance again by the stored property
                        // name.
                        try { EnsureSelectionFromNearest(); } catch { }
                        Log.Msg("Reloaded points.json and rebuilt markers.");
                        // Sends a whole-set change notice rather than a notice for one property,
                        // since the reload can touch every property.
                        try { MoreWorkersNet.NotifyHostAllChanged(); } catch { }
                    }
                    catch { }
                }

                // Remove last manual point for selected property, if any
                if (Input.GetKeyDown(removeKey))
                {
                    try
                    {
                        if (IsClientOnly())
                        {
                            Log.Msg("Authoring is host-only in multiplayer; ask the host to remove idle points.");
                            try { MoreWorkersSms.NotifyHostOnlyAuthoring(); } catch { }
                            return;
                        }
                        // Always re-resolve to a fresh selection before removal to avoid stale names
                        _selectedInstance = null;
                        _selectedName = null;
                        if (!EnsureSelectionFromNearest())
                        {
                            Log.Msg("No properties available for remove.");
                            return;
                        }
                        // Kept as a guard even though a true result from
                        // EnsureSelectionFromNearest implies a non-blank name.
                        if (string.IsNullOrWhiteSpace(_selectedName)) { return; }

                        string propName = _selectedName!;
                        // Removal edits the live array, so without a resolvable Component nothing
                        // is removed, not even the JSON entry.
                        var instObj = _selectedInstance ?? TryResolveInstanceByName(propName);
                        if (instObj == null)
                        {
                            Log.Msg($"Unable to resolve property instance for '{propName}'. Cannot remove idle point live.");
                            return;
                        }

                        // Remove the last manual point only if there is at least one manual point defined
                        if (TryRemoveLastManualIdlePointLive(propName, instObj))
                        {
                            DebugMarkers.RebuildAll();
                            try { PropertyPatches.ReapplyCapacityForAll(); } catch { }
                            try { MoreWorkersNet.NotifyHostPropertyChanged(instObj, propName); } catch { }
                        }
                    }
                    catch { }
                }

                // Shift + key selects an idle point; the key alone moves the selected one
                var overrideKey = MoreWorkersPreferences.OverrideExistingKey?.Value ?? KeyCode.F8;
                // Read every frame, whether or not the override key is pressed, and either Shift
                // key counts.
                bool shiftHeld = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
                if (Input.GetKeyDown(overrideKey))
                {
                    if (shiftHeld)
                    {
                        TrySelectIdlePoint();
                    }
                    else
                    {
                        TryMoveSelectedIdlePoint();
                    }
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// An immediate-mode GUI callback that Unity can call several times per frame, so the styles
    /// below are rebuilt on each call. The position and yaw shown come from the main camera, while
    /// capture uses GetRefTransform, which prefers a tagged player, so the two can differ.
    /// </summary>
    internal static void OnGUI()
    {
        // Only show HUD when in authoring mode
        if (MoreWorkersPreferences.AuthoringMode?.Value != true)
        {
            return;
        }

        if (!MoreWorkersPreferences.ShowOverlayHUDEffective)
        {
            return;
        }

        var cam = Camera.main;
        if (cam == null) { return; }

        // Copies the skin's label style at 20 px. The shadow copy uses black at 60% opacity.
        var style = new GUIStyle(GUI.skin.label);
        style.fontSize = 20;
        style.normal.textColor = Color.white;
        var shadow = new GUIStyle(style);
        shadow.normal.textColor = new Color(0f, 0f, 0f, 0.6f);

        string propName = _selectedName ?? "(None)";
        Vector3 pos = cam.transform.position;
        // Unlike capture, a nearly vertical view is not replaced with +Z here; Atan2(0, 0) then
        // shows a yaw of 0.
        Vector3 fwd = cam.transform.forward; fwd.y = 0; if (fwd.sqrMagnitude > 0.000001f) fwd.Normalize();
        float yaw = Mathf.Atan2(fwd.x, fwd.z) * Mathf.Rad2Deg;
        string snap = MoreWorkersPreferences.SnapToGroundEffective ? "On" : "Off";

        // existingCount counts only built-in live transforms, those without the MW_MANUAL tag,
        // while manualCount counts JSON entries. A manual point is therefore counted once even
        // though it appears in both places.
        int existingCount = 0;
        int manualCount = 0;
        // Only count if we have a selection
        if (!string.IsNullOrWhiteSpace(_selectedName))
        {
            var list = ManualIdlePoints.GetForProperty(_selectedName!);
            manualCount = list?.Count ?? 0;
            if (_selectedInstance != null)
            {
                existingCount = GetExistingIdleCountFiltered(_selectedInstance, _selectedName!);
            }
            else
            {
                // Try resolve by name to count existing without a prior selection-instance
                var resolved = TryResolveInstanceByName(_selectedName!);
                if (resolved != null) existingCount = GetExistingIdleCountFiltered(resolved, _selectedName!);
            }
        }
        // The index the next capture will take. For example, 3 built-in points plus 2 manual
        // points show "Next idx: 5".
        int idx = existingCount + manualCount;

        string selectionNote = string.Empty;
        // The manual selection wins when both are set. Either note appears only while its property
        // matches the current selection by exact, case-sensitive comparison.
        if (_selectedManualIndex >= 0 && !string.IsNullOrWhiteSpace(_selectedManualProperty) && string.Equals(_selectedManualProperty!, _selectedName, StringComparison.Ordinal))
        {
            selectionNote = $" | Editing manual #{_selectedManualIndex}";
        }
        else if (_selectedExistingIndex >= 0 && !string.IsNullOrWhiteSpace(_selectedExistingProperty) && string.Equals(_selectedExistingProperty!, _selectedName, StringComparison.Ordinal))
        {
            selectionNote = $" | Editing existing #{_selectedExistingIndex}";
        }
        string line1 = $"Authoring ON | Property: {propName}";
        string line2 = $"Pos: {pos.x:F2}, {pos.y:F2}, {pos.z:F2} | Yaw: {yaw:F1}° | Snap: {snap}";
        string line3 = $"Next idx: {idx} (existing {existingCount} + manual {manualCount}){selectionNote}";
        string line4 = $"[{MoreWorkersPreferences.CaptureKey?.Value ?? KeyCode.F9}] Capture  [{MoreWorkersPreferences.ReloadKey?.Value ?? KeyCode.F10}] Reload  [{MoreWorkersPreferences.RemoveKey?.Value ?? KeyCode.F11}] Remove";

        float xPos = 10f;
        // Starts at least 80 px from the top, or 40 px below the safe area's top edge if that is
        // lower.
        float yPos = Mathf.Max(80f, Screen.safeArea.yMin + 40f);
        float lineH = style.fontSize + 6f;

        var lines = new[] { line1, line2, line3, line4 };
        float wMax = 0f;
        // Measures each line with the same style to find the widest one.
        for (int i = 0; i < lines.Length; i++) { var s = style.CalcSize(new GUIContent(lines[i])); if (s.x > wMax) wMax = s.x; }
        // Adds 2 px, then caps the width at the space left to the right, but never below 100 px.
        // For example, a 520 px widest line on a safe area ending at 1920 gives min(522, 1900) =
        // 522.
        wMax = Mathf.Min(wMax + 2f, Mathf.Max(100f, Screen.safeArea.xMax - xPos - 10f));
        const float pad = 6f;
        // Pads 6 px on every side. With font size 20, lineH is 26, so the box is 4 × 26 + 12 = 116
        // px tall.
        var bgRect = new Rect(xPos - pad, yPos - pad, wMax + pad * 2f, (lineH * lines.Length) + pad * 2f);

        // GUI.color is global GUI state, so it is saved and restored in finally. Otherwise later
        // GUI drawing in the frame would keep the color set here.
        var prevColor = GUI.color;
        try
        {
            DrawOpaqueBackground(bgRect, new Color(0f, 0f, 0f, 0.6f));
            GUI.color = Color.white;
            DrawShadowedLabel(new Rect(xPos, yPos, wMax, lineH), line1, style, shadow);
            yPos += lineH;
            DrawShadowedLabel(new Rect(xPos, yPos, wMax, lineH), line2, style, shadow);
            yPos += lineH;
            DrawShadowedLabel(new Rect(xPos, yPos, wMax, lineH), line3, style, shadow);
            yPos += lineH;
            DrawShadowedLabel(new Rect(xPos, yPos, wMax, lineH), line4, style, shadow);
        }
        finally
        {
            GUI.color = prevColor;
        }
    }

    /// <summary>
    /// Draws the shadow first, 1 px right and down, and then the main text on top, so the text
    /// reads against any background.
    /// </summary>
    private static void DrawShadowedLabel(Rect r, string text, GUIStyle style, GUIStyle shadow)
    {
        var shadowRect = r;
        // A Rect is a struct, so shifting this copy leaves r unchanged for the main label.
        shadowRect.x += 1f; shadowRect.y += 1f;
        GUI.Label(shadowRect, text, shadow);
        GUI.Label(r, text, style);
    }

    /// <summary>
    /// Created lazily on first use and reused by every later call. The white pixel is tinted by
    /// GUI.color, so one texture serves any background color.
    /// </summary>
    private static Texture2D? _bgTex;
    private static GUIStyle? _bgStyle;
    /// <summary>
    /// Keeps a failing background from writing a warning every frame. Only the first failure is
    /// logged.
    /// </summary>
    private static bool _backgroundFailureLogged;
    private static void DrawOpaqueBackground(Rect r, Color color)
    {
        var prev = GUI.color; try
        {
            if (_bgTex == null)
            {
                _bgTex = new Texture2D(1, 1, TextureFormat.RGBA32, false);
                // Apply uploads the pixel to the GPU. Without it the texture would not show the
                // white that was set.
                _bgTex.SetPixel(0, 0, Color.white); _bgTex.Apply();
            }
            if (_bgStyle == null) { _bgStyle = new GUIStyle(GUI.skin.label); }
            _bgStyle.normal.background = _bgTex;
            // An empty label with a background texture fills r. GUI.color multiplies the white
            // pixel into the requested color.
            GUI.color = color; GUI.Label(r, string.Empty, _bgStyle);
        }
        catch (Exception ex)
        {
            if (!_backgroundFailureLogged)
            {
                _backgroundFailureLogged = true;
                Log.Warning("Authoring overlay background could not be drawn: " + ex.GetType().Name + ": " + ex.Message);
            }
        }
        finally { GUI.color = prev; }
    }
    /// <summary>
    /// Sends the plain override key to whichever point TrySelectIdlePoint marked. A manual
    /// selection is tried first, and if nothing is selected a hint is logged.
    /// </summary>
    private static void TryMoveSelectedIdlePoint()
    {
        try
        {
            // Only when authoring is ON
            if (MoreWorkersPreferences.AuthoringMode?.Value != true) { return; }
            if (IsClientOnly())
            {
                Log.Msg("Authoring is host-only in multiplayer; ask the host to move idle points.");
                try { MoreWorkersSms.NotifyHostOnlyAuthoring(); } catch { }
                return;
            }

            // Prefer a selected manual idle point, then a selected existing one
            if (_selectedManualIndex >= 0 && !string.IsNullOrWhiteSpace(_selectedManualProperty))
            {
                // The authoring and client checks here run before the manual move, which has no
                // host check of its own.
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
        catch { }
    }
    /// <summary>
    /// Reads the property's EmployeeIdlePoints member by reflection, as a property first and a
    /// field second, and writes back a new, longer array instead of resizing in place. An empty
    /// array gets a fresh GameObject parented under the owning component. Otherwise the first
    /// non-null transform is cloned. Either way the new object's name contains " (MW_MANUAL)",
    /// which the selection, removal and counting code search for.
    /// </summary>
    private static void TryAppendLivePoint(object instanceObj, Vector3 pos, float yaw)
    {
        if (instanceObj == null) { return; }
        try
        {
            var t = instanceObj.GetType();
            var bf = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            var prop = t.GetProperty("EmployeeIdlePoints", bf);
            var field = prop == null ? t.GetField("EmployeeIdlePoints", bf) : null;
            var arr = (prop?.GetValue(instanceObj, null) ?? field?.GetValue(instanceObj)) as Transform[];
            if (arr == null || arr.Length == 0)
            {
                // Create the first idle point anchor if none exists. This makes
                // manual points fully usable on properties that originally had
                // no idle transforms in the Property object.
                Component? owner = instanceObj as Component;
                if (owner == null) { return; }

                // Only yaw is applied, so the point stays level with the ground.
                var rot0 = Quaternion.Euler(0f, yaw, 0f);
                var go = new GameObject("EmployeeIdlePoint_0");
                var anchor = go.transform;
                // Parenting with worldPositionStays false comes before the world pose is set, so
                // the final world position and rotation are pos and rot whatever the parent's
                // transform is.
                anchor.SetParent(owner.transform, false);
                anchor.position = pos;
                anchor.rotation = rot0;
                try { if (anchor.gameObject != null) { anchor.gameObject.name = "EmployeeIdlePoint_0 (MW_MANUAL)"; } } catch { }

                var newArr0 = new Transform[1];
                newArr0[0] = anchor;
                if (prop != null) { prop.SetValue(instanceObj, newArr0, null); }
                else if (field != null) { field.SetValue(instanceObj, newArr0); }
                return;
            }

            // The first non-null entry becomes the template. If every entry is null, nothing is
            // added to the live array.
            Transform? template = null;
            for (int i = 0; i < arr.Length; i++)
            {
                Transform? candidate = arr[i];
                if (candidate != null)
                {
                    template = candidate;
                    break;
                }
            }
            if (template == null) { return; }

            // Skip if duplicate within epsilon
            for (int i = 0; i < arr.Length; i++)
            {
                Transform? a = arr[i];
                // The same spacing as MinManualIdleDistanceMeters, squared. A point already within
                // 0.25 m is not added twice to the live array, even though it was written to JSON.
                if (a != null && (a.position - pos).sqrMagnitude <= MinManualIdleDistanceMeters * MinManualIdleDistanceMeters) { return; }
            }

            var rot = Quaternion.Euler(0f, yaw, 0f);
            // Cloning a Transform clones its whole GameObject, including components and children.
            // This overload creates the clone at the scene root, not under the template's parent.
            var clone = UnityEngine.Object.Instantiate(template, pos, rot);
            if (clone == null) { return; }
            // If the template was itself a manual point, the name gets a second suffix, but it
            // still contains the tag text.
            try { if (clone.gameObject != null) { clone.gameObject.name = (template!.gameObject?.name ?? "IdlePoint") + " (MW_MANUAL)"; } } catch { }
            int oldLen = arr.Length;
            var newArr = new Transform[oldLen + 1];
            // Copying keeps the existing order, so existing indices stay valid and the new point
            // takes index oldLen.
            if (oldLen > 0) System.Array.Copy(arr, newArr, oldLen);
            newArr[oldLen] = clone;
            if (prop != null) prop.SetValue(instanceObj, newArr, null); else field!.SetValue(instanceObj, newArr);
        }
        catch { }
    }
    /// <summary>
    /// Counts raw array slots, including null entries and manual-tagged transforms. It returns 0
    /// when the member is missing or reflection fails.
    /// </summary>
    private static int GetExistingIdleCount(object instance)
    {
        try
        {
            var t = instance.GetType();
            var bf = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            var prop = t.GetProperty("EmployeeIdlePoints", bf);
            var field = prop == null ? t.GetField("EmployeeIdlePoints", bf) : null;
            var arr = (prop?.GetValue(instance, null) ?? field?.GetValue(instance)) as Transform[];
            return arr?.Length ?? 0;
        }
        catch { return 0; }
    }
    /// <summary>
    /// Counts only non-null transforms whose GameObject name lacks the MW_MANUAL tag, using
    /// GetIdlePositions. It returns 0 on a missing array or any exception.
    /// </summary>
    private static int GetExistingIdleCountFiltered(object instance, string propertyName)
    {
        try
        {
            var list = GetIdlePositions(instance, true);
            if (list == null || list.Count == 0) return 0;
            return list.Count;
        }
        catch { return 0; }
    }

    /// <summary>
    /// Returns true when any entry lies within epsilon, using squared distances; with an epsilon of
    /// 0.25, eps2 is 0.0625. The in modifier passes the Vector3 as a read-only reference.
    /// </summary>
    private static bool IsNearAny(in Vector3 pos, List<Vector3> list, float epsilon)
    {
        float eps2 = epsilon * epsilon; for (int i = 0; i < list.Count; i++) { if ((list[i] - pos).sqrMagnitude <= eps2) return true; } return false;
    }

    /// <summary>
    /// Read-only views of the selection state. An index of -1 or a null name means nothing is
    /// selected.
    /// </summary>
    internal static int SelectedExistingIndex => _selectedExistingIndex;
    internal static string? SelectedExistingPropertyName => _selectedExistingProperty;

    internal static int SelectedManualIndex => _selectedManualIndex;
    internal static string? SelectedManualPropertyName => _selectedManualProperty;
    internal static int SelectedManualIdleIndex => _selectedManualIdleIndex;

    /// <summary>
    /// Casts a ray from the exact screen center up to 1000 m against every layer, ignoring
    /// triggers. It then walks up from the hit object looking for a component with a non-blank
    /// PropertyName. The selection changes only when one is found.
    /// </summary>
    private static void TryRaycastSelect()
    {
        try
        {
            var cam = Camera.main;
            if (cam == null) { return; }
            var ray = cam.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0f));
            if (Physics.Raycast(ray, out RaycastHit hit, 1000f, ~0, QueryTriggerInteraction.Ignore))
            {
                var comp = FindPropertyComponentUpwards(hit.transform);
                if (comp != null)
                {
                    string? name = GetPropertyName(comp);
                    if (!string.IsNullOrWhiteSpace(name))
                    {
                        _selectedInstance = comp;
                        _selectedName = name;
                        Log.Msg($"Selected property: '{name}'.");
                    }
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// Re-selects the nearest property, then scans its live idle array and keeps the nearest
    /// manual-tagged transform and the nearest built-in transform separately. The manual transform
    /// is mapped to a JSON index by position. One of the two is then chosen and stored as the
    /// selection that the next plain override key press will move.
    /// </summary>
    private static void TrySelectIdlePoint()
    {
        try
        {
            // Only when authoring is ON
            if (MoreWorkersPreferences.AuthoringMode?.Value != true) { return; }
            if (IsClientOnly())
            {
                Log.Msg("Idle point selection is host-only in multiplayer; clients are view-only.");
                try { MoreWorkersSms.NotifyHostOnlyAuthoring(); } catch { }
                return;
            }

            // Ensure we have a property selection first
            _selectedInstance = null;
            _selectedName = null;
            if (!EnsureSelectionFromNearest())
            {
                Log.Msg("No properties available to select an idle point.");
                return;
            }
            if (string.IsNullOrWhiteSpace(_selectedName)) { return; }

            string propName = _selectedName!;
            object? instanceObj = _selectedInstance ?? TryResolveInstanceByName(propName);
            if (instanceObj == null)
            {
                Log.Msg($"Unable to resolve property instance for '{propName}'.");
                return;
            }

            var refTransform = GetRefTransform();
            if (refTransform == null)
            {
                Log.Msg("Cannot select idle point: no camera/player reference available.");
                return;
            }

            // Find nearest existing idle point and nearest manual point
            int existingIndex = -1;
            float existingBest = float.MaxValue;
            int manualIdleIndex = -1;
            float manualBest = float.MaxValue;
            try
            {
                var t = instanceObj.GetType();
                var bf = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                var prop = t.GetProperty("EmployeeIdlePoints", bf);
                var field = prop == null ? t.GetField("EmployeeIdlePoints", bf) : null;
                var arr = (prop?.GetValue(instanceObj, null) ?? field?.GetValue(instanceObj)) as Transform[];
                if (arr != null && arr.Length > 0)
                {
                    Vector3 refPos = refTransform.position;
                    for (int i = 0; i < arr.Length; i++)
                    {
                        var tr = arr[i];
                        if (tr == null) { continue; }
                        bool isManual = false;
                        try
                        {
                            var go = tr.gameObject;
                            if (go != null)
                            {
                                string nm = go.name;
                                // A transform counts as manual only through the tag text in its
                                // GameObject name.
                                if (!string.IsNullOrEmpty(nm) && nm.Contains("MW_MANUAL")) { isManual = true; }
                            }
                        }
                        catch { }

                        float d = Vector3.Distance(refPos, tr.position);
                        if (isManual)
                        {
                            if (d < manualBest) { manualBest = d; manualIdleIndex = i; }
                        }
                        else
                        {
                            if (d < existingBest) { existingBest = d; existingIndex = i; }
                        }
                    }
                }
            }
            catch { }

            // Additionally, map the nearest manual idle transform to an index in
            // the manual points.json list for this property so we can persist
            // edits without creating odd points.json entries.
            int manualJsonIndex = -1;
            if (manualIdleIndex >= 0)
            {
                try
                {
                    var mpoints = ManualIdlePoints.GetForProperty(propName);
                    if (mpoints != null && mpoints.Count > 0)
                    {
                        var t = instanceObj.GetType();
                        var bf = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                        var prop = t.GetProperty("EmployeeIdlePoints", bf);
                        var field = prop == null ? t.GetField("EmployeeIdlePoints", bf) : null;
                        var arr = (prop?.GetValue(instanceObj, null) ?? field?.GetValue(instanceObj)) as Transform[];
                        if (arr != null && manualIdleIndex >= 0 && manualIdleIndex < arr.Length)
                        {
                            var tr = arr[manualIdleIndex];
                            if (tr != null)
                            {
                                Vector3 manualPos = tr.position;
                                float best = float.MaxValue;
                                int bestIdx = -1;
                                // Picks the JSON entry nearest to the chosen manual transform. For
                                // example, a transform at (10,0,5) with JSON points (0,0,0) and
                                // (10,0,5.1) maps to index 1. This relies on capture writing the
                                // JSON entry and the live transform at the same position.
                                for (int i = 0; i < mpoints.Count; i++)
                                {
                                    float d = Vector3.Distance(manualPos, mpoints[i].Position);
                                    if (d < best) { best = d; bestIdx = i; }
                                }
                                manualJsonIndex = bestIdx;
                            }
                        }
                    }
                }
                catch { }
            }

            // Existing idle points are only editable when overriding them is enabled
            int pickExisting = -1;
            // With the preference off, built-in points are never offered, even when one is nearer
            // than any manual point.
            if (MoreWorkersPreferences.OverrideExistingIdlePointsEffective)
            {
                pickExisting = existingIndex;
            }

            // If neither kind can be selected, every selection field is cleared, so an older
            // selection cannot be moved by mistake.
            if (manualJsonIndex < 0 && pickExisting < 0)
            {
                Log.Msg($"No idle points found for '{propName}' to edit.");
                _selectedExistingIndex = -1;
                _selectedExistingProperty = null;
                _selectedManualIndex = -1;
                _selectedManualProperty = null;
                _selectedManualIdleIndex = -1;
                return;
            }

            bool pickManual;
            if (!MoreWorkersPreferences.OverrideExistingIdlePointsEffective)
            {
                // Here pickExisting is always -1, so a manual point is chosen whenever one could
                // be mapped.
                pickManual = manualJsonIndex >= 0;
            }
            else if (manualJsonIndex >= 0 && pickExisting >= 0)
            {
                // Both available; choose the closer one to the referenced point
                Vector3 refPos = refTransform.position;
                float dManual = float.MaxValue;
                float dExisting = float.MaxValue;
                var mpoints = ManualIdlePoints.GetForProperty(propName);
                if (mpoints != null && manualJsonIndex >= 0 && manualJsonIndex < mpoints.Count)
                {
                    dManual = Vector3.Distance(refPos, mpoints[manualJsonIndex].Position);
                }
                try
                {
                    var t = instanceObj.GetType();
                    var bf = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                    var prop = t.GetProperty("EmployeeIdlePoints", bf);
                    var field = prop == null ? t.GetField("EmployeeIdlePoints", bf) : null;
                    var arr = (prop?.GetValue(instanceObj, null) ?? field?.GetValue(instanceObj)) as Transform[];
                    if (arr != null && pickExisting >= 0 && pickExisting < arr.Length)
                    {
                        var tr = arr[pickExisting];
                        if (tr != null)
                        {
                            dExisting = Vector3.Distance(refPos, tr.position);
                        }
                    }
                }
                catch { }

                // Ties go to the manual point. For example, dManual 1.2 m and dExisting 3.0 m
                // select the manual point.
                pickManual = dManual <= dExisting;
            }
            else
            {
                pickManual = manualJsonIndex >= 0;
            }

            // Setting one kind clears the other's index and property, so TryMoveSelectedIdlePoint
            // sees only one active selection.
            if (pickManual && manualJsonIndex >= 0)
            {
                _selectedManualIndex = manualJsonIndex;
                _selectedManualProperty = propName;
                _selectedManualIdleIndex = manualIdleIndex;
                _selectedExistingIndex = -1;
                _selectedExistingProperty = null;
                Log.Msg($"Selected manual idle point #{manualJsonIndex} for '{propName}'. Press F8 to move it.");
            }
            else
            {
                // This branch is reached only when pickExisting is 0 or more, because the case
                // with both candidates missing returned earlier.
                _selectedExistingIndex = pickExisting;
                _selectedExistingProperty = propName;
                _selectedManualIndex = -1;
                _selectedManualProperty = null;
                Log.Msg($"Selected existing idle point #{pickExisting} for '{propName}'. Press F8 to move it.");
            }
            // Markers are rebuilt after the selection changes, so they match the new selection.
            try { DebugMarkers.RebuildAll(); } catch { }
        }
        catch { }
    }

    /// <summary>
    /// Returns the live-array index of the nearest built-in transform, skipping nulls and
    /// manual-tagged ones. It returns -1 when none exists or reflection fails.
    /// </summary>
    private static int FindNearestExistingIdleIndex(object instance, Vector3 refPos)
    {
        try
        {
            var t = instance.GetType();
            var bf = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            var prop = t.GetProperty("EmployeeIdlePoints", bf);
            var field = prop == null ? t.GetField("EmployeeIdlePoints", bf) : null;
            var arr = (prop?.GetValue(instance, null) ?? field?.GetValue(instance)) as Transform[];
            if (arr == null || arr.Length == 0) return -1;

            int best = -1;
            float bestDist = float.MaxValue;
            for (int i = 0; i < arr.Length; i++)
            {
                var tr = arr[i];
                if (tr == null) continue;

                // Skip manual-tagged transforms so only built-in idle points are considered.
                try
                {
                    var go = tr.gameObject;
                    if (go != null)
                    {
                        string nm = go.name;
                        if (!string.IsNullOrEmpty(nm) && nm.Contains("MW_MANUAL"))
                        {
                            continue;
                        }
                    }
                }
                catch { }

                float d = Vector3.Distance(refPos, tr.position);
                if (d < bestDist)
                {
                    bestDist = d;
                    best = i;
                }
            }
            return best;
        }
        catch
        {
            return -1;
        }
    }

    /// <summary>
    /// Returns the index of the JSON entry nearest refPos, or -1 for a missing or empty list.
    /// </summary>
    private static int FindNearestManualIdleIndex(string propertyName, Vector3 refPos)
    {
        try
        {
            var list = ManualIdlePoints.GetForProperty(propertyName);
            if (list == null || list.Count == 0) return -1;
            int best = -1;
            float bestDist = float.MaxValue;
            for (int i = 0; i < list.Count; i++)
            {
                float d = Vector3.Distance(refPos, list[i].Position);
                if (d < bestDist)
                {
                    bestDist = d;
                    best = i;
                }
            }
            return best;
        }
        catch
        {
            return -1;
        }
    }

    /// <summary>
    /// Moves the selected built-in idle point to the reference position. It returns silently when
    /// overriding existing points is off. The target is checked for spacing against every other
    /// live transform. The override is persisted first and the live transform is updated only after
    /// that succeeds. The selection is cleared afterwards.
    /// </summary>
    private static void TryMoveSelectedExistingIdlePoint()
    {
        try
        {
            if (MoreWorkersPreferences.AuthoringMode?.Value != true) { return; }
            if (IsClientOnly())
            {
                Log.Msg("Authoring is host-only in multiplayer; ask the host to move existing idle points.");
                return;
            }
            // Only allow moving existing points when the activation toggle is ON
            if (!MoreWorkersPreferences.OverrideExistingIdlePointsEffective) { return; }
            if (_selectedExistingIndex < 0 || string.IsNullOrWhiteSpace(_selectedExistingProperty))
            {
                Log.Msg("No existing idle point selected. Use Shift+F8 to select one first.");
                return;
            }

            string propName = _selectedExistingProperty!;
            // A capture, reload or remove since the selection may have bound another property.
            var instObj = (string.Equals(_selectedName, propName, StringComparison.Ordinal) ? _selectedInstance : null) ?? TryResolveInstanceByName(propName);
            if (instObj == null)
            {
                Log.Msg($"Unable to resolve property instance for '{propName}'.");
                // Clears only the existing-point selection, so a press made without resolving a
                // property can't keep retrying a stale index.
                _selectedExistingIndex = -1; _selectedExistingProperty = null;
                return;
            }

            // Build a target position based on current camera/player
            var refTransform = GetRefTransform();
            if (refTransform == null)
            {
                Log.Msg("Cannot move existing idle point: no camera/player reference available.");
                return;
            }
            Vector3 pos = refTransform.position;
            // The same flattening and fallback to +Z that capture uses, so a move and a capture at
            // the same spot store the same yaw.
            Vector3 fwd = refTransform.forward; fwd.y = 0; if (fwd.sqrMagnitude < 0.000001f) fwd = Vector3.forward;
            float yaw = Mathf.Atan2(fwd.x, fwd.z) * Mathf.Rad2Deg;
            if (MoreWorkersPreferences.SnapToGroundEffective)
            {
                pos = SnapToGroundPosition(pos - Vector3.up * 0.5f, out _);
            }

            // Guard: do not allow to move an existing idle point onto another idle point
            // for the same property if it would be too close.
            try
            {
                var type = instObj.GetType();
                var bf = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                var prop = type.GetProperty("EmployeeIdlePoints", bf);
                var field = prop == null ? type.GetField("EmployeeIdlePoints", bf) : null;
                var arr = (prop?.GetValue(instObj, null) ?? field?.GetValue(instObj)) as Transform[];
                if (arr != null && arr.Length > 0)
                {
                    // 0.25 m squared is 0.0625. A target 0.2 m from another point gives 0.04,
                    // which is rejected.
                    float minSqr = MinManualIdleDistanceMeters * MinManualIdleDistanceMeters;
                    for (int i = 0; i < arr.Length; i++)
                    {
                        // Skipping the selected point itself lets a point move by less than 0.25 m
                        // from where it already is.
                        if (i == _selectedExistingIndex) continue;
                        var tr = arr[i];
                        if (tr == null) continue;
                        if ((tr.position - pos).sqrMagnitude <= minSqr)
                        {
                            Log.Msg($"Cannot move existing idle point #{_selectedExistingIndex} for '{propName}': too close (<{MinManualIdleDistanceMeters:F1}m) to another idle point.");
                            return;
                        }
                    }
                }
            }
            catch { }

            // Persist to overrides and update the live transform
            if (!ManualIdlePoints.UpsertExistingOverride(propName, _selectedExistingIndex, pos, yaw))
            {
                Log.Msg($"Failed to update existing idle point #{_selectedExistingIndex} for '{propName}'.");
                return;
            }

            try
            {
                var type = instObj.GetType();
                var bf = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                var prop = type.GetProperty("EmployeeIdlePoints", bf);
                var field = prop == null ? type.GetField("EmployeeIdlePoints", bf) : null;
                var arr = (prop?.GetValue(instObj, null) ?? field?.GetValue(instObj)) as Transform[];
                // Checks the bounds again because removing a point replaces the array, so the
                // array may now be shorter than the stored index.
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
            catch { }

            Log.Msg($"Moved existing idle point #{_selectedExistingIndex} for '{propName}'.");
            // Clearing here means each further move needs another Shift+override press.
            _selectedExistingIndex = -1; _selectedExistingProperty = null;

            // Immediately refresh markers so the change is visible
            // without waiting for the next load-time rebuild.
            DebugMarkers.RebuildAll();
            try { MoreWorkersNet.NotifyHostPropertyChanged(instObj, propName); } catch { }
        }
        catch { }
    }

    /// <summary>
    /// Moves the selected manual point. The JSON entry is found by _selectedManualIndex and the
    /// live transform by _selectedManualIdleIndex. All three selection fields must be set. The
    /// order matches the existing-point move: spacing check, JSON update, live update, clear
    /// selection, rebuild markers, notify the network.
    /// </summary>
    private static void TryMoveSelectedManualIdlePoint()
    {
        try
        {
            if (MoreWorkersPreferences.AuthoringMode?.Value != true) { return; }
            if (_selectedManualIndex < 0 || string.IsNullOrWhiteSpace(_selectedManualProperty) || _selectedManualIdleIndex < 0)
            {
                Log.Msg("No manual idle point selected. Use Shift+F8 to select one first.");
                return;
            }

            string propName = _selectedManualProperty!;
            // A capture, reload or remove since the selection may have bound another property.
            var instObj = (string.Equals(_selectedName, propName, StringComparison.Ordinal) ? _selectedInstance : null) ?? TryResolveInstanceByName(propName);
            if (instObj == null)
            {
                Log.Msg($"Unable to resolve property instance for '{propName}'.");
                _selectedManualIndex = -1; _selectedManualProperty = null;
                return;
            }

            // Build a target position based on current camera/player
            var refTransform = GetRefTransform();
            if (refTransform == null)
            {
                Log.Msg("Cannot move manual idle point: no camera/player reference available.");
                return;
            }
            Vector3 pos = refTransform.position;
            Vector3 fwd = refTransform.forward; fwd.y = 0; if (fwd.sqrMagnitude < 0.000001f) fwd = Vector3.forward;
            float yaw = Mathf.Atan2(fwd.x, fwd.z) * Mathf.Rad2Deg;
            if (MoreWorkersPreferences.SnapToGroundEffective)
            {
                pos = SnapToGroundPosition(pos - Vector3.up * 0.5f, out _);
            }

            // Guard: do not allow to move a manual point onto another idle point
            // for the same property if it would be too close.
            try
            {
                var type = instObj.GetType();
                var bf = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                var prop = type.GetProperty("EmployeeIdlePoints", bf);
                var field = prop == null ? type.GetField("EmployeeIdlePoints", bf) : null;
                var arr = (prop?.GetValue(instObj, null) ?? field?.GetValue(instObj)) as Transform[];
                if (arr != null && arr.Length > 0)
                {
                    float minSqr = MinManualIdleDistanceMeters * MinManualIdleDistanceMeters;
                    for (int i = 0; i < arr.Length; i++)
                    {
                        var tr = arr[i];
                        if (tr == null) continue;
                        // The moving point is excluded by its live index, so only the other points
                        // count toward the spacing rule.
                        if (i == _selectedManualIdleIndex) continue;
                        if ((tr.position - pos).sqrMagnitude <= minSqr)
                        {
                            Log.Msg($"Cannot move manual idle point #{_selectedManualIndex} for '{propName}': too close (<{MinManualIdleDistanceMeters:F1}m) to another idle point.");
                            return;
                        }
                    }
                }
            }
            catch { }

            // Persist updated position into manual points.json for this property/index
            if (!ManualIdlePoints.UpdateManualPoint(propName, _selectedManualIndex, pos, yaw))
            {
                Log.Msg($"Failed to update manual idle point #{_selectedManualIndex} for '{propName}'.");
                return;
            }

            // Update the live idle point transform so behavior reflects
            // the new position without a full scene reload.
            try
            {
                var type = instObj.GetType();
                var bf = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                var prop = type.GetProperty("EmployeeIdlePoints", bf);
                var field = prop == null ? type.GetField("EmployeeIdlePoints", bf) : null;
                var arr = (prop?.GetValue(instObj, null) ?? field?.GetValue(instObj)) as Transform[];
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
            catch { }

            Log.Msg($"Moved manual idle point #{_selectedManualIndex} for '{propName}'.");
            _selectedManualIndex = -1; _selectedManualProperty = null;
            _selectedManualIdleIndex = -1;

            // Immediately refresh markers so the change is visible
            // without waiting for the next load-time rebuild.
            DebugMarkers.RebuildAll();
            try { MoreWorkersNet.NotifyHostPropertyChanged(instObj!, propName); } catch { }
        }
        catch { }
    }

    /// <summary>
    /// Expects a squared distance. It returns true as soon as any non-null live transform lies
    /// within it, and false for a missing or empty array or on an exception.
    /// </summary>
    private static bool HasIdleWithinDistance(object instance, Vector3 pos, float minSqr)
    {
        try
        {
            var t = instance.GetType();
            var bf = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            var prop = t.GetProperty("EmployeeIdlePoints", bf);
            var field = prop == null ? t.GetField("EmployeeIdlePoints", bf) : null;
            var arr = (prop?.GetValue(instance, null) ?? field?.GetValue(instance)) as Transform[];
            if (arr == null || arr.Length == 0) { return false; }
            for (int i = 0; i < arr.Length; i++)
            {
                var tr = arr[i]; if (tr == null) continue;
                if ((tr.position - pos).sqrMagnitude <= minSqr) { return true; }
            }
        }
        catch { }
        return false;
    }

    /// <summary>
    /// FishNet's InstanceFinder gives the active network manager. A host is both client and server,
    /// so it is not treated as client-only. When there is no manager or the lookup throws,
    /// authoring is allowed.
    /// </summary>
    private static bool IsClientOnly()
    {
        try
        {
            var nm = FishNet.InstanceFinder.NetworkManager;
            if (nm == null) return false;
            return nm.IsClient && !nm.IsServer;
        }
        catch { return false; }
    }

    /// <summary>
    /// Pairs the last JSON entry with the highest-index manual-tagged live transform. The JSON
    /// entry is popped only after the in-use check passes. The live array is then rebuilt without
    /// that slot and the GameObject is destroyed. Any failing step returns false before later steps
    /// run.
    /// </summary>
    private static bool TryRemoveLastManualIdlePointLive(string propertyName, object instance)
    {
        if (string.IsNullOrWhiteSpace(propertyName)) { return false; }
        try
        {
            // Only remove if we actually have a manual point to remove in JSON
            var manuals = ManualIdlePoints.GetForProperty(propertyName);
            // The JSON list is checked first, so a tagged transform with no matching JSON entry is
            // left alone.
            if (manuals == null || manuals.Count == 0)
            {
                Log.Msg($"No manual points to remove for '{propertyName}'.");
                return false;
            }

            var t = instance.GetType();
            var bf = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            var prop = t.GetProperty("EmployeeIdlePoints", bf);
            var field = prop == null ? t.GetField("EmployeeIdlePoints", bf) : null;
            var arr = (prop?.GetValue(instance, null) ?? field?.GetValue(instance)) as Transform[];
            if (arr == null || arr.Length == 0)
            {
                Log.Msg($"Property '{propertyName}' has no live idle points; cannot remove idle point in this scene.");
                return false;
            }

            // Find any manual-tagged idle transform in the array (scan from end)
            int removeIndex = -1;
            Transform? removeTr = null;
            // Scanning from the end finds the manual point added most recently, since appends go
            // to the end of the array.
            for (int i = arr.Length - 1; i >= 0; i--)
            {
                var tr = arr[i];
                if (tr == null) continue;
                bool isManual = false;
                try
                {
                    var go = tr.gameObject;
                    if (go != null)
                    {
                        var nm = go.name;
                        if (!string.IsNullOrEmpty(nm) && nm.Contains("MW_MANUAL"))
                        {
                            isManual = true;
                        }
                    }
                }
                catch { }
                if (isManual)
                {
                    removeIndex = i;
                    removeTr = tr;
                    break;
                }
            }

            if (removeIndex < 0 || removeTr == null)
            {
                Log.Msg($"No MW_MANUAL idle transform found to remove for '{propertyName}'.");
                return false;
            }

            // Guard: do not allow removal while this idle point is currently owned by an active employee.
            if (IsIdlePointInUseByEmployees(instance, removeTr))
            {
                Log.Msg($"Cannot remove idle point for '{propertyName}': an employee is assigned to it.");
                try { MoreWorkersSms.NotifyIdlePointInUse(propertyName); } catch { }
                return false;
            }

            // Update JSON first so restarts see the same state
            if (!ManualIdlePoints.PopLast(propertyName))
            {
                Log.Msg($"Failed to update points.json while removing idle point for '{propertyName}'.");
                return false;
            }

            // Remove the transform from the live array
            var old = arr;
            int oldLen = old.Length;
            // Since removeIndex was found, oldLen is at least 1. For example, [A, B, M1, M2] with
            // index 3 removed becomes [A, B, M1], and earlier indices are unchanged.
            var newArr = new Transform[oldLen - 1];
            for (int i = 0, j = 0; i < oldLen; i++)
            {
                if (i == removeIndex) continue;
                newArr[j++] = old[i];
            }
            // The same member that was read is written back: the property if one exists, otherwise
            // the field.
            if (prop != null) prop.SetValue(instance, newArr, null); else field!.SetValue(instance, newArr);

            try
            {
                var go = removeTr.gameObject;
                // Unity's Destroy is deferred to the end of the frame. The array no longer refers
                // to the object by then.
                if (go != null) UnityEngine.Object.Destroy(go);
            }
            catch { }

            Log.Msg($"Removed last manual idle point for '{propertyName}' (live + JSON).");
            return true;
        }
        catch { }
        return false;
    }

    /// <summary>
    /// Reads the property's Employees collection by reflection and asks each employee for its idle
    /// point. It returns true if any employee's point is the candidate. A missing member, null
    /// collection, empty list or exception all give false.
    /// </summary>
    private static bool IsIdlePointInUseByEmployees(object propertyInstance, Transform candidate)
    {
        if (propertyInstance == null || candidate == null) { return false; }

        try
        {
            var propType = propertyInstance.GetType();
            var bf = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            var employeesProp = propType.GetProperty("Employees", bf);
            if (employeesProp == null) { return false; }

            var employeesObj = employeesProp.GetValue(propertyInstance, null);
            if (employeesObj == null) { return false; }

            if (employeesObj is IEnumerable enumerable)
            {
                foreach (var empObj in enumerable)
                {
                    if (empObj == null) continue;
                    var tr = TryGetIdlePointForEmployee(empObj);
                    // Unity's == on Transforms compares object identity. A destroyed object also
                    // compares equal to null, which the tr != null check excludes.
                    if (tr != null && tr == candidate)
                    {
                        return true;
                    }
                }
                return false;
            }

            // IL2CPP Il2CppSystem.Collections.Generic.List<T> is not IEnumerable/IEnumerable<object>.
            // Enumerate via Count + indexer to avoid false negatives.
            var listType = employeesObj.GetType();
            var countProp = listType.GetProperty("Count", bf);
            // Looks up the int-indexed "Item" property, which is how C# exposes an indexer to
            // reflection.
            var indexer = listType.GetProperty("Item", bf, null, null, new[] { typeof(int) }, null);
            if (countProp == null || indexer == null) { return false; }

            int count = 0;
            // An exception leaves count at 0, which returns false.
            try { count = (int)(countProp.GetValue(employeesObj, null) ?? 0); } catch { }
            if (count <= 0) return false;

            for (int i = 0; i < count; i++)
            {
                object? empObj = null;
                try { empObj = indexer.GetValue(employeesObj, new object[] { i }); } catch { }
                if (empObj == null) { continue; }

                var tr = TryGetIdlePointForEmployee(empObj);
                if (tr != null && tr == candidate)
                {
                    return true;
                }
            }
        }
        catch { }

        return false;
    }

    /// <summary>
    /// Follows the chain employee.WaitOutside.IdlePoint. It returns null at the first missing
    /// member or null value, or when the final value is not a Transform.
    /// </summary>
    private static Transform? TryGetIdlePointForEmployee(object empObj)
    {
        if (empObj == null) return null;
        try
        {
            var t = empObj.GetType();
            var bf = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            var waitProp = t.GetProperty("WaitOutside", bf);
            if (waitProp == null) return null;
            var waitObj = waitProp.GetValue(empObj, null);
            if (waitObj == null) return null;
            var idleProp = waitObj.GetType().GetProperty("IdlePoint", bf);
            if (idleProp == null) return null;
            return idleProp.GetValue(waitObj, null) as Transform;
        }
        catch { return null; }
    }

    /// <summary>
    /// Picks the nearest live property from the PropertyIndex snapshot. It uses the same distance
    /// rule as the first stage of EnsureSelectionFromNearest, but returns nothing and leaves the
    /// selection unchanged when no candidate is found.
    /// </summary>
    private static void TrySelectNearestFromIndex()
    {
        try
        {
            var t = GetRefTransform();
            if (t == null) return;
            // Prefer nearest using the last cached index
            var snapshot = PropertyIndex.Snapshot();
            if (snapshot.Length == 0) return;
            // Distance to a property is the shortest distance to any cached idle point, or to its
            // anchor when it has none. For example, idle points at 4 m and 9 m give 4, which beats
            // another property whose anchor is 6 m away.
            string? bestName = null; Component? bestInst = null; float bestDist = float.MaxValue;
            for (int i = 0; i < snapshot.Length; i++)
            {
                if (IsDestroyedUnityComponent(snapshot[i].Instance)) { continue; }
                float d = float.MaxValue;
                // Prefer distance to idle anchors if available; otherwise use saved anchor
                if (snapshot[i].IdlePoints != null && snapshot[i].IdlePoints.Length > 0)
                {
                    for (int k = 0; k < snapshot[i].IdlePoints.Length; k++)
                    {
                        float dd = Vector3.Distance(t.position, snapshot[i].IdlePoints[k]);
                        if (dd < d) d = dd;
                    }
                }
                else
                {
                    d = Vector3.Distance(t.position, snapshot[i].Anchor);
                }
                if (d < bestDist) { bestDist = d; bestName = snapshot[i].Name; bestInst = snapshot[i].Instance as Component; }
            }
            if (!string.IsNullOrWhiteSpace(bestName)) { _selectedName = bestName; _selectedInstance = bestInst; }
        }
        catch { }
    }

    /// <summary>
    /// Keeps a named selection whose instance is still alive or was never bound. Otherwise it picks
    /// the nearest property, first from the PropertyIndex snapshot, then from a reflective scan of
    /// the game's static property list. It returns true only after setting a non-blank name.
    /// </summary>
    private static bool EnsureSelectionFromNearest()
    {
        // If a name is already selected and its instance is not a destroyed component, keep it
        if (!string.IsNullOrWhiteSpace(_selectedName))
        {
            // A null instance is not treated as destroyed, so a name without a bound instance is
            // kept as it is.
            if (!IsDestroyedUnityComponent(_selectedInstance))
            {
                return true;
            }

            // The previously bound MonoBehaviour was destroyed by a scene transition.
            // Clear the cached selection and let the nearest-property logic below
            // resolve a fresh instance from the current scene.
            _selectedInstance = null;
            _selectedName = null;
        }

        var t = GetRefTransform();
        // Without a player or camera there is nothing to measure from, so no selection is made.
        if (t == null) { return false; }

        // Try index-based selection first
        var snapshot = PropertyIndex.Snapshot();
        if (snapshot.Length > 0)
        {
            string? bestName = null; Component? bestInst = null; float bestDist = float.MaxValue;
            for (int i = 0; i < snapshot.Length; i++)
            {
                // Snapshot entries can point at components destroyed by a scene change. These are
                // skipped, so a dead instance is never selected.
                if (IsDestroyedUnityComponent(snapshot[i].Instance)) { continue; }
                float d = float.MaxValue;
                if (snapshot[i].IdlePoints != null && snapshot[i].IdlePoints.Length > 0)
                {
                    for (int k = 0; k < snapshot[i].IdlePoints.Length; k++)
                    {
                        float dd = Vector3.Distance(t.position, snapshot[i].IdlePoints[k]);
                        if (dd < d) d = dd;
                    }
                }
                else
                {
                    d = Vector3.Distance(t.position, snapshot[i].Anchor);
                }
                if (d < bestDist) { bestDist = d; bestName = snapshot[i].Name; bestInst = snapshot[i].Instance as Component; }
            }
            if (!string.IsNullOrWhiteSpace(bestName))
            {
                _selectedName = bestName; _selectedInstance = bestInst;
                return true;
            }
        }

        // Fallback: scan property types directly to pick nearest property
        var propType = ResolvePropertyType(); if (propType == null) { return false; }
        Component? bestComp = null;
        string? bestNameScan = null;
        float bestDistScan = float.MaxValue;
        foreach (var any in EnumerateProperties(propType))
        {
            string? name = null;
            try
            {
                var comp = any as Component;
                name = comp != null ? GetPropertyName(comp) : GetPropertyNameViaObject(any);
            }
            catch { }
            if (string.IsNullOrWhiteSpace(name)) { continue; }

            float d = DistanceToProperty(t.position, any);
            // Items whose distance is float.MaxValue never win, because MaxValue < MaxValue is
            // false.
            if (d < bestDistScan)
            {
                bestDistScan = d;
                bestNameScan = name;
                bestComp = any as Component;
            }
        }
        if (!string.IsNullOrWhiteSpace(bestNameScan))
        {
            _selectedInstance = bestComp; _selectedName = bestNameScan;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Unity overloads == so that a destroyed object compares equal to null while the C# reference
    /// is still set. The is pattern needs a non-null reference, so a plain null returns false here.
    /// </summary>
    private static bool IsDestroyedUnityComponent(object? instance)
    {
        return instance is Component component && component == null;
    }

    /// <summary>
    /// Unity throws when a tag is not defined in the project. The catch then falls through to the
    /// main camera. It returns null when neither a tagged object nor a main camera exists.
    /// </summary>
    private static Transform? GetRefTransform()
    {
        try
        {
            var player = GameObject.FindWithTag("Player") ?? GameObject.FindWithTag("LocalPlayer");
            if (player != null) return player.transform;
        }
        catch { }
        var cam = Camera.main;
        return cam != null ? cam.transform : null;
    }

    /// <summary>
    /// Reads a PropertyName property, or a field if there is no property, from any object. A
    /// non-string value is converted with ToString.
    /// </summary>
    private static string? GetPropertyNameViaObject(object inst)
    {
        try
        {
            var t = inst.GetType();
            var prop = t.GetProperty("PropertyName", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (prop != null)
            {
                var v = prop.GetValue(inst, null);
                return v as string ?? v?.ToString();
            }
            var field = t.GetField("PropertyName", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (field != null)
            {
                var v = field.GetValue(inst);
                return v as string ?? v?.ToString();
            }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// A Component uses its own transform position. Any other object uses the mean of its non-null
    /// idle transform positions; for example, (0,0,0) and (2,0,4) give (1,0,2). It returns null
    /// when there is nothing to average.
    /// </summary>
    private static Vector3? TryGetAnchor(object inst)
    {
        try
        {
            if (inst is Component c) return c.transform.position;
            var t = inst.GetType();
            var prop = t.GetProperty("EmployeeIdlePoints", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            var field = prop == null ? t.GetField("EmployeeIdlePoints", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic) : null;
            var arr = (prop?.GetValue(inst) ?? field?.GetValue(inst)) as Transform[];
            if (arr != null && arr.Length > 0)
            {
                Vector3 a = Vector3.zero; int n = 0;
                foreach (var tr in arr) { if (tr != null) { a += tr.position; n++; } }
                if (n > 0) return a / n;
            }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Returns null when the member is missing or its array is empty, but an empty list when every
    /// entry was filtered out. Callers check both.
    /// </summary>
    private static List<Vector3>? GetIdlePositions(object inst, bool excludeManualTagged = false)
    {
        try
        {
            var t = inst.GetType();
            var prop = t.GetProperty("EmployeeIdlePoints", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            var field = prop == null ? t.GetField("EmployeeIdlePoints", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic) : null;
            var arr = (prop?.GetValue(inst) ?? field?.GetValue(inst)) as Transform[];
            if (arr != null && arr.Length > 0)
            {
                var list = new List<Vector3>(arr.Length);
                foreach (var tr in arr)
                {
                    if (tr == null) { continue; }

                    if (excludeManualTagged)
                    {
                        try
                        {
                            var go = tr.gameObject;
                            if (go != null)
                            {
                                var name = go.name;
                                if (!string.IsNullOrEmpty(name) && name.Contains("MW_MANUAL"))
                                {
                                    continue;
                                }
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
    /// Uses the nearest built-in idle point first, then the component's own position, then the
    /// anchor. Manual points are ignored, so added points don't change which property counts as
    /// nearest. It returns float.MaxValue when nothing can be measured.
    /// </summary>
    private static float DistanceToProperty(Vector3 refPos, object inst)
    {
        if (inst == null) { return float.MaxValue; }
        // Treat EmployeeIdlePoints as the primary read-only anchor; exclude manual MW_MANUAL points
        try
        {
            var idles = GetIdlePositions(inst, excludeManualTagged: true);
            if (idles != null && idles.Count > 0)
            {
                float best = float.MaxValue;
                for (int i = 0; i < idles.Count; i++)
                {
                    float d = Vector3.Distance(refPos, idles[i]);
                    if (d < best) best = d;
                }
                return best;
            }
            // Fallback: property container transform if it's a Unity Component
            if (inst is Component compAny)
            {
                return Vector3.Distance(refPos, compAny.transform.position);
            }
            // Last resort: anchor-like accessor
            var anchorPos = TryGetAnchor(inst);
            if (anchorPos.HasValue)
            {
                return Vector3.Distance(refPos, anchorPos.Value);
            }
        }
        catch { }
        return float.MaxValue;
    }

    /// <summary>
    /// Among properties inside a horizontal cone in front of the camera, picks the nearest one.
    /// Ties go to the larger dot product. If nothing lies inside the cone, the nearest property
    /// overall is used. Properties at the camera's own position are skipped.
    /// </summary>
    private static void TrySelectNearestToCamera()
    {
        try
        {
            var cam = Camera.main;
            if (cam == null) { return; }
            Vector3 origin = cam.transform.position;
            Vector3 forward = cam.transform.forward;
            forward.y = 0f;
            if (forward.sqrMagnitude > 0.000001f)
            {
                forward.Normalize();
            }

            var propType = ResolvePropertyType();
            if (propType == null) { return; }

            float bestScore = -1f;
            float bestDist = float.MaxValue;
            Component? pick = null;

            float nearestDist = float.MaxValue;
            Component? nearestComp = null;

            foreach (var any in EnumerateProperties(propType))
            {
                var comp = any as Component;
                if (comp == null) continue;
                Vector3 toProp = comp.transform.position - origin;
                float dist = toProp.magnitude;
                if (dist <= 0.0001f) continue;
                // The direction is normalized in 3D, flattened and then normalized again, so
                // height doesn't shrink the dot product. For example, a property 10 m ahead and 10
                // m up becomes (0,0,1), with a dot of 1 when facing it.
                Vector3 dir = toProp / dist;
                dir.y = 0f;
                if (dir.sqrMagnitude > 0.000001f)
                {
                    dir.Normalize();
                }
                float dot = Vector3.Dot(dir, forward);

                if (dist < nearestDist)
                {
                    nearestDist = dist;
                    nearestComp = comp;
                }

                // acos(0.35) is about 69.5°, so properties up to that angle to either side are
                // accepted.
                if (dot <= 0.35f) continue; // 70° cone
                if (pick == null || dist < bestDist || (Mathf.Approximately(dist, bestDist) && dot > bestScore))
                {
                    pick = comp;
                    bestDist = dist;
                    bestScore = dot;
                }
            }

            var best = pick ?? nearestComp;
            if (best != null)
            {
                string? name = GetPropertyName(best);
                if (!string.IsNullOrWhiteSpace(name))
                {
                    _selectedInstance = best;
                    _selectedName = name;
                    Log.Msg($"Selected nearest property: '{name}'.");
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// Tries each name in order and returns the first type found.
    /// </summary>
    private static Type? ResolvePropertyType()
    {
        return FindTypeByNames(
            "ScheduleOne.Property.Property",
            "Il2CppScheduleOne.Property.Property");
    }

    /// <summary>
    /// Matches names ignoring case, unlike the exact comparisons elsewhere in this class. Live
    /// snapshot entries are tried first, then the reflective scan. In the scan, the first name
    /// match returns at once, even when that match is not a Component and the result is null.
    /// </summary>
    private static UnityEngine.Component? TryResolveInstanceByName(string name)
    {
        try
        {
            var snapshot = PropertyIndex.Snapshot();
            for (int i = 0; i < snapshot.Length; i++)
            {
                if (string.Equals(snapshot[i].Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    var c = snapshot[i].Instance as UnityEngine.Component;
                    if (c != null && !IsDestroyedUnityComponent(c)) return c;
                }
            }
        }
        catch { }

        try
        {
            var propType = ResolvePropertyType(); if (propType == null) return null;
            foreach (var any in EnumerateProperties(propType))
            {
                var comp = any as Component;
                string? nm = comp != null ? GetPropertyName(comp) : GetPropertyNameViaObject(any);
                if (!string.IsNullOrWhiteSpace(nm) && string.Equals(nm, name, StringComparison.OrdinalIgnoreCase))
                {
                    return comp;
                }
            }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Type.GetType with a bare name searches only the calling assembly and the core library. Every
    /// loaded assembly is then tried in turn, checking all names against each assembly before the
    /// next.
    /// </summary>
    private static Type? FindTypeByNames(params string[] names)
    {
        try
        {
            foreach (var n in names)
            {
                var t = Type.GetType(n, throwOnError: false);
                if (t != null) return t;
            }
            var asms = AppDomain.CurrentDomain.GetAssemblies();
            foreach (var a in asms)
            {
                foreach (var n in names)
                {
                    var t = a.GetType(n, throwOnError: false);
                    if (t != null) return t;
                }
            }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Reads a static Properties or OwnedProperties field, or a static property of either name, and
    /// yields its non-null items. Being an iterator, it does no reflection until first enumerated.
    /// It yields nothing when the value is not enumerable.
    /// </summary>
    private static IEnumerable<object> EnumerateProperties(Type type)
    {
        object? raw = null;
        try
        {
            var bf = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
            var f = type.GetField("Properties", bf) ?? type.GetField("OwnedProperties", bf);
            if (f != null) raw = f.GetValue(null);
            if (raw == null)
            {
                var p = type.GetProperty("Properties", bf) ?? type.GetProperty("OwnedProperties", bf);
                if (p != null) raw = p.GetValue(null, null);
            }
        }
        catch { }

        if (raw is System.Collections.IEnumerable en)
        {
            foreach (var item in en)
            {
                if (item != null) yield return item;
            }
        }
    }

    /// <summary>
    /// Checks the hit transform and up to 11 ancestors, 12 levels in all. It returns the first
    /// component with a non-blank PropertyName.
    /// </summary>
    private static Component? FindPropertyComponentUpwards(Transform? t)
    {
        Transform? cur = t;
        int depth = 0;
        while (cur != null && depth < 12)
        {
            Component[] comps = Array.Empty<Component>();
            try { comps = cur.GetComponents<Component>(); } catch { }
            foreach (var c in comps)
            {
                if (c == null) continue;
                try
                {
                    var nm = GetPropertyName(c);
                    if (!string.IsNullOrWhiteSpace(nm)) return c;
                }
                catch { }
            }
            cur = cur.parent;
            depth++;
        }
        return null;
    }

    /// <summary>
    /// Prefers a PropertyName property and reads a field only when no such property exists. It
    /// returns null when neither exists or the value is null.
    /// </summary>
    private static string? GetPropertyName(Component c)
    {
        try
        {
            var t = c.GetType();
            var bf = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            object? raw = null;
            var p = t.GetProperty("PropertyName", bf);
            if (p != null) raw = p.GetValue(c, null);
            else
            {
                var f = t.GetField("PropertyName", bf);
                if (f != null) raw = f.GetValue(c);
            }
            if (raw is string s) return s;
            return raw?.ToString();
        }
        catch { }
        return null;
    }

    // Snaps a position onto the nav mesh, or onto the ground below it
    private static Vector3 SnapToGroundPosition(Vector3 pos, out bool onNav)
    {
        onNav = false;
        try
        {
            // The navmesh search radius is at least 0.1 m, whatever the preference holds.
            float maxSnap = Math.Max(0.1f, MoreWorkersPreferences.SnapRadiusMetersEffective);
            // A navmesh hit within the radius wins and sets onNav. Every caller in this class
            // discards that flag.
            if (UnityEngine.AI.NavMesh.SamplePosition(pos, out var hit, maxSnap, UnityEngine.AI.NavMesh.AllAreas))
            {
                onNav = true;
                return hit.position;
            }
            // Casts 10 m down from 2 m above, covering 2 m above to 8 m below the point. For
            // example, pos.y = 1 gives a ray from y = 3; a floor at y = 0 returns y = 0.02.
            if (Physics.Raycast(new Ray(pos + Vector3.up * 2.0f, Vector3.down), out var ray, 10f, ~0, QueryTriggerInteraction.Ignore))
            {
                return ray.point + Vector3.up * 0.02f;
            }
            // With no navmesh or ground hit, the point is only lifted by 2 cm.
            return new Vector3(pos.x, pos.y + 0.02f, pos.z);
        }
        catch { return pos; }
    }
}
