/*
 * Lays down territory .cfg files through Host, starts or reloads, then checks
 * TerritoryState.Lands, the captured log and the visible menu texts. Reloads come either from
 * TerritoryNet.Reload or from the folder watcher, so tests poll with Host.Wait or advance Engine
 * time. Plugin settings are static config entries changed by rewriting the plugin's .cfg through
 * Edit, so tests that change them restore the defaults in finally.
 */
using BiomeLockAPI;
using TMPro;
using Territory;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Tests;

public class FilesTests
{
    static string PluginCfg => Path.Combine(Host.Config, "caldebex.Territory.cfg");
    static string F(string name) => Path.Combine(Host.Folder, name + ".cfg");
    /// <summary>
    /// Loaded IDs comma-joined in Lands order, so it checks sort order as well as membership.
    /// </summary>
    static string Ids => string.Join(",", TerritoryState.Lands.Select(l => l.ID));
    /// <summary>
    /// n occurrences of the marker split the log into n + 1 pieces; the log is not cleared within a
    /// test, so the count grows with each load.
    /// </summary>
    static int Loads => Host.Log.ToString().Split("Territories loaded").Length - 1;
    // Edits the plug-in's .cfg until done; an edit within a second of a reload is dropped by design, so it is retried.
    static bool Edit(Func<bool> done, params (string key, string value)[] edits)
    {
        for (int i = 0; i < 3; i++)
        {
            // Replaces only lines that start with a listed key followed by " =", keeping all
            // others; a key missing from the file is never added, and FirstOrDefault's default
            // tuple, whose key is null, means no edit for that line.
            File.WriteAllLines(PluginCfg, File.ReadAllLines(PluginCfg).Select(l => edits.FirstOrDefault(e => l.StartsWith(e.key + " =")) is var e && e.key != null ? e.key + " = " + e.value : l));
            // Returns false only if the condition still fails after all three attempts.
            if (Host.Wait(done, 20)) return true;
        }
        return false;
    }
    /// <summary>
    /// Only objects active in the hierarchy count, so closed menus and hidden tabs add nothing.
    /// </summary>
    static string[] Texts => Resources.FindObjectsOfTypeAll<TMP_Text>().Where(t => t.gameObject.activeInHierarchy).Select(t => t.text).ToArray();
    static void OpenMenu(string id, int tab)
    {
        var totem = Resources.FindObjectsOfTypeAll<TerritoryTotem>().First(t => t.ID == id);
        Host.Player.transform.position = totem.transform.position;
        Assert.True(totem.Interact(Host.Player, false, false));
        Resources.FindObjectsOfTypeAll<Button>().First(b => b.name == "Tab" + tab).onClick.Invoke();
        // One frame lets the clicked tab build its contents before Texts is read.
        Engine.RunFrame();
    }

    [Fact]
    public void WorldStartLoadsEveryFileInPriorityOrderWithDefaults()
    {
        // Written in the order b, z, a; the third Host.Cfg argument is x, keeping z clear of the
        // others, and a is hand-written with both comment styles so everything but Name and
        // Coordinates takes its default.
        Host.Files(("b", Host.Cfg("b", "Priority = 1")), ("z", Host.Cfg("z", "Priority = 5", 200)), ("a", "# note\n; other\n[a]\nName = A\nCoordinates = 10, -20\n"));
        Host.Start();
        // Higher Priority comes first; a and b tie at 1 and follow their names, not the order they
        // were written.
        Assert.Equal("z,a,b", Ids);
        Assert.Contains("Territories loaded: 3.", Host.Log.ToString());
        Land a = TerritoryState.Get("a");
        // Coordinates 10, -20 become x and z with y 0; with no border the outer half size equals
        // the half size of 30.
        Assert.Equal(("A", new Vector3(10, 0, -20), 30f, 30f, 1f, 10f, 1f, 36f, Heightmap.Biome.Meadows, "Grass", ""),
            (a.Name, a.Center, a.HalfSize, a.OuterHalfSize, a.Number("Priority"), a.Number("MaxMembers"), a.Number("MovementSpeedMultiplier"), a.Number("GroundHeight"), a.Biome, a.Values["GroundPaint"], a.Owner));
        Assert.Equal(new[] { "Enabled" }, a.Flags);
        Assert.True(a.Enabled);
    }

