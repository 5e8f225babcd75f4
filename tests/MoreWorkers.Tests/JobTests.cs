// One test per job of DESIGN.md, in each build, run from the example as a player would.
// The example's scene "Main": Motel Room (4 points, capacity 1, 1 employee), RV (2, 1, 0),
// Sweatshop (2, 2, 3), Bungalow (3, 2, 1), Hyland Manor (6, 4, 2), Barn (4, 3, 2) with points
// (108..112.5, 0, -1), Docks Warehouse (5, 4, 1), Storage Unit (2, 1, 0) with points (-7|-5.5, 0, 107),
// Sewer office (3, 2, 0, named 1 s after load), Laundromat (2, 1, 1; excluded by the mod).
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Xunit;
using static MoreWorkers.Tests.GameRun;

namespace MoreWorkers.Tests;

/// <summary>
/// Each theory runs once against the Mono build and once against the Il2Cpp build. It creates a
/// GameRun in a fresh temporary folder and may write the cfg, points.json or anchors.json before
/// the start, then drives the example through a script of actions on stdin. Run closes stdin and
/// waits for the process to end. Start with Sync lets a test read output or edit files while the
/// program still runs. Assertions read the printed text through Shows, Last, Pages and Count, and
/// some parse points.json with JsonNode afterwards.
/// </summary>
public class JobTests
{
    /// <summary>
    /// Expected capacity and point count of each property in scene Main after the mod has run, here
    /// the larger of its points and employees. Sweatshop's 2 points and 3 employees give 3; Motel
    /// Room's 4 points and 1 employee give 4. Laundromat is absent because the mod excludes it.
    /// </summary>
    internal static readonly Dictionary<string, int> Capacity = new Dictionary<string, int>
    {
        ["Motel Room"] = 4, ["RV"] = 2, ["Sweatshop"] = 3, ["Bungalow"] = 3, ["Hyland Manor"] = 6,
        ["Barn"] = 4, ["Docks Warehouse"] = 5, ["Storage Unit"] = 2, ["Sewer office"] = 3,
    };

    /// <summary>
    /// Passes when every axis is within 0.02 of the expected value, so a printed 108.01 counts as
    /// 108. Yaw is checked only when given, and then exactly, since PointLine parses it as a whole
    /// number.
    /// </summary>
    internal static void AssertAt(Point p, float x, float y, float z, int? yaw = null)
    {
        Assert.True(System.Math.Abs(p.X - x) < 0.02f && System.Math.Abs(p.Y - y) < 0.02f && System.Math.Abs(p.Z - z) < 0.02f,
            $"{p.Name} at ({p.X}, {p.Y}, {p.Z}), expected ({x}, {y}, {z})");
        if (yaw.HasValue) Assert.Equal(yaw.Value, p.Yaw);
    }

    [Theory, InlineData("Mono"), InlineData("Il2Cpp")]
    public void Job1_Load_CreatesCfgLogsInitAndStoredValuesWin(string build)
    {
        using var g = new GameRun(build);
        // A run with only quit lets the mod write its cfg with defaults into the fresh folder.
        string first = g.Run("quit");
        Assert.Contains("[MelonLoader] Loading More Workers v1.0.9 by Alviria", first);
        Assert.Contains("More Workers v1.0.9 Initialized.", first);
        string cfg = File.ReadAllText(g.CfgPath);
        foreach (string entry in new[] { "[More Workers_Preferences]", "SkipRV = true", "AuthoringMode = false", "EnableCoopNetLogging = false",
                     "OverrideExistingKey = \"F8\"", "CaptureKey = \"F9\"", "ReloadKey = \"F10\"", "RemoveKey = \"F11\"" })
            Assert.Contains(entry, cfg);

        // Turning authoring on and moving capture to F7 between runs checks that values already in
        // the file are kept rather than reset.
        File.WriteAllText(g.CfgPath, cfg.Replace("AuthoringMode = false", "AuthoringMode = true").Replace("CaptureKey = \"F9\"", "CaptureKey = \"F7\""));
        // F9 no longer captures, so of the two presses at the Storage Unit spot only F7 adds a
        // point.
        string second = g.Run("wait 2", "goto -7 0 110", "press F9", "press F7", "show");
        Assert.Equal(1, Count(second, "Captured point -> 'Storage Unit'."));
        Assert.Contains("[F7] Capture  [F10] Reload  [F11] Remove", Last(second).Hud);
        // The file still holds F7 after the second run, so loading did not write the default back.
        Assert.Contains("CaptureKey = \"F7\"", File.ReadAllText(g.CfgPath));
    }

