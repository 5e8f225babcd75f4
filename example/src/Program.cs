// The start: plays the loader's part (load the built mod assembly, find the mod class by its
// [assembly: MelonInfo], run its lifecycle each frame) and the player's (one action a line from
// standard input). GameWorld.cs plays the game's part.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using MelonLoader;
using UnityEngine;

internal static class Program
{
#if MOD_001
    private const string ModFile = "001_AlviriaS1MoreWorkers.dll";
#else
    private const string ModFile = "002_AlviriaS1MoreWorkers.dll";
#endif
    private const float FrameTime = 1f / 60f;
    private static MelonMod _mod;
    private static readonly Dictionary<string, int> _sceneIndex = new Dictionary<string, int>();
    private static readonly Dictionary<string, DateTime> _cfgTimes = new Dictionary<string, DateTime>();

    private static int Main(string[] args)
    {
        bool host = args.Contains("--host"), client = args.Contains("--client");
        if (host || client)
        {
            Environment.SetEnvironmentVariable("MW_STEAM_ROLE", host ? "host" : "client");
            if (Environment.GetEnvironmentVariable("MW_STEAM_LOBBY_FILE") == null)
                Environment.SetEnvironmentVariable("MW_STEAM_LOBBY_FILE", Path.Combine(Path.GetTempPath(), "MoreWorkers-lobby.json"));
        }

        GameWorld.Preload();
        Assembly assembly = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, ModFile));
        MelonInfoAttribute info = assembly.GetCustomAttribute<MelonInfoAttribute>();
        if (info == null || !typeof(MelonMod).IsAssignableFrom(info.SystemType))
        {
            Console.WriteLine("[MelonLoader] No Melon found in " + ModFile);
            return 1;
        }
        Console.WriteLine("[MelonLoader] Loading " + info.Name + " v" + info.Version + " by " + info.Author);
        _mod = (MelonMod)Activator.CreateInstance(info.SystemType);
        GameWorld.SetRole(host, client);
        _mod.OnInitializeMelon();
        WatchConfigs();
        // The game opens on its menu, runs a frame there, then loads the main scene.
        LoadScene("Menu");
        RunFrame(null);
        LoadScene("Main");

        string line;
        while ((line = Console.ReadLine()) != null)
        {
            string[] a = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (a.Length == 0 || a[0].StartsWith("#")) continue;
            try
            {
                switch (a[0])
                {
                    case "wait":
                        int frames = Math.Max(1, (int)Math.Round(F(a[1]) * 60f));
                        for (int i = 0; i < frames; i++) RunFrame(null);
                        break;
                    case "press":
                        RunFrame(a.Skip(1).Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k, true)).ToArray());
                        break;
                    case "goto":
                        GameWorld.MovePlayer(F(a[1]), F(a[2]), F(a[3]), a.Length > 4 ? F(a[4]) : 0f);
                        break;
                    case "hire":
                        GameWorld.Hire();
                        break;
                    case "choose":
                        int n = int.Parse(a[1], CultureInfo.InvariantCulture);
                        RunFrame(new[] { (KeyCode)((int)KeyCode.Alpha1 + n - 1) });
                        break;
                    case "screen":
                        GameWorld.Screen(int.Parse(a[1], CultureInfo.InvariantCulture), int.Parse(a[2], CultureInfo.InvariantCulture), F(a[3]));
                        break;
                    case "replicate":
                        GameWorld.Replicate(a[1], a.Length > 2 ? string.Join(" ", a.Skip(2)) : string.Empty);
                        break;
                    case "scene":
                        LoadScene(a[1]);
                        break;
                    case "show":
                        GameWorld.Show(Console.Out);
                        break;
                    case "quit":
                        return 0;
                    default:
                        Console.WriteLine("unknown command: " + a[0]);
                        break;
                }
            }
            catch (Exception ex) when (ex is IndexOutOfRangeException || ex is FormatException || ex is ArgumentException)
            {
                Console.WriteLine("bad command: " + line);
            }
        }
        return 0;
    }

    private static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    private static void LoadScene(string name)
    {
        if (!_sceneIndex.TryGetValue(name, out int index)) _sceneIndex[name] = index = _sceneIndex.Count + 1;
        EngineHost.LoadScene(name, index);
        if (name != "Menu") GameWorld.Build();
        _mod.OnSceneWasLoaded(index, name);
        Console.WriteLine("[MelonLoader] Scene loaded: " + name);
    }

    // One frame at 60 per second: keys held for this frame only, the game's Start and Update, then the mod's
    // OnUpdate and OnGUI, as the loader calls them.
    private static void RunFrame(KeyCode[] held)
    {
        EngineHost.Frame(FrameTime, held ?? Array.Empty<KeyCode>());
        ReloadChangedConfigs();
        _mod.OnUpdate();
        EngineHost.BeginGUI();
        _mod.OnGUI();
    }

    // The loader reloads preferences when a cfg file changes on disk.
    private static void ReloadChangedConfigs()
    {
        if (WatchConfigs()) MelonPreferences.Load();
    }

    private static bool WatchConfigs()
    {
        bool changed = false;
        string dir = MelonLoader.Utils.MelonEnvironment.UserDataDirectory;
        if (!Directory.Exists(dir)) return false;
        foreach (string file in Directory.GetFiles(dir, "*.cfg", SearchOption.AllDirectories))
        {
            DateTime time = File.GetLastWriteTimeUtc(file);
            if (_cfgTimes.TryGetValue(file, out DateTime seen) && seen != time) changed = true;
            _cfgTimes[file] = time;
        }
        return changed;
    }
}
