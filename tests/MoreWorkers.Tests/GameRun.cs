// Test helper: runs one build's example as a player does (a child process in a fresh game folder,
// files written before the start, actions on stdin, stdout captured) and reads what `show` printed.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace MoreWorkers.Tests;

public sealed class GameRun : IDisposable
{
#if DEBUG
    private const string Configuration = "Debug";
#else
    private const string Configuration = "Release";
#endif
    private static readonly string Repo = FindRepo();

    public readonly string Build;
    public readonly string Dir = Path.Combine(Path.GetTempPath(), "mw-test-" + Guid.NewGuid().ToString("N"));
    public readonly Dictionary<string, string> Env = new Dictionary<string, string>();

    public GameRun(string build, string lobbyFile = null)
    {
        Build = build;
        Directory.CreateDirectory(ModDir);
        if (lobbyFile != null) Env["MW_STEAM_LOBBY_FILE"] = lobbyFile;
    }

    public string ModDir => Path.Combine(Dir, "UserData", "More Workers");
    public string CfgPath => Path.Combine(ModDir, "More Workers.cfg");
    public string PointsPath => Path.Combine(ModDir, "points.json");

    public GameRun Cfg(params string[] lines)
    {
        File.WriteAllText(CfgPath, "[More Workers_Preferences]\n" + string.Join("\n", lines) + "\n");
        return this;
    }

    // A change the program must notice while running: the file's time moves on by a second each time.
    public void EditCfg(string from, string to)
    {
        var before = File.GetLastWriteTimeUtc(CfgPath);
        File.WriteAllText(CfgPath, File.ReadAllText(CfgPath).Replace(from, to));
        File.SetLastWriteTimeUtc(CfgPath, before.AddSeconds(1));
    }

    public GameRun Points(string json) { File.WriteAllText(PointsPath, json); return this; }
    public GameRun Anchors(string json) { File.WriteAllText(Path.Combine(ModDir, "anchors.json"), json); return this; }
    public string PointsJson => File.Exists(PointsPath) ? File.ReadAllText(PointsPath) : "";

    // Runs the whole script (one action a line) and returns everything the program printed.
    public string RunAs(string args, params string[] script)
    {
        using var s = Start(args);
        foreach (string line in script) s.Send(line);
        return s.Finish();
    }

    public string Run(params string[] script) => RunAs("", script);

    public Session Start(string args = "") => new Session(this, args);

