/*
 * Keeps two kinds of data per property, read from a JSON file in the MelonLoader user data folder:
 * manually placed world-space idle points, and index-keyed overrides for path-discovered points.
 * The read and edit methods call TryLoad first. TryLoad parses the file again only when its write
 * time is newer than the last load or the point cache is empty, then swaps in all three caches at
 * once. Edits change the cached lists and call SaveAll, which rebuilds the whole document from the
 * union of the caches, writes it through a temporary file and reloads from disk. After a
 * successful load, property keys match case-insensitively.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.IO;
using MelonLoader;
using MelonLoader.Utils;
using Newtonsoft.Json;
using UnityEngine;

namespace Alviria.S1.MoreWorkers;

internal static class ManualIdlePoints
{
    /// <summary>
    /// Null until SetPath or the first load or save, which fall back to UserData/More
    /// Workers/points.json.
    /// </summary>
    private static string? _path;
    /// <summary>
    /// Starts with the default case-sensitive comparer; the first successful load replaces it with
    /// a case-insensitive dictionary.
    /// </summary>
    private static Dictionary<string, List<IdlePointWorld>> _cache =
        new Dictionary<string, List<IdlePointWorld>>();
    private static Dictionary<string, List<ExistingOverrideModel>> _existingOverrides =
        new Dictionary<string, List<ExistingOverrideModel>>(StringComparer.OrdinalIgnoreCase);
    /// <summary>Points of properties in another coordinate space, kept as read so a save writes them back.</summary>
    private static Dictionary<string, PropertyPoints> _otherSpacePoints =
        new Dictionary<string, PropertyPoints>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// UTC write time of the file at the last successful load; the default value forces the next
    /// TryLoad to parse.
    /// </summary>
    private static DateTime _lastWrite;

    /// <summary>
    /// Does not load anything. If the new file is not newer than _lastWrite and points are cached,
    /// TryLoad keeps the old data, so call Reload to force a read.
    /// </summary>
    public static void SetPath(string path)
    {
        _path = path;
    }

    /// <summary>
    /// Clearing first means a missing or unreadable file leaves every cache empty rather than
    /// holding stale data.
    /// </summary>
    public static void Reload()
    {
        _cache.Clear();
        _existingOverrides.Clear();
        _otherSpacePoints.Clear();
        _lastWrite = default;
        TryLoad();
    }

    private static void TryLoad()
    {
        if (string.IsNullOrWhiteSpace(_path))
        {
            _path = Path.Combine(MelonEnvironment.UserDataDirectory, "More Workers", "points.json");
        }

        try
        {
            string path = _path!;
            if (!File.Exists(path))
            {
                return;
            }

            FileInfo info = new FileInfo(path);
            // The cache-count test means that a file with no valid world points, for example one
            // holding only overrides, is parsed again on every call.
            if (info.LastWriteTimeUtc <= _lastWrite && _cache.Count > 0)
            {
                return;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(path)!);

            string json = File.ReadAllText(path);
            Dictionary<string, PropertyPoints>? doc =
                JsonConvert.DeserializeObject<Dictionary<string, PropertyPoints>>(json);
            if (doc == null)
            {
                return;
            }

            Dictionary<string, List<IdlePointWorld>> cache =
                new Dictionary<string, List<IdlePointWorld>>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, List<ExistingOverrideModel>> existingCache =
                new Dictionary<string, List<ExistingOverrideModel>>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, PropertyPoints> otherSpaceCache =
                new Dictionary<string, PropertyPoints>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, PropertyPoints> entry in doc)
            {
                // Keys are trimmed here, so "Barn " and "barn" collapse to a single entry in the
                // case-insensitive caches.
                string key = entry.Key?.Trim() ?? string.Empty;
                if (string.IsNullOrEmpty(key))
                {
                    continue;
                }

                PropertyPoints? pp = entry.Value;
                // A missing coordsSpace counts as world space. Any other value leaves that
                // property's points unused, kept only to be written back, and still keeps its
                // existing overrides below.
                string coords = (pp?.coordsSpace ?? "world").Trim().ToLowerInvariant();
                if (coords != "world")
                {
                    Log.Warning($"Ignoring '{key}' points with coordsSpace='{pp?.coordsSpace}'. Phase 2/5 supports world-space only.");
                    otherSpaceCache[key] = pp!;
                }

                if (pp?.points != null && pp.points.Count > 0 && coords == "world")
                {
                    List<IdlePointWorld> list = new List<IdlePointWorld>();
                    foreach (PointModel? p in pp.points)
                    {
                        // A position needs at least three numbers and any extra ones are ignored;
                        // for example, [1, 2] drops the point and the rest of the list still
                        // loads.
                        if (p?.pos == null || p.pos.Length < 3)
                        {
                            continue;
                        }

                        Vector3 pos = new Vector3(p.pos[0], p.pos[1], p.pos[2]);
                        // Only rotation about the vertical axis is supported. A missing yaw gives
                        // identity, which SaveAll writes back as yaw 0.
                        Quaternion rot = p.yaw.HasValue
                            ? Quaternion.Euler(0f, p.yaw.Value, 0f)
                            : Quaternion.identity;

                        list.Add(new IdlePointWorld { Position = pos, Rotation = rot, Note = p.note });
                    }
                    // A property whose points were all invalid gets no entry, so GetForProperty
                    // returns null for it.
                    if (list.Count > 0)
                    {
                        cache[key] = list;
                    }
                }

                if (pp?.existing != null && pp.existing.Count > 0)
                {
                    // Shallow copy list; entries are plain data holders.
                    existingCache[key] = new List<ExistingOverrideModel>(pp.existing);
                }
            }

            // The caches are replaced together, and only after the whole document has parsed.
            _cache = cache;
            _existingOverrides = existingCache;
            _otherSpacePoints = otherSpaceCache;
            _lastWrite = info.LastWriteTimeUtc;
        }
        catch (Exception ex)
        {
            // The previous caches and _lastWrite stay as they were, so the next call tries the
            // file again.
            Log.Warning($"Failed to load manual idle points: {ex.Message}");
        }
    }

    /// <summary>
    /// Returns the cached list itself, so a caller's changes reach the next save. Because every
    /// save ends in Reload, a list held across a save no longer belongs to the cache.
    /// </summary>
    public static List<IdlePointWorld>? GetForProperty(string? propertyName)
    {
        TryLoad();
        if (string.IsNullOrWhiteSpace(propertyName))
        {
            return null;
        }

        // The lookup key is not trimmed, unlike keys in the file, so " Barn" finds nothing.
        if (_cache.TryGetValue(propertyName!, out List<IdlePointWorld>? list)) return list;
        return null;
    }

    /// <summary>
    /// Per-index overrides for PATH-DISCOVERED points.
    ///
    /// Returns null when nothing is authored. Caller should treat each entry's
    /// nullable fields as "no override" for that field.
    /// </summary>
    public static List<ExistingOverrideModel>? GetExistingOverrides(string? propertyName)
    {
        TryLoad();
        if (string.IsNullOrWhiteSpace(propertyName))
        {
            return null;
        }

        if (_existingOverrides.TryGetValue(propertyName!, out List<ExistingOverrideModel>? list)) return list;
        return null;
    }

    /// <summary>
    /// Overwrite a single point in the in-memory cache and flush to disk.
    /// Index is the position in the property's point list from the last load.
    /// </summary>
    /// <returns>True when the update succeeded and was persisted.</returns>
    public static bool UpdateManualPoint(string? propertyName, int index, Vector3 position, float yawDegrees)
    {
        // Bad arguments are rejected before TryLoad, so they cause no file access.
        if (string.IsNullOrWhiteSpace(propertyName) || index < 0)
        {
            return false;
        }

        TryLoad();
        if (!_cache.TryGetValue(propertyName!, out List<IdlePointWorld>? list) || list == null)
        {
            return false;
        }

        if (index < 0 || index >= list.Count)
        {
            return false;
        }

        try
        {
            Quaternion rot = Quaternion.Euler(0f, yawDegrees, 0f);
            // IdlePointWorld is a struct, so a list element cannot be changed in place; the whole
            // value is replaced and the old Note is carried over.
            list[index] = new IdlePointWorld { Position = position, Rotation = rot, Note = list[index].Note };
            // If the save fails, the edited point stays in memory and is written by the next
            // successful save.
            return SaveAll();
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Override a PATH-DISCOVERED point by its index in the source path's point list
    /// and persist the overrides to disk.
    /// </summary>
    public static bool UpsertExistingOverride(string? propertyName, int idx, Vector3 position, float yawDegrees)
    {
        if (string.IsNullOrWhiteSpace(propertyName) || idx < 0)
        {
            return false;
        }

        TryLoad();

        // A property with no overrides in the file gets a new list, which SaveAll then writes as a
        // new entry.
        if (!_existingOverrides.TryGetValue(propertyName!, out List<ExistingOverrideModel>? list) || list == null)
        {
            list = new List<ExistingOverrideModel>();
            _existingOverrides[propertyName!] = list;
        }

        ExistingOverrideModel? existing = null;
        // The first entry with the same idx is updated. Null entries and entries with a null idx
        // never match, so they are left alone.
        for (int i = 0; i < list.Count; i++)
        {
            ExistingOverrideModel? e = list[i];
            if (e != null && e.idx == idx)
            {
                existing = e;
                break;
            }
        }

        if (existing == null)
        {
            existing = new ExistingOverrideModel { idx = idx };
            list.Add(existing);
        }

        existing.pos = new float[] { position.x, position.y, position.z };
        existing.yaw = yawDegrees;
        // Only an unset flag becomes true; an explicit false survives moving the override, so a
        // disabled point stays disabled.
        if (!existing.enabled.HasValue)
        {
            existing.enabled = true;
        }

        return SaveAll();
    }

    /// <summary>
    /// The new point has no note. A property not yet in the cache gets a fresh list.
    /// </summary>
    public static bool AppendPoint(string? propertyName, Vector3 position, float yawDegrees)
    {
        if (string.IsNullOrWhiteSpace(propertyName))
        {
            return false;
        }

        TryLoad();
        if (!_cache.TryGetValue(propertyName!, out List<IdlePointWorld>? list) || list == null)
        {
            list = new List<IdlePointWorld>();
            _cache[propertyName!] = list;
        }

        Quaternion rot = Quaternion.Euler(0f, yawDegrees, 0f);
        list.Add(new IdlePointWorld { Position = position, Rotation = rot });

        return SaveAll();
    }

    /// <summary>
    /// Returns false when there is nothing to remove. Removing the final point leaves the property
    /// written with no points, as described on SaveAll.
    /// </summary>
    public static bool PopLast(string? propertyName)
    {
        if (string.IsNullOrWhiteSpace(propertyName))
        {
            return false;
        }

        TryLoad();
        if (_cache.TryGetValue(propertyName!, out List<IdlePointWorld>? list) && list != null && list.Count > 0)
        {
            try
            {
                list.RemoveAt(list.Count - 1);
            }
            catch
            {
                return false;
            }

            return SaveAll();
        }

        return false;
    }

    /// <summary>
    /// Writes the union of the caches. A property ends up as an entry with coordsSpace "world"
    /// even when it has neither points nor overrides, unless its points were read in another
    /// coordinate space and none were added in world space since.
    /// </summary>
    private static bool SaveAll()
    {
        try
        {
            if (string.IsNullOrWhiteSpace(_path))
            {
                _path = Path.Combine(MelonEnvironment.UserDataDirectory, "More Workers", "points.json");
            }
            string path = _path!;

            // Creates the folder so that the first save succeeds even when nothing has been
            // written yet.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);

            Dictionary<string, PropertyPoints> doc = new Dictionary<string, PropertyPoints>(StringComparer.OrdinalIgnoreCase);

            // Keys come from all three caches, so a property with only overrides, or only points
            // in another space, is still written.
            HashSet<string> keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string k in _cache.Keys) { keys.Add(k); }
            foreach (string k in _existingOverrides.Keys) { keys.Add(k); }
            foreach (string k in _otherSpacePoints.Keys) { keys.Add(k); }

            foreach (string key in keys)
            {
                PropertyPoints propPoints = new PropertyPoints { coordsSpace = "world" };
                // Points from another space are copied back unchanged, and any world points
                // replace them on the next step.
                if (_otherSpacePoints.TryGetValue(key, out PropertyPoints? other))
                {
                    propPoints.coordsSpace = other.coordsSpace;
                    propPoints.points = other.points;
                }

                if (_cache.TryGetValue(key, out List<IdlePointWorld>? pts) && pts != null && pts.Count > 0)
                {
                    propPoints.coordsSpace = "world";
                    propPoints.points = new List<PointModel>(pts.Count);
                    foreach (IdlePointWorld p in pts)
                    {
                        Vector3 pos = p.Position;
                        // eulerAngles.y lies in [0, 360), so a yaw of -90 read from the file is
                        // written back as 270.
                        float yawDeg = p.Rotation.eulerAngles.y;
                        propPoints.points.Add(new PointModel
                        {
                            pos = new float[] { pos.x, pos.y, pos.z },
                            yaw = yawDeg,
                            note = p.Note,
                        });
                    }
                }

                if (_existingOverrides.TryGetValue(key, out List<ExistingOverrideModel>? ovs) && ovs != null && ovs.Count > 0)
                {
                    propPoints.existing = new List<ExistingOverrideModel>(ovs.Count);
                    foreach (ExistingOverrideModel ov in ovs)
                    {
                        // Null entries are dropped, and each override is copied into a new object
                        // for the document.
                        if (ov == null)
                        {
                            continue;
                        }

                        propPoints.existing.Add(new ExistingOverrideModel
                        {
                            idx = ov.idx,
                            pos = ov.pos,
                            yaw = ov.yaw,
                            enabled = ov.enabled,
                        });
                    }
                }

                doc[key] = propPoints;
            }

            string json = JsonConvert.SerializeObject(doc, Formatting.Indented);

            // Writing to a side file first means a failed write leaves the existing points.json
            // untouched.
            string tmp = path + ".tmp";
            File.WriteAllText(tmp, json);

            if (File.Exists(path))
            {
                string bak = path + ".bak";
                // File.Replace moves the temporary file over the target and keeps the previous
                // content as .bak, which is then deleted.
                File.Replace(tmp, path, bak);
                try
                {
                    if (File.Exists(bak))
                    {
                        File.Delete(bak);
                    }
                }
                catch
                {
                    // best-effort cleanup only
                }
            }
            else
            {
                // With no existing file, File.Replace cannot be used, so the temporary file is
                // simply renamed.
                File.Move(tmp, path);
            }

            _lastWrite = new FileInfo(path).LastWriteTimeUtc;
            // Reload clears the caches and parses the file just written, so the caches match disk
            // and in-memory lists are replaced.
            Reload();
            return true;
        }
        catch (Exception ex)
        {
            Log.Warning($"Failed to save idle points: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// The lowercase property names are written as the JSON keys. coordsSpace selects between world
    /// points and points that are only carried through.
    /// </summary>
    internal class PropertyPoints
    {
        public string? coordsSpace { get; set; }

        public List<PointModel>? points { get; set; }
        public List<ExistingOverrideModel>? existing { get; set; }
    }

    /// <summary>
    /// pos holds x, y, z in world units, and yaw holds degrees about the vertical axis.
    /// </summary>
    internal class PointModel
    {
        public float[]? pos { get; set; }

        public float? yaw { get; set; }

        public string? note { get; set; }
    }

    /// <summary>
    /// All fields are nullable, so a field missing from the JSON stays null instead of becoming 0
    /// or false.
    /// </summary>
    internal class ExistingOverrideModel
    {
        public int? idx { get; set; }

        public float[]? pos { get; set; }

        public float? yaw { get; set; }

        public bool? enabled { get; set; }
    }

    /// <summary>
    /// Runtime form of a manual point. The rotation is a full quaternion, but only its yaw survives
    /// a save.
    /// </summary>
    internal struct IdlePointWorld
    {
        public Vector3 Position;
        public Quaternion Rotation;
        public string? Note;
    }
}