    [Theory, InlineData("Mono"), InlineData("Il2Cpp")]
    public void Job2_Capacity_OnWakeStartAndDeferredSewer_AgainInANewScene(string build)
    {
        using var g = new GameRun(build);
        // The first show follows the first load and the second follows a reload of scene Main.
        // Each wait 2 lets the Sewer office get its name one second after its load.
        string o = g.Run("wait 2", "show", "scene Main", "wait 2", "show");
        var shows = Shows(o);
        Assert.Equal(2, shows.Count);
        foreach (var w in shows)
        {
            foreach (var kv in Capacity)
            {
                Assert.Equal(kv.Value, w[kv.Key].Capacity);
                // Point count must match capacity too, so each added slot has its own point.
                Assert.Equal(kv.Value, w[kv.Key].Points.Count);
            }
            // Three employees, two points: one point is cloned near the first.
            var sweat = w["Sweatshop"];
            var clone = sweat.Points[2];
            // The clone must lie in the 2 m square x -63 to -61, z 140 to 142, with 0.01 of slack
            // on each edge.
            Assert.True(clone.X >= -63.01f && clone.X <= -60.99f && clone.Z >= 139.99f && clone.Z <= 142.01f, "clone at " + clone);
            // Excluded: untouched although the employee count would allow more.
            Assert.Equal(1, w["Laundromat"].Capacity);
            Assert.Equal(2, w["Laundromat"].Points.Count);
        }
        // One deferred initialisation per scene load, so two in all.
        Assert.Equal(2, Count(o, "Sewer office initialized via deferred scene processing."));
    }

    [Theory, InlineData("Mono"), InlineData("Il2Cpp")]
    public void Job3_PointsJson_ManualPointsAndOverridesApplied(string build)
    {
        using var g = new GameRun(build).Points(@"{
  ""Barn"": { ""points"": [ { ""pos"": [115, 0, -1], ""yaw"": 90 }, { ""pos"": [117, 0, -1] } ] },
  ""Docks Warehouse"": { ""existing"": [ { ""idx"": 1, ""pos"": [-80, 0, -60], ""yaw"": 45 } ] }
}");
        var w = Last(g.Run("wait 0.1", "show"));
        var barn = w["Barn"];
        // Barn's 4 scene points plus the file's 2 manual ones give 6. The manual ones come last
        // and print mw=yes.
        Assert.Equal(6, barn.Capacity);
        Assert.Equal(6, barn.Points.Count);
        Assert.True(barn.Points[4].Mw && barn.Points[5].Mw && !barn.Points[3].Mw);
        AssertAt(barn.Points[4], 115, 0, -1, 90);
        // The second manual point has no yaw in the file and ends up at yaw 0.
        AssertAt(barn.Points[5], 117, 0, -1, 0);
        var docks = w["Docks Warehouse"];
        // The override moves Docks point 1 and sets its yaw without adding a slot, so capacity
        // stays 5. Point 0 keeps its scene place and yaw 270.
        Assert.Equal(5, docks.Capacity);
        AssertAt(docks.Points[1], -80, 0, -60, 45);
        AssertAt(docks.Points[0], -71, 0, -63, 270);
    }

