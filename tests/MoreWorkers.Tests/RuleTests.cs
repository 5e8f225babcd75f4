// The rules the jobs rest on, each driven through the example's own inputs (files, commands, the
// lobby file), in each build. Scene layout: see JobTests.
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Xunit;
using static MoreWorkers.Tests.GameRun;
using static MoreWorkers.Tests.JobTests;

namespace MoreWorkers.Tests;

public class RuleTests
{
    private static float[] Pos(JsonNode n) => n["pos"].AsArray().Select(v => (float)v).ToArray();

    // points.json: keys match property names whatever their case; positions with fewer than three
    // numbers are skipped; a missing yaw faces 0; points in another space than "world" are ignored
    // while that property's overrides still apply.
    [Theory, InlineData("Mono"), InlineData("Il2Cpp")]
    public void PointsFile_CaseInsensitiveKeys_ShortPositionsSkipped_NonWorldPointsIgnored(string build)
    {
        using var g = new GameRun(build).Points(@"{
  ""bungalow"": { ""points"": [ { ""pos"": [-180, 0, 112], ""yaw"": -90 }, { ""pos"": [1, 2] }, { ""pos"": [-180, 0, 115] } ] },
  ""Storage Unit"": { ""coordsSpace"": ""local"", ""points"": [ { ""pos"": [-7, 0, 120] } ],
                    ""existing"": [ { ""idx"": 0, ""pos"": [-10, 0, 107], ""yaw"": 270 } ] }
}");
        string o = g.Run("wait 0.1", "show");
        var w = Last(o);
        var bungalow = w["Bungalow"];
        Assert.Equal(5, bungalow.Capacity);
        Assert.Equal(5, bungalow.Points.Count);
        AssertAt(bungalow.Points[3], -180, 0, 112, 270);
        AssertAt(bungalow.Points[4], -180, 0, 115, 0);
        Assert.Contains("Ignoring 'Storage Unit' points with coordsSpace='local'", o);
        var unit = w["Storage Unit"];
        Assert.Equal(2, unit.Points.Count);
        Assert.Equal(2, unit.Capacity);
        AssertAt(unit.Points[0], -10, 0, 107, 270);
    }

    // Edits write the file back: a captured point's yaw is stored as 0..360 and read back the same
    // on the next start; moving an overridden point keeps its "enabled": false.
    [Theory, InlineData("Mono"), InlineData("Il2Cpp")]
    public void PointsFile_EditsKeepYawAndEnabledFlagAcrossARestart(string build)
    {
        using var g = new GameRun(build).Cfg("AuthoringMode = true")
            .Points(@"{ ""Barn"": { ""existing"": [ { ""idx"": 0, ""pos"": [108, 0, -1], ""yaw"": 180, ""enabled"": false } ] } }");
        string o = g.Run("wait 2", "goto 108.1 0 -1.1", "press LeftShift F8", "wait 0.1", "goto 108 0 -8 270", "press F8",
            "goto 115 0 -10 270", "press F9");
        Assert.Contains("Moved existing idle point #0 for 'Barn'.", o);
        Assert.Contains("Captured point -> 'Barn'.", o);
        var barn = JsonNode.Parse(g.PointsJson)["Barn"];
        var ov = barn["existing"].AsArray().Single();
        Assert.Equal(new[] { 108f, 0f, -8f }, Pos(ov));
        Assert.False((bool)ov["enabled"]);
        var point = barn["points"].AsArray().Single();
        Assert.Equal(new[] { 115f, 0f, -10f }, Pos(point));
        Assert.Equal(270f, (float)point["yaw"], 2);

        var w = Last(g.Run("wait 0.1", "show"));
        AssertAt(w["Barn"].Points[0], 108, 0, -8, 270);
        AssertAt(w["Barn"].Points.Last(), 115, 0, -10, 270);
        Assert.Equal(5, w["Barn"].Capacity);
    }

