using System;
using System.Collections.Generic;
using System.Text;
using Il2CppFishNet;
using Il2CppFishNet.Managing;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSteamworks;
using MelonLoader;
using Newtonsoft.Json;
using SteamNetworkLib;
using SteamNetworkLib.Core;
using SteamNetworkLib.Models;
using SteamNetworkLib.Sync;
using UnityEngine;

namespace Alviria.S1.MoreWorkers
{
    // SyncVar-driven layout sync (class-based data)
    //
    // Approach:
    // - Host publishes the "layout" (capacity + idle transform points + optional manual markers) as JSON.
    // - JSON is split into chunks, each written to its own host-owned "Part" sync var (P0..P(N-1)).
    // - Host publishes a tiny "Meta" sync var describing the chunks (version, sequence, part count, hash, length).
    // - Clients rebuild JSON by joining Part values in sequence once every part is present,
    //   and only accept it if length and hash match the Meta.
    //
    // Safety:
    // - Only the host writes.
    // - Clients never authoritatively write; non-host writes are ignored (optionally logged).
    //
    // NOTE ABOUT SYNC VAR KEYS:
    // - Apply a stable type prefix ("MoreWorkers_") via NetworkSyncOptions to keep keys unique.
    // - Meta vars and Part vars use distinct key suffixes ("_meta" / "_p{n}").
    internal static class MoreWorkersNet
    {
        /// <summary>
        /// Written into every meta and DTO and embedded in the sync key (LayoutV2_...). Clients
        /// drop metas whose v differs and DTOs whose v lies outside 1..LayoutVersion, so a
        /// different value also puts host and clients on different keys.
        /// </summary>
        private const int LayoutVersion = 2;

        // Retry cadence if Steam cannot initialize yet.
        private const float SteamInitRetrySeconds = 2.0f;
        /// <summary>
        /// Seconds after a successful client rebuild at which TryProcessDelayedMarkerRedraws
        /// redraws that property's markers once more.
        /// </summary>
        private const float DelayedMarkerRedrawSeconds = 2.0f;

        /// <summary>
        /// Combined with BuildLayoutSyncKey and a suffix, a full key reads for example
        /// MoreWorkers_LayoutV2_Barn_meta or MoreWorkers_LayoutV2_Barn_p0, as the creation logs
        /// print it.
        /// </summary>
        private const string SyncVarKeyPrefix = "MoreWorkers_";

        // Maximum characters per part value (includes escaping budget).
        private const int MaxLobbyValueChars = 250;

        // ------------------------------------------------------------------------
        // Sync var wire format
        // ------------------------------------------------------------------------
        internal sealed class IdlePointDto
        {
            // Position (x, y, z)
            public float[]? pos { get; set; }

            // Yaw in degrees (optional)
            public float? yaw { get; set; }

            // Manual marker flag (optional, default false)
            public bool? m { get; set; }
        }

        /// <summary>
        /// Root JSON object for one property. cap is the EmployeeCapacity to apply, and the order
        /// and count of idle become the idle array on clients.
        /// </summary>
        internal sealed class LayoutDto
        {
            public int v { get; set; }

            public int cap { get; set; }

            /// <summary>
            /// A null list makes TryApplyLayoutDto return before doing anything, so capacity is not
            /// applied either.
            /// </summary>
            public List<IdlePointDto>? idle { get; set; }
        }

        /// <summary>
        /// Small descriptor the host writes after the parts. Clients treat seq 0 or parts 0 as
        /// nothing published, and use len and hash to verify the joined JSON.
        /// </summary>
        internal sealed class LayoutMeta
        {
            public int v { get; set; }
            /// <summary>
            /// Host-side counter that starts at 1 for the first publish after the sync vars are
            /// created; a client applies a given seq at most once.
            /// </summary>
            public int seq { get; set; }
            public int parts { get; set; }
            /// <summary>
            /// StableHash32 of the full JSON; a value of 0 turns the client's hash check off.
            /// </summary>
            public int hash { get; set; }
            /// <summary>
            /// Character count of the full JSON before splitting; 0 turns the length check off and
            /// makes the rebuild buffer start at 256.
            /// </summary>
            public int len { get; set; }
        }

        /// <summary>
        /// Last FishNet summary written to the log; a new line is logged only when the summary text
        /// changes.
        /// </summary>
        private static string _lastFishNetState = string.Empty;
        /// <summary>
        /// Last Steam lobby summary written to the log, compared in the same way as the FishNet
        /// one.
        /// </summary>
        private static string _lastSteamLobbyState = string.Empty;

        /// <summary>
        /// Fixed algorithm, so host and client compute the same value for the same JSON on
        /// different machines.
        /// </summary>
        private static int StableHash32(string s)
        {
            // Null or empty input yields 0, which is also the value clients read as no hash.
            if (string.IsNullOrEmpty(s)) return 0;
            // unchecked lets the multiply wrap modulo 2^32 instead of throwing if the build checks
            // overflow.
            unchecked
            {
                // FNV-1a 32-bit.
                const uint offset = 2166136261u;
                const uint prime = 16777619u;
                uint hash = offset;
                for (int i = 0; i < s.Length; i++)
                {
                    // Each char is XORed in as a 16-bit UTF-16 code unit, not as UTF-8 bytes, so
                    // non-ASCII text hashes differently from byte-wise FNV-1a; both sides use this
                    // same function, so the values still match.
                    hash ^= s[i];
                    hash *= prime;
                }
                // The cast reinterprets the bits, so hashes above int.MaxValue come out negative;
                // host and client compare the same signed value.
                return (int)hash;
            }
        }

        /// <summary>
        /// Client cache holding the last validated DTO per property name.
        /// TryApplyCachedLayoutToInstance reads it when instances load after the rebuild.
        /// </summary>
        private static readonly Dictionary<string, LayoutDto> _latestLayouts = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Host only: hash of the last JSON published per property, so an unchanged layout is not
        /// written again.
        /// </summary>
        private static readonly Dictionary<string, int> _lastSentHashes = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Client only: the Time.time at which each property's markers are due for one more redraw.
        /// </summary>
        private static readonly Dictionary<string, float> _delayedMarkerRedrawDue = new(StringComparer.OrdinalIgnoreCase);

        // Host-owned lobby layout state. Clients never author these vars.
        // Protocol: meta points to parts; clients rebuild once every part value is present.

        // ------------------------------------------------------------------------
        // SyncVars per property name
        // ------------------------------------------------------------------------
        private sealed class LayoutSyncVars
        {
            /// <summary>
            /// Null until EnsureLayoutSyncVars has created the meta var; callers use Meta != null
            /// as the test that setup finished.
            /// </summary>
            public HostSyncVar<LayoutMeta>? Meta;
            /// <summary>
            /// The host's own publish counter; the next publish writes LocalPublishSeq + 1.
            /// </summary>
            public int LocalPublishSeq;
            public int LatestMetaSeq;
            /// <summary>
            /// Seq of the last layout that was rebuilt and cached. When it equals the current meta
            /// seq, further rebuilds and priming stop.
            /// </summary>
            public int LastAppliedSeq;
            /// <summary>
            /// Seq last read straight from lobby part values by priming; together with a full
            /// PartValues set it prevents priming the same seq twice.
            /// </summary>
            public int LastPrimedSeq;
            /// <summary>
            /// Part vars indexed by part number. The list only grows; the host blanks entries
            /// beyond the current part count.
            /// </summary>
            public readonly List<HostSyncVar<string>> Parts = new();
            /// <summary>
            /// Meta that rebuilds are checked against; set from the meta var on creation, on each
            /// meta change and when priming.
            /// </summary>
            public LayoutMeta LatestMeta = new LayoutMeta();
            /// <summary>
            /// Received part strings keyed by index; a rebuild needs an entry for every index below
            /// LatestMeta.parts.
            /// </summary>
            public readonly Dictionary<int, string> PartValues = new();
        }