    // Hired at once, before the Sewer office has its name, so the list fits a 5:4 page.
    [Theory, InlineData("Mono"), InlineData("Il2Cpp")]
    public void Job4_Hiring_SelectLocationOffersMotelRoomAndRvUnlessSkipped(string build)
    {
        using (var g = new GameRun(build))
        {
            // choose 6 is the sixth entry, Motel Room, which goes from 1 to 2 of 4 employees.
            string o = g.Run("screen 1280 1024 1", "hire", "choose 6", "show");
            // Seven entries fit one page, so there is no More entry. Sweatshop (3 of 3) and
            // Laundromat (1 of 1) are not listed, and RV is left out while SkipRV is true.
            Assert.Equal(new[] { "Bungalow", "Hyland Manor", "Barn", "Docks Warehouse", "Storage Unit", "Motel Room", "Never mind" }, Pages(o).Single());
            Assert.Equal(1, Count(o, "[Hire] Hired Botanist at Motel Room (2/4)"));
            Assert.Equal(2, Last(o)["Motel Room"].Employees);
        }
        using (var g = new GameRun(build).Cfg("SkipRV = false"))
        {
            // With SkipRV off, RV is the seventh entry, so choose 7 hires there and RV goes from 0
            // to 1 of 2.
            string o = g.Run("screen 1280 1024 1", "hire", "choose 7", "show");
            Assert.Equal(new[] { "Bungalow", "Hyland Manor", "Barn", "Docks Warehouse", "Storage Unit", "Motel Room", "RV", "Never mind" }, Pages(o).Single());
            Assert.Equal(1, Count(o, "[Hire] Hired Botanist at RV (1/2)"));
            Assert.Equal(1, Last(o)["RV"].Employees);
        }
    }

    [Theory, InlineData("Mono"), InlineData("Il2Cpp")]
    public void Job5_Paging_MoreTurnsAfterKeyReleaseMapsPicksAndScaleResets(string build)
    {
        using var g = new GameRun(build);
        using var s = g.Start();
        // The 2 s wait lets the Sewer office be named, giving eight choices. The first page at
        // 1920 by 1080, scale 1, takes six of them plus More.
        s.Send("wait 2");
        s.Send("hire");
        s.Send("choose 7");
        // Sync waits until the example answers an unknown sync command, so every earlier line has
        // been handled before the output is read.
        s.Sync();
        var pages = Pages(s.Output);
        Assert.Equal(new[] { "Bungalow", "Hyland Manor", "Barn", "Docks Warehouse", "Storage Unit", "Sewer office", "More (1/2)" }, pages.Single());
        // Page 2 is expected only after a further wait following the More choice.
        s.Send("wait 0.1");
        s.Sync();
        Assert.Equal(new[] { "Motel Room", "Never mind", "More (2/2)" }, Pages(s.Output).Last());
        // choose 1 now means the first entry of page 2, Motel Room, which goes from 1 to 2 of 4.
        s.Send("choose 1");
        s.Send("hire");
        s.Send("choose 7");
        s.Send("wait 0.1");
        // The scale change to 1.5 lays the dialogue out again from page 1 with three properties a
        // page, so the eight choices need 3 pages.
        s.Send("screen 1920 1080 1.5");
        // choose 2 on that new first page is Hyland Manor, which goes from 2 to 3 of 6.
        s.Send("choose 2");
        s.Send("show");
        string o = s.Finish();
        Assert.Equal(1, Count(o, "[Hire] Hired Botanist at Motel Room (2/4)"));
        Assert.Equal(new[] { "Bungalow", "Hyland Manor", "Barn", "More (1/3)" }, Pages(o).Last());
        Assert.Equal(1, Count(o, "[Hire] Hired Botanist at Hyland Manor (3/6)"));
        Assert.Equal(3, Last(o)["Hyland Manor"].Employees);
    }