    // The nearest property is the one whose nearest idle point is closest (not its centre), and
    // after a scene reload the live instance is chosen, never the destroyed one.
    [Theory, InlineData("Mono"), InlineData("Il2Cpp")]
    public void NearestProperty_ByNearestIdlePoint_AndLiveInstanceAfterReload(string build)
    {
        using var g = new GameRun(build).Cfg("AuthoringMode = true")
            .Points(@"{ ""Barn"": { ""points"": [ { ""pos"": [160, 0, -60] } ] } }");
        string o = g.Run("wait 2", "goto 160 0 -62", "press F9", "scene Main", "wait 2", "goto -7 0 110", "press F9", "show");
        Assert.Contains("Captured point -> 'Barn'.", o);
        Assert.DoesNotContain("-> 'Hyland Manor'", o);
        Assert.Contains("Captured point -> 'Storage Unit'.", o);
        var unit = Last(o)["Storage Unit"];
        Assert.Equal(3, unit.Points.Count);
        AssertAt(unit.Points[2], -7, 0, 110);
    }

    private static string PublishHost(GameRun host, string lobby, string points)
    {
        host.Env["MW_STEAM_LOBBY_FILE"] = lobby;
        host.Cfg("EnableCoopNetLogging = true");
        if (points != null) host.Points(points);
        string o = host.RunAs("--host", "wait 2");
        Assert.Contains("[COOPNET][Layout] published property='Barn'", o);
        return o;
    }

    // A client checks the rebuilt layout: a changed part (hash) or a wrong length is refused, the
    // rest is applied.
    [Theory, InlineData("Mono"), InlineData("Il2Cpp")]
    public void LayoutSync_ClientRefusesWrongHashOrLength(string build)
    {
        using var host = new GameRun(build);
        string lobby = Path.Combine(host.Dir, "lobby.json");
        PublishHost(host, lobby, null);

        var doc = JsonNode.Parse(File.ReadAllText(lobby));
        var data = doc["Data"];
        string part = (string)data["MoreWorkers_LayoutV2_Barn_p0"];
        Assert.Contains("108.0", part);
        data["MoreWorkers_LayoutV2_Barn_p0"] = part.Replace("108.0", "109.0");
        var meta = JsonNode.Parse((string)data["MoreWorkers_LayoutV2_RV_meta"]);
        meta["len"] = (int)meta["len"] + 1;
        data["MoreWorkers_LayoutV2_RV_meta"] = meta.ToJsonString();
        File.WriteAllText(lobby, doc.ToJsonString());

        using var client = new GameRun(build, lobby).Cfg("EnableCoopNetLogging = true");
        string o = client.RunAs("--client", "wait 2", "show");
        Assert.Contains("rebuild hash mismatch property='Barn'", o);
        Assert.Contains("rebuild length mismatch property='RV'", o);
        var w = Last(o);
        Assert.Equal(3, w["Barn"].Capacity);
        AssertAt(w["Barn"].Points[0], 108, 0, -1);
        Assert.Equal(1, w["RV"].Capacity);
        Assert.Equal(3, w["Bungalow"].Capacity);
    }