        /// <summary>
        /// One LayoutSyncVars per property name, compared case-insensitively, so names that differ
        /// only in case share sync vars.
        /// </summary>
        private static readonly Dictionary<string, LayoutSyncVars> _layoutVars = new(StringComparer.OrdinalIgnoreCase);

        // Steam client / init
        private static SteamNetworkClient? _steam;
        /// <summary>
        /// Set once Initialize returns true; after that TryInitSteamClient stops and the
        /// Steam-dependent paths start running.
        /// </summary>
        private static bool _steamInitialized;
        /// <summary>
        /// Earliest Time.time for the next init attempt; it is moved forward only after an
        /// exception.
        /// </summary>
        private static float _nextSteamInitTime;
        /// <summary>
        /// Throttle time that keeps the FishNet probe to at most one log check per second.
        /// </summary>
        private static float _nextFishNetStateLogTime;
        /// <summary>
        /// Throttle time that keeps the Steam lobby probe to at most one check per second.
        /// </summary>
        private static float _nextSteamLobbyStateLogTime;
        /// <summary>
        /// Lobby id the host last bootstrapped. Resetting it to 0 on scene load forces a new
        /// bootstrap even in the same lobby.
        /// </summary>
        private static ulong _lastLobbyId;
        /// <summary>
        /// Set before the bootstrap publish runs, so a failing bootstrap is not retried until the
        /// lobby id changes or a scene loads.
        /// </summary>
        private static bool _publishedInitialLayoutsForLobby;
        /// <summary>
        /// When the rules constructor succeeds, this is both the minimum and maximum receive
        /// channel and the send channel for every message.
        /// </summary>
        private const int SteamChannel = 42;

        // ------------------------------------------------------------------------
        // Scene lifecycle
        // ------------------------------------------------------------------------
        internal static void OnSceneLoaded()
        {
            // Always clear volatile state.
            _latestLayouts.Clear();
            // Forgetting the sent hashes lets the host republish identical layouts into the sync
            // vars recreated for the new scene.
            _lastSentHashes.Clear();
            // Redraws queued during the previous scene are dropped.
            _delayedMarkerRedrawDue.Clear();
            // Zeroed throttle times and empty summaries make the next probes log their state at
            // once.
            _nextFishNetStateLogTime = 0f;
            _lastFishNetState = string.Empty;
            _nextSteamLobbyStateLogTime = 0f;
            _lastSteamLobbyState = string.Empty;

            // New scene => new lobby. Force a republish so late joiners receive layouts even
            // if the host loads networked properties after the first host-layout publish attempt.
            _lastLobbyId = 0;
            // The Steam client and its initialized flag survive scene loads; only layout and lobby
            // bootstrap state is reset.
            _publishedInitialLayoutsForLobby = false;

            // Recreate sync vars on demand.
            _layoutVars.Clear();
        }

        // ------------------------------------------------------------------------
        // Per-frame processing
        // ------------------------------------------------------------------------
        internal static void OnUpdate()
        {
            // Init runs first; every Steam-dependent step after it returns early until
            // _steamInitialized is set, while the marker redraw step does not depend on Steam.
            TryInitSteamClient();
            TryProcessIncomingMessages();
            TryProcessDelayedMarkerRedraws();

            // Diagnostics: snapshot current FishNet client/server state.
            TryLogFishNetState();
            TryLogSteamLobbyState();

            // Host-only: publish initial layouts once the lobby is ready.
            TryPublishInitialHostLayouts();
        }

        /// <summary>
        /// Logs the FishNet client and server flags at most once per second, and only when the
        /// summary changes. Separate try blocks keep a throwing IsClient or IsServer read from
        /// hiding the other flag.
        /// </summary>
        private static void TryLogFishNetState()
        {
            if (!CoopNetLog.Enabled)
                return;

            if (Time.time < _nextFishNetStateLogTime)
                return;

            _nextFishNetStateLogTime = Time.time + 1f;

            try
            {
                var nm = InstanceFinder.NetworkManager;
                string summary;
                if (nm == null)
                {
                    summary = "NetworkManager=null";
                }
                else
                {
                    bool isClient = false;
                    bool isServer = false;
                    try { isClient = nm.IsClient; } catch { }
                    try { isServer = nm.IsServer; } catch { }
                    summary = $"NetworkManager=ok client={isClient} server={isServer}";
                }

                // Ordinal comparison with the last logged text suppresses repeats; for example,
                // 'client=True server=True' is logged once for as long as hosting lasts.
                if (!string.Equals(summary, _lastFishNetState, StringComparison.Ordinal))
                {
                    _lastFishNetState = summary;
                    CoopNetLog.Msg("FishNet", "state=" + summary);
                }
            }
            catch (Exception ex)
            {
                CoopNetLog.ExceptionOnce("MoreWorkersNet.TryLogFishNetState", ex, "FishNet", "state probe failed");
            }
        }

        // ------------------------------------------------------------------------
        // Public API used by Harmony patches
        // ------------------------------------------------------------------------
        internal static void NotifyHostPropertyChanged(object instance, string propertyName)
        {
            // Host entry for a single property. The hash check in PublishLayoutForInstance drops
            // notifications that leave the JSON unchanged.
            if (instance == null) return;
            // On clients this returns before any sync var is touched.
            if (!IsServer()) return; // host-authoritative

            if (string.IsNullOrWhiteSpace(propertyName))
                return;

            try
            {
                // The runtime type is passed so that reflection finds members declared on the
                // concrete component type.
                PublishLayoutForInstance(instance, instance.GetType(), propertyName);
            }
            catch (Exception ex)
            {
                CoopNetLog.ExceptionOnce("MoreWorkersNet.NotifyHostPropertyChanged", ex, "Sync", "NotifyHostPropertyChanged failed");
            }
        }

        /// <summary>
        /// Publishes every live component, including inactive ones, that has both PropertyName and
        /// EmployeeIdlePoints members. Each publish has its own try, so one failing component does
        /// not stop the rest; the outer empty catch covers failures in the scene scan itself.
        /// </summary>
        internal static void NotifyHostAllChanged()
        {
            if (!IsServer()) return; // host-authoritative

            try
            {
                foreach (var comp in EnumerateLivePropertyLikeComponents())
                {
                    if (comp == null) continue;
                    var pType = comp.GetType();

                    // Components with a null, empty or whitespace name are skipped, because the
                    // name keys every sync var.
                    var name = GetPropertyName(comp, pType);
                    if (string.IsNullOrWhiteSpace(name))
                        continue;

                    try { PublishLayoutForInstance(comp, pType, name); } catch (Exception ex) { CoopNetLog.ExceptionOnce("MoreWorkersNet.NotifyHostAllChanged", ex, "Sync", "NotifyHostAllChanged publish failed"); }
                }
            }
            catch { }
        }

        /// <summary>
        /// Client entry that applies the last rebuilt layout for propertyName to one instance; it
        /// returns before doing anything for blank names or on the host.
        /// </summary>
        internal static void TryApplyCachedLayoutToInstance(object instance, Type type, string propertyName)
        {
            if (instance == null) return;
            if (string.IsNullOrWhiteSpace(propertyName)) return;

            // Host already has authoritative layout state.
            if (IsServer()) return;

            // Creating or touching the property's sync vars also primes from layout values already
            // in the lobby. That can rebuild and fill _latestLayouts before the lookup below.
            EnsureLayoutSyncVars(propertyName);

            // With no cached layout, because nothing was received yet or every rebuild was
            // rejected, the instance is left untouched.
            if (!_latestLayouts.TryGetValue(propertyName, out var dto) || dto == null)
                return;

            TryApplyLayoutDto(instance, type, propertyName, dto);
        }

