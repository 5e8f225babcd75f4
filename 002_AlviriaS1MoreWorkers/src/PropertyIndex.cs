/*
 * Keeps an in-memory list of property entries, each with an anchor position and optional idle
 * points, plus two index maps: one by id and one by first name. It answers nearest, by-name and
 * snapshot queries over that list. Every public call first prunes entries whose Unity Component
 * has been destroyed, and the maps are rebuilt whenever list positions shift, so stored indexes
 * point into the current list.
 */
using UnityEngine;

namespace Alviria.S1.MoreWorkers
{
    internal static class PropertyIndex
    {
        /// <summary>
        /// One registered property; Instance may be a Component, another object, or null.
        /// </summary>
        internal class Entry
        {
            public string Name = string.Empty;
            public Vector3 Anchor;
            public object Instance;
            /// <summary>
            /// Zero means the entry has no id; it is left out of the id map and is never matched
            /// for an update.
            /// </summary>
            public int Id;
            public Vector3[] IdlePoints;
        }

        private static readonly System.Collections.Generic.List<Entry> _entries = new System.Collections.Generic.List<Entry>();
        /// <summary>
        /// Maps an id to its current position in _entries.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<int, int> _byId = new System.Collections.Generic.Dictionary<int, int>();
        /// <summary>
        /// Maps a name, ignoring case, to the earliest entry with that name.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, int> _firstByName = new System.Collections.Generic.Dictionary<string, int>(System.StringComparer.OrdinalIgnoreCase);

        internal static void Clear()
        {
            _entries.Clear();
            _byId.Clear();
            _firstByName.Clear();
        }

        /// <summary>
        /// The id comes from Unity's instance id for Components and from GetHashCode otherwise. A
        /// null instance throws inside the try and ends up with id 0, so it is always appended as a
        /// new entry.
        /// </summary>
        internal static void Register(object instance, string name, Vector3 anchor, Vector3[] points = null)
        {
            PruneDestroyedEntries();

            int id = 0;
            try
            {
                if (instance is Component comp)
                {
                    id = comp.GetInstanceID();
                }
                else
                {
                    id = instance.GetHashCode();
                }
            }
            catch
            {
                id = instance != null ? instance.GetHashCode() : 0;
            }

            // A known id updates the entry in place; the lookups are rebuilt because the name may
            // have changed.
            if (id != 0 && _byId.TryGetValue(id, out int existingIndex))
            {
                var entry = _entries[existingIndex];
                entry.Name = name;
                entry.Anchor = anchor;
                entry.Instance = instance;
                // Null or empty points keep the entry's existing idle points.
                if (points != null && points.Length > 0)
                    entry.IdlePoints = points;

                RebuildLookups();
                return;
            }

            var newEntry = new Entry
            {
                Instance = instance,
                Name = name,
                Anchor = anchor,
                Id = id,
                IdlePoints = (points != null && points.Length > 0) ? points : null
            };

            int index = _entries.Count;
            _entries.Add(newEntry);

            if (id != 0)
                _byId[id] = index;

            // For a repeated name, GetByName's exact lookup keeps returning the earliest entry.
            if (!_firstByName.ContainsKey(name))
                _firstByName[name] = index;
        }

        /// <summary>
        /// Prefers the nearest entry whose flattened direction lies inside the cone around the
        /// flattened forward, meaning its dot must exceed coneDot; otherwise it returns the nearest
        /// entry overall. When forward is zero or points straight up, every dot is 0, so the
        /// default 0.35 rejects all entries and the fallback is used.
        /// </summary>
        internal static Entry GetNearest(Vector3 refPos, Vector3 refForward, float coneDot = 0.35f)
        {
            PruneDestroyedEntries();

            if (_entries.Count == 0)
                return null;

            Vector3 fwd = refForward;
            fwd.y = 0.0f;
            if (fwd.sqrMagnitude > 1e-6f)
                fwd.Normalize();

            Entry best = null;
            float bestDist = float.MaxValue;
            float bestDot = -1.0f;

            Entry fallback = null;
            float fallbackDist = float.MaxValue;

            for (int i = 0; i < _entries.Count; i++)
            {
                Entry entry = _entries[i];
                Vector3 toProp = entry.Anchor - refPos;
                float dist = toProp.magnitude;
                // An entry within 0.0001 of refPos is skipped entirely, even as the fallback; if
                // every entry is that close, the result is null.
                if (dist <= 0.0001f)
                    continue;

                // Height is dropped after normalizing, so an anchor straight above gives a zero
                // direction and a dot of 0.
                Vector3 dir = toProp / dist;
                dir.y = 0.0f;
                if (dir.sqrMagnitude > 1e-6f)
                    dir.Normalize();

                float dot = Vector3.Dot(dir, fwd);

                if (dist < fallbackDist)
                {
                    fallback = entry;
                    fallbackDist = dist;
                }

                if (dot <= coneDot)
                    continue;

                // Near-equal distances are settled in favor of the entry more directly ahead.
                if (best == null || dist < bestDist ||
                    (Mathf.Approximately(dist, bestDist) && dot > bestDot))
                {
                    best = entry;
                    bestDist = dist;
                    bestDot = dot;
                }
            }

            return best ?? fallback;
        }

        /// <summary>
        /// Tries an exact, case-insensitive name match first, then the first entry whose name
        /// contains the trimmed text; for example, "manor" finds "Hyland Manor".
        /// </summary>
        internal static Entry GetByName(string name)
        {
            PruneDestroyedEntries();

            if (string.IsNullOrWhiteSpace(name))
                return null;

            if (_firstByName.TryGetValue(name, out int index))
                return _entries[index];

            string normalized = name.Trim();
            for (int i = 0; i < _entries.Count; i++)
            {
                if (_entries[i].Name.IndexOf(normalized, System.StringComparison.OrdinalIgnoreCase) >= 0)
                    return _entries[i];
            }

            return null;
        }

        /// <summary>
        /// Returns a new array, but it holds the same Entry objects, so changes made to them affect
        /// the index.
        /// </summary>
        internal static Entry[] Snapshot()
        {
            PruneDestroyedEntries();
            return _entries.ToArray();
        }

        /// <summary>
        /// Unity's overloaded == makes a destroyed Component compare equal to null; non-Component
        /// instances are never pruned. The loop runs backward so RemoveAt does not skip entries.
        /// </summary>
        private static void PruneDestroyedEntries()
        {
            bool changed = false;

            for (int i = _entries.Count - 1; i >= 0; i--)
            {
                var inst = _entries[i].Instance;
                bool destroyed = inst is Component comp && comp == null;

                if (!destroyed)
                    continue;

                _entries.RemoveAt(i);
                changed = true;
            }

            if (changed)
                RebuildLookups();
        }

        /// <summary>
        /// Follows the same rules as Register: one position per id, and the earliest position per
        /// name.
        /// </summary>
        private static void RebuildLookups()
        {
            _byId.Clear();
            _firstByName.Clear();

            for (int i = 0; i < _entries.Count; i++)
            {
                var entry = _entries[i];
                if (entry.Id != 0)
                    _byId[entry.Id] = i;

                if (!_firstByName.ContainsKey(entry.Name))
                    _firstByName[entry.Name] = i;
            }
        }
    }
}