    [Theory, InlineData("Mono"), InlineData("Il2Cpp")]
    public void Job6_Hotkeys_CaptureTooCloseRemoveAndInUse(string build)
    {
        using var g = new GameRun(build).Cfg("AuthoringMode = true");
        // Capture at (-7, 0, 110) facing 90 adds Storage Unit point 2. A second capture on the
        // same spot is refused as under 0.25 m away. F11 then removes point 2, and a capture at
        // (-63, 0, 146) adds Sweatshop point 3 before a hire fills it.
        string o = g.Run("wait 2", "goto -7 0 110 90", "press F9", "wait 0.1", "press F9", "show",
            "press F11", "goto -63 0 146", "press F9", "hire", "choose 1", "wait 3", "press F11", "show");
        var shows = Shows(o);
        var unit = shows[0]["Storage Unit"];
        // Before F11, Storage Unit has its 2 scene points plus the captured one, so capacity 3.
        Assert.Equal(3, unit.Capacity);
        Assert.True(unit.Points[2].Mw);
        AssertAt(unit.Points[2], -7, 0, 110, 90);
        Assert.Contains("Cannot add idle point: too close", o);
        Assert.Contains("[SMS] Fixer: Idle point not added at Storage Unit. Move at least 0.25 meters from existing idle points.", o);
        Assert.Contains("Removed last manual idle point for 'Storage Unit' (live + JSON).", o);
        // After F11 it is back to 2 points and capacity 2.
        Assert.Equal(2, shows[1]["Storage Unit"].Points.Count);
        Assert.Equal(2, shows[1]["Storage Unit"].Capacity);

        // The hired employee waits at the new Sweatshop point, so it can't be removed.
        Assert.Contains("[Hire] Hired Botanist at Sweatshop (4/4)", o);
        var sweat = shows[1]["Sweatshop"];
        Assert.Equal(4, sweat.Points.Count);
        Assert.Contains(sweat.Points[3].Name, sweat.EmployeePoints);
        Assert.Contains("Cannot remove idle point for 'Sweatshop': an employee is assigned to it.", o);
        Assert.Contains("[SMS] Fixer: You can't remove that idle point at Sweatshop; an employee is still using it.", o);

        var doc = JsonNode.Parse(g.PointsJson);
        // Storage Unit's manual list is gone from the file, while Sweatshop keeps its one captured
        // point at the capture spot.
        Assert.Null(doc["Storage Unit"]?["points"]);
        var kept = doc["Sweatshop"]["points"].AsArray().Single();
        Assert.Equal(new[] { -63f, 0f, 146f }, kept["pos"].AsArray().Select(n => (float)n).ToArray());
    }

    [Theory, InlineData("Mono"), InlineData("Il2Cpp")]
    public void Job6_Hotkeys_SelectMoveSavesOverrideAndReloadRebuilds(string build)
    {
        using var g = new GameRun(build).Cfg("AuthoringMode = true");
        using var s = g.Start();
        // LeftShift with F8 near Barn's point 0 selects it. A plain F8 after going to (108, 0, -8)
        // facing 90 moves it there.
        foreach (string line in new[] { "wait 2", "goto 108.1 0 -1.1", "press LeftShift F8", "wait 0.1", "goto 108 0 -8 90", "press F8", "show" }) s.Send(line);
        s.Sync();
        Assert.Contains("Selected existing idle point #0 for 'Barn'. Press F8 to move it.", s.Output);
        Assert.Contains("Moved existing idle point #0 for 'Barn'.", s.Output);
        AssertAt(Last(s.Output)["Barn"].Points[0], 108, 0, -8, 90);
        // The move is saved as an existing-point override: idx 0, the new position, yaw 90 and
        // enabled true.
        var ov = JsonNode.Parse(g.PointsJson)["Barn"]["existing"].AsArray().Single();
        Assert.Equal(0, (int)ov["idx"]);
        Assert.Equal(new[] { 108f, 0f, -8f }, ov["pos"].AsArray().Select(n => (float)n).ToArray());
        Assert.Equal(90f, (float)ov["yaw"], 2);
        Assert.True((bool)ov["enabled"]);

        // Edited outside the game: a manual point onto Barn's point 2. F10 reloads the file and
        // redraws, so that point shows one marker (the manual one's) instead of two.
        var doc = JsonNode.Parse(g.PointsJson);
        doc["Barn"]["points"] = JsonNode.Parse(@"[ { ""pos"": [111, 0, -1], ""yaw"": 0 } ]");
        File.WriteAllText(g.PointsPath, doc.ToJsonString());
        // The reload runs in the same session, so it reads the file edited above.
        s.Send("press F10");
        s.Send("show");
        string o = s.Finish();
        Assert.Contains("Reloaded points.json and rebuilt markers.", o);
        var cyl = Last(o).Markers.Where(m => m.Owner == "Barn" && m.Name == "Cylinder").ToList();
        Assert.Equal(3, cyl.Count);
        Assert.DoesNotContain(cyl, m => System.Math.Abs(m.X - 111) < 0.01f);
    }