        // ------------------------------------------------------------------------
        // Steam init
        // ------------------------------------------------------------------------
        private static void TryInitSteamClient()
        {
            // Once initialization has succeeded, this stays a no-op for the rest of the session;
            // scene loads do not reset it.
            if (_steamInitialized) return;
            if (Time.time < _nextSteamInitTime) return;

            try
            {
                // The client object is created once and reused across attempts; only Initialize is
                // retried.
                _steam ??= CreateSteamClient();
                if (!_steamInitialized)
                {
                    // A false return without an exception leaves _nextSteamInitTime unchanged, so
                    // the next frame tries again immediately.
                    _steamInitialized = _steam.Initialize();
                    if (_steamInitialized && MoreWorkersPreferences.EnableCoopNetLoggingEffective)
                        CoopNetLog.Msg("Steam", "client initialized");
                }
            }
            catch (Exception ex)
            {
                if (MoreWorkersPreferences.EnableCoopNetLoggingEffective)
                    CoopNetLog.Warning("Steam", "init failed (will retry): " + ex.Message);
                // Only a thrown exception makes the next attempt wait SteamInitRetrySeconds.
                _nextSteamInitTime = Time.time + SteamInitRetrySeconds;
            }
        }

        // Prefer explicit channel routing; fall back to the default client.
        private static SteamNetworkClient CreateSteamClient()
        {
            // If constructing with NetworkRules throws, the parameterless constructor is used,
            // which leaves channel routing to the library's defaults.
            try
            {
                // Constructor with rules (channel range + message policy)
                return new SteamNetworkClient(new NetworkRules
                {
                    MinReceiveChannel = SteamChannel,
                    MaxReceiveChannel = SteamChannel,
                    MessagePolicy = _ => (SteamChannel, EP2PSend.k_EP2PSendReliable)
                });
            }
            catch
            {
                return new SteamNetworkClient();
            }
        }

        /// <summary>
        /// Pumps the Steam client's incoming messages every frame once it is initialized.
        /// Exceptions go to CoopNetLog.ExceptionOnce and are swallowed, so the remaining OnUpdate
        /// steps still run.
        /// </summary>
        private static void TryProcessIncomingMessages()
        {
            if (!_steamInitialized || _steam == null)
                return;

            try
            {
                _steam.ProcessIncomingMessages();
            }
            catch (Exception ex)
            {
                CoopNetLog.ExceptionOnce("MoreWorkersNet.ProcessIncomingMessages", ex, "Steam", "ProcessIncomingMessages failed");
            }
        }

        /// <summary>
        /// Logs lobby membership, host flag and masked lobby and owner ids at most once per second,
        /// and only when the text changes.
        /// </summary>
        private static void TryLogSteamLobbyState()
        {
            if (!CoopNetLog.Enabled)
                return;

            if (Time.time < _nextSteamLobbyStateLogTime)
                return;

            _nextSteamLobbyStateLogTime = Time.time + 1f;

            try
            {
                // Until the client object exists, a fixed summary is logged once instead of
                // probing the lobby state.
                if (_steam == null)
                {
                    const string none = "SteamClient=null";
                    if (!string.Equals(_lastSteamLobbyState, none, StringComparison.Ordinal))
                    {
                        _lastSteamLobbyState = none;
                        CoopNetLog.Msg("Steam", "state=" + none);
                    }
                    return;
                }

                var lobbyInfo = _steam.CurrentLobby;
                // Without a current lobby both ids fall back to 0; every id passes through
                // CoopNetLog.MaskSteamId before it is logged.
                var lobby = lobbyInfo?.LobbyId.m_SteamID ?? 0;
                var owner = lobbyInfo?.OwnerId.m_SteamID ?? 0;
                var summary = $"inLobby={_steam.IsInLobby} isHost={_steam.IsHost} lobby={CoopNetLog.MaskSteamId(lobby)} owner={CoopNetLog.MaskSteamId(owner)}";
                if (!string.Equals(_lastSteamLobbyState, summary, StringComparison.Ordinal))
                {
                    _lastSteamLobbyState = summary;
                    CoopNetLog.Msg("Steam", "state=" + summary);
                }
            }
            catch (Exception ex)
            {
                CoopNetLog.ExceptionOnce("MoreWorkersNet.TryLogSteamLobbyState", ex, "Steam", "steam lobby state probe failed");
            }
        }

        /// <summary>
        /// Host bootstrap that runs every frame but acts only once per lobby id. It needs the
        /// FishNet server role and the Steam lobby host role at the same time.
        /// </summary>
        private static void TryPublishInitialHostLayouts()
        {
            if (!_steamInitialized || _steam == null)
                return;

            if (!IsServer())
                return; // host-only

            if (!_steam.IsInLobby || !_steam.IsHost)
                return;

            try
            {
                // Lobby change resets the publish flag.
                var lobbyId = _steam.CurrentLobby?.LobbyId.m_SteamID ?? 0;
                // A lobby id different from the last one drops all sync vars and sent hashes, so
                // every layout is republished from seq 1 into newly created vars.
                if (lobbyId != _lastLobbyId)
                {
                    _lastLobbyId = lobbyId;
                    _publishedInitialLayoutsForLobby = false;

                    _layoutVars.Clear();
                    _lastSentHashes.Clear();
                }

                if (_publishedInitialLayoutsForLobby)
                    return;

                // The flag is set before publishing, so an exception below is logged and the
                // bootstrap is not retried for this lobby.
                _publishedInitialLayoutsForLobby = true;
                if (MoreWorkersPreferences.EnableCoopNetLoggingEffective)
                    CoopNetLog.Msg("SyncVar", "host detected; publishing initial layouts for loaded properties");

                // Publish authoritative layouts for all known properties currently in memory.
                NotifyHostAllChanged();
            }
            catch (Exception ex)
            {
                CoopNetLog.ExceptionOnce("MoreWorkersNet.TryPublishInitialHostLayouts", ex, "SyncVar", "initial publish failed");
            }
        }

        /// <summary>
        /// Drains due marker redraws on clients, at most two per call. Items that are not yet due,
        /// or beyond those two, stay queued; their due time has already passed, so later frames
        /// pick them up.
        /// </summary>
        private static void TryProcessDelayedMarkerRedraws()
        {
            try
            {
                if (_delayedMarkerRedrawDue.Count == 0)
                    return;

                // Only clients (non-host) should run the repair redraw.
                // Host must not redraw based on cache, or it can wipe new edits in authoring.
                if (!IsClientOnly())
                {
                    // On the host, or when no FishNet manager exists, the whole queue is discarded
                    // instead of kept.
                    _delayedMarkerRedrawDue.Clear();
                    return;
                }

                // With authoring or visualization switched off, due items stay queued and run on a
                // later frame once both are on.
                if (MoreWorkersPreferences.AuthoringMode?.Value != true)
                    return;

                if (!MoreWorkersPreferences.VisualizeIdlePointsEffective)
                    return;

                var now = Time.time;
                // Only process due items (cheap).
                int processed = 0;
                List<string>? ready = null;

                // Due keys are collected first because the dictionary cannot be changed while it
                // is being enumerated.
                foreach (var kvp in _delayedMarkerRedrawDue)
                {
                    if (kvp.Value <= now)
                    {
                        ready ??= new List<string>();
                        ready.Add(kvp.Key);
                    }
                }

                if (ready == null || ready.Count == 0)
                    return;

                for (int i = 0; i < ready.Count; i++)
                {
                    var name = ready[i];
                    // The entry is removed before the redraw, so a failing redraw is not retried.
                    _delayedMarkerRedrawDue.Remove(name);
                    TryRefreshClientMarkersForProperty(name);
                    processed++;
                    if (processed >= 2)
                        break;
                }
            }
            catch (Exception ex)
            {
                CoopNetLog.ExceptionOnce("MoreWorkersNet.TryProcessDelayedMarkerRedraws", ex, "Markers", "delayed marker redraw processing failed");
            }
        }