    // A long layout is split into parts that each fit a lobby value (250 chars as stored) and the
    // client puts them back together.
    [Theory, InlineData("Mono"), InlineData("Il2Cpp")]
    public void LayoutSync_LongLayoutGoesInSeveralPartsAndIsRebuilt(string build)
    {
        string points = "{ \"Storage Unit\": { \"points\": [ " + string.Join(", ", Enumerable.Range(0, 20).Select(i => $"{{ \"pos\": [{i - 7}, 0, 120] }}")) + " ] } }";
        using var host = new GameRun(build);
        string lobby = Path.Combine(host.Dir, "lobby.json");
        string log = PublishHost(host, lobby, points);

        var m = Regex.Match(log, @"published property='Storage Unit' cap=22 idle=22 parts=(\d+) chars=(\d+)");
        Assert.True(m.Success, "no publish line for Storage Unit");
        int parts = int.Parse(m.Groups[1].Value), chars = int.Parse(m.Groups[2].Value);
        Assert.True(parts >= 3, "parts=" + parts);
        var data = JsonNode.Parse(File.ReadAllText(lobby))["Data"].AsObject();
        var raw = Enumerable.Range(0, parts).Select(i => (string)data["MoreWorkers_LayoutV2_Storage_Unit_p" + i]).ToList();
        Assert.All(raw, r => Assert.InRange(r.Length, 3, 250));
        Assert.Equal(chars, raw.Sum(r => JsonNode.Parse(r).GetValue<string>().Length));
        Assert.Null(data["MoreWorkers_LayoutV2_Storage_Unit_p" + parts]);

        using var client = new GameRun(build, lobby);
        var unit = Last(client.RunAs("--client", "wait 2", "show"))["Storage Unit"];
        Assert.Equal(22, unit.Capacity);
        Assert.Equal(22, unit.Points.Count);
        AssertAt(unit.Points[21], 12, 0, 120);
    }

    // Real choices per page for each screen shape and UI scale (8 choices in all: unpaged when they
    // fit, else a page plus More).
    [Theory, InlineData("Mono"), InlineData("Il2Cpp")]
    public void Paging_PageSizeFollowsScreenShapeAndScale(string build)
    {
        var steps = new (string Screen, int PerPage)[]
        {
            ("1280 1024 1", 0), ("1280 1024 1.3", 6), ("1280 1024 1.4", 5), ("1680 1050 1.1", 6), ("1680 1050 1.5", 3),
            ("1920 1080 1.2", 4), ("2560 1080 1", 4), ("3840 1080 1", 3), ("1920 1080 0.9", 0),
        };
        using var g = new GameRun(build);
        var script = new[] { "wait 2", "screen " + steps[0].Screen, "hire" }.Concat(steps.Skip(1).Select(s => "screen " + s.Screen)).ToArray();
        var pages = Pages(g.Run(script));
        Assert.Equal(steps.Length, pages.Count);
        for (int i = 0; i < steps.Length; i++)
        {
            if (steps[i].PerPage == 0) { Assert.Equal(8, pages[i].Count); Assert.DoesNotContain(pages[i], c => c.StartsWith("More")); continue; }
            int count = (8 + steps[i].PerPage - 1) / steps[i].PerPage;
            Assert.Equal(steps[i].PerPage + 1, pages[i].Count);
            Assert.Equal($"More (1/{count})", pages[i].Last());
        }
    }

    // Capacity: excluded names stay untouched also when a capture re-applies capacity to every
    // property; Motel Room, RV and Sweatshop are processed once per name, so in a newly loaded scene
    // they wait for the previous scene's names to clear (their Start), the others wake at once.
    [Theory, InlineData("Mono"), InlineData("Il2Cpp")]
    public void Capacity_ExcludedStayUntouchedOnReapply_LodgingsOncePerNamePerScene(string build)
    {
        using var g = new GameRun(build).Cfg("AuthoringMode = true");
        string o = g.Run("wait 2", "goto -7 0 110", "press F9", "show", "scene Main", "show", "wait 0.1", "show");
        var shows = Shows(o);
        Assert.Equal(3, shows[0]["Storage Unit"].Capacity);
        Assert.Equal(1, shows[0]["Laundromat"].Capacity);
        Assert.Equal(new[] { 1, 1, 2, 3, 3 }, new[] { "Motel Room", "RV", "Sweatshop", "Bungalow", "Storage Unit" }.Select(n => shows[1][n].Capacity));
        Assert.Equal(new[] { 4, 2, 3 }, new[] { "Motel Room", "RV", "Sweatshop" }.Select(n => shows[2][n].Capacity));
        Assert.Equal(1, shows[2]["Laundromat"].Capacity);
    }
}