    public void Dispose()
    {
        try { Directory.Delete(Dir, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    private static string FindRepo()
    {
        for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
            if (File.Exists(Path.Combine(d.FullName, "MoreWorkers.slnx"))) return d.FullName;
        throw new InvalidOperationException("MoreWorkers.slnx not found above " + AppContext.BaseDirectory);
    }

    // One running program: lines go to its stdin; WaitFor blocks until a printed line contains a text.
    public sealed class Session : IDisposable
    {
        private readonly Process _p;
        private readonly List<string> _lines = new List<string>();
        private int _sync;

        internal Session(GameRun run, string args)
        {
            string dll = Path.Combine(Repo, "example", run.Build, "bin", Configuration, "net10.0", "MoreWorkers.Example." + run.Build + ".dll");
            Assert.True(File.Exists(dll), "not built: " + dll);
            var psi = new ProcessStartInfo("dotnet") { WorkingDirectory = run.Dir, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            psi.ArgumentList.Add(dll);
            foreach (string a in args.Split(' ', StringSplitOptions.RemoveEmptyEntries)) psi.ArgumentList.Add(a);
            foreach (string k in new[] { "MW_STEAM_LOBBY_FILE", "MW_STEAM_ROLE", "MW_STEAM_USER_ID" }) psi.Environment.Remove(k);
            foreach (var kv in run.Env) psi.Environment[kv.Key] = kv.Value;
            _p = new Process { StartInfo = psi };
            _p.OutputDataReceived += (_, e) => { if (e.Data != null) lock (_lines) { _lines.Add(e.Data); Monitor.PulseAll(_lines); } };
            _p.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (_lines) { _lines.Add("stderr: " + e.Data); Monitor.PulseAll(_lines); } };
            _p.Start();
            _p.BeginOutputReadLine();
            _p.BeginErrorReadLine();
        }

        public string Output { get { lock (_lines) return string.Join("\n", _lines); } }

        public void Send(string line) => _p.StandardInput.WriteLine(line);

        // Waits until the program has carried out every action sent so far.
        public void Sync()
        {
            string mark = "sync" + (++_sync);
            Send(mark);
            WaitFor("unknown command: " + mark);
        }

        public void WaitFor(string text, int seconds = 60)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            lock (_lines)
                while (!_lines.Any(l => l.Contains(text)))
                {
                    bool pulsed = Monitor.Wait(_lines, 500);
                    if (DateTime.UtcNow > until || (!pulsed && _p.HasExited))
                        Assert.Fail("no line with '" + text + "' in:\n" + string.Join("\n", _lines));
                }
        }

        public string Finish(int seconds = 60)
        {
            try { _p.StandardInput.Close(); } catch (IOException) { }
            if (!_p.WaitForExit(seconds * 1000))
            {
                _p.Kill(true);
                Assert.Fail("the program did not end within " + seconds + " s:\n" + Output);
            }
            _p.WaitForExit();
            return Output;
        }

        public void Dispose()
        {
            if (!_p.HasExited) { try { _p.Kill(true); } catch (InvalidOperationException) { } }
            _p.Dispose();
        }
    }

    // ---- what the program printed ----

    public sealed record Point(string Name, float X, float Y, float Z, int Yaw, bool Mw);
    public sealed record Marker(string Owner, string Name, float X, float Y, float Z, string Color, string Text);

    public sealed class Prop
    {
        public string Name, Code;
        public int Capacity, Employees;
        public readonly List<Point> Points = new List<Point>();
        public readonly List<string> EmployeePoints = new List<string>();
    }

    public sealed class World
    {
        public readonly List<Prop> Props = new List<Prop>();
        public readonly List<Marker> Markers = new List<Marker>();
        public readonly List<string> Hud = new List<string>();
        public Prop this[string name] => Props.Single(p => p.Name == name);
    }

    private static readonly Regex PropLine = new Regex(@"^property (.+) code=(\S*) type=\S+ capacity=(\d+) employees=(\d+)$");
    private static readonly Regex PointLine = new Regex(@"^  point (.+) pos=\(([^)]*)\) yaw=(\d+) mw=(yes|no)$");
    private static readonly Regex EmployeeLine = new Regex(@"^  employee (.+) point=(.+)$");
    private static readonly Regex MarkerLine = new Regex(@"^marker (.+)/(\S+) pos=\(([^)]*)\)(?: color=\(([^)]*)\))?(?: text=(.*))?$");

    // Every `show` in the output, in order.
    public static List<World> Shows(string output)
    {
        var shows = new List<World>();
        World cur = null;
        Prop prop = null;
        bool inShow = false;
        foreach (string line in output.Split('\n'))
        {
            Match m;
            if ((m = PropLine.Match(line)).Success)
            {
                if (!inShow || cur.Markers.Count > 0 || cur.Hud.Count > 0 || cur.Props.Any(p => p.Name == m.Groups[1].Value))
                    shows.Add(cur = new World());
                prop = new Prop { Name = m.Groups[1].Value, Code = m.Groups[2].Value, Capacity = int.Parse(m.Groups[3].Value), Employees = int.Parse(m.Groups[4].Value) };
                cur.Props.Add(prop);
            }
            else if (inShow && prop != null && (m = PointLine.Match(line)).Success)
            {
                float[] p = Floats(m.Groups[2].Value);
                prop.Points.Add(new Point(m.Groups[1].Value, p[0], p[1], p[2], int.Parse(m.Groups[3].Value), m.Groups[4].Value == "yes"));
            }
            else if (inShow && prop != null && (m = EmployeeLine.Match(line)).Success)
                prop.EmployeePoints.Add(m.Groups[2].Value);
            else if ((m = MarkerLine.Match(line)).Success)
            {
                if (!inShow || cur.Hud.Count > 0) shows.Add(cur = new World());
                float[] p = Floats(m.Groups[3].Value);
                cur.Markers.Add(new Marker(m.Groups[1].Value, m.Groups[2].Value, p[0], p[1], p[2], m.Groups[4].Success ? m.Groups[4].Value : null, m.Groups[5].Success ? m.Groups[5].Value : null));
                prop = null;
            }
            else if (line.StartsWith("hud "))
            {
                if (!inShow) shows.Add(cur = new World());
                cur.Hud.Add(line.Substring(4));
                prop = null;
            }
            else { inShow = false; prop = null; continue; }
            inShow = true;
        }
        return shows;
    }

    public static World Last(string output) => Shows(output).Last();

    // Each display of the hiring dialogue: the choices it listed, in order.
    public static List<List<string>> Pages(string output)
    {
        var pages = new List<List<string>>();
        foreach (string line in output.Split('\n'))
        {
            if (line.StartsWith("[Dialogue] ") && line.Contains("Where should")) pages.Add(new List<string>());
            else if (pages.Count > 0 && Regex.Match(line, @"^  \d+\. (.*)$") is { Success: true } m) pages[^1].Add(m.Groups[1].Value);
        }
        return pages;
    }

    // Lines holding every one of the texts.
    public static int Count(string output, params string[] texts) => output.Split('\n').Count(l => texts.All(l.Contains));

    public static float[] Floats(string csv) =>
        csv.Split(',').Select(s => float.Parse(s.Trim(), CultureInfo.InvariantCulture)).ToArray();
}