    // A capture elsewhere binds another property; the move still goes to the selected one. The
    // saves keep a point's note and a property in another coordinate space.
    [Theory, InlineData("Mono"), InlineData("Il2Cpp")]
    public void Job6_Hotkeys_MoveAfterCaptureElsewhereMovesTheSelectedPropertysPoint(string build)
    {
        using var g = new GameRun(build).Cfg("AuthoringMode = true").Points(@"{
  ""Barn"": { ""points"": [ { ""pos"": [115, 0, -1], ""note"": ""by the door"" } ] },
  ""Test Yard"": { ""coordsSpace"": ""local"", ""points"": [ { ""pos"": [1, 0, 2] } ] }
}");
        // Order: select Barn existing #0, capture for Storage Unit, move #0. Then select Barn
        // manual #0 at (115, 0, -1), capture at (164, 0, -60), and move to (116, 0, -8).
        string o = g.Run("wait 2", "goto 108.1 0 -1.1", "press LeftShift F8", "wait 0.1", "goto -7 0 110", "press F9", "wait 0.1",
            "goto 108 0 -8 90", "press F8", "wait 0.1", "goto 115.1 0 -1.1", "press LeftShift F8", "wait 0.1",
            "goto 164 0 -60", "press F9", "wait 0.1", "goto 116 0 -8", "press F8", "show");
        Assert.Contains("Selected manual idle point #0 for 'Barn'. Press F8 to move it.", o);
        Assert.Contains("Moved manual idle point #0 for 'Barn'.", o);
        var w = Last(o);
        AssertAt(w["Barn"].Points[0], 108, 0, -8, 90);
        // Barn's manual point is index 4, after its 4 scene points.
        AssertAt(w["Barn"].Points[4], 116, 0, -8);
        // The capture added a Storage Unit point but left its point 0 in place.
        AssertAt(w["Storage Unit"].Points[0], -7, 0, 107);
        // No Hyland Manor point is at x 116, so the last move did not land there.
        Assert.DoesNotContain(w["Hyland Manor"].Points, p => System.Math.Abs(p.X - 116) < 0.01f);
        var doc = JsonNode.Parse(g.PointsJson);
        var barnPoint = doc["Barn"]["points"].AsArray().Single();
        Assert.Equal(new[] { 116f, 0f, -8f }, barnPoint["pos"].AsArray().Select(n => (float)n).ToArray());
        // The save keeps the point's note and leaves the Test Yard entry, with its local
        // coordinate space, as written.
        Assert.Equal("by the door", (string)barnPoint["note"]);
        Assert.Equal("local", (string)doc["Test Yard"]["coordsSpace"]);
        Assert.Equal(new[] { 1f, 0f, 2f }, doc["Test Yard"]["points"][0]["pos"].AsArray().Select(n => (float)n).ToArray());
    }

    [Theory, InlineData("Mono"), InlineData("Il2Cpp")]
    public void Job6_Hotkeys_PureClientIsRefusedWithAText(string build)
    {
        // The lobby file is a fresh temp path that this test never writes.
        using var g = new GameRun(build, Path.Combine(Path.GetTempPath(), "mw-nolobby-" + System.Guid.NewGuid().ToString("N") + ".json")).Cfg("AuthoringMode = true");
        string o = g.RunAs("--client", "wait 1", "goto -7 0 110", "press F9", "show");
        Assert.Contains("Authoring is host-only in multiplayer; ask the host to add idle points.", o);
        Assert.Contains("[SMS] Fixer: Authoring is host-only in multiplayer; ask the host to make changes for you.", o);
        // The refused capture writes no points.json, and Storage Unit keeps its 2 scene points.
        Assert.False(File.Exists(g.PointsPath));
        Assert.Equal(2, Last(o)["Storage Unit"].Points.Count);
    }

    [Theory, InlineData("Mono"), InlineData("Il2Cpp")]
    public void Job7_Hud_DrawnWhileAuthoring(string build)
    {
        using (var g = new GameRun(build).Cfg("AuthoringMode = true"))
        {
            // The first show comes before any property is bound. The selection at (108, 0, -8)
            // facing 90 then binds Barn and edits its existing point 0.
            string o = g.Run("wait 0.1", "show", "goto 108 0 -8 90", "press LeftShift F8", "show");
            var shows = Shows(o);
            Assert.Contains("Authoring ON | Property: (None)", shows[0].Hud);
            Assert.Contains("Next idx: 0 (existing 0 + manual 0)", shows[0].Hud);
            Assert.Contains("Authoring ON | Property: Barn", shows[1].Hud);
            Assert.Contains("Pos: 108.00, 0.00, -8.00 | Yaw: 90.0° | Snap: On", shows[1].Hud);
            // Next idx 4 counts Barn's 4 scene points and no manual ones.
            Assert.Contains("Next idx: 4 (existing 4 + manual 0) | Editing existing #0", shows[1].Hud);
            Assert.Contains("[F9] Capture  [F10] Reload  [F11] Remove", shows[1].Hud);
        }
        using (var g = new GameRun(build))
            Assert.Empty(Last(g.Run("wait 0.1", "show")).Hud);
    }