        /// <summary>
        /// Redraws debug markers only for the first live indexed component whose name matches
        /// case-insensitively; other instances with the same name are not redrawn by this call.
        /// </summary>
        private static void TryRefreshClientMarkersForProperty(string propertyName)
        {
            try
            {
                if (!IsClientOnly()) return;
                if (MoreWorkersPreferences.AuthoringMode?.Value != true) return;
                if (!MoreWorkersPreferences.VisualizeIdlePointsEffective) return;

                if (string.IsNullOrWhiteSpace(propertyName)) return;

                // If an older version created name-only global markers, remove that one specific stale root.
                TryClearGlobalNameOnlyMarkers(propertyName);

                // Prefer live loaded instances from the indexer.
                var entries = PropertyIndex.Snapshot();
                if (entries == null) return;

                for (int i = 0; i < entries.Length; i++)
                {
                    var e = entries[i];
                    if (e == null) continue;
                    if (!string.Equals(e.Name, propertyName, StringComparison.OrdinalIgnoreCase))
                        continue;

                    // The explicit null test after the pattern match uses Unity's overloaded ==,
                    // so destroyed objects are skipped as well.
                    if (e.Instance is not Component comp || comp == null)
                        continue;

                    DebugMarkers.DrawForInstance(comp);
                    return;
                }
            }
            catch (Exception ex)
            {
                CoopNetLog.ExceptionOnce("MoreWorkersNet.TryRefreshClientMarkersForProperty", ex, "Markers", "client marker refresh failed");
            }
        }

        /// <summary>
        /// Finds the global marker parent by exact name and destroys only its child named after the
        /// property. Transform.Find with a plain name searches direct children only.
        /// </summary>
        private static void TryClearGlobalNameOnlyMarkers(string propertyName)
        {
            // Legacy layout created:
            //   "MoreWorkers_DebugMarkers_Global" / "<PropertyName>" (name-only root)
            try
            {
                var parent = GameObject.Find("MoreWorkers_DebugMarkers_Global");
                if (parent == null)
                    return;

                // Remove only this property's legacy name-only root (do not nuke the global parent).
                var root = parent.transform.Find(propertyName);
                if (root == null)
                    return;

                // Unity destroys the object at the end of the current frame, not immediately.
                UnityEngine.Object.Destroy(root.gameObject);
            }
            catch (Exception ex)
            {
                CoopNetLog.ExceptionOnce("MoreWorkersNet.TryClearGlobalNameOnlyMarkers", ex, "Markers", "failed to clear global name-only markers");
            }
        }

        // ------------------------------------------------------------------------
        // Host: publish layout
        // ------------------------------------------------------------------------
        private static void PublishLayoutForInstance(object instance, Type type, string propertyName)
        {
            // Three gates apply: FishNet server, an initialized Steam client and the Steam lobby
            // host role. If any of them fails, the publish is dropped without a log.
            if (!IsServer()) return; // only host publishes

            if (!_steamInitialized || _steam == null)
                return;

            if (!_steam.IsInLobby || !_steam.IsHost)
                return;

            try
            {
                // BuildLayoutDto returns null only after it has logged an exception.
                var dto = BuildLayoutDto(instance, type);
                if (dto == null)
                    return;

                // Avoid spamming the lobby with identical payloads.
                var json = JsonConvert.SerializeObject(dto);
                if (string.IsNullOrWhiteSpace(json))
                    return;

                // The same hash serves as the dedupe key and as the integrity value that clients
                // verify.
                var hash = StableHash32(json);
                if (_lastSentHashes.TryGetValue(propertyName, out var prev) && prev == hash)
                    return;
                // Stored per property; a change to any point, the capacity or a manual flag
                // changes the JSON and its hash, which allows publishing again.
                _lastSentHashes[propertyName] = hash;

                var vars = EnsureLayoutSyncVars(propertyName);
                if (vars == null)
                    return;

                // The result is empty only for empty JSON, which the count check guards against.
                var chunks = SplitJsonForLobbyString(json);
                if (chunks.Count <= 0)
                    return;

                // Part vars grow to the chunk count but never shrink, so a shorter layout leaves
                // old vars that the loop below blanks.
                EnsurePartVars(vars, propertyName, chunks.Count);

                // Write parts first, then clear any stale trailing parts.
                for (int i = 0; i < chunks.Count; i++)
                {
                    // Failed writes of single parts are swallowed; the client's length and hash
                    // checks then reject the incomplete result.
                    try { vars.Parts[i].Value = chunks[i]; } catch { }
                }

                for (int i = chunks.Count; i < vars.Parts.Count; i++)
                {
                    try { vars.Parts[i].Value = string.Empty; } catch { }
                }

                // Meta last: clients rebuild once all parts for this sequence are present.
                var seq = vars.LocalPublishSeq + 1;
                // The sequence advances only on real publishes. With a fresh LayoutSyncVars the
                // first seq is 1, which clients tell apart from the default meta with seq 0.
                vars.LocalPublishSeq = seq;
                // The meta describes this exact JSON; clients read only indices below parts, so
                // the blanked trailing parts are ignored.
                if (vars.Meta != null)
                    vars.Meta.Value = new LayoutMeta { v = LayoutVersion, seq = seq, parts = chunks.Count, hash = hash, len = json.Length };

                if (MoreWorkersPreferences.EnableCoopNetLoggingEffective)
                {
                    int idleCount = dto.idle?.Count ?? 0;
                    CoopNetLog.Msg("Layout", $"published property='{propertyName}' cap={dto.cap} idle={idleCount} parts={chunks.Count} chars={json.Length}");
                }
            }
            catch (Exception ex)
            {
                CoopNetLog.ExceptionOnce("MoreWorkersNet.PublishLayoutForInstance", ex, "SyncVar", "failed to publish layout");
            }
        }

