/*
 * Holds the mod's MelonLoader settings as static entries and creates them once through
 * EnsureLoaded. EnsureLoaded loads stored preferences, makes a category whose file is moved under
 * the mod's UserData folder, creates the entries, hooks change handlers and saves. Other code
 * reads the *Effective accessors, which return the entry's value, or a fixed fallback while the
 * entry is null, so they can be called even before EnsureLoaded runs. Turning AuthoringMode on or
 * off rebuilds or clears DebugMarkers straight away.
 */
using System;
using System.IO;
using MelonLoader;
using UnityEngine;

namespace Alviria.S1.MoreWorkers
{

    internal static class MoreWorkersPreferences
    {
        /// <summary>
        /// Set only at the very end of EnsureLoaded, so if anything before that throws, a later
        /// call runs the whole setup again.
        /// </summary>
        private static bool _loaded;

        /// <summary>
        /// Null until EnsureLoaded has run; every created entry belongs to this category.
        /// </summary>
        public static MelonPreferences_Category Category { get; private set; }

        // Master switches
        public static MelonPreferences_Entry<bool> SkipRV { get; private set; }
        public static MelonPreferences_Entry<bool> OverrideExistingIdlePoints { get; private set; }
        public static MelonPreferences_Entry<bool> UseManualIdlePoints { get; private set; }
        public static MelonPreferences_Entry<string> IdlePointsJsonPath { get; private set; }

        // Authoring
        public static MelonPreferences_Entry<bool> ReloadIdlePoints { get; private set; }
        public static MelonPreferences_Entry<bool> AuthoringMode { get; private set; }
        public static MelonPreferences_Entry<bool> VisualizeIdlePoints { get; private set; }
        public static MelonPreferences_Entry<bool> ShowIndexLabels { get; private set; }
        public static MelonPreferences_Entry<bool> SnapToGround { get; private set; }
        public static MelonPreferences_Entry<float> SnapRadiusMeters { get; private set; }

        // Diagnostics
        public static MelonPreferences_Entry<string> DebugFindPropertyName { get; private set; }
        public static MelonPreferences_Entry<bool> EnableCoopNetLogging { get; private set; }

        // Hotkeys
        public static MelonPreferences_Entry<bool> EnableHotkeys { get; private set; }
        public static MelonPreferences_Entry<bool> ShowOverlayHUD { get; private set; }

        public static MelonPreferences_Entry<KeyCode> CaptureKey { get; private set; }
        public static MelonPreferences_Entry<KeyCode> ReloadKey { get; private set; }
        public static MelonPreferences_Entry<KeyCode> RemoveKey { get; private set; }
        public static MelonPreferences_Entry<KeyCode> OverrideExistingKey { get; private set; }

        // Helpers accessors
        public static bool SkipRVEffective => SkipRV?.Value ?? true;
        /// <summary>
        /// Each accessor reads the entry if it exists and otherwise returns a fixed fallback. The
        /// setters are private and EnsureLoaded creates only SkipRV, AuthoringMode,
        /// EnableCoopNetLogging and the four key entries, so the other entries stay null and always
        /// yield their fallback, which is true here.
        /// </summary>
        public static bool OverrideExistingIdlePointsEffective => OverrideExistingIdlePoints?.Value ?? true;
        public static bool UseManualIdlePointsEffective => UseManualIdlePoints?.Value ?? true;
        public static bool VisualizeIdlePointsEffective => VisualizeIdlePoints?.Value ?? true;
        public static bool ShowIndexLabelsEffective => ShowIndexLabels?.Value ?? true;
        public static bool SnapToGroundEffective => SnapToGround?.Value ?? true;
        /// <summary>
        /// Fallback snap radius of 5 meters while the entry is absent.
        /// </summary>
        public static float SnapRadiusMetersEffective => SnapRadiusMeters?.Value ?? 5.0f;
        public static bool EnableHotkeysEffective => EnableHotkeys?.Value ?? true;
        public static bool ShowOverlayHUDEffective => ShowOverlayHUD?.Value ?? true;

        /// <summary>
        /// The only boolean accessor whose fallback is false, so co-op logging stays off unless the
        /// entry exists and is set.
        /// </summary>
        public static bool EnableCoopNetLoggingEffective => EnableCoopNetLogging?.Value ?? false;

        /// <summary>
        /// The fallback resolves to UserData/More Workers/points.json, the same folder the category
        /// file is moved into.
        /// </summary>
        public static string IdlePointsJsonPathEffective => IdlePointsJsonPath?.Value ?? Path.Combine(MelonLoader.Utils.MelonEnvironment.UserDataDirectory, "More Workers", "points.json");

