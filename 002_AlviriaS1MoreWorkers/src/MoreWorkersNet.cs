/*
 * Replicates each property's employee idle-point layout from the host to clients through Steam
 * lobby data. On the host, a property component's capacity and idle transforms are read by
 * reflection and serialized to JSON. The JSON is cut into chunks that fit a lobby value and
 * written to per-property part sync vars, followed by a meta sync var holding version, sequence,
 * part count, hash and length. On clients, meta and part change callbacks buffer the chunks and
 * reassemble them once every part of the current sequence is present. The rebuilt JSON is checked
 * against length and hash, cached, then used to resize and reposition the idle transforms of
 * loaded instances. OnUpdate drives Steam setup, message pumping, delayed marker redraws, state
 * logging and the per-lobby host publish; OnSceneLoaded resets all of this shared static state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using FishNet;
using Newtonsoft.Json;
using UnityEngine;

namespace Alviria.S1.MoreWorkers
{
	internal static class MoreWorkersNet
	{
		/// <summary>
		/// Last logged state text; the FishNet and Steam state probes only write a log line when
		/// the new text differs from this.
		/// </summary>
		private static string _lastFishNetState = string.Empty;
		private static string _lastSteamLobbyState = string.Empty;

		/// <summary>
		/// Embedded in the meta, in every LayoutDto and in the sync key names. Clients drop meta
		/// whose v differs and DTOs whose v is outside 1..LayoutVersion.
		/// </summary>
		private const int LayoutVersion = 2;
		private const float SteamInitRetrySeconds = 2f;
		private const float DelayedMarkerRedrawSeconds = 2f;

		private static SteamNetworkLib.SteamNetworkClient? _steam;
		private static bool _steamInitialized;
		private static float _nextSteamInitTime;
		private static float _nextFishNetStateLogTime;
		private static float _nextSteamLobbyStateLogTime;

		// Lobby key values have a practical size cap (commonly 256 chars). We chunk the layout json into multiple keys.
		private const string SyncVarKeyPrefix = "MoreWorkers_";
		/// <summary>
		/// Upper bound on the estimated escaped length of one part, including two quote characters;
		/// SplitJsonForLobbyString keeps each chunk within it.
		/// </summary>
		private const int MaxLobbyValueChars = 250;

		/// <summary>
		/// Announces one publish: the part count a client must wait for, a sequence that increases
		/// per publish, and a hash and length that let a client reject a mix of old and new parts.
		/// </summary>
		internal sealed class LayoutMeta
		{
			public int v { get; set; }
			public int seq { get; set; }
			public int parts { get; set; }
			public int hash { get; set; }
			public int len { get; set; }
		}

		/// <summary>
		/// Per-property state shared by both roles: the host uses Meta, Parts and LocalPublishSeq,
		/// while clients use the buffering fields below.
		/// </summary>
		private sealed class LayoutSyncVars
		{
			public SteamNetworkLib.Sync.HostSyncVar<LayoutMeta>? Meta;
			public readonly List<SteamNetworkLib.Sync.HostSyncVar<string>> Parts = new List<SteamNetworkLib.Sync.HostSyncVar<string>>();

			// Host publish sequence (monotonic). Stored in meta.
			public int LocalPublishSeq;

			// Client receive buffering
			public LayoutMeta LatestMeta = new LayoutMeta();
			/// <summary>
			/// Kept equal to LatestMeta.seq whenever LatestMeta is replaced.
			/// </summary>
			public int LatestMetaSeq;
			/// <summary>
			/// Buffered part text keyed by part index. It is cleared when a meta with an unapplied
			/// sequence arrives and is filled by part callbacks or by priming.
			/// </summary>
			public readonly Dictionary<int, string> PartValues = new Dictionary<int, string>();
			/// <summary>
			/// Sequence of the last layout that passed every check and was cached; 0 means none
			/// yet. A rebuild for this same sequence is skipped.
			/// </summary>
			public int LastAppliedSeq;
			/// <summary>
			/// Sequence whose part values were last read straight from the vars. Priming skips
			/// re-reading when it matches and enough parts are buffered.
			/// </summary>
			public int LastPrimedSeq;
		}

		/// <summary>
		/// Host and client both hash the JSON with this, so it has to be deterministic across
		/// processes, which string.GetHashCode is not in modern .NET. Null or empty input gives 0,
		/// and clients treat a meta hash of 0 as "no hash check".
		/// </summary>
		private static int StableHash32(string? s)
		{
			if (string.IsNullOrEmpty(s)) return 0;
			unchecked
			{
				uint hash = 2166136261;
				for (int i = 0; i < s.Length; i++)
				{
					// XOR each UTF-16 char into the state, then multiply; unchecked lets the
					// multiplication wrap modulo 2^32.
					hash = (hash ^ s[i]) * 16777619;
				}

				return (int)hash;
			}
		}

		/// <summary>
		/// Client cache of the last layout that passed every check, per property name, ignoring
		/// case. Instances that load later read it through TryApplyCachedLayoutToInstance.
		/// </summary>
		private static readonly Dictionary<string, LayoutDto> _latestLayouts = new Dictionary<string, LayoutDto>(StringComparer.OrdinalIgnoreCase);

		// Host-side: last published json hash per property, used to skip unchanged layouts.
		private static readonly Dictionary<string, int> _lastSentHashes = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

		// Client-side: schedule one extra marker refresh after we apply layout to ensure syncvar-driven updates redraw markers.
		private static readonly Dictionary<string, float> _delayedMarkerRedrawDue = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);

		// One set of HostSyncVars per property (json split into chunks of up to 250 chars).
		// Key is sanitized to stay within Steam key length rules.
		private static readonly Dictionary<string, LayoutSyncVars> _layoutVars = new Dictionary<string, LayoutSyncVars>(StringComparer.OrdinalIgnoreCase);

		// Re-publish layouts once per lobby join (if property instances are loaded).
		private static ulong _lastLobbyId;
		/// <summary>
		/// Set once the full host publish has run for _lastLobbyId, so TryPublishInitialHostLayouts
		/// does it only once per lobby.
		/// </summary>
		private static bool _publishedInitialLayoutsForLobby;

		/// <summary>
		/// Clearing _layoutVars drops the sync var objects and their sequence counters. The next
		/// EnsureLayoutSyncVars call creates fresh ones, so the host's next publish starts again at
		/// seq 1.
		/// </summary>
		internal static void OnSceneLoaded()
		{
			_latestLayouts.Clear();
			_lastSentHashes.Clear();
			_delayedMarkerRedrawDue.Clear();
			_nextFishNetStateLogTime = 0f;
			_lastFishNetState = string.Empty;
			_nextSteamLobbyStateLogTime = 0f;
			_lastSteamLobbyState = string.Empty;
			_lastLobbyId = 0;
			_publishedInitialLayoutsForLobby = false;
			_layoutVars.Clear();
		}

		/// <summary>
		/// Order matters within a frame: Steam is initialized before messages are pumped, and each
		/// step checks its own preconditions and catches its own errors.
		/// </summary>
		internal static void OnUpdate()
		{
			TryInitSteamClient();
			TryProcessIncomingMessages();
			TryProcessDelayedMarkerRedraws();
			TryLogFishNetState();
			TryLogSteamLobbyState();
			TryPublishInitialHostLayouts();
		}

		private static void TryLogFishNetState()
		{
			if (!CoopNetLog.Enabled)
				return;

			// Useful to detect post-split cases where StartConnection() goes down the standalone path.
			if (Time.time < _nextFishNetStateLogTime)
				return;
			// Throttles the probe to once per second of game time.
			_nextFishNetStateLogTime = Time.time + 1f;

			try
			{
				var nm = InstanceFinder.NetworkManager;
				string state;
				if (nm == null)
				{
					state = "NetworkManager=null";
				}
				else
				{
					bool isClient = false;
					bool isServer = false;
					// Each flag is read separately, so one getter throwing still lets the other be
					// reported as false.
					try { isClient = nm.IsClient; } catch { }
					try { isServer = nm.IsServer; } catch { }
					state = $"NetworkManager=ok client={isClient} server={isServer}";
				}

				if (!string.Equals(state, _lastFishNetState, StringComparison.Ordinal))
				{
					_lastFishNetState = state;
					CoopNetLog.Msg("FishNet", "state=" + state);
				}
			}
			catch (Exception ex)
			{
				CoopNetLog.ExceptionOnce("MoreWorkersNet.TryLogFishNetState", ex, tag: "FishNet", context: "state probe failed");
			}
		}

		// This hook just makes the intent explicit and provides a deterministic place to hook changes.
		internal static void NotifyHostPropertyChanged(object instance, string propertyName)
		{
			if (instance is null) return;
			// Only the server publishes, so calls made on a pure client do nothing.
			if (!IsServer()) return;
			if (string.IsNullOrWhiteSpace(propertyName)) return;

			try
			{
				// Publishing compares a hash of the new JSON with the last one sent, so a
				// notification for an unchanged layout writes nothing.
				PublishLayoutForInstance(instance, instance.GetType(), propertyName);
			}
			catch (Exception ex)
			{
				CoopNetLog.ExceptionOnce("MoreWorkersNet.NotifyHostPropertyChanged", ex, tag: "Sync", context: "NotifyHostPropertyChanged failed");
			}
		}

		// Useful right after we lazily create new idle transforms.
		internal static void NotifyHostAllChanged()
		{
			// Publishes every live component that has both PropertyName and EmployeeIdlePoints
			// members. The per-property hash skip in PublishLayoutForInstance still applies here.
			if (!IsServer())
				return;

			// Publish a fresh copy for every loaded property.
			try
			{
				foreach (var c in EnumerateLivePropertyLikeComponents())
				{
					if (c == null) continue;
					var t = c.GetType();
					// The sync key and cache key come from the component's PropertyName member;
					// components where it is blank are skipped.
					var prop = GetPropertyName(c, t);
					if (string.IsNullOrWhiteSpace(prop)) continue;
					// Each publish has its own try, so one failing component does not stop the
					// others.
					try { PublishLayoutForInstance(c, t, prop!); } catch (Exception ex) { CoopNetLog.ExceptionOnce("MoreWorkersNet.NotifyHostAllChanged", ex, tag: "Sync", context: "NotifyHostAllChanged publish failed"); }
				}
			}
			catch { }
		}

		// Client hook: Harmony patch said an instance is being loaded. If we already have a host layout,
		// apply it before the game uses employee idle points.
		internal static void TryApplyCachedLayoutToInstance(object instance, Type type, string propertyName)
		{
			if (instance is null) return;
			if (string.IsNullOrWhiteSpace(propertyName)) return;
			// The host is the source of layouts and never applies one received over the lobby.
			if (IsServer()) return;

			// (Re)create syncvars for this property so we can also accept the host's initial publish.
			EnsureLayoutSyncVars(propertyName);

			// With nothing cached yet, the instance is left as is; a later successful rebuild
			// reaches it through TryApplyLayoutsToLoadedInstances.
			if (!_latestLayouts.TryGetValue(propertyName, out var dto) || dto is null)
				return;

			TryApplyLayoutDto(instance, type, propertyName, dto);
		}

		private static void TryInitSteamClient()
		{
			if (_steamInitialized)
				return;

			// If init happens too early during bootstrap it may fail. We retry periodically so co-op can
			// recover without requiring user interaction.
			if (Time.time < _nextSteamInitTime)
				return;

			try
			{
				// The client object is created once and reused across retries; only Initialize is
				// repeated.
				_steam ??= CreateSteamClient();

				if (!_steamInitialized)
				{
					// A false result leaves _nextSteamInitTime in the past, so Initialize runs
					// again next frame. Only an exception pushes the retry SteamInitRetrySeconds
					// later.
					_steamInitialized = _steam.Initialize();
					if (_steamInitialized && MoreWorkersPreferences.EnableCoopNetLoggingEffective)
						CoopNetLog.Msg("Steam", "client initialized");
				}
			}
			catch (Exception ex)
			{
				// Try again shortly. Avoid spamming logs.
				if (MoreWorkersPreferences.EnableCoopNetLoggingEffective)
					CoopNetLog.Warning("Steam", "init failed (will retry): " + ex.Message);
				_nextSteamInitTime = Time.time + SteamInitRetrySeconds;
			}
		}

		private static SteamNetworkLib.SteamNetworkClient CreateSteamClient()
		{
			try
			{
				return new SteamNetworkLib.SteamNetworkClient();
			}
			catch
			{
				return new SteamNetworkLib.SteamNetworkClient();
			}
		}

		private static void TryProcessIncomingMessages()
		{
			if (!_steamInitialized || _steam == null)
				return;

			try
			{
				// Raw lobby messages are handled by SteamNetworkLib; property sync uses SyncVars.
				_steam.ProcessIncomingMessages();
			}
			catch (Exception ex)
			{
				CoopNetLog.ExceptionOnce("MoreWorkersNet.ProcessIncomingMessages", ex, tag: "Steam", context: "ProcessIncomingMessages failed");
			}
		}

		private static void TryLogSteamLobbyState()
		{
			if (!CoopNetLog.Enabled)
				return;

			if (Time.time < _nextSteamLobbyStateLogTime)
				return;
			_nextSteamLobbyStateLogTime = Time.time + 1f;

			try
			{
				if (_steam is null)
				{
					if (!string.Equals(_lastSteamLobbyState, "SteamClient=null", StringComparison.Ordinal))
					{
						_lastSteamLobbyState = "SteamClient=null";
						CoopNetLog.Msg("Steam", "state=" + _lastSteamLobbyState);
					}
					return;
				}

				var cur = _steam.CurrentLobby;
				// Lobby and owner ids fall back to 0 when there is no current lobby.
				ulong lobbyId = cur?.LobbyId.m_SteamID ?? 0;
				ulong owner = cur?.OwnerId.m_SteamID ?? 0;
				// Ids go through MaskSteamId before they reach the log.
				string state = $"inLobby={_steam.IsInLobby} isHost={_steam.IsHost} lobby={CoopNetLog.MaskSteamId(lobbyId)} owner={CoopNetLog.MaskSteamId(owner)}";

				if (!string.Equals(state, _lastSteamLobbyState, StringComparison.Ordinal))
				{
					_lastSteamLobbyState = state;
					CoopNetLog.Msg("Steam", "state=" + state);
				}
			}
			catch (Exception ex)
			{
				CoopNetLog.ExceptionOnce("MoreWorkersNet.TryLogSteamLobbyState", ex, tag: "Steam", context: "steam lobby state probe failed");
			}
		}

		/// <summary>
		/// Requires all three at once: an initialized Steam client, a FishNet server, and being
		/// host of a Steam lobby.
		/// </summary>
		private static void TryPublishInitialHostLayouts()
		{
			if (!_steamInitialized || _steam == null)
				return;

			if (!IsServer())
				return;

			if (!_steam.IsInLobby || !_steam.IsHost)
				return;

			try
			{
				var cur = _steam.CurrentLobby;
				ulong lobbyId = cur?.LobbyId.m_SteamID ?? 0;
				// A different lobby id means a new lobby. Dropping the sync vars forces them to be
				// created again there and restarts the sequence, and clearing the hashes makes
				// every layout publish again.
				if (lobbyId != _lastLobbyId)
				{
					_lastLobbyId = lobbyId;
					_publishedInitialLayoutsForLobby = false;

					// Reset internal reassembly state so we don't carry stale parts/seq across lobbies.
					_layoutVars.Clear();
					_lastSentHashes.Clear();
				}

				if (_publishedInitialLayoutsForLobby)
					return;

				// The flag is set before publishing, so the full publish runs once per lobby even
				// if it throws partway.
				_publishedInitialLayoutsForLobby = true;

				if (MoreWorkersPreferences.EnableCoopNetLoggingEffective)
					CoopNetLog.Msg("SyncVar", "host detected; publishing initial layouts for loaded properties");

				// Force publishing for currently loaded instances (not only those whose json hash just changed).
				NotifyHostAllChanged();

			}
			catch (Exception ex)
			{
				CoopNetLog.ExceptionOnce("MoreWorkersNet.TryPublishInitialHostLayouts", ex, tag: "SyncVar", context: "initial publish failed");
			}
		}

		private static void TryProcessDelayedMarkerRedraws()
		{
			try
			{
				if (_delayedMarkerRedrawDue.Count == 0)
					return;

				// Apply only on clients (host handles its own dynamic marker updates).
				if (!IsClientOnly())
				{
					// Not a pure client, so pending redraws are dropped instead of processed.
					_delayedMarkerRedrawDue.Clear();
					return;
				}

				// While authoring or visualization is off, entries stay pending and run once both
				// are enabled.
				if (MoreWorkersPreferences.AuthoringMode?.Value != true)
					return;

				if (!MoreWorkersPreferences.VisualizeIdlePointsEffective)
					return;

				float now = Time.time;

				// Process only a tiny number per frame to avoid spikes.
				int processed = 0;
				List<string>? due = null;
				// Due keys are collected first because removing entries from the dictionary while
				// enumerating it would throw.
				foreach (var kv in _delayedMarkerRedrawDue)
				{
					if (kv.Value <= now)
					{
						(due ??= new List<string>()).Add(kv.Key);
					}
				}

				if (due is null)
					return;

				for (int i = 0; i < due.Count; i++)
				{
					var prop = due[i];
					_delayedMarkerRedrawDue.Remove(prop);
					TryRefreshClientMarkersForProperty(prop);
					processed++;
					// At most two redraws per frame; the rest stay due. For example, five due
					// properties are handled as 2, 2 and 1 over three frames.
					if (processed >= 2)
						break;
				}
			}
			catch (Exception ex)
			{
				CoopNetLog.ExceptionOnce("MoreWorkersNet.TryProcessDelayedMarkerRedraws", ex, tag: "Markers", context: "delayed marker redraw processing failed");
			}
		}

		private static void TryRefreshClientMarkersForProperty(string propertyName)
		{
			try
			{
				if (!IsClientOnly())
					return;
				if (MoreWorkersPreferences.AuthoringMode?.Value != true)
					return;
				if (!MoreWorkersPreferences.VisualizeIdlePointsEffective)
					return;
				if (string.IsNullOrWhiteSpace(propertyName))
					return;

				// If an older version created name-only global markers, remove that one specific stale root.
				TryClearGlobalNameOnlyMarkers(propertyName);

				// Prefer a real instance so we can reliably draw parent-anchored markers via DebugMarkers.DrawForInstance.
				var snap = PropertyIndex.Snapshot();
				// Only the first live component whose name matches, ignoring case, is redrawn.
				if (snap is null) return;
				for (int i = 0; i < snap.Length; i++)
				{
					var e = snap[i];
					if (e is null) continue;
					if (!string.Equals(e.Name, propertyName, StringComparison.OrdinalIgnoreCase)) continue;
					if (e.Instance is not Component c || c == null) continue;
					DebugMarkers.DrawForInstance(c);
					return;
				}
			}
			catch (Exception ex)
			{
				CoopNetLog.ExceptionOnce("MoreWorkersNet.TryRefreshClientMarkersForProperty", ex, tag: "Markers", context: "client marker refresh failed");
			}
		}

		private static void TryClearGlobalNameOnlyMarkers(string propertyName)
		{
			try
			{
				// Looks for a child named exactly after the property under the global marker root
				// and destroys only that child.
				var root = GameObject.Find("MoreWorkers_DebugMarkers_Global");
				if (root == null) return;
				var t = root.transform.Find(propertyName);
				if (t == null) return;
				UnityEngine.Object.Destroy(t.gameObject);
			}
			catch (Exception ex)
			{
				CoopNetLog.ExceptionOnce("MoreWorkersNet.TryClearGlobalNameOnlyMarkers", ex, tag: "Markers", context: "failed to clear global name-only markers");
			}
		}

		private static void PublishLayoutForInstance(object instance, Type type, string propertyName)
		{
			if (!IsServer())
				return;

			if (!_steamInitialized || _steam == null)
				return;

			if (!_steam.IsInLobby || !_steam.IsHost)
				return;

			try
			{
				// The dto is built from the live instance on every call; a null result, after a
				// failure was logged, publishes nothing.
				var dto = BuildLayoutDto(instance, type);
				if (dto is null)
					return;

				var json = JsonConvert.SerializeObject(dto);
				if (string.IsNullOrWhiteSpace(json))
					return;

				var hash = StableHash32(json);
				// Skips republishing an identical layout. The hash is recorded once the meta var
				// is written, so a failure before that publishes again next time.
				if (_lastSentHashes.TryGetValue(propertyName, out var prevHash) && prevHash == hash)
					return;

				// Publish via SyncVars: parts first, then meta.
				var sync = EnsureLayoutSyncVars(propertyName);
				if (sync is null) return;

				// Chunks concatenate back to the exact JSON, because splitting only cuts it and
				// never escapes characters.
				var parts = SplitJsonForLobbyString(json);
				if (parts.Count <= 0) return;

				// Creates any missing part vars so Parts has at least parts.Count entries before
				// indexing into it.
				EnsurePartVars(sync, propertyName, parts.Count);

				for (int i = 0; i < parts.Count; i++)
				{
					// Each write is guarded on its own. A failed write leaves that part's old
					// text, which the client's length and hash checks then reject.
					try { sync.Parts[i].Value = parts[i]; } catch { }
				}

				// If shrinking, clear trailing parts.
				for (int i = parts.Count; i < sync.Parts.Count; i++)
				{
					// Parts left over from a longer earlier layout are emptied; clients read only
					// the first meta.parts indices anyway.
					try { sync.Parts[i].Value = string.Empty; } catch { }
				}

				// One more per publish, wrapping rather than overflowing. A fresh LayoutSyncVars
				// starts at 0, so its first publish is seq 1.
				int seq = unchecked(sync.LocalPublishSeq + 1);
				sync.LocalPublishSeq = seq;

				if (sync.Meta is not null)
				{
					// Meta goes out after the parts. The client buffers in either arrival order
					// and rebuilds only when every index below meta.parts is present for that
					// sequence.
					sync.Meta.Value = new LayoutMeta { v = LayoutVersion, seq = seq, parts = parts.Count, hash = hash, len = json.Length };
					_lastSentHashes[propertyName] = hash;
				}

				if (MoreWorkersPreferences.EnableCoopNetLoggingEffective)
				{
					int idleCount = dto.idle?.Count ?? 0;
					CoopNetLog.Msg("Layout", $"published property='{propertyName}' cap={dto.cap} idle={idleCount} parts={parts.Count} chars={json.Length}");
				}
			}
			catch (Exception ex)
			{
				CoopNetLog.ExceptionOnce("MoreWorkersNet.PublishLayoutForInstance", ex, tag: "SyncVar", context: "failed to publish layout");
			}
		}

		/// <summary>
		/// Used by both roles. It lazily creates the per-property state and the meta var, and
		/// returns null when the name is blank, Steam is not ready or creation throws. Calls for an
		/// existing var also re-prime client reassembly from current values.
		/// </summary>
		private static LayoutSyncVars? EnsureLayoutSyncVars(string propertyName)
		{
			if (string.IsNullOrWhiteSpace(propertyName))
				return null;

			if (!_steamInitialized || _steam == null)
				return null;

			if (!_layoutVars.TryGetValue(propertyName, out var sync) || sync == null)
			{
				sync = new LayoutSyncVars();
				_layoutVars[propertyName] = sync;
			}

			// Create meta var once (lazily).
			try
			{
				if (sync.Meta is not null)
				{
					// Even when var objects already exist, bootstrap state might still be waiting for
					// first host sync callbacks. Prime client-side reassembly from current lobby values.
					TryPrimeClientLayoutFromExistingLobbyState(propertyName, sync, "EnsureLayoutSyncVars(existing)");
					return sync;
				}

				string key = BuildLayoutSyncKey(propertyName);
				var metaOptions = new SteamNetworkLib.Sync.NetworkSyncOptions
				{
					KeyPrefix = SyncVarKeyPrefix,
					WarnOnIgnoredWrites = MoreWorkersPreferences.EnableCoopNetLoggingEffective
				};

				// The default meta has seq 0 and parts 0, which clients ignore, so the initial
				// value never triggers a rebuild.
				var meta = _steam.CreateHostSyncVar<LayoutMeta>(key + "_meta", new LayoutMeta { v = LayoutVersion, seq = 0, parts = 0, hash = 0, len = 0 }, metaOptions);
				// The handler captures propertyName, so each property's meta changes route to its
				// own buffer.
				meta.OnValueChanged += (oldVal, newVal) =>
				{
					try { OnLayoutMetaChanged(propertyName, oldVal, newVal); }
					catch (Exception ex) { CoopNetLog.ExceptionOnce("MoreWorkersNet.OnLayoutMetaChanged:" + propertyName, ex, tag: "SyncVar", context: "meta change handler failed"); }
				};
				meta.OnSyncError += ex => CoopNetLog.ExceptionOnce("MoreWorkersNet.SyncVarErrorMeta:" + propertyName, ex, tag: "SyncVar", context: $"sync var meta error property='{propertyName}'");
				meta.OnWriteIgnored += _ =>
				{
					if (MoreWorkersPreferences.EnableCoopNetLoggingEffective)
						CoopNetLog.Warning("SyncVar", $"ignored non-host write for property='{propertyName}'");
				};

				sync.Meta = meta;
				// Seeds client buffering from whatever value the var holds right after creation.
				sync.LatestMeta = meta.Value ?? new LayoutMeta();
				sync.LatestMetaSeq = sync.LatestMeta.seq;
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
				CoopNetLog.ExceptionOnce("MoreWorkersNet.EnsureLayoutSyncVars:" + propertyName, ex, tag: "SyncVar", context: "failed to create HostSyncVar(s)");
				return null;
			}
		}

		/// <summary>
		/// Lets a client that sets up its vars after the host published catch up. It reads the meta
		/// and part values the vars hold now instead of waiting for change callbacks, then tries a
		/// rebuild.
		/// </summary>
		private static void TryPrimeClientLayoutFromExistingLobbyState(string propertyName, LayoutSyncVars sync, string reason)
		{
			if (!IsClientOnly())
				return;
			if (sync.Meta is null)
				return;

			try
			{
				var meta = sync.Meta.Value;
				if (meta is null)
					return;
				if (meta.v != LayoutVersion)
					return;
				if (meta.seq <= 0)
					return;
				if (meta.parts <= 0)
					return;

				// If we already applied this exact seq, nothing to prime.
				if (sync.LastAppliedSeq == meta.seq)
					return;

				// If we already primed this seq and have all parts cached, skip.
				if (sync.LastPrimedSeq == meta.seq && sync.PartValues.Count >= meta.parts)
					return;

				sync.LatestMeta = meta;
				sync.LatestMetaSeq = meta.seq;
				// Parts buffered for another sequence are discarded before the current values are
				// read.
				if (meta.seq != sync.LastAppliedSeq)
				{
					sync.PartValues.Clear();
				}

				// Part vars must exist before their current values can be read below.
				EnsurePartVars(sync, propertyName, meta.parts);

				for (int i = 0; i < meta.parts; i++)
				{
					string partValue;
					// A part that cannot be read counts as empty text. That still counts as
					// present, so the length or hash check rejects the rebuild until a part
					// callback brings the real text.
					try { partValue = sync.Parts[i].Value ?? string.Empty; }
					catch { partValue = string.Empty; }
					sync.PartValues[i] = partValue;
				}

				sync.LastPrimedSeq = meta.seq;

				if (MoreWorkersPreferences.EnableCoopNetLoggingEffective)
				{
					CoopNetLog.Msg("SyncVar", $"primed property='{propertyName}' seq={meta.seq} parts={meta.parts} reason='{reason}'");
				}

				// Try applying immediately if all parts are already present.
				TryRebuildClientLayoutFromParts(propertyName, sync);
			}
			catch (Exception ex)
			{
				CoopNetLog.ExceptionOnce("MoreWorkersNet.PrimeClientLayout:" + propertyName, ex, tag: "SyncVar", context: "prime from existing lobby state failed");
			}
		}

		/// <summary>
		/// Only grows Parts, never shrinks it. Indices stay contiguous from 0, and each key ends in
		/// _p followed by the index.
		/// </summary>
		private static void EnsurePartVars(LayoutSyncVars sync, string propertyName, int desiredCount)
		{
			if (desiredCount <= 0)
				return;
			if (!_steamInitialized || _steam == null)
				return;

			while (sync.Parts.Count < desiredCount)
			{
				// Add parts in-order.
				int idx = sync.Parts.Count;
				string key = BuildLayoutSyncKey(propertyName);
				var partOptions = new SteamNetworkLib.Sync.NetworkSyncOptions
				{
					KeyPrefix = SyncVarKeyPrefix,
					WarnOnIgnoredWrites = MoreWorkersPreferences.EnableCoopNetLoggingEffective
				};

				var part = _steam.CreateHostSyncVar<string>(key + "_p" + idx.ToString(), string.Empty, partOptions);
				part.OnValueChanged += (oldVal, newVal) =>
				{
					try { OnLayoutPartChanged(propertyName, idx, oldVal, newVal); }
					catch (Exception ex) { CoopNetLog.ExceptionOnce("MoreWorkersNet.OnLayoutPartChanged:" + propertyName + ":" + idx, ex, tag: "SyncVar", context: "part change handler failed"); }
				};
				part.OnSyncError += ex => CoopNetLog.ExceptionOnce("MoreWorkersNet.SyncVarErrorPart:" + propertyName + ":" + idx, ex, tag: "SyncVar", context: $"sync var part error property='{propertyName}' part={idx}");
				part.OnWriteIgnored += _ =>
				{
					if (MoreWorkersPreferences.EnableCoopNetLoggingEffective)
						CoopNetLog.Warning("SyncVar", $"ignored non-host write for property='{propertyName}' part={idx}");
				};

				sync.Parts.Add(part);

				if (MoreWorkersPreferences.EnableCoopNetLoggingEffective)
					CoopNetLog.Msg("SyncVar", $"created HostSyncVar key='{SyncVarKeyPrefix}{key}_p{idx}' property='{propertyName}'");
			}
		}

		private static void OnLayoutMetaChanged(string propertyName, LayoutMeta? oldVal, LayoutMeta? newVal)
		{
			if (newVal is null)
				return;

			if (MoreWorkersPreferences.EnableCoopNetLoggingEffective)
				CoopNetLog.Msg("SyncVar", $"meta changed property='{propertyName}' v={newVal.v} seq={newVal.seq} parts={newVal.parts} len={newVal.len}");

			// Makes sure the state exists; for an existing var this call also runs priming.
			var sync = EnsureLayoutSyncVars(propertyName);
			if (sync is null)
				return;

			// Accept v2 only.
			if (newVal.v != LayoutVersion)
				return;

			sync.LatestMeta = newVal;
			sync.LatestMetaSeq = newVal.seq;

			// New publish: reset buffered values only when the sequence changes.
			if (newVal.seq != sync.LastAppliedSeq)
			{
				sync.PartValues.Clear();
			}

			// A meta may announce more parts than exist locally; creating them lets their
			// callbacks and values arrive.
			EnsurePartVars(sync, propertyName, newVal.parts);
			TryRebuildClientLayoutFromParts(propertyName, sync);
		}

		private static void OnLayoutPartChanged(string propertyName, int partIndex, string? oldVal, string? newVal)
		{
			var sync = EnsureLayoutSyncVars(propertyName);
			if (sync is null)
				return;

			// Any index is stored, even one past the current part count; the rebuild reads only
			// indices 0 to meta.parts - 1.
			sync.PartValues[partIndex] = newVal ?? string.Empty;
			TryRebuildClientLayoutFromParts(propertyName, sync);
		}

		private static void TryRebuildClientLayoutFromParts(string propertyName, LayoutSyncVars sync)
		{
			// Host already has full dto; rebuild only applies on client-only.
			if (!IsClientOnly())
				return;
			if (sync.Meta is null)
				return;

			var meta = sync.LatestMeta;
			if (meta is null)
				return;
			if (meta.v != LayoutVersion)
				return;
			if (meta.parts <= 0)
				return;
			if (meta.seq == 0)
				return;
			// A sequence is applied at most once.
			if (sync.LastAppliedSeq == meta.seq)
				return;

			// We need all parts for this seq.
			for (int i = 0; i < meta.parts; i++)
			{
				if (!sync.PartValues.TryGetValue(i, out var pv) || pv is null)
					return;
			}

			try
			{
				// Uses the announced length as the capacity hint when one is given.
				var sb = new StringBuilder(meta.len > 0 ? meta.len : 256);
				for (int i = 0; i < meta.parts; i++)
				{
					sb.Append(sync.PartValues[i]);
				}

				var json = sb.ToString();

				// Optional integrity check (host provides len/hash)
				if (meta.len > 0 && json.Length != meta.len)
				{
					if (MoreWorkersPreferences.EnableCoopNetLoggingEffective)
						CoopNetLog.Warning("SyncVar", $"rebuild length mismatch property='{propertyName}' got={json.Length} expected={meta.len}");
					return;
				}

				var hash = StableHash32(json);
				// A meta hash of 0 turns the hash check off.
				if (meta.hash != 0 && hash != meta.hash)
				{
					if (MoreWorkersPreferences.EnableCoopNetLoggingEffective)
						CoopNetLog.Warning("SyncVar", $"rebuild hash mismatch property='{propertyName}' got={hash} expected={meta.hash}");
					return;
				}

				LayoutDto? dto = null;
				try { dto = JsonConvert.DeserializeObject<LayoutDto>(json); }
				catch { dto = null; }

				if (dto is null)
					return;
				// Accepts DTO versions 1 through LayoutVersion only.
				if (dto.v <= 0 || dto.v > LayoutVersion)
					return;

				// Cached before applying, so instances that load later receive it too.
				_latestLayouts[propertyName] = dto;
				// Set only after every check and the decode succeed. Earlier returns leave it
				// unchanged, so a later part change can retry the same sequence.
				sync.LastAppliedSeq = meta.seq;

				if (MoreWorkersPreferences.EnableCoopNetLoggingEffective)
				{
					int idleCount = dto.idle?.Count ?? 0;
					CoopNetLog.Msg("Layout", $"rebuilt property='{propertyName}' cap={dto.cap} idle={idleCount} seq={meta.seq}");
				}

				// If instances are already loaded, apply immediately.
				TryApplyLayoutsToLoadedInstances(propertyName);

				// Also refresh any authoring overlay markers (visual only).
				TryRefreshClientMarkersForProperty(propertyName);

				// Schedule one extra refresh shortly after.
				try { _delayedMarkerRedrawDue[propertyName] = Time.time + DelayedMarkerRedrawSeconds; } catch { }
			}
			catch (Exception ex)
			{
				CoopNetLog.ExceptionOnce("MoreWorkersNet.TryRebuildClientLayoutFromParts:" + propertyName, ex, tag: "SyncVar", context: "rebuild failed");
			}
		}

		// Lobby key strings must avoid spaces and be filesystem-safe-ish.
		private static string BuildLayoutSyncKey(string propertyName)
		{
			// Keeps letters and digits, turns '_', '-' and space into '_', and drops every other
			// char, up to 64 output chars. For example, " Shop A-1 " becomes "LayoutV2_Shop_A_1",
			// and an empty result becomes "Unknown".
			string trimmed = (propertyName ?? string.Empty).Trim();
			if (trimmed.Length == 0) trimmed = "Unknown";

			var chars = new char[Math.Min(64, trimmed.Length)];
			int n = 0;
			for (int i = 0; i < trimmed.Length && n < chars.Length; i++)
			{
				char ch = trimmed[i];
				if ((ch >= 'a' && ch <= 'z') || (ch >= 'A' && ch <= 'Z') || (ch >= '0' && ch <= '9'))
				{
					chars[n++] = ch;
				}
				else if (ch == '_' || ch == '-' || ch == ' ')
				{
					chars[n++] = '_';
				}
			}
			var safe = n > 0 ? new string(chars, 0, n) : "Unknown";
			return $"LayoutV{LayoutVersion}_{safe}";
		}

		/// <summary>
		/// Greedy chunking by estimated escaped length: each char counts 1, quote, backslash,
		/// newline, CR and tab count 1 more, and 2 is added for surrounding quotes. For example,
		/// 300 plain chars give a 248-char chunk (248 + 2 = 250) and then a 52-char chunk.
		/// </summary>
		private static List<string> SplitJsonForLobbyString(string? json)
		{
			var parts = new List<string>();
			if (string.IsNullOrEmpty(json)) return parts;

			// Simple char-based chunking.
			int idx = 0;
			while (idx < json.Length)
			{
				int end = idx;
				int extra = 0;
				int next = idx;
				while (end < json.Length)
				{
					char c = json[end];
					// JSON-escaped length approximation: backslashes for quote/control chars.
					if (c == '"' || c == '\\' || c == '\n' || c == '\r' || c == '\t') extra += 1;
					// extra is counted before the test, so a character whose escape would overflow
					// the limit starts the next chunk.
					if ((end - idx) + 1 + extra + 2 > MaxLobbyValueChars)
						break;
					next = end + 1;
					end++;
				}
				// Guarantees progress by emitting at least one character per chunk even if none
				// fits.
				if (next <= idx) next = Math.Min(idx + 1, json.Length);
				parts.Add(json.Substring(idx, next - idx));
				idx = next;
			}
			return parts;
		}

		private static void TryApplyLayoutsToLoadedInstances(string propertyName)
		{
			try
			{
				var snap = PropertyIndex.Snapshot();
				if (snap is null) return;
				for (int i = 0; i < snap.Length; i++)
				{
					var e = snap[i];
					if (e is null) continue;
					if (!string.Equals(e.Name, propertyName, StringComparison.OrdinalIgnoreCase))
						continue;
					if (e.Instance is not Component c || c == null) continue;
					// Goes through TryApplyCachedLayoutToInstance, so a host returns early and the
					// cached dto is applied to every matching loaded component.
					TryApplyCachedLayoutToInstance(c, c.GetType(), e.Name);
				}
			}
			catch (Exception ex)
			{
				CoopNetLog.ExceptionOnce("MoreWorkersNet.TryApplyLayoutsToLoadedInstances", ex, tag: "Layout", context: "applying cached layouts to loaded instances failed");
			}
		}

		/// <summary>
		/// Short member names keep the JSON, and so the part count, small.
		/// </summary>
		internal sealed class LayoutDto
		{
			public int v { get; set; }
			public int cap { get; set; }
			public List<IdlePointDto>? idle { get; set; }
		}

		internal sealed class IdlePointDto
		{
			/// <summary>
			/// World-space x, y and z, read as three floats; the client skips points with fewer
			/// than three.
			/// </summary>
			public float[]? pos { get; set; }
			public float? yaw { get; set; }
			public bool? m { get; set; } // manual
		}

		/// <summary>
		/// Reads capacity and idle transforms through reflection; any exception is logged and gives
		/// null, which publishes nothing.
		/// </summary>
		private static LayoutDto? BuildLayoutDto(object instance, Type type)
		{
			try
			{
				int cap = GetMemberValue<int>(instance, type, "EmployeeCapacity");
				// Length is 0 unless EmployeeIdlePoints holds a Transform[].
				var idle = GetIdleArray(instance, type, out int len);
				var list = new List<IdlePointDto>(Math.Max(0, len));

				// Use the component transform as fallback anchor.
				var comp = instance as Component;
				var anchor = comp != null ? comp.transform.position : Vector3.zero;

				for (int i = 0; i < len; i++)
				{
					var tr = GetIdleAt(idle, i);
					// Empty slots still produce an entry, at the component position with yaw 0, so
					// indices stay aligned with the host's array.
					var p = tr != null ? tr.position : anchor;
					// Only the Y Euler angle is sent; the client rebuilds rotation from yaw alone.
					float yaw = tr != null ? tr.rotation.eulerAngles.y : 0f;
					bool manual = tr != null && IsManualTransform(tr);

					list.Add(new IdlePointDto
					{
						pos = new[] { p.x, p.y, p.z },
						yaw = yaw,
						m = manual ? true : null
					});
				}

				return new LayoutDto { v = LayoutVersion, cap = cap, idle = list };
			}
			catch (Exception ex)
			{
				CoopNetLog.ExceptionOnce("MoreWorkersNet.BuildLayoutDto", ex, tag: "SyncVar", context: "BuildLayoutDto failed");
				return null;
			}
		}

		/// <summary>
		/// Applies a received layout in three steps: set capacity, resize the idle array to the
		/// dto's count, then set each point's pose and tag. The resulting array is written back
		/// through reflection at the end.
		/// </summary>
		private static void TryApplyLayoutDto(object instance, Type type, string propertyName, LayoutDto dto)
		{
			try
			{
				if (dto.idle is null) return;
				var comp = instance as Component;
				if (comp == null) return;

				int desired = dto.idle.Count;
				if (desired < 0) return;

				// 1) Ensure capacity field matches host.
				try { SetMemberValue(instance, type, "EmployeeCapacity", dto.cap); } catch { }

				// 2) Resize the idle array once.
				var current = GetIdleArray(instance, type, out int currentLen) as Transform[] ?? Array.Empty<Transform>();
				if (currentLen < 0) currentLen = 0;

				if (currentLen < desired)
				{
					for (int i = currentLen; i < desired; i++)
					{
						bool manual = false;
						try { manual = dto.idle[i]?.m == true; } catch { }
						// New points are parented under the component and named with a manual or
						// net tag, then appended one at a time.
						var created = CreateIdleTransform(comp.transform, i, manual);
						current = AppendIdle(current, created);
					}
					currentLen = desired;
				}
				else if (currentLen > desired)
				{
					// Destroy only our objects.
					for (int i = desired; i < currentLen; i++)
					{
						var tr = GetIdleAt(current, i);
						if (tr == null) continue;
						try
						{
							var go = tr.gameObject;
							var name = go != null ? go.name : string.Empty;
							// Only surplus objects whose names carry the MW_NET or MW_MANUAL tags
							// are destroyed; other surplus transforms are only dropped from the
							// array.
							if (!string.IsNullOrEmpty(name) && (name.Contains("MW_NET") || name.Contains("MW_MANUAL")))
								UnityEngine.Object.Destroy(go!);
						}
						catch { }
					}
					// Copies the first desired entries into a new, shorter array.
					current = TakeIdle(current, desired);
					currentLen = desired;
				}

				// 3) Apply transform pose + tags.
				for (int i = 0; i < desired; i++)
				{
					var point = dto.idle[i];
					// Malformed entries are skipped, leaving that slot's transform where it was.
					if (point?.pos is null || point.pos.Length < 3) continue;

					var t = GetIdleAt(current, i);
					// A null slot gets a freshly created transform stored at the same index.
					if (t == null)
					{
						t = CreateIdleTransform(comp.transform, i, point.m == true);
						current = SetIdleAt(current, i, t);
					}
					else
					{
						// Keep tag aligned for visualization (name includes "manual" or not).
						try
						{
							var go = t.gameObject;
							string name = go != null ? go.name : string.Empty;
							if (!string.IsNullOrWhiteSpace(name))
							{
								// Only tagged objects are renamed; untagged transforms keep their
								// names.
								if (name.Contains("MW_NET") || name.Contains("MW_MANUAL"))
								{
									bool wantManual = point.m == true;
									bool isManual = name.Contains("MW_MANUAL");
									if (wantManual != isManual && go != null)
									{
										go.name = wantManual
											? $"EmployeeIdlePoint_{i} (MW_MANUAL)"
											: $"EmployeeIdlePoint_{i} (MW_NET)";
									}
								}
							}
						}
						catch { }
					}

					// Position is applied in world space. Rotation is replaced only when a yaw is
					// present, and as pure yaw.
					t.position = new Vector3(point.pos[0], point.pos[1], point.pos[2]);
					if (point.yaw.HasValue)
						t.rotation = Quaternion.Euler(0f, point.yaw.Value, 0f);
				}

				// Written back even when only positions changed, since resizing may have produced
				// a new array object.
				SetIdleArray(instance, type, current);
			}
			catch (Exception ex)
			{
				CoopNetLog.ExceptionOnce("MoreWorkersNet.TryApplyLayoutDto", ex, tag: "Layout", context: "TryApplyLayoutDto failed");
			}
		}

		/// <summary>
		/// Parented with worldPositionStays false; the caller sets the world pose afterwards.
		/// </summary>
		private static Transform CreateIdleTransform(Transform parent, int index, bool manual)
		{
			var go = new GameObject($"EmployeeIdlePoint_{index} ({(manual ? "MW_MANUAL" : "MW_NET")})");
			var t = go.transform;
			t.SetParent(parent, false);
			return t;
		}

		private static bool IsManualTransform(Transform tr)
		{
			try
			{
				var go = tr.gameObject;
				var name = go != null ? go.name : string.Empty;
				return !string.IsNullOrEmpty(name) && name.Contains("MW_MANUAL");
			}
			catch { return false; }
		}

		/// <summary>
		/// Allocates a new array one longer on every call and copies the old entries.
		/// </summary>
		private static Transform[] AppendIdle(Transform[] idle, Transform tr)
		{
			var arr = new Transform[idle.Length + 1];
			Array.Copy(idle, arr, idle.Length);
			arr[idle.Length] = tr;
			return arr;
		}

		/// <summary>
		/// Truncates, or pads with nulls when len is larger than the source.
		/// </summary>
		private static Transform[] TakeIdle(Transform[] idle, int len)
		{
			var arr = new Transform[len];
			Array.Copy(idle, arr, Math.Min(len, idle.Length));
			return arr;
		}

		/// <summary>
		/// Changes the given array in place and returns that same array.
		/// </summary>
		private static Transform[] SetIdleAt(Transform[] idle, int index, Transform tr)
		{
			idle[index] = tr;
			return idle;
		}

		// Accessors to vanilla idle lists. Returns the array object, and its length.
		private static object? GetIdleArray(object instance, Type type, out int len)
		{
			len = 0;
			try
			{
				var bf = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
				var p = type.GetProperty("EmployeeIdlePoints", bf);
				object? val = p != null ? p.GetValue(instance, null) : null;
				if (p == null)
				{
					var f = type.GetField("EmployeeIdlePoints", bf);
					if (f != null) val = f.GetValue(instance);
				}
				var arr = val as Transform[];
				len = arr != null ? arr.Length : 0;
				return val;
			}
			catch { return null; }
		}

		/// <summary>
		/// Same lookup order as GetIdleArray; nothing is written when neither member exists.
		/// </summary>
		private static void SetIdleArray(object instance, Type type, object idle)
		{
			var bf = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
			var p = type.GetProperty("EmployeeIdlePoints", bf);
			if (p != null) { p.SetValue(instance, idle, null); return; }
			var f = type.GetField("EmployeeIdlePoints", bf);
			if (f != null) { f.SetValue(instance, idle); }
		}

		private static Transform? GetIdleAt(object? idle, int index)
		{
			try
			{
				if (idle is not Transform[] arr) return null;
				// The unsigned cast rejects negative indices and indices past the end in one
				// comparison.
				if ((uint)index >= (uint)arr.Length) return null;
				return arr[index];
			}
			catch { return null; }
		}

		/// <summary>
		/// Property first, then field. A non-string value is turned into text with ToString, and a
		/// missing member or any exception gives null.
		/// </summary>
		private static string? GetPropertyName(Component c, Type type)
		{
			try
			{
				var bf = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
				object? val = null;
				var p = type.GetProperty("PropertyName", bf);
				if (p != null) val = p.GetValue(c, null);
				else
				{
					var f = type.GetField("PropertyName", bf);
					if (f != null) val = f.GetValue(c);
				}
				return val as string ?? val?.ToString();
			}
			catch { return null; }
		}

		/// <summary>
		/// Lazily yields components that have both PropertyName and EmployeeIdlePoints members,
		/// whatever their type. FindObjectsOfType(true) also includes inactive objects.
		/// </summary>
		private static IEnumerable<Component> EnumerateLivePropertyLikeComponents()
		{
			// Scan all Components in loaded scenes.
			// This may be expensive, but changes are rare.
			var all = UnityEngine.Object.FindObjectsOfType<Transform>(true);
			for (int i = 0; i < all.Length; i++)
			{
				var tr = all[i];
				if (tr == null) continue;
				Component[] comps;
				try { comps = tr.GetComponents<Component>(); }
				catch { continue; }
				for (int k = 0; k < comps.Length; k++)
				{
					var c = comps[k];
					if (c == null) continue;
					var t = c.GetType();
					var hasPropertyName = t.GetProperty("PropertyName", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic) != null ||
					          t.GetField("PropertyName", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic) != null;
					if (!hasPropertyName) continue;
					var hasIdle = t.GetProperty("EmployeeIdlePoints", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic) != null ||
					              t.GetField("EmployeeIdlePoints", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic) != null;
					if (!hasIdle) continue;
					yield return c;
				}
			}
		}

		/// <summary>
		/// True on a host as well, since a host is both server and client.
		/// </summary>
		private static bool IsServer()
		{
			try
			{
				var nm = InstanceFinder.NetworkManager;
				return nm != null && nm.IsServer;
			}
			catch { return false; }
		}

		/// <summary>
		/// True only for a client that is not also the server, which excludes the host.
		/// </summary>
		private static bool IsClientOnly()
		{
			try
			{
				var nm = InstanceFinder.NetworkManager;
				return nm != null && nm.IsClient && !nm.IsServer;
			}
			catch { return false; }
		}

		/// <summary>
		/// Property first, then field. A missing member or a null value gives default(T), which is
		/// 0 for int; anything else is converted with Convert.ChangeType.
		/// </summary>
		private static T GetMemberValue<T>(object instance, Type type, string name)
		{
			var bf = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
			object? val = null;
			var p = type.GetProperty(name, bf);
			if (p != null) val = p.GetValue(instance, null);
			else
			{
				var f = type.GetField(name, bf);
				if (f != null) val = f.GetValue(instance);
			}

			if (val == null) return default!;
			return (T)Convert.ChangeType(val, typeof(T));
		}

		/// <summary>
		/// Property first, then field; nothing happens when neither exists.
		/// </summary>
		private static void SetMemberValue(object instance, Type type, string name, object value)
		{
			var bf = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
			var p = type.GetProperty(name, bf);
			if (p != null) { p.SetValue(instance, value, null); return; }
			var f = type.GetField(name, bf);
			if (f != null) { f.SetValue(instance, value); }
		}
	}
}