    [Fact]
    public void WrongFilesAreRejectedWithFileLineAndReasonKeepingLiveTerritories()
    {
        Host.Files(("good", Host.Cfg("good")));
        Host.Start();
        // A file holding only section x and the given settings, one per line, free of Host.Cfg
        // defaults.
        string Named(string settings) => $"[x]\n{settings.Replace("; ", "\n")}\n";
        var bad = new (string text, string error)[]
        {
            (Host.Cfg("x", "NoBuild = yes"), "x.cfg: NoBuild must be true or false."),
            (Host.Cfg("x", "Size = 0"), "x.cfg: Size is outside its allowed range."),
            (Host.Cfg("x", "MovementSpeedMultiplier = 11"), "x.cfg: MovementSpeedMultiplier is outside its allowed range."),
            (Host.Cfg("x", "MaxMembers = 2.5"), "x.cfg: MaxMembers must be an integer."),
            (Host.Cfg("x", "Foo = 1"), "x.cfg: Unknown or removed setting: Foo"),
            (Host.Cfg("x", "Biome = Moon"), "x.cfg: Invalid Biome."),
            (Host.Cfg("x", "GroundPaint = Snow"), "x.cfg: Invalid GroundPaint."),
            (Named("Name = <b>; Coordinates = 0, 0"), "x.cfg: Name must contain 1-24 plain text characters."),
            (Named("Name = x; Coordinates = 1"), "x.cfg: Coordinates must be finite"),
            (Named("Name = x; Coordinates = 0, 20001"), "x.cfg: Coordinates must be finite"),
            (Host.Cfg("x", $"MaxMembers = 1; Members = {Host.GuestId}, {Host.OtherId}"), "x.cfg: Members exceeds MaxMembers."),
            (Host.Cfg("x", "Size = 5; Size = 6"), "x.cfg:5: duplicate Size"),
            (Host.Cfg("x", "[y]"), "x.cfg: exactly one territory section is allowed."),
            ("Name = x\n[x]\n", "x.cfg:1: invalid entry."),
            (Host.Cfg("good", "", 300), "Duplicate territory ID: good"),
        };
        foreach (var (text, error) in bad)
        {
            Host.Log.Clear();
            Host.Files(("good", Host.Cfg("good")), ("x", text));
            TerritoryNet.Reload();
            // One bad file rejects the whole reload, so Ids stays exactly good.
            Assert.Contains("CFG reload rejected; existing territories kept. ", Host.Log.ToString());
            Assert.Contains(error, Host.Log.ToString());
            Assert.Equal("good", Ids);
        }
        // 513 files exceed the cap and reject the reload rather than loading the first 512.
        Host.Files(Enumerable.Range(0, 513).Select(i => ("t" + i, Host.Cfg("t" + i))).ToArray());
        TerritoryNet.Reload();
        Assert.Contains("Maximum 512 territories supported.", Host.Log.ToString());
        Assert.Equal("good", Ids);

        // Over MaxTerritorySize (500): the enabled ones are skipped with their error, the rest load.
        Host.Log.Clear();
        // The affected side is Size plus twice the extra width: big is 400 + 2 × 60 = 520 and
        // slope is 400 + 2 × 51 = 502; off is disabled, so its 600 is not checked.
        Host.Files(("good", Host.Cfg("good")), ("big", Host.Cfg("big", "Size = 400; ProtectionBorderEnabled = true; ProtectionBorderWidth = 60")),
            ("slope", Host.Cfg("slope", "Size = 400; ForceGroundHeight = true; GroundSlopeWidth = 51")), ("off", Host.Cfg("off", "Size = 600; Enabled = false")));
        TerritoryNet.Reload();
        Assert.Equal("good,off", Ids);
        Assert.Contains("big.cfg: territory ignored, affected area side 520 m exceeds MaxTerritorySize 500 m", Host.Log.ToString());
        Assert.Contains("slope.cfg: territory ignored, affected area side 502 m", Host.Log.ToString());
    }

    [Fact]
    public void ChangedFilesAreReloadedOnceAfterTheWritesStop()
    {
        Host.Files(("a", Host.Cfg("a")));
        Host.Start();
        // Four saves 150 ms apart with Size 10, 20, 30 and 40; b sits at x 300.
        for (int i = 1; i <= 4; i++) { File.WriteAllText(F("b"), Host.Cfg("b", "Size = " + (10 * i), 300)); Thread.Sleep(150); }
        // 0.6 s after the last write is too soon, so b is still absent.
        Engine.Run(0.6f);
        Assert.Equal("a", Ids);
        Assert.True(Host.Wait(() => Ids == "a,b"));
        Engine.Run(0.5f);
        // Two loads: the world start plus one reload for all four writes, carrying the last Size.
        Assert.Equal((2, 40f), (Loads, TerritoryState.Get("b").Number("Size")));
        // Identical content causes no load; the wait below always runs its full length.
        File.WriteAllText(F("b"), Host.Cfg("b", "Size = 40", 300));
        Host.Wait(() => false, 16);
        Assert.Equal(2, Loads);
        // The rename is the third load and keeps ID b with the new FilePath; the deletion is the
        // fourth.
        File.Move(F("b"), F("c"));
        Assert.True(Host.Wait(() => TerritoryState.Get("b")?.FilePath == F("c")));
        File.Delete(F("c"));
        Assert.True(Host.Wait(() => Ids == "a"));
        Assert.Equal(4, Loads);
    }

