// Replacement for SteamNetworkLib: a Steam lobby client with host-owned sync vars, written from
// the mod's calls. Values are JSON (Newtonsoft.Json) in the lobby's key/value data under
// KeyPrefix + key; only the lobby owner's writes take effect. The lobby is the file-backed one of
// the Steam stand-in (Steamworks.cs). Settings: MW_STEAM_LOBBY_FILE (lobby file; unset = no
// lobby), MW_STEAM_ROLE (host|client), MW_STEAM_USER_ID (local Steam id).
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using SteamNetworkLib.Core;
using SteamNetworkLib.Models;
using SteamNetworkLib.Sync;
#if IL2CPP
using Il2CppSteamworks;
#else
using Steamworks;
#endif

namespace SteamNetworkLib.Core
{
    // Channel routing for P2P messages. The lobby stand-in carries no P2P messages, so the rules
    // are only checked.
    public sealed class NetworkRules
    {
        public int MinReceiveChannel { get; set; }
        public int MaxReceiveChannel { get; set; } = int.MaxValue;
        public Func<object, (int Channel, EP2PSend SendType)> MessagePolicy { get; set; }
    }
}

namespace SteamNetworkLib.Models
{
    public sealed class LobbyInfo
    {
        public CSteamID LobbyId { get; set; }
        public CSteamID OwnerId { get; set; }
    }
}

namespace SteamNetworkLib.Sync
{
    public sealed class NetworkSyncOptions
    {
        public string KeyPrefix { get; set; } = "";
        public bool WarnOnIgnoredWrites { get; set; }
    }

    internal interface ISyncVar
    {
        void Poll();
    }

    public sealed class HostSyncVar<T> : ISyncVar
    {
        private readonly SteamNetworkClient _client;
        private readonly string _key;
        private readonly T _default;
        private readonly NetworkSyncOptions _options;
        private readonly Func<T, bool> _validator;
        private string _seen;

        internal HostSyncVar(SteamNetworkClient client, string key, T defaultValue, NetworkSyncOptions options, Func<T, bool> validator)
        {
            _client = client;
            _key = key;
            _default = defaultValue;
            _options = options;
            _validator = validator;
            _seen = client.GetData(key);
        }

        public event Action<T, T> OnValueChanged;
        public event Action<Exception> OnSyncError;
        public event Action<T> OnWriteIgnored;

        // Reads what the lobby holds (the default when the key is absent or unreadable); writes
        // take effect only for the lobby owner.
        public T Value
        {
            get
            {
                string raw = _client.GetData(_key);
                try { return raw == null ? _default : JsonConvert.DeserializeObject<T>(raw); }
                catch (Exception) { return _default; }
            }
            set
            {
                if (!_client.IsHost)
                {
                    if (_options.WarnOnIgnoredWrites)
                        Console.WriteLine("[SteamNetworkLib] [Warning] ignored write to '" + _key + "': only the lobby owner writes host sync vars");
                    OnWriteIgnored?.Invoke(value);
                    return;
                }
                try
                {
                    if (_validator != null && !_validator(value))
                        throw new ArgumentException("value rejected by validator for '" + _key + "'");
                    string text = JsonConvert.SerializeObject(value);
                    string before = _client.GetData(_key);
                    if (text == before) return;
                    T old = Value;
                    _client.SetData(_key, text);
                    _seen = text;
                    OnValueChanged?.Invoke(old, value);
                }
                catch (Exception ex) { RaiseError(ex); }
            }
        }

        // Called after the lobby data was re-read: reports a stored text that changed since last seen.
        void ISyncVar.Poll()
        {
            string raw = _client.GetData(_key);
            if (raw == _seen) return;
            string previous = _seen;
            _seen = raw;
            T old = _default, now;
            try { if (previous != null) old = JsonConvert.DeserializeObject<T>(previous); } catch (Exception) { }
            try { now = raw == null ? _default : JsonConvert.DeserializeObject<T>(raw); }
            catch (Exception ex) { RaiseError(ex); return; }
            try { OnValueChanged?.Invoke(old, now); }
            catch (Exception ex) { RaiseError(ex); }
        }

        private void RaiseError(Exception ex)
        {
            try { OnSyncError?.Invoke(ex); }
            catch (Exception inner) { Console.WriteLine("[SteamNetworkLib] [Error] " + inner); }
        }
    }
}

namespace SteamNetworkLib
{
    public class SteamNetworkClient
    {
        private readonly List<ISyncVar> _vars = new List<ISyncVar>();
        private bool _initialized;
        private ulong _localId;
        private bool _host;
        private string _lobbyFile;
        private SteamLobby _lobby;

        public SteamNetworkClient() : this(new NetworkRules()) { }

        public SteamNetworkClient(NetworkRules rules)
        {
            if (rules == null) throw new ArgumentNullException(nameof(rules));
            if (rules.MinReceiveChannel < 0 || rules.MinReceiveChannel > rules.MaxReceiveChannel)
                throw new ArgumentException("receive channel range is empty");
        }

        public LobbyInfo CurrentLobby => _lobby == null ? null : new LobbyInfo { LobbyId = _lobby.LobbyId, OwnerId = _lobby.OwnerId };
        public bool IsInLobby => _lobby != null;
        public bool IsHost => _lobby != null && _lobby.OwnerId.m_SteamID == _localId;

        // Reads the settings and joins the lobby when one is named (a client whose host has not
        // created it yet joins later, from ProcessIncomingMessages).
        public bool Initialize()
        {
            string role = Environment.GetEnvironmentVariable("MW_STEAM_ROLE");
            _host = string.Equals(role, "host", StringComparison.OrdinalIgnoreCase);
            string id = Environment.GetEnvironmentVariable("MW_STEAM_USER_ID");
            if (string.IsNullOrEmpty(id)) _localId = _host ? 76561198000000001UL : 76561198000000002UL;
            else if (!ulong.TryParse(id, out _localId) || _localId == 0)
                throw new InvalidOperationException("MW_STEAM_USER_ID is not a Steam id: " + id);
            _lobbyFile = Environment.GetEnvironmentVariable("MW_STEAM_LOBBY_FILE");
            _initialized = true;
            TryJoin();
            return true;
        }

        public void ProcessIncomingMessages()
        {
            EnsureInitialized();
            if (_lobby == null)
            {
                if (!TryJoin()) return;
            }
            else if (!_lobby.Refresh()) return;
            foreach (var v in _vars.ToArray()) v.Poll();
        }

        public HostSyncVar<T> CreateHostSyncVar<T>(string key, T defaultValue, NetworkSyncOptions options = null, Func<T, bool> validator = null)
        {
            EnsureInitialized();
            if (string.IsNullOrEmpty(key)) throw new ArgumentException("sync var key is empty", nameof(key));
            options ??= new NetworkSyncOptions();
            var v = new HostSyncVar<T>(this, (options.KeyPrefix ?? "") + key, defaultValue, options, validator);
            _vars.Add(v);
            return v;
        }

        internal string GetData(string key) => _lobby != null && _lobby.Data.TryGetValue(key, out var v) ? v : null;

        internal void SetData(string key, string value)
        {
            if (_lobby == null) throw new InvalidOperationException("not in a lobby");
            _lobby.SetData(key, value);
        }

        private bool TryJoin()
        {
            if (string.IsNullOrEmpty(_lobbyFile)) return false;
            _lobby = SteamLobby.Join(_lobbyFile, _localId, _host);
            return _lobby != null;
        }

        private void EnsureInitialized()
        {
            if (!_initialized) throw new InvalidOperationException("SteamNetworkClient is not initialized");
        }
    }
}