        // ------------------------------------------------------------------------
        // SyncVar setup
        // ------------------------------------------------------------------------
        private static LayoutSyncVars? EnsureLayoutSyncVars(string propertyName)
        {
            // Creates the meta var for a property on first use and returns the same LayoutSyncVars
            // after that. Every call, for a new or an existing entry, also tries to prime a client
            // from lobby values. Returns null for blank names or before Steam is initialized.
            if (string.IsNullOrWhiteSpace(propertyName))
                return null;

            if (!_steamInitialized || _steam == null)
                return null;

            // The entry is stored before the meta var exists. If creation throws, the entry stays
            // with Meta null and the next call tries creation again.
            if (!_layoutVars.TryGetValue(propertyName, out var sync) || sync == null)
            {
                sync = new LayoutSyncVars();
                _layoutVars[propertyName] = sync;
            }

            try
            {
                // For an existing entry nothing is created, but priming still runs, so a later
                // call can fill PartValues from the lobby's current part values.
                if (sync.Meta != null)
                {
                    TryPrimeClientLayoutFromExistingLobbyState(propertyName, sync, "EnsureLayoutSyncVars(existing)");
                    return sync;
                }

                var key = BuildLayoutSyncKey(propertyName);
                var options = new NetworkSyncOptions
                {
                    KeyPrefix = SyncVarKeyPrefix,
                    WarnOnIgnoredWrites = MoreWorkersPreferences.EnableCoopNetLoggingEffective
                };

                // The initial meta has seq 0 and parts 0, which clients read as nothing published.
                var meta = _steam.CreateHostSyncVar<LayoutMeta>(
                    key + "_meta",
                    new LayoutMeta { v = LayoutVersion, seq = 0, parts = 0, hash = 0, len = 0 },
                    options,
                    null);

                // The handlers capture propertyName, so each meta var routes its changes back to
                // its own property's state.
                meta.OnValueChanged += (oldVal, newVal) =>
                {
                    try
                    {
                        OnLayoutMetaChanged(propertyName, oldVal, newVal);
                    }
                    catch (Exception ex)
                    {
                        CoopNetLog.ExceptionOnce("MoreWorkersNet.OnLayoutMetaChanged:" + propertyName, ex, "SyncVar", "meta change handler failed");
                    }
                };

                meta.OnSyncError += ex =>
                {
                    CoopNetLog.ExceptionOnce("MoreWorkersNet.SyncVarErrorMeta:" + propertyName, ex, "SyncVar", "sync var meta error property='" + propertyName + "'");
                };

                meta.OnWriteIgnored += _ =>
                {
                    if (MoreWorkersPreferences.EnableCoopNetLoggingEffective)
                        CoopNetLog.Warning("SyncVar", "ignored non-host write for property='" + propertyName + "'");
                };

                sync.Meta = meta;
                // LatestMeta starts from the var's current value, which may already describe a
                // layout published earlier in this lobby.
                sync.LatestMeta = meta.Value ?? new LayoutMeta();
                sync.LatestMetaSeq = sync.LatestMeta.seq;
                // Fresh state: no parts collected, and no seq applied or primed yet.
                sync.PartValues.Clear();
                sync.LastAppliedSeq = 0;
                sync.LastPrimedSeq = 0;

                if (MoreWorkersPreferences.EnableCoopNetLoggingEffective)
                    CoopNetLog.Msg("SyncVar", $"created HostSyncVar key='{SyncVarKeyPrefix}{key}_meta' property='{propertyName}'");

                TryPrimeClientLayoutFromExistingLobbyState(propertyName, sync, "EnsureLayoutSyncVars(created)");
                return sync;
            }
            catch (Exception ex)
            {
                CoopNetLog.ExceptionOnce("MoreWorkersNet.EnsureLayoutSyncVars:" + propertyName, ex, "SyncVar", "failed to create HostSyncVar(s)");
                return null;
            }
        }

        /// <summary>
        /// For clients whose sync vars are created after the host published, fills PartValues
        /// directly from the lobby's current part values and attempts a rebuild. It skips
        /// unpublished metas, metas of another version, a seq already applied, and a seq already
        /// primed with a full part set.
        /// </summary>
        private static void TryPrimeClientLayoutFromExistingLobbyState(string propertyName, LayoutSyncVars sync, string reason)
        {
            // The lobby may already hold a published layout before any change callback fires.
            // Hosts are authoritative; do not prime.
            if (!IsClientOnly()) return;
            if (sync.Meta == null) return;

            try
            {
                var meta = sync.Meta.Value;
                if (meta == null) return;
                if (meta.v != LayoutVersion) return;
                if (meta.seq <= 0) return;
                if (meta.parts <= 0) return;
                // A seq that was already rebuilt is not read again.
                if (sync.LastAppliedSeq == meta.seq) return;
                // A seq primed before, with every part present, needs no second read.
                if (sync.LastPrimedSeq == meta.seq && sync.PartValues.Count >= meta.parts) return;

                sync.LatestMeta = meta;
                sync.LatestMetaSeq = meta.seq;
                if (meta.seq != sync.LastAppliedSeq)
                    sync.PartValues.Clear();

                // Part vars are created up to meta.parts so that their current values can be read.
                EnsurePartVars(sync, propertyName, meta.parts);

                for (int i = 0; i < meta.parts; i++)
                {
                    string value;
                    try
                    {
                        // A null or unreadable value is recorded as empty rather than skipped, so
                        // the rebuild's presence test passes and its length and hash checks
                        // decide.
                        value = sync.Parts[i].Value ?? string.Empty;
                    }
                    catch
                    {
                        value = string.Empty;
                    }
                    sync.PartValues[i] = value;
                }

                sync.LastPrimedSeq = meta.seq;
                if (MoreWorkersPreferences.EnableCoopNetLoggingEffective)
                    CoopNetLog.Msg("SyncVar", $"primed property='{propertyName}' seq={meta.seq} parts={meta.parts} reason='{reason}'");

                TryRebuildClientLayoutFromParts(propertyName, sync);
            }
            catch (Exception ex)
            {
                CoopNetLog.ExceptionOnce("MoreWorkersNet.PrimeClientLayout:" + propertyName, ex, "SyncVar", "prime from existing lobby state failed");
            }
        }

        private static void EnsurePartVars(LayoutSyncVars sync, string propertyName, int desiredCount)
        {
            // Appends part vars with keys _p0, _p1 and so on until desiredCount exist; existing
            // vars are kept and none are removed.
            if (desiredCount <= 0)
                return;

            if (!_steamInitialized || _steam == null)
                return;

            while (sync.Parts.Count < desiredCount)
            {
                // idx is declared inside the loop, so each handler closure captures its own index;
                // part 2's callback, for example, reports partIndex 2.
                int idx = sync.Parts.Count;
                var key = BuildLayoutSyncKey(propertyName);
                var options = new NetworkSyncOptions
                {
                    KeyPrefix = SyncVarKeyPrefix,
                    WarnOnIgnoredWrites = MoreWorkersPreferences.EnableCoopNetLoggingEffective
                };

                var part = _steam.CreateHostSyncVar<string>(key + "_p" + idx, string.Empty, options, null);

                part.OnValueChanged += (oldVal, newVal) =>
                {
                    try
                    {
                        OnLayoutPartChanged(propertyName, idx, oldVal, newVal);
                    }
                    catch (Exception ex)
                    {
                        CoopNetLog.ExceptionOnce("MoreWorkersNet.OnLayoutPartChanged:" + propertyName + ":" + idx, ex, "SyncVar", "part change handler failed");
                    }
                };

                part.OnSyncError += ex =>
                {
                    CoopNetLog.ExceptionOnce("MoreWorkersNet.SyncVarErrorPart:" + propertyName + ":" + idx, ex, "SyncVar", "sync var part error property='" + propertyName + "' part=" + idx);
                };

                part.OnWriteIgnored += _ =>
                {
                    if (MoreWorkersPreferences.EnableCoopNetLoggingEffective)
                        CoopNetLog.Warning("SyncVar", "ignored non-host write for property='" + propertyName + "' part=" + idx);
                };

                sync.Parts.Add(part);

                if (MoreWorkersPreferences.EnableCoopNetLoggingEffective)
                    CoopNetLog.Msg("SyncVar", $"created HostSyncVar key='{SyncVarKeyPrefix}{key}_p{idx}' property='{propertyName}'");
            }
        }

