// The start, the game's part: builds the scene (player, camera, the Fixer, the dialogue canvas, a
// configuration replicator and the owned properties with idle points and staff), sets the network
// role, and prints what the game shows. In the Il2Cpp build the world uses the Il2Cpp-named game
// objects where the mod's 001 files look and the Mono-named ones where its 002 files look.
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using UnityEngine;
using ScheduleOne.NPCs.CharacterClasses;
using ScheduleOne.UI;
#if IL2CPP
using Il2CppScheduleOne.Property;
using Il2CppScheduleOne.Dialogue;
using Il2CppScheduleOne.Management;
#else
using ScheduleOne.Property;
using ScheduleOne.Dialogue;
using ScheduleOne.Management;
#endif

internal static class GameWorld
{
    private static readonly string[] Roles = { "Botanist", "Chemist", "Packager", "Cleaner" };

    // Loads the game assemblies; in the Il2Cpp build the Il2Cpp one first, so scans of the loaded
    // assemblies meet it before the Mono one, as in the Il2Cpp game.
    public static void Preload()
    {
#if IL2CPP
        Assembly.Load("Il2CppAssembly-CSharp");
#endif
        Assembly.Load("Assembly-CSharp");
    }

    public static void Build()
    {
        EngineHost.GroundHeight = 0f;
        new GameObject("Player") { tag = "Player" };
        new GameObject("Main Camera") { tag = "MainCamera" }.AddComponent<Camera>();

        var fixer = new GameObject("Fixer");
        fixer.transform.position = new Vector3(-10f, 0f, 30f);
        fixer.AddComponent<Fixer>();
        fixer.AddComponent<DialogueController_Fixer>();
        fixer.AddComponent<DialogueHandler>();
        new GameObject("DialogueCanvas").AddComponent<DialogueCanvas>();
        new GameObject("ConfigurationReplicator").AddComponent<ConfigurationReplicator>();

        AddProperty<MotelRoom>("Motel Room", "motelroom", -64f, 83f, 90f, points: 4, capacity: 1, staff: 1);
        AddProperty<RV>("RV", "rv", 12f, -81f, 0f, points: 2, capacity: 1, staff: 0);
        AddProperty<Sweatshop>("Sweatshop", "sweatshop", -63f, 144f, 180f, points: 2, capacity: 2, staff: 3);
        AddProperty<Bungalow>("Bungalow", "bungalow", -168f, 112f, 270f, points: 3, capacity: 2, staff: 1);
        AddProperty<Manor>("Hyland Manor", "manor", 164f, -67f, 45f, points: 6, capacity: 4, staff: 2);
        AddProperty<Property>("Barn", "barn", 108f, -5f, 0f, points: 4, capacity: 3, staff: 2);
        AddProperty<Property>("Docks Warehouse", "dockswarehouse", -75f, -63f, 90f, points: 5, capacity: 4, staff: 1);
        AddProperty<Property>("Storage Unit", "storageunit", -7f, 103f, 0f, points: 2, capacity: 1, staff: 0);
        AddProperty<SewerOffice>("Sewer office", "sewer", 48f, 66f, 180f, points: 3, capacity: 2, staff: 0);
        AddProperty<Business>("Laundromat", "laundromat", -20f, 20f, 0f, points: 2, capacity: 1, staff: 1);
    }

    // Set up inactive, then activated, so Awake sees the loaded data as in a scene load.
    private static void AddProperty<T>(string name, string code, float x, float z, float yaw, int points, int capacity, int staff) where T : Property
    {
        var go = new GameObject(name);
        go.SetActive(false);
        go.transform.position = new Vector3(x, 0f, z);
        go.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
        T p = go.AddComponent<T>();
        p.PropertyName = name;
        p.PropertyCode = code;
        p.EmployeeCapacity = capacity;
        var idle = new Transform[points];
        for (int i = 0; i < points; i++)
        {
            var t = new GameObject("IdlePoint (" + (i + 1) + ")").transform;
            t.SetParent(go.transform, false);
            t.localPosition = new Vector3(1.5f * i, 0f, 4f);
            t.localRotation = Quaternion.Euler(0f, 180f, 0f);
            idle[i] = t;
        }
        p.EmployeeIdlePoints = idle;
        for (int i = 0; i < staff; i++) p.AddEmployee(Roles[i % Roles.Length]);
        go.SetActive(true);
    }

    public static void SetRole(bool host, bool client)
    {
        bool online = host || client;
        FishNet.InstanceFinder.NetworkManager = online ? new FishNet.Managing.NetworkManager { IsServer = host, IsClient = true } : null;
#if IL2CPP
        Il2CppFishNet.InstanceFinder.NetworkManager = online ? new Il2CppFishNet.Managing.NetworkManager { IsServer = host, IsClient = true } : null;
#endif
    }