    [Fact]
    public void PluginSettingsAreWrittenAndEditsApply()
    {
        try
        {
            Host.Files(("home", Host.Cfg("home", "Size = 20; CustomPaint = true")), ("big", Host.Cfg("big", "Size = 200", 1000, 1000)));
            Host.Start();
            string written = File.ReadAllText(PluginCfg);
            // Every entry must sit on its own line directly below a "## " description line.
            foreach (string entry in new[] { "ShowOnMap = true", "ShowMapInfo = true", "MaxTerritorySize = 500", "LiveTerrainRefresh = false",
                "OwnerBiomes = Meadows, BlackForest, Swamp, Mountain, Plains, Mistlands, DeepNorth", "OwnerTerrainCooldown = 5", "BiomeLockBypass = false" })
                Assert.Matches(@"## \S[^\n]*\n" + System.Text.RegularExpressions.Regex.Escape(entry) + "\n", written);
            Minimap.instance.GenerateWorldMap();
            Color ground = Minimap.instance.m_mapTexture.GetPixel(200, 200);
            Assert.Equal(Color.black, Minimap.instance.m_mapTexture.GetPixel(128, 128));

            // big's 200 m side exceeds the new limit of 100, leaving only home.
            Assert.True(Edit(() => Ids == "home", ("MaxTerritorySize", "100"), ("OwnerBiomes", "Swamp, Moon, meadows, Swamp"), ("ShowOnMap", "false")));
            Assert.Contains("big.cfg: territory ignored, affected area side 200 m exceeds MaxTerritorySize 100 m", Host.Log.ToString());
            // Moon is dropped and logged, meadows matches regardless of case, and the second Swamp
            // is dropped, keeping first-seen order.
            Assert.Equal(new[] { Heightmap.Biome.Swamp, Heightmap.Biome.Meadows }, Schema.OwnerBiomes);
            Assert.Contains("OwnerBiomes ignores unknown or unavailable biomes: Moon", Host.Log.ToString());
            Assert.NotEqual(Color.black, Minimap.instance.m_mapTexture.GetPixel(128, 128));

            // The log shows 0 raised to 1 m, so even the 20 m home is dropped.
            Assert.True(Edit(() => Ids == "", ("MaxTerritorySize", "0")));
            Assert.Contains("home.cfg: territory ignored, affected area side 20 m exceeds MaxTerritorySize 1 m", Host.Log.ToString());
        }
        finally
        {
            TerritoryPlugin.MaxTerritorySize.Value = 500f;
            TerritoryPlugin.OwnerBiomes.Value = string.Join(", ", Schema.DefaultOwnerBiomes);
            TerritoryPlugin.ShowOnMap.Value = true;
        }
    }

    [Fact]
    public void MenuSettingsRefreshAnOpenMenu()
    {
        try
        {
            Host.Client(Host.GuestId, Host.Snapshot(new[] { ("home", Host.Cfg("home", $"OwnerID = {Host.GuestId}; ForceBiome = true; CustomPaint = true")) }));
            // Marks BiomeLock as loaded with Meadows locked.
            API.IsLoaded = true;
            API.LockedBiomes.Add(Heightmap.Biome.Meadows);
            OpenMenu("home", 2);
            Assert.Contains("Terrain changes show after leaving the area and coming back. Owners can change them once every 5 minutes.", Texts);
            Assert.Contains(Texts, t => t.Contains("Locked by BiomeLock"));

            // Edit waits for the config value itself; the menu that is already open must redraw
            // without being reopened.
            Assert.True(Edit(() => TerritoryPlugin.LiveTerrainRefresh.Value, ("LiveTerrainRefresh", "true")));
            Assert.Contains("Terrain changes show right away. Owners can change them once every 5 minutes.", Texts);
            Assert.True(Edit(() => TerritoryPlugin.BypassBiomeLock.Value, ("BiomeLockBypass", "true")));
            Assert.DoesNotContain(Texts, t => t.Contains("Locked by BiomeLock"));
        }
        finally
        {
            // Restores the host identity and clears the BiomeLock API state for later tests.
            Host.Local(Host.HostId);
            API.IsLoaded = false;
            API.LockedBiomes.Clear();
            TerritoryPlugin.LiveTerrainRefresh.Value = false;
            TerritoryPlugin.BypassBiomeLock.Value = false;
        }
    }

    [Fact]
    public void MenuAndNoticeTextsComeOutInEnglishWithArguments()
    {
        Host.Files(("home", Host.Cfg("home", "MaxMembers = 3")));
        Host.Start();
        Host.Join(Host.GuestId, "Guest");
        OpenMenu("home", 1);
        Assert.Contains("Members (0 / 3)", Texts);
        // Add buttons are named Add: plus the player ID.
        Resources.FindObjectsOfTypeAll<Button>().First(b => b.name == "Add:" + Host.GuestId).onClick.Invoke();
        Engine.Run(0.1f);
        Assert.Contains("Guest was added as a member.", Texts);
        Assert.Contains("Members (1 / 3)", Texts);
        // The addition is written back to home.cfg.
        Assert.Contains("Members = " + Host.GuestId, Host.Read("home"));
    }
}