    [Theory, InlineData("Mono"), InlineData("Il2Cpp")]
    public void Job8_Markers_ColouredByNavMesh_ClearedAndRebuiltOnFlip(string build)
    {
        const string Existing = "0.20, 0.60, 1.00", OnNav = "0.20, 0.90, 0.30", OffNav = "1.00, 0.25, 0.25";
        using var g = new GameRun(build).Cfg("AuthoringMode = true")
            .Points(@"{ ""Barn"": { ""points"": [ { ""pos"": [115, 0, -1] }, { ""pos"": [120, 30, -1] } ] } }");
        using var s = g.Start();
        s.Send("wait 2");
        s.Send("show");
        s.Sync();
        // EditCfg changes the file and moves its time on, so the running program sees authoring
        // turn off, and later on again.
        g.EditCfg("AuthoringMode = true", "AuthoringMode = false");
        s.Send("wait 0.1");
        s.Send("show");
        s.Sync();
        g.EditCfg("AuthoringMode = false", "AuthoringMode = true");
        s.Send("wait 0.1");
        s.Send("show");
        var shows = Shows(s.Finish());
        Assert.Equal(3, shows.Count);
        // Both shows with authoring on must draw the same markers. Barn gets its 4 Existing
        // cylinders, then the two manual ones, labelled 0 to 5; every other property gets one
        // cylinder per point.
        foreach (var w in new[] { shows[0], shows[2] })
        {
            var barn = w.Markers.Where(m => m.Owner == "Barn").ToList();
            Assert.Equal(new[] { Existing, Existing, Existing, Existing, OnNav, OffNav }, barn.Where(m => m.Name == "Cylinder").Select(m => m.Color));
            Assert.Equal(new[] { "0", "1", "2", "3", "4", "5" }, barn.Where(m => m.Text != null).Select(m => m.Text));
            foreach (var kv in Capacity)
                Assert.Equal(kv.Key == "Barn" ? 6 : kv.Value, w.Markers.Count(m => m.Owner == kv.Key && m.Name == "Cylinder"));
            Assert.NotEmpty(w.Hud);
        }
        // With authoring off, the show lists no markers and no hud.
        Assert.Empty(shows[1].Markers);
        Assert.Empty(shows[1].Hud);
    }

    // Anchors register when a scene without live properties loads (the menu), and stay in the
    // index when the game scene loads; the nearest one picks the property a capture goes to.
    [Theory, InlineData("Mono"), InlineData("Il2Cpp")]
    public void Job9_Anchors_RegisteredOnSceneChangeAndPickTheNearestProperty(string build)
    {
        using var g = new GameRun(build).Cfg("AuthoringMode = true").Anchors(@"{
  ""Test Yard"": { ""anchors"": [ [300, 0, 300], [310, 0, 300] ] },
  ""sewer OFFICE"": { ""anchors"": [ [400, 0, 400] ] }
}");
        // scene Menu loads first so the anchors are registered, then scene Main; both captures
        // come after the 2 s wait.
        string o = g.Run("scene Menu", "scene Main", "wait 2", "goto 305 0 302", "press F9", "wait 0.1", "goto 400 0 402", "press F9", "show");
        // (305, 0, 302) is about 5.4 m from each Test Yard anchor, so the capture goes to Test
        // Yard, which has no live property.
        Assert.Contains("Captured point -> 'Test Yard'.", o);
        // The file spells 'sewer OFFICE', yet the capture 2 m from its anchor goes to the live
        // 'Sewer office'.
        Assert.Contains("Captured point -> 'Sewer office'.", o);
        var doc = JsonNode.Parse(g.PointsJson);
        Assert.NotNull(doc["Test Yard"]["points"]);
        var sewer = Last(o)["Sewer office"];
        // The 3 scene points plus the capture give 4, with the new one at index 3.
        Assert.Equal(4, sewer.Points.Count);
        AssertAt(sewer.Points[3], 400, 0, 402);
        // The name-only property's markers are redrawn in place at each rebuild, not added again.
        Assert.Single(Last(o).Markers, m => m.Owner == "Test Yard" && m.Name == "Cylinder");
    }