        // ------------------------------------------------------------------------
        // Client: part assembly (receive side)
        // ------------------------------------------------------------------------
        private static void OnLayoutMetaChanged(string propertyName, LayoutMeta oldVal, LayoutMeta newVal)
        {
            // This also runs on the host; the rebuild at the end returns early unless this process
            // is client-only.
            if (newVal == null)
                return;

            if (MoreWorkersPreferences.EnableCoopNetLoggingEffective)
                CoopNetLog.Msg("SyncVar", $"meta changed property='{propertyName}' v={newVal.v} seq={newVal.seq} parts={newVal.parts} len={newVal.len}");

            // EnsureLayoutSyncVars also primes, so a client may already rebuild from lobby values
            // before the steps below run.
            var sync = EnsureLayoutSyncVars(propertyName);
            if (sync == null)
                return;

            // Metas of another version are ignored and do not replace LatestMeta.
            if (newVal.v != LayoutVersion)
                return;

            sync.LatestMeta = newVal;
            sync.LatestMetaSeq = newVal.seq;
            // A new seq discards part values gathered for the previous one. Announcing the seq
            // that was already applied again keeps them.
            if (newVal.seq != sync.LastAppliedSeq)
                sync.PartValues.Clear();

            // Grows the part vars to the announced count so that part callbacks and priming can
            // reach every index.
            EnsurePartVars(sync, propertyName, newVal.parts);
            TryRebuildClientLayoutFromParts(propertyName, sync);
        }

        private static void OnLayoutPartChanged(string propertyName, int partIndex, string oldVal, string newVal)
        {
            // The value is stored under its index whatever the current seq is, and a rebuild is
            // attempted. Indexes at or above LatestMeta.parts are stored but never read.
            var sync = EnsureLayoutSyncVars(propertyName);
            if (sync == null)
                return;

            // Null is stored as empty so the rebuild counts the part as present.
            sync.PartValues[partIndex] = newVal ?? string.Empty;
            TryRebuildClientLayoutFromParts(propertyName, sync);
        }

        private static void TryRebuildClientLayoutFromParts(string propertyName, LayoutSyncVars sync)
        {
            // On the host, or without a FishNet manager, nothing is rebuilt.
            if (!IsClientOnly()) return;
            if (sync.Meta == null) return;

            var meta = sync.LatestMeta;
            if (meta == null) return;
            if (meta.v != LayoutVersion) return;
            if (meta.parts <= 0) return;
            // seq 0 is the default meta created with the var and means nothing has been published.
            if (meta.seq == 0) return;
            // Each seq is applied at most once.
            if (sync.LastAppliedSeq == meta.seq) return;

            // Wait until every part for this sequence has arrived.
            for (int i = 0; i < meta.parts; i++)
            {
                if (!sync.PartValues.TryGetValue(i, out var value) || value == null)
                    return;
            }

            try
            {
                var sb = new StringBuilder(meta.len > 0 ? meta.len : 256);
                for (int i = 0; i < meta.parts; i++)
                    sb.Append(sync.PartValues[i]);

                var json = sb.ToString();
                // Example: meta.len is 600 but the joined parts have 352 characters. The method
                // returns without setting LastAppliedSeq, so the next part or meta change tries
                // again.
                if (meta.len > 0 && json.Length != meta.len)
                {
                    if (MoreWorkersPreferences.EnableCoopNetLoggingEffective)
                        CoopNetLog.Warning("SyncVar", $"rebuild length mismatch property='{propertyName}' got={json.Length} expected={meta.len}");
                    return;
                }

                var hash = StableHash32(json);
                // A zero meta hash skips this check; otherwise a mismatch is handled like the
                // length case and leaves the seq unapplied.
                if (meta.hash != 0 && hash != meta.hash)
                {
                    if (MoreWorkersPreferences.EnableCoopNetLoggingEffective)
                        CoopNetLog.Warning("SyncVar", $"rebuild hash mismatch property='{propertyName}' got={hash} expected={meta.hash}");
                    return;
                }

                LayoutDto? dto = null;
                try
                {
                    // Malformed JSON becomes null instead of throwing.
                    dto = JsonConvert.DeserializeObject<LayoutDto>(json);
                }
                catch
                {
                    dto = null;
                }

                if (dto == null)
                    return;

                // DTO versions 1 through LayoutVersion are accepted here, while the meta version
                // must equal LayoutVersion exactly.
                if (dto.v <= 0 || dto.v > LayoutVersion)
                    return;

                // The cache is written before the seq is marked applied, so instances loaded later
                // find it through TryApplyCachedLayoutToInstance.
                _latestLayouts[propertyName] = dto;
                sync.LastAppliedSeq = meta.seq;

                if (MoreWorkersPreferences.EnableCoopNetLoggingEffective)
                {
                    int idleCount = dto.idle?.Count ?? 0;
                    CoopNetLog.Msg("Layout", $"rebuilt property='{propertyName}' cap={dto.cap} idle={idleCount} seq={meta.seq}");
                }

                // Applies the layout to every matching loaded instance, then redraws markers for
                // the first of them.
                TryApplyLayoutsToLoadedInstances(propertyName);
                TryRefreshClientMarkersForProperty(propertyName);

                // Schedule a short delayed marker redraw in case instances spawn after this rebuild.
                try
                {
                    // This only re-arms the timer. If a rebuild comes in for the same property
                    // before the timer fires, the redraw is pushed back to
                    // DelayedMarkerRedrawSeconds from now.
                    _delayedMarkerRedrawDue[propertyName] = Time.time + DelayedMarkerRedrawSeconds;
                }
                catch { }
            }
            catch (Exception ex)
            {
                CoopNetLog.ExceptionOnce("MoreWorkersNet.TryRebuildClientLayoutFromParts:" + propertyName, ex, "SyncVar", "rebuild failed");
            }
        }

        private static string BuildLayoutSyncKey(string propertyName)
        {
            // Reduces the name to letters, digits and underscores, caps it at 64 characters and
            // adds the version; " Barn-House 2 " becomes LayoutV2_Barn_House_2. Other characters
            // are dropped, so names that differ only in those characters share a key.
            var trimmed = propertyName.Trim();
            if (trimmed.Length == 0)
                trimmed = "Unknown";

            // The buffer never exceeds 64 characters or the trimmed length, and the loop stops
            // once it is full.
            var buffer = new char[Math.Min(64, trimmed.Length)];
            int count = 0;
            for (int i = 0; i < trimmed.Length && count < buffer.Length; i++)
            {
                char ch = trimmed[i];
                if ((ch >= 'a' && ch <= 'z') || (ch >= 'A' && ch <= 'Z') || (ch >= '0' && ch <= '9'))
                {
                    buffer[count++] = ch;
                }
                else if (ch == '_' || ch == '-' || ch == ' ')
                {
                    buffer[count++] = '_';
                }
            }

            // A name made only of dropped characters, such as "!!!", falls back to Unknown.
            var safe = count > 0 ? new string(buffer, 0, count) : "Unknown";
            return $"LayoutV{LayoutVersion}_{safe}";
        }

        private static List<string> SplitJsonForLobbyString(string json)
        {
            // Cuts the JSON into consecutive substrings. Each chunk's length, plus one for every
            // quote, backslash, newline, carriage return or tab and two for surrounding quotes,
            // stays within MaxLobbyValueChars. Joining the chunks in order restores the JSON
            // exactly.
            var chunks = new List<string>();
            if (string.IsNullOrEmpty(json))
                return chunks;

            int start = 0;
            while (start < json.Length)
            {
                // Budget extra room for characters that need escaping, plus surrounding quotes.
                int extra = 0;
                int end = start;
                for (int i = start; i < json.Length; i++)
                {
                    char ch = json[i];
                    if (ch == '"' || ch == '\\' || ch == '\n' || ch == '\r' || ch == '\t')
                        extra++;

                    // Example: with no such characters a chunk stops at 248 characters, since 248
                    // + 0 + 2 = 250 fits but 249 + 2 = 251 does not; 10 quotes among the first 238
                    // characters lower it to 238.
                    if (i - start + 1 + extra + 2 > MaxLobbyValueChars)
                        break;

                    end = i + 1;
                }

                // Forces at least one character per chunk, so start always advances and the loop
                // ends.
                if (end <= start)
                    end = Math.Min(start + 1, json.Length);

                // Cuts may fall inside a JSON string or escape sequence; the pieces form valid
                // JSON only once they are joined again.
                chunks.Add(json.Substring(start, end - start));
                start = end;
            }

            return chunks;
        }

