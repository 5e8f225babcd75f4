// Stand-in for Steam (Steamworks; Il2CppSteamworks in the IL2CPP flavour): the id type and send
// enum the mod names, plus the lobby itself. The lobby's owner, id and key/value data live in a
// JSON file named by MW_STEAM_LOBBY_FILE, so processes on this machine share one lobby without any
// network address. Writes hold a lock file and replace the file atomically.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Newtonsoft.Json;

#if IL2CPP
namespace Il2CppSteamworks
#else
namespace Steamworks
#endif
{
    public struct CSteamID : IEquatable<CSteamID>
    {
        public ulong m_SteamID;
        public CSteamID(ulong id) { m_SteamID = id; }
        public bool Equals(CSteamID other) => m_SteamID == other.m_SteamID;
        public override bool Equals(object obj) => obj is CSteamID o && Equals(o);
        public override int GetHashCode() => m_SteamID.GetHashCode();
        public override string ToString() => m_SteamID.ToString();
        public static bool operator ==(CSteamID a, CSteamID b) => a.m_SteamID == b.m_SteamID;
        public static bool operator !=(CSteamID a, CSteamID b) => a.m_SteamID != b.m_SteamID;
    }

    public enum EP2PSend
    {
        k_EP2PSendReliable = 2,
    }

    // One process's view of the shared lobby file; Data is the snapshot last read or written.
    internal sealed class SteamLobby
    {
        private sealed class FileDto
        {
            public ulong LobbyId { get; set; }
            public ulong OwnerId { get; set; }
            public Dictionary<string, string> Data { get; set; } = new Dictionary<string, string>();
        }

        private readonly string _path;
        private string _lastText;
        private FileDto _state;

        private SteamLobby(string path, FileDto state, string text) { _path = path; _state = state; _lastText = text; }

        public CSteamID LobbyId => new CSteamID(_state.LobbyId);
        public CSteamID OwnerId => new CSteamID(_state.OwnerId);
        public IReadOnlyDictionary<string, string> Data => _state.Data;

        // A host takes a new (missing, empty or ownerless) lobby file, or its own from an earlier
        // run, and starts it afresh as owner; otherwise it and any client join the lobby held there.
        // Null while there is no lobby to join.
        public static SteamLobby Join(string path, ulong localId, bool host)
        {
            path = Path.GetFullPath(path);
            if (host)
            {
                using (Lock(path))
                {
                    var cur = Read(path, out _);
                    if (cur == null || cur.OwnerId == 0 || cur.OwnerId == localId)
                        Write(path, new FileDto { LobbyId = 0x0186000000000000UL | PathHash(path), OwnerId = localId });
                }
            }
            var state = Read(path, out string text);
            return state == null || state.OwnerId == 0 ? null : new SteamLobby(path, state, text);
        }

        // Re-reads the file; true when its content changed.
        public bool Refresh()
        {
            var state = Read(_path, out string text);
            if (state == null || text == _lastText) return false;
            _state = state;
            _lastText = text;
            return true;
        }

        public void SetData(string key, string value)
        {
            using (Lock(_path))
            {
                var state = Read(_path, out _) ?? _state;
                state.Data[key] = value;
                _lastText = Write(_path, state);
                _state = state;
            }
        }

        private static FileDto Read(string path, out string text)
        {
            text = null;
            try
            {
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (var r = new StreamReader(fs))
                    text = r.ReadToEnd();
                var dto = JsonConvert.DeserializeObject<FileDto>(text);
                if (dto != null && dto.Data == null) dto.Data = new Dictionary<string, string>();
                return dto;
            }
            catch (Exception) { return null; }
        }

        private static string Write(string path, FileDto state)
        {
            string text = JsonConvert.SerializeObject(state, Formatting.Indented);
            string tmp = path + "." + Environment.ProcessId + ".tmp";
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(tmp, text);
            File.Move(tmp, path, true);
            return text;
        }

        private static IDisposable Lock(string path)
        {
            for (int tries = 0; ; tries++)
            {
                try { return new FileStream(path + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
                catch (IOException) when (tries < 400) { Thread.Sleep(5); }
            }
        }

        private static ulong PathHash(string s)
        {
            uint h = 2166136261;
            foreach (char c in s) h = unchecked((h ^ c) * 16777619);
            return h;
        }
    }
}