    [Theory, InlineData("Mono"), InlineData("Il2Cpp")]
    public void Job10_CoopSync_ClientGetsTheHostsLayout(string build)
    {
        using var host = new GameRun(build).Points(@"{ ""Barn"": { ""points"": [ { ""pos"": [115, 0, -1], ""yaw"": 90 }, { ""pos"": [117, 0, -1] } ] } }");
        // The host gets a lobby file path in its own folder, and the client is given the same
        // path.
        host.Env["MW_STEAM_LOBBY_FILE"] = Path.Combine(host.Dir, "lobby.json");
        var hw = Last(host.RunAs("--host", "wait 2", "show"));
        using var client = new GameRun(build, host.Env["MW_STEAM_LOBBY_FILE"]);
        // The client folder has no points.json, so a Barn of 6 can only come from the host's
        // layout.
        var cw = Last(client.RunAs("--client", "wait 2", "show"));
        Assert.Equal(6, cw["Barn"].Capacity);
        foreach (var hp in hw.Props)
        {
            var cp = cw[hp.Name];
            Assert.Equal(hp.Capacity, cp.Capacity);
            Assert.Equal(hp.Points.Count, cp.Points.Count);
            // Every property must match the host in capacity, point count, and each point's
            // position and yaw.
            for (int i = 0; i < hp.Points.Count; i++) AssertAt(cp.Points[i], hp.Points[i].X, hp.Points[i].Y, hp.Points[i].Z, hp.Points[i].Yaw);
        }
        Assert.True(cw["Barn"].Points[4].Mw && cw["Barn"].Points[5].Mw);
    }

    [Theory, InlineData("Mono"), InlineData("Il2Cpp")]
    public void Job11_Diagnostics_StateLinesAndNreLoggedOnceWithTheExceptionKept(string build)
    {
        using var g = new GameRun(build).Cfg("EnableCoopNetLogging = true");
        g.Env["MW_STEAM_LOBBY_FILE"] = Path.Combine(g.Dir, "lobby.json");
        // The host, with coop logging on, replicates the Name field twice, then waits 1.5 s.
        string o = g.RunAs("--host", "replicate Name Alpha", "replicate Name Beta", "wait 1.5");
        const string Net = "NetworkManager=ok client=True server=True";
        Assert.Contains("[COOPNET][Load] ConfigurationReplicator instrumentation fully patched (ReceiveStringField + closure).", o);
        Assert.Contains("[COOPNET][Load] UnityEvent invocation instrumentation patched methods=1", o);
        Assert.Contains("[COOPNET][Authority] ctx=PropertyPatches.Postfix; nm=client=True server=True; authoritative=True; scene='Main'", o);
        Assert.Contains("[COOPNET][FishNet] state=" + Net, o);
        Assert.Contains("[COOPNET][Steam] client initialized", o);
        Assert.Contains("[COOPNET][Steam] state=inLobby=True isHost=True", o);
        // The state line with 'seen' appears once. Each NRE diagnostic is also printed once,
        // keeping the first call's args (Alpha), while the network failure line appears for both
        // calls.
        Assert.Equal(1, Count(o, Net + "; seen "));
        Assert.Contains("ConfigurationReplicator.ReceiveStringField: args=[\"Name\", \"Alpha\"]", o);
        Assert.Equal(1, Count(o, Net + "; NRE in ", "<ReceiveStringField>g__Do|", "captured=", "NullReferenceException"));
        Assert.Equal(1, Count(o, Net + "; NRE in ", "ConfigurationReplicator.ReceiveStringField; args=[\"Name\", \"Alpha\"]", "NullReferenceException"));
        Assert.Equal(1, Count(o, Net + "; NRE during UnityEvent invoke; method="));
        Assert.Equal(2, Count(o, "[Network] ReceiveStringField(Name) failed: System.NullReferenceException"));
    }
}