        /// <summary>
        /// Must run before any code that relies on the created entries or on AuthoringMode's change
        /// handler; repeated calls return at once.
        /// </summary>
        public static void EnsureLoaded()
        {
            if (_loaded)
                return;

            // Stored preferences are loaded before the category and entries are created.
            MelonPreferences.Load();

            // Create category
            string categoryName = "More Workers_Preferences";
            string categoryDisplayName = "More Workers Preferences";
            Category = MelonPreferences.CreateCategory(categoryName, categoryDisplayName);

            // Try to redirect preferences file to UserData/More Workers/More Workers.cfg
            try
            {
                // The folder is created first so the category file can be written there; if any
                // step throws, the exception is swallowed and the category keeps its default file.
                var modDir = Path.Combine(MelonLoader.Utils.MelonEnvironment.UserDataDirectory, "More Workers");
                Directory.CreateDirectory(modDir);
                Category.SetFilePath(Path.Combine(modDir, "More Workers.cfg"));
            }
            catch { }

            // Master switches
            SkipRV = Category.CreateEntry(
                "SkipRV",
                true,
                "Skip RV",
                "Hide the RV from worker/fixer location dialogues. Turn off only if another mod enables the RV as a proper property.",
                false,
                false,
                null,
                null);

            // Authoring
            AuthoringMode = Category.CreateEntry(
                "AuthoringMode",
                false,
                "Authoring Mode",
                "Enable authoring features (markers and snapping). When off, no extra scene work is done.",
                false,
                false,
                null,
                null);

            // Diagnostics
            EnableCoopNetLogging = Category.CreateEntry(
                "EnableCoopNetLogging",
                false,
                "Enable Co-op Network Logging",
                "Enable additional co-op/network troubleshooting logs (authority state, layout sync request/receive). Turn on only when reporting a co-op sync issue.",
                false,
                false,
                null,
                null);

            // The arguments after the description are MelonLoader's is_hidden, dont_save_default,
            // validator and old identifier, so each entry is visible, saved even at its default,
            // unvalidated, and has no legacy name.
            OverrideExistingKey = Category.CreateEntry(
                "OverrideExistingKey",
                KeyCode.F8,
                "Move Key",
                "Move key for idle point overrides (Shift+key selects the nearest idle point on the current property; key moves the selected point).",
                false,
                false,
                null,
                null);

            CaptureKey = Category.CreateEntry(
                "CaptureKey",
                KeyCode.F9,
                "Capture Key",
                "Capture current position/yaw to JSON (Authoring Mode only)",
                false,
                false,
                null,
                null);

            ReloadKey = Category.CreateEntry(
                "ReloadKey",
                KeyCode.F10,
                "Reload Key",
                "Reload points.json and rebuild markers (Authoring Mode only)",
                false,
                false,
                null,
                null);

            RemoveKey = Category.CreateEntry(
                "RemoveKey",
                KeyCode.F11,
                "Remove Key",
                "Remove last manual point from JSON for the selected property (Authoring Mode only)",
                false,
                false,
                null,
                null);

            // Immediate-apply behavior: changes take effect right away without
            // requiring an additional reload trigger.
            try
            {
                // Master toggle for authoring: clear or rebuild markers instantly
                AuthoringMode.OnEntryValueChanged.Subscribe((oldVal, newVal) =>
                {
                    // newVal is the value after the change. Markers are redrawn only when
                    // visualization is on, and with the VisualizeIdlePoints entry never created,
                    // that check is always true.
                    if (newVal)
                    {
                        if (VisualizeIdlePointsEffective)
                            DebugMarkers.RebuildAll();
                    }
                    else
                    {
                        // Turning authoring off removes every marker, regardless of the
                        // visualization setting.
                        DebugMarkers.ClearAll();
                    }
                });

                // Hotkeys can be changed instantly; no immediate action required
                CaptureKey.OnEntryValueChanged.Subscribe((oldVal, newVal) => { });
                ReloadKey.OnEntryValueChanged.Subscribe((oldVal, newVal) => { });
                RemoveKey.OnEntryValueChanged.Subscribe((oldVal, newVal) => { });
                OverrideExistingKey.OnEntryValueChanged.Subscribe((oldVal, newVal) => { });
            }
            catch { }

            // Saving after creation writes every created entry, defaults included, to the
            // category's file.
            MelonPreferences.Save();
            _loaded = true;
        }
    }
}