        private static void TryApplyLayoutsToLoadedInstances(string propertyName)
        {
            try
            {
                // Applies the cached layout to every indexed component whose name matches
                // case-insensitively. Each goes through TryApplyCachedLayoutToInstance, which
                // repeats the client and cache checks.
                var entries = PropertyIndex.Snapshot();
                if (entries == null) return;

                for (int i = 0; i < entries.Length; i++)
                {
                    var e = entries[i];
                    if (e == null) continue;
                    if (!string.Equals(e.Name, propertyName, StringComparison.OrdinalIgnoreCase))
                        continue;

                    if (e.Instance is not Component comp || comp == null)
                        continue;

                    TryApplyCachedLayoutToInstance(comp, comp.GetType(), e.Name);
                }
            }
            catch (Exception ex)
            {
                CoopNetLog.ExceptionOnce("MoreWorkersNet.TryApplyLayoutsToLoadedInstances", ex, "Layout", "applying cached layouts to loaded instances failed");
            }
        }

        // ------------------------------------------------------------------------
        // Reflection + layout DTO building/applying
        // ------------------------------------------------------------------------
        private static LayoutDto? BuildLayoutDto(object instance, Type type)
        {
            // Snapshots the capacity and each idle point's world position, yaw and manual flag
            // through reflection; any exception yields null and a logged error.
            try
            {
                // A missing EmployeeCapacity member, or a null value, reads as 0.
                int cap = GetMemberValue<int>(instance, type, "EmployeeCapacity");
                // count is 0 when the idle member is missing or is not an Il2Cpp Transform array,
                // which gives an empty idle list.
                var idle = GetIdleArray(instance, type, out var count);

                var pts = new List<IdlePointDto>(Math.Max(0, count));

                var fallbackComp = instance as Component;
                // Null slots in the idle array are sent at the component's own position with yaw
                // 0, so the point count still matches the array length.
                var fallbackPos = fallbackComp != null ? fallbackComp.transform.position : Vector3.zero;

                for (int i = 0; i < count; i++)
                {
                    Transform? tr = GetIdleAt(idle, i);
                    var pos = tr != null ? tr.position : fallbackPos;
                    // Only the Y Euler angle, in the range 0 to 360, is sent; pitch and roll are
                    // not replicated.
                    var yaw = tr != null ? tr.rotation.eulerAngles.y : 0f;
                    var manual = tr != null && IsManualTransform(tr);

                    // For non-manual points m is left null rather than false.
                    pts.Add(new IdlePointDto { pos = new[] { pos.x, pos.y, pos.z }, yaw = yaw, m = manual ? true : null });
                }

                return new LayoutDto { v = LayoutVersion, cap = cap, idle = pts };
            }
            catch (Exception ex)
            {
                CoopNetLog.ExceptionOnce("MoreWorkersNet.BuildLayoutDto", ex, "SyncVar", "BuildLayoutDto failed");
                return null;
            }
        }

        private static void TryApplyLayoutDto(object instance, Type type, string propertyName, LayoutDto dto)
        {
            // Brings a client component's capacity and idle array in line with the DTO. It grows
            // the array with new point objects, or shrinks it and destroys only objects this code
            // created, renames created points whose manual flag changed, moves every point and
            // writes the array back by reflection.
            try
            {
                // A null idle list leaves the component untouched, capacity included.
                if (dto.idle == null)
                    return;

                var comp = instance as Component;
                if (comp == null)
                    return;

                int desired = dto.idle.Count;
                if (desired < 0)
                    return;

                // Apply capacity first (so downstream tools recognize the intended size).
                try { SetMemberValue(instance, type, "EmployeeCapacity", dto.cap); } catch { }

                // A missing or differently typed idle member starts from an empty array, so every
                // point is created fresh.
                var cur = GetIdleArray(instance, type, out int curLen) as Il2CppReferenceArray<Transform>;
                if (cur == null)
                {
                    // Allocate a new array if needed.
                    cur = new Il2CppReferenceArray<Transform>(0);
                    curLen = 0;
                }

                // Resize.
                if (curLen < desired)
                {
                    // Append new points
                    for (int i = curLen; i < desired; i++)
                    {
                        // Example: 3 existing points and 5 in the DTO create points 3 and 4 as
                        // children of the component, each tagged by its DTO manual flag.
                        bool manual = false;
                        try { manual = dto.idle[i]?.m == true; } catch { }
                        var tr = CreateIdleTransform(comp.transform, i, manual);
                        // AppendIdle returns a new, longer array, so cur must be reassigned.
                        cur = AppendIdle(cur, tr);
                    }

                    curLen = desired;
                }
                else if (curLen > desired)
                {
                    // Example: 5 existing points and a DTO of 3 means slots 3 and 4 are destroyed
                    // only if their names contain MW_NET or MW_MANUAL, and then the array keeps
                    // its first 3 entries.
                    for (int i = desired; i < curLen; i++)
                    {
                        var tr = GetIdleAt(cur, i);
                        if (tr != null)
                        {
                            try
                            {
                                var go = tr.gameObject;
                                // Safety: never destroy real map transforms; only remove extra points we created for this.
                                var name = go != null ? go.name : string.Empty;
                                if (!string.IsNullOrEmpty(name) && (name.Contains("MW_NET") || name.Contains("MW_MANUAL")))
                                {
                                    UnityEngine.Object.Destroy(go);
                                }
                            }
                            catch { }
                        }
                    }

                    // Shrink by taking first desired
                    cur = TakeIdle(cur, desired);
                    curLen = desired;
                }

                // Apply transforms.
                for (int i = 0; i < desired; i++)
                {
                    // Points with a missing or short pos are skipped, and whatever transform is in
                    // that slot stays as it is.
                    var p = dto.idle[i];
                    if (p?.pos == null || p.pos.Length < 3) continue;
                    var tr = GetIdleAt(cur, i);
                    // A null slot inside the kept range gets a newly created point.
                    if (tr == null)
                    {
                        tr = CreateIdleTransform(comp.transform, i, p.m == true);
                        cur = SetIdleAt(cur, i, tr);
                    }
                    else
                    {
                        // Update marker name to keep (MW_MANUAL/MW_NET) in sync when flags change.
                        try
                        {
                            var go = tr.gameObject;
                            var name = go != null ? go.name : string.Empty;
                            // Only created points are renamed; transforms that carry neither tag
                            // keep their names even when the DTO marks them as manual.
                            if (!string.IsNullOrWhiteSpace(name) && (name.Contains("MW_NET") || name.Contains("MW_MANUAL")))
                            {
                                bool wantManual = p.m == true;
                                bool isManual = name.Contains("MW_MANUAL");
                                if (wantManual != isManual && go != null)
                                {
                                    go.name = wantManual
                                        ? $"EmployeeIdlePoint_{i} (MW_MANUAL)"
                                        : $"EmployeeIdlePoint_{i} (MW_NET)";
                                }
                            }
                        }
                        catch { }
                    }

                    // The position is set in world space. With a yaw the rotation becomes a pure
                    // yaw rotation; without one only the position changes.
                    tr.position = new Vector3(p.pos[0], p.pos[1], p.pos[2]);
                    if (p.yaw != null)
                        tr.rotation = Quaternion.Euler(0f, p.yaw.Value, 0f);
                }

                // The array is always written back, because appending and shrinking built new
                // arrays that the component would not otherwise hold.
                SetIdleArray(instance, type, cur);
            }
            catch (Exception ex)
            {
                CoopNetLog.ExceptionOnce("MoreWorkersNet.TryApplyLayoutDto", ex, "Layout", "TryApplyLayoutDto failed");
            }
        }

