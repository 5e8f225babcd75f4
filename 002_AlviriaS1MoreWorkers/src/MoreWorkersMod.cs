using HarmonyLib;
using MelonLoader;

namespace Alviria.S1.MoreWorkers
{
    public class MoreWorkersMod : MelonMod
    {
        private static HarmonyLib.Harmony? _harmony;
        private static bool _patched;
        private static bool _configReplicatorPatched;
        private static bool _unityEventInvokePatched;
        /// <summary>
        /// -1 never matches a real build index, so the first scene load always counts as a scene
        /// change.
        /// </summary>
        private static int _lastAnchorSceneIndex = -1;
        private static string _lastAnchorSceneName;

        public override void OnInitializeMelon()
        {
            MoreWorkersPreferences.EnsureLoaded();

            HarmonyLib.Harmony harmony = new HarmonyLib.Harmony("More Workers");
            _patched = PropertyPatches.TryPatchNow(harmony);
            DialoguePatches.TryPatch(harmony);
            DialoguePagingPatches.TryPatch(harmony);
            _configReplicatorPatched = ConfigurationReplicatorPatches.TryPatch(harmony);
            _unityEventInvokePatched = UnityEventInvokePatches.TryPatch(harmony);
            _harmony = harmony;
            // The property, ConfigurationReplicator and UnityEvent patch results are kept so that
            // OnSceneWasLoaded retries only those of them that failed here.
            Log.Msg("More Workers v1.0.9 Initialized.");
        }

        public override void OnUpdate()
        {
            AuthoringTools.OnUpdate();
            DialoguePagingPatches.OnUpdate();
            MoreWorkersNet.OnUpdate();
            PropertyPatches.UpdateDeferredSewerOffice();
            DebugMarkers.UpdatePendingMarkerRefreshes();
        }

        public override void OnGUI()
        {
            AuthoringTools.OnGUI();
        }

        public override void OnSceneWasLoaded(int buildIndex, string sceneName)
        {
            // New scene = clean slate for the processed property lists. The
            // property index is kept while any indexed property still has a
            // live instance; it is only wiped and re-registered when no live
            // instance is left and the scene actually changed.
            PropertyPatches.ClearProcessed();
            // Both processed lists are cleared on every scene load, whether or not the index
            // itself is rebuilt.
            PropertyPatches.ClearProcessedNames();

            bool anyLiveInstance = false;
            try
            {
                PropertyIndex.Entry[]? snapshot = PropertyIndex.Snapshot();
                if (snapshot != null)
                {
                    for (int i = 0; i < snapshot.Length; i++)
                    {
                        // Casting to UnityEngine.Component makes the check use Unity's null rule,
                        // so destroyed objects count as dead.
                        if ((snapshot[i]?.Instance as UnityEngine.Component) != null)
                        {
                            anyLiveInstance = true;
                            break;
                        }
                    }
                }
            }
            catch { /* index snapshot failure -- just take the conservative path below */ }

            // A reload of the same scene, same index and same name, keeps the existing index even
            // when no instance is live.
            bool sceneChanged = _lastAnchorSceneIndex != buildIndex
                || !string.Equals(_lastAnchorSceneName, sceneName);
            if (!anyLiveInstance && sceneChanged)
            {
                PropertyIndex.Clear();
                PropertyAnchors.RegisterAnchors();
                // The last scene is recorded only when the anchors are re-registered. A scene
                // skipped because live instances remained still counts as changed on the next
                // load.
                _lastAnchorSceneIndex = buildIndex;
                _lastAnchorSceneName = sceneName;
            }

            AuthoringTools.OnSceneLoaded();
            MoreWorkersSms.OnSceneLoaded();
            MoreWorkersNet.OnSceneLoaded();

            // Sewer office can surface slightly after the generic property-index pass on
            // some clients, so retry once shortly after scene load (once).
            PropertyPatches.ScheduleDeferredSewerOffice();

            // Safety net: re-apply patches after scene load in case they were
            // not available yet during OnInitializeMelon (e.g. assembly order / load timing).
            if (_harmony != null && !_patched)
            {
                // Patching is tried again on each scene load until it succeeds, then never again.
                _patched = PropertyPatches.TryPatchNow(_harmony);
                if (_patched)
                {
                    Log.Msg("Patches applied after scene load: " + sceneName);
                }
            }

            if (_harmony != null && !_configReplicatorPatched)
            {
                _configReplicatorPatched = ConfigurationReplicatorPatches.TryPatch(_harmony);
            }

            if (_harmony != null && !_unityEventInvokePatched)
            {
                _unityEventInvokePatched = UnityEventInvokePatches.TryPatch(_harmony);
            }
        }
    }
}
