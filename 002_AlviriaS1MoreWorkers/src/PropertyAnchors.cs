/*
 * Builds a list of anchor positions per property name from the built-in defaults plus an optional
 * anchors.json in the mod's UserData folder. Each name is then registered with PropertyIndex,
 * using the average of its points as the anchor and the points themselves as idle points. The name
 * string itself is passed as the registered instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Newtonsoft.Json;

namespace Alviria.S1.MoreWorkers
{
    // Fallback anchors for property location lookup. Authoring lives in
    // UserData/More Workers/anchors.json — entries with the same property
    // name override the built-in Defaults below.
    internal static class PropertyAnchors
    {
        /// <summary>
        /// Errors while reading the file only log a warning; any other failure is swallowed and
        /// registration stops at that point.
        /// </summary>
        public static void RegisterAnchors()
        {
            try
            {
                // Defaults first, then file overrides (case-insensitive name match).
                var merged = new Dictionary<string, List<Vector3>>(Defaults, StringComparer.OrdinalIgnoreCase);

                string dir = Path.Combine(MelonLoader.Utils.MelonEnvironment.UserDataDirectory, "More Workers");
                string file = Path.Combine(dir, "anchors.json");
                if (File.Exists(file))
                {
                    try
                    {
                        // Expected shape: an object keyed by property name, where each value holds
                        // "anchors" as an array of [x, y, z] arrays.
                        var dict = JsonConvert.DeserializeObject<Dictionary<string, AnchorModel>>(File.ReadAllText(file));
                        if (dict != null)
                        {
                            foreach (var kv in dict)
                            {
                                // Keys are trimmed and blank keys are skipped. Because the
                                // dictionary ignores case, an override for "barn" replaces Barn's
                                // points, but the stored key stays "Barn".
                                string key = kv.Key?.Trim() ?? string.Empty;
                                if (string.IsNullOrEmpty(key)) continue;
                                var list = new List<Vector3>();
                                var anchors = kv.Value?.anchors;
                                if (anchors != null)
                                {
                                    foreach (var a in anchors)
                                    {
                                        // Points with fewer than three numbers are dropped;
                                        // numbers beyond the third are ignored.
                                        if (a == null || a.Length < 3) continue;
                                        list.Add(new Vector3(a[0], a[1], a[2]));
                                    }
                                }
                                // A name whose points were all dropped does not override its
                                // default.
                                if (list.Count > 0) merged[key] = list;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A malformed file leaves the defaults in place, and they are still
                        // registered below.
                        Log.Warning($"Failed to load anchors.json: {ex.Message}");
                    }
                }

                foreach (var kv in merged)
                {
                    string name = kv.Key;
                    List<Vector3> pts = kv.Value;
                    if (pts == null || pts.Count == 0) continue;

                    // Mean of the points: (0,0,0) and (2,0,4) give an anchor of (1,0,2), and a
                    // single point is its own anchor.
                    Vector3 avg = Vector3.zero;
                    for (int i = 0; i < pts.Count; i++) avg += pts[i];
                    avg /= pts.Count;

                    // A string is not a Component, so PropertyIndex keys it by the string's hash.
                    // Running this again with the same name updates that entry instead of adding a
                    // new one, and these entries are never pruned.
                    PropertyIndex.Register(name, name, avg, pts.ToArray());
                }
            }
            catch { }
        }

        /// <summary>
        /// Built-in single-point anchors, matched without regard to case.
        /// </summary>
        private static readonly Dictionary<string, List<Vector3>> Defaults = new Dictionary<string, List<Vector3>>(StringComparer.OrdinalIgnoreCase)
        {
            { "Bungalow", new List<Vector3> { new Vector3(-168f, -2.29f, 112f) } },
            { "Barn", new List<Vector3> { new Vector3(108f, 1.74f, -5f) } },
            { "Docks Warehouse", new List<Vector3> { new Vector3(-75f, -0.68f, -63f) } },
            { "Storage Unit", new List<Vector3> { new Vector3(-7f, 1.84f, 103f) } },
            { "Sweatshop", new List<Vector3> { new Vector3(-63f, -2.26f, 144f) } },
            { "Hyland Manor", new List<Vector3> { new Vector3(164f, 11.76f, -67f) } },
            { "Motel Room", new List<Vector3> { new Vector3(-64f, 1.84f, 83f) } },
            { "RV", new List<Vector3> { new Vector3(12f, 1.69f, -81f) } },
            { "Sewer office", new List<Vector3> { new Vector3(48f, -7.26f, 66f) } }
        };

        /// <summary>
        /// The lowercase property name matches the "anchors" key in the JSON.
        /// </summary>
        private class AnchorModel
        {
            public float[][] anchors { get; set; }
        }
    }
}