        private static Transform CreateIdleTransform(Transform parent, int index, bool manual)
        {
            // The name encodes the index and the tag, for example EmployeeIdlePoint_4 (MW_NET);
            // the shrink, rename and manual checks look for those tags.
            var go = new GameObject($"EmployeeIdlePoint_{index} ({(manual ? "MW_MANUAL" : "MW_NET")})");
            var tr = go.transform;
            // With worldPositionStays false the object starts at the parent's local origin until
            // TryApplyLayoutDto sets its world position.
            tr.SetParent(parent, false);
            return tr;
        }

        private static bool IsManualTransform(Transform tr)
        {
            // Manual is read from the name tag only, so an object whose name loses MW_MANUAL is
            // published as non-manual.
            try
            {
                var go = tr.gameObject;
                var name = go != null ? go.name : string.Empty;
                return !string.IsNullOrEmpty(name) && name.Contains("MW_MANUAL");
            }
            catch
            {
                return false;
            }
        }

        private static Il2CppReferenceArray<Transform> AppendIdle(Il2CppReferenceArray<Transform> idle, Transform tr)
        {
            // Allocates a copy one slot longer with tr in the last slot; the input array is not
            // modified.
            int len = idle.Length;
            var next = new Il2CppReferenceArray<Transform>(len + 1L);
            for (int i = 0; i < len; i++)
                next[i] = idle[i];

            next[len] = tr;
            return next;
        }

        private static Il2CppReferenceArray<Transform> TakeIdle(Il2CppReferenceArray<Transform> idle, int len)
        {
            // Copies the first len entries into a new array; len must not exceed the source
            // length.
            var next = new Il2CppReferenceArray<Transform>(len);
            for (int i = 0; i < len; i++)
                next[i] = idle[i];
            return next;
        }

        private static Il2CppReferenceArray<Transform> SetIdleAt(Il2CppReferenceArray<Transform> idle, int index, Transform tr)
        {
            // Writes in place; the returned array is the argument itself.
            idle[index] = tr;
            return idle;
        }

        private static object? GetIdleArray(object instance, Type type, out int len)
        {
            len = 0;
            // Reads EmployeeIdlePoints as a property first, then as a field. len is set only when
            // the value is an Il2Cpp Transform array, but the raw value is returned either way.
            try
            {
                var flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic;
                var p = type.GetProperty("EmployeeIdlePoints", flags);
                var f = p == null ? type.GetField("EmployeeIdlePoints", flags) : null;

                object? val = p != null ? p.GetValue(instance, null) : (f != null ? f.GetValue(instance) : null);
                var arr = val as Il2CppReferenceArray<Transform>;
                len = arr?.Length ?? 0;
                return val;
            }
            catch
            {
                // A failure returns null with len left at 0.
                return null;
            }
        }

        private static void SetIdleArray(object instance, Type type, object? idle)
        {
            // Unlike the getter, exceptions propagate to the caller; when neither member exists
            // the call does nothing.
            var flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic;
            var p = type.GetProperty("EmployeeIdlePoints", flags);
            if (p != null) { p.SetValue(instance, idle, null); return; }
            var f = type.GetField("EmployeeIdlePoints", flags);
            if (f != null) { f.SetValue(instance, idle); return; }
        }

        private static Transform? GetIdleAt(object? idle, int index)
        {
            try
            {
                // Non-array values, out-of-range indexes and read failures all return null.
                if (idle is not Il2CppReferenceArray<Transform> arr) return null;
                if (index < 0 || index >= arr.Length) return null;
                return arr[index];
            }
            catch
            {
                return null;
            }
        }

        private static string? GetPropertyName(Component c, Type type)
        {
            // Looks for a property first, then a field. Non-string values are turned into text
            // with ToString, and failures give null.
            try
            {
                var flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic;
                object? val = null;

                var p = type.GetProperty("PropertyName", flags);
                if (p != null)
                {
                    val = p.GetValue(c, null);
                }
                else
                {
                    var f = type.GetField("PropertyName", flags);
                    if (f != null)
                        val = f.GetValue(c);
                }

                if (val is string s) return s;
                return val?.ToString();
            }
            catch
            {
                return null;
            }
        }

        private static IEnumerable<Component> EnumerateLivePropertyLikeComponents()
        {
            // Covers inactive objects too (needed for host bootstrap publishing and late wiring).
            var all = UnityEngine.Object.FindObjectsOfType<Transform>(true);
            for (int i = 0; i < all.Length; i++)
            {
                var tr = all[i];
                if (tr == null) continue;
                Component[] comps;
                try { comps = tr.GetComponents<Component>(); } catch { continue; }
                for (int j = 0; j < comps.Length; j++)
                {
                    var c = comps[j];
                    if (c == null) continue;

                    // Reflection runs for every component on every Transform, so each full scan
                    // does these lookups scene-wide. Enumeration is lazy, so the scan happens as
                    // the caller iterates.
                    var t = c.GetType();
                    var flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic;
                    bool hasPropertyName = t.GetProperty("PropertyName", flags) != null ||
                                 t.GetField("PropertyName", flags) != null;
                    if (!hasPropertyName) continue;

                    bool hasIdle = t.GetProperty("EmployeeIdlePoints", flags) != null ||
                                       t.GetField("EmployeeIdlePoints", flags) != null;
                    if (!hasIdle) continue;

                    yield return c;
                }
            }
        }

        private static bool IsServer()
        {
            // Any failure, or a missing NetworkManager, counts as not server, which turns off
            // every host path.
            try
            {
                var nm = InstanceFinder.NetworkManager;
                if (nm == null)
                    return false;
                return nm.IsServer;
            }
            catch { return false; }
        }

        private static bool IsClientOnly()
        {
            // A host is both client and server, so it is not client-only; without a manager the
            // client paths are off as well.
            try
            {
                var nm = InstanceFinder.NetworkManager;
                if (nm == null)
                    return false;

                // Client-only: connected to a server, but not acting as the server.
                return nm.IsClient && !nm.IsServer;
            }
            catch { return false; }
        }

        private static T GetMemberValue<T>(object instance, Type type, string name)
        {
            // Looks for a property first, then a field. A missing member or null value gives
            // default(T), for example 0 for capacity; other values go through Convert.ChangeType,
            // which throws for incompatible types.
            var flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic;
            object? val = null;

            var p = type.GetProperty(name, flags);
            if (p != null)
            {
                val = p.GetValue(instance, null);
            }
            else
            {
                var f = type.GetField(name, flags);
                if (f != null) val = f.GetValue(instance);
            }

            if (val == null) return default!;
            return (T)Convert.ChangeType(val, typeof(T));
        }

        private static void SetMemberValue(object instance, Type type, string name, object? value)
        {
            // Same lookup order as GetMemberValue, but with no conversion, so value must already
            // match the member type; a missing member is ignored.
            var flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic;
            var p = type.GetProperty(name, flags);
            if (p != null) { p.SetValue(instance, value, null); return; }

            var f = type.GetField(name, flags);
            if (f != null) { f.SetValue(instance, value); return; }
        }
    }
}