    public static void MovePlayer(float x, float y, float z, float yaw)
    {
        foreach (string tag in new[] { "Player", "MainCamera" })
        {
            var go = GameObject.FindWithTag(tag);
            if (go == null) continue;
            go.transform.position = new Vector3(x, y, z);
            go.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
        }
    }

    public static void Hire()
    {
        var fixers = UnityEngine.Object.FindObjectsOfType<Fixer>(true);
        var handler = fixers.Length > 0 ? fixers[0].GetComponent<DialogueHandler>() : null;
        if (handler == null) { Console.WriteLine("[Dialogue] The Fixer is not in this scene."); return; }
        handler.ShowSelectLocation();
    }

    public static void Screen(int w, int h, float scale)
    {
        EngineHost.SetScreen(w, h);
        CanvasScaler.SetScaleFactor(scale);
        Console.WriteLine("[Game] Screen " + w + "x" + h + ", UI scale " + scale.ToString(CultureInfo.InvariantCulture));
    }

    // The network layer logs an exception escaping a received field and carries on.
    public static void Replicate(string field, string value)
    {
        var all = UnityEngine.Object.FindObjectsOfType<ConfigurationReplicator>(true);
        if (all.Length == 0) { Console.WriteLine("[Network] No ConfigurationReplicator in the scene."); return; }
        try
        {
            all[0].ReceiveStringField(field, value);
        }
        catch (Exception ex)
        {
            Console.WriteLine("[Network] ReceiveStringField(" + field + ") failed: " + ex.GetType().FullName + ": " + ex.Message);
        }
    }

    public static void Show(TextWriter w)
    {
        foreach (var p in UnityEngine.Object.FindObjectsOfType<Property>(true))
        {
            w.WriteLine("property " + (string.IsNullOrEmpty(p.PropertyName) ? "(unnamed)" : p.PropertyName) + " code=" + p.PropertyCode
                + " type=" + p.GetType().Name + " capacity=" + p.EmployeeCapacity + " employees=" + p.Employees.Count);
            if (p.EmployeeIdlePoints != null)
                foreach (var t in p.EmployeeIdlePoints)
                {
                    if (t == null) { w.WriteLine("  point (missing)"); continue; }
                    w.WriteLine("  point " + t.name + " pos=" + Pos(t.position) + " yaw=" + Num(((float)Math.Round(t.rotation.eulerAngles.y) % 360f + 360f) % 360f, "0")
                        + " mw=" + (t.name.Contains("MW_") ? "yes" : "no"));
                }
            foreach (var e in p.Employees)
            {
                if (e == null) continue;
                var at = e.WaitOutside.IdlePoint;
                w.WriteLine("  employee " + e.name + " point=" + (at != null ? at.name : "none"));
            }
        }

        foreach (var t in UnityEngine.Object.FindObjectsOfType<Transform>(true))
        {
            if (t.name == "MoreWorkers_DebugMarkers" && t.parent != null) ShowMarkers(w, t.parent.name, t);
            else if (t.name == "MoreWorkers_DebugMarkers_Global")
                for (int i = 0; i < t.childCount; i++) ShowMarkers(w, t.GetChild(i).name, t.GetChild(i));
        }

        foreach (string label in EngineHost.GuiLabels)
            foreach (string line in (label ?? string.Empty).Split('\n'))
                w.WriteLine("hud " + line.TrimEnd('\r'));
    }

    private static void ShowMarkers(TextWriter w, string owner, Transform root)
    {
        for (int i = 0; i < root.childCount; i++)
        {
            var m = root.GetChild(i);
            string extra = "";
            var r = m.GetComponent<Renderer>();
            if (r != null && r.material != null)
                extra = " color=(" + Num(r.material.color.r, "0.00") + ", " + Num(r.material.color.g, "0.00") + ", " + Num(r.material.color.b, "0.00") + ")";
            var label = m.GetComponent<TMPro.TextMeshPro>();
            if (label != null) extra = " text=" + label.text;
            w.WriteLine("marker " + owner + "/" + m.name + " pos=" + Pos(m.position) + extra);
        }
    }

    private static string Pos(Vector3 v) => "(" + Num(v.x, "0.00") + ", " + Num(v.y, "0.00") + ", " + Num(v.z, "0.00") + ")";

    private static string Num(float f, string format)
    {
        string s = f.ToString(format, CultureInfo.InvariantCulture);
        return s.TrimStart('-').Trim('0', '.').Length == 0 ? s.TrimStart('-') : s;
    }
}
