/*
 * Tests for territory terrain overrides: forced ground height and its edge slope, forced biomes,
 * custom paint masks, priority between overlapping territories, live refresh after a reload, the
 * BiomeLock bypass and nested natural-terrain scopes. Each test writes territory files with
 * Host.Cfg, starts the host through Start (which clears existing heightmaps first), builds
 * heightmaps with Map and then reads their heights, normals, biomes and paint. Static settings
 * such as LiveTerrainRefresh, BypassBiomeLock and the BiomeLockAPI lists are restored in finally
 * blocks, and Dispose destroys every heightmap after each test.
 */
using System.Collections;
using System.Reflection;
using Territory;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static Heightmap.Biome;

namespace Tests;

public class TerrainTests : IDisposable
{
    public void Dispose() => Fresh();
    static WorldGenerator W => WorldGenerator.instance;
    // Natural ground of the stand-in world in Meadows.
    static float N(float x) => 40f + x * 0.01f;

    /// <summary>
    /// Passing a mask marks the map as a distant LOD. One engine frame runs before returning, so
    /// callers read the built heights, mesh and mask.
    /// </summary>
    static Heightmap Map(float x, float z, Texture2D mask = null)
    {
        var map = new GameObject("Map").AddComponent<Heightmap>();
        map.transform.position = new Vector3(x, 0, z);
        map.m_isDistantLod = mask != null;
        map.m_paintMask = mask;
        Engine.RunFrame();
        return map;
    }
    /// <summary>
    /// Heights are stored row-major with 65 vertices per row, so (42, 32) reads index 32 * 65 + 42
    /// = 2122. The asserts treat vertex i as world coordinate (map position − 32 + i): on a map at
    /// x 0, vertex 52 is x 20.
    /// </summary>
    static float H(Heightmap map, int x, int z) => map.m_heights[z * 65 + x];
    /// <summary>
    /// Files are written before the heightmaps are cleared and the host starts, so the new host
    /// loads exactly these territories.
    /// </summary>
    static void Start(params (string, string)[] files) { Host.Files(files); Fresh(); Host.Start(); }
    /// <summary>
    /// ToArray copies the collection before any map is destroyed.
    /// </summary>
    static void Fresh() { foreach (Heightmap map in Heightmap.GetAllHeightmaps().ToArray()) UnityEngine.Object.Destroy(map.gameObject); }
    /// <summary>
    /// Reloads territory files on a running host, so existing heightmaps, totems and clutter
    /// survive and show what the reload refreshes.
    /// </summary>
    static void Reload(params (string, string)[] files) { Host.Files(files); TerritoryNet.Reload(); }
    /// <summary>
    /// FindObjectsOfTypeAll also returns inactive buttons, and the last match is used. A frame then
    /// runs so the menu reacts.
    /// </summary>
    static void Click(string name) { Resources.FindObjectsOfTypeAll<Button>().Last(b => b.name == name).onClick.Invoke(); Engine.RunFrame(); }
    static bool Apply => Resources.FindObjectsOfTypeAll<Button>().Last(b => b.name == "ApplyTerrain").interactable;

    [Fact]
    public void ForcedGroundFlattensTheTerritoryAndSlopesItsEdges()
    {
        Start(("g", Host.Cfg("g", "ForceGroundHeight = true; GroundHeight = 20; GroundSlopeWidth = 10; Size = 20", 32, 32)),
              ("m", Host.Cfg("m", "ForceBiome = true; Biome = Mountain; Size = 40", 300, 300)));
        var map = Map(32, 32);
        Assert.True(Heightmap.GetHeight(new Vector3(32, 0, 32), out float ground));
        Assert.Equal(20f, ground);
        // Vertex 42 is world x 42, 10 m from the centre at 32, which is still on the flat 20 m
        // ground. Vertex 60 is 28 m out, past the 10 m edge plus the 10 m slope, so it reads
        // natural ground.
        Assert.Equal(20f, H(map, 42, 32));
        Assert.Equal(N(60), H(map, 60, 32), 3);
        // The ground rises beyond the edges: edge normals lean inwards, inner ones stay up.
        Vector3[] normals = map.m_renderMesh.normals;
        // Vertex 42 is the +x edge and 22 the −x edge. 42 * 65 + 32 is the +z edge. Each normal
        // tilts back towards the centre.
        Assert.True(normals[32 * 65 + 42].x < 0 && normals[32 * 65 + 22].x > 0 && normals[42 * 65 + 32].z < 0);
        // All neighbours of the centre vertex are at 20 m, so its normal is exactly up.
        Assert.Equal(Vector3.up, normals[32 * 65 + 32]);
        // Height queries read the natural biome under a forced one.
        Assert.Equal(Mountain, W.GetBiome(300, 300));
        Assert.Equal(N(300), W.GetHeight(300, 300), 3);
        Assert.Equal(N(300), W.GetPregenerationHeight(300, 300), 3);
    }

    [Fact]
    public void CustomPaintPaintsOnlyItsTerritoryAndNotDistantMaps()
    {
        Start(("p", Host.Cfg("p", "CustomPaint = true; GroundPaint = Dirt; Size = 20", 32, 32)),
              ("q", Host.Cfg("q", "Size = 8", 10, 10)));
        Texture2D mask = Map(32, 32).m_paintMask, far = Map(32, 32, new Texture2D(64, 64)).m_paintMask;
        // Dirt is written as a full red channel with green and blue left at zero.
        Assert.Equal((1f, 0f, 0f), (mask.GetPixel(32, 32).r, mask.GetPixel(32, 32).g, mask.GetPixel(32, 32).b));
        // Pixel (10, 10) lies outside p's square but inside q, which has no custom paint, so it
        // stays unpainted.
        Assert.Equal(0f, mask.GetPixel(10, 10).r);
        Assert.Equal(0f, mask.GetPixel(2, 60).r);
        // The distant map covers the same ground but keeps its own mask unpainted.
        Assert.Equal(0f, far.GetPixel(32, 32).r);
    }

    [Fact]
    public void ForcedBiomeAnswersEveryBiomeQueryInItsReach()
    {
        Start(("b", Host.Cfg("b", "ForceBiome = true; Biome = Mountain; Size = 40")));
        var map = Map(16, 16);
        // Only the first corner of the map at (16, 16) is inside the forced reach; the other three
        // keep the natural biome.
        Assert.Equal(new[] { Mountain, Meadows, Meadows, Meadows }, map.m_cornerBiomeList);
        Assert.Equal((Mountain, Mountain, Mountain, Meadows), (W.GetBiome(10, 10), W.GetBiomeSector(10, 10).Biome, W.GetBiomeSector(new Vector3(10, 0, 10)).Biome, W.GetBiome(30, 30)));
        Assert.Equal((Mountain, Meadows), (map.GetBiome(new Vector3(18, 0, 18)), map.GetBiome(new Vector3(30, 0, 30))));
        // On the map at (16, 16), vertex (34, 34) is world (18, 18) and vertex (56, 56) is world
        // (40, 40). Vertex colours therefore follow the same forced and natural answers as
        // GetBiome.
        Assert.Equal(Heightmap.GetBiomeColor(Mountain).r, map.m_renderMesh.colors32[34 * 65 + 34].r);
        Assert.Equal(Heightmap.GetBiomeColor(Meadows).r, map.m_renderMesh.colors32[56 * 65 + 56].r);
        // A map touching the reach with natural corners has the biome; natural height ignores it.
        var side = Map(50, 0);
        Assert.DoesNotContain(Mountain, side.m_cornerBiomeList);
        Assert.True(side.HaveBiome(Mountain));
        Assert.False(side.HaveBiome(Swamp));
        Assert.Equal(N(10), W.GetHeight(10, 10), 3);
    }

    [Fact]
    public void ForcedGroundKeepsNaturalWaterDepthAndRebuiltMapsRefreshOnce()
    {
        try
        {
            // Only an x coordinate is passed, so the territory sits at x −1100.
            Start(("w", Host.Cfg("w", "ForceGroundHeight = true; GroundHeight = 50; Size = 80", -1100)));
            var map = Map(-1100, 0);
            var water = new GameObject("Water").AddComponent<WaterVolume>();
            water.m_heightmap = map;
            water.m_waterSurface = water.gameObject.AddComponent<Renderer>();
            water.m_waterSurface.sharedMaterial = new Material();
            map.Regenerate();
            // Expected depths come from natural ground at the corner x coordinates −1132 and −1068
            // (map x ± 32), not from the forced 50 m ground.
            float[] natural = { 30 - N(-1132), 30 - N(-1068), 30 - N(-1068), 30 - N(-1132) };
            Assert.Equal(50f, H(map, 0, 0));
            // The heightmap, the water volume, the water material and the map material must all
            // carry the same natural depths.
            foreach (float[] depth in new[] { map.m_oceanDepth, water.m_depth, water.m_waterSurface.sharedMaterial.GetFloatArray("_depth"), map.m_materialInstance.GetFloatArray("_depth") })
                for (int i = 0; i < 4; i++) Assert.Equal(natural[i], depth[i], 3);
            TerritoryPlugin.LiveTerrainRefresh.Value = true;
            Reload(("w", Host.Cfg("w", "Size = 80", -1100)));
            // 9 is written as a marker. After the live refresh has run, the marker is gone only if
            // the rebuild rewrote the volume's depth.
            water.m_depth = new float[] { 9, 9, 9, 9 };
            Engine.Run(3f);
            Assert.Equal(natural[0], water.m_depth[0], 3);
            water.m_depth = new float[] { 9, 9, 9, 9 };
            // A later manual Regenerate must leave the marker alone: the water is refreshed once
            // per live rebuild, not on every regeneration.
            map.Regenerate();
            Assert.Equal(9f, water.m_depth[0]);
            UnityEngine.Object.Destroy(water.gameObject);
        }
        finally { TerritoryPlugin.LiveTerrainRefresh.Value = false; }
    }

    [Fact]
    public void ChangedTerrainRefreshesMapsGrassBiomeCacheAndTotem()
    {
        try
        {
            var clutter = new GameObject("Clutter").AddComponent<ClutterSystem>();
            Start(("r", Host.Cfg("r", "ForceGroundHeight = true; GroundHeight = 20; ForceBiome = true; Biome = Mountain; Size = 40")));
            Heightmap near = Map(16, 16), far = Map(500, 500);
            Transform totem = Resources.FindObjectsOfTypeAll<TerritoryTotem>().Single().transform;
            // The totem stands 0.1 m above the forced 20 m ground.
            Assert.Equal(20.1f, totem.position.y, 3);
            // Without LiveTerrainRefresh nothing is rebuilt.
            Reload(("r", Host.Cfg("r", "ForceGroundHeight = true; GroundHeight = 20; ForceBiome = true; Biome = Plains; Size = 40")));
            Assert.Empty(TerrainRefresh.Pending);
            Assert.Empty(clutter.m_grassResets);
            TerritoryPlugin.LiveTerrainRefresh.Value = true;
            // The private static biome-area cache is read through reflection so the test can see
            // when a reload clears it.
            var cache = (IDictionary)typeof(WorldGenerator).GetField("s_cachedBiomeAreas", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            W.GetBiomeArea(new Vector2s(1, 1));
            W.GetBiomeArea(new Vector2s(2, 1));
            int cached = cache.Count;
            // This reload drops the forced ground and changes the biome to Swamp. Only the near
            // map overlaps the territory, so only it is queued. Grass is reset around the origin
            // within 22 × 1.42 = 31.24 m.
            Reload(("r", Host.Cfg("r", "ForceBiome = true; Biome = Swamp; Size = 40")));
            Assert.Equal(new[] { near }, TerrainRefresh.Pending);
            Assert.Contains((Vector3.zero, 22f * 1.42f), clutter.m_grassResets);
            W.GetBiomeArea(new Vector2s(1, 1));
            // After the reload, one query leaves a single entry, which shows the earlier two or
            // more entries were cleared.
            Assert.True(cached >= 2 && cache.Count == 1);
            W.GetBiomeArea(new Vector2s(2, 1));
            Assert.Equal(2, cache.Count);
            // The totem does not move until the queued rebuild runs. After 3 s it sits 0.1 m above
            // natural ground and the queue is empty.
            Assert.Equal(20.1f, totem.position.y, 3);
            Engine.Run(3f);
            Assert.Equal(Swamp, near.m_cornerBiomeList[0]);
            Assert.Equal(N(0), H(near, 16, 16), 3);
            Assert.Equal(N(0) + 0.1f, totem.position.y, 3);
            Assert.Empty(TerrainRefresh.Pending);
            UnityEngine.Object.Destroy(clutter.gameObject);
        }
        finally { TerritoryPlugin.LiveTerrainRefresh.Value = false; }
    }

    [Fact]
    public void BiomeLockIsBypassedInsideTerritoriesOrLimitsTheOwnersPicker()
    {
        var at = new Vector3(100, N(100), 103);
        BiomeLockAPI.API.IsLoaded = true;
        BiomeLockAPI.API.LockedBiomes.Add(BlackForest);
        try
        {
            TerritoryPlugin.BypassBiomeLock.Value = true;
            // The guest owns k, and ForceBiome is on, so the bypass check applies inside it.
            Host.Files(("k", Host.Cfg("k", "OwnerID = " + Host.GuestId + "; ForceBiome = true", 100, 100)));
            Fresh();
            Host.Start(at: at);
            // Exactly one bypass callback is registered. It returns true only inside a territory,
            // and it reads BypassBiomeLock on every call, so switching the setting off takes
            // effect at once.
            Func<Vector3, bool> bypass = BiomeLockAPI.API.Bypasses.Single();
            Assert.True(bypass(new Vector3(100, 0, 100)));
            Assert.False(bypass(new Vector3(300, 0, 300)));
            TerritoryPlugin.BypassBiomeLock.Value = false;
            Assert.False(bypass(new Vector3(100, 0, 100)));
            // The admin host may pick a locked biome; the owner on a client may not.
            TerritoryMenu.Open("k");
            Click("Tab2");
            // From the default biome, NextBiome reaches the locked BlackForest. The admin host may
            // still apply it.
            Click("NextBiome");
            Assert.True(Apply);
            Host.Client(Host.GuestId, TerritoryPlugin.StateSync.Value, at);
            TerritoryMenu.Open("k");
            Click("Tab2");
            Click("NextBiome");
            Assert.False(Apply);
            string locked = TerritoryText.L("$territory_terrain_biome_locked");
            Assert.Contains(Resources.FindObjectsOfTypeAll<TMPro.TMP_Text>(), t => t.text.Contains(locked));
            // Stepping past the locked biome makes Apply available again.
            Click("NextBiome");
            Assert.True(Apply);
        }
        finally
        {
            // Menu, local identity, setting and BiomeLock state are all static and are reset so
            // later tests start clean.
            TerritoryMenu.Close();
            Host.Local(Host.HostId);
            TerritoryPlugin.BypassBiomeLock.Value = false;
            BiomeLockBypass.Unlink();
            BiomeLockAPI.API.IsLoaded = false;
            BiomeLockAPI.API.LockedBiomes.Clear();
        }
    }

    [Fact]
    public void SlopeBlendsBackToNaturalGroundUpToItsEdge()
    {
        Start(("s", Host.Cfg("s", "ForceGroundHeight = true; GroundHeight = 20; GroundSlopeWidth = 10; Size = 20")),
              ("z", Host.Cfg("z", "ForceGroundHeight = true; GroundHeight = 20; Size = 20", 500)));
        float Ground(float x, float z) => W.GetBiomeHeight(Meadows, x, z);
        Assert.Equal(20f, Ground(10, 0));
        // The slope blend is a smoothstep of distance over width. At 15, t = 5/10 = 0.5 gives 0.5.
        // At −13, t = 0.3 gives 3·0.09 − 2·0.027 = 0.216.
        Assert.Equal(20f + (N(15) - 20f) * 0.5f, Ground(15, 0), 3);
        Assert.Equal(20f + (N(-13) - 20f) * 0.216f, Ground(-13, 0), 3);
        // The slope ends at its width, measured from the nearest inner point (corners are round).
        Assert.Equal(N(20), Ground(20, 0), 3);
        // The nearest inner point to (16, 18) is the corner (10, 10), √(36 + 64) = 10 m away. That
        // equals the slope width, so the ground is natural.
        Assert.Equal(N(16), Ground(16, 18), 3);
        // Territory z has no GroundSlopeWidth, so the ground changes straight from flat at 510 to
        // natural at 511.
        Assert.Equal((20f, N(511)), (Ground(510, 0), Ground(511, 0)));
        var map = Map(0, 0);
        // On the map at the origin, vertices 42, 47 and 52 are world x 10, 15 and 20.
        Assert.Equal((20f, N(20)), (H(map, 42, 32), H(map, 52, 32)));
        Assert.Equal(Ground(15, 0), H(map, 47, 32), 3);
    }

    [Fact]
    public void HigherPriorityTerritoryWinsGroundBiomeAndPaint()
    {
        Start(("a", Host.Cfg("a", "ForceGroundHeight = true; GroundHeight = 30; ForceBiome = true; Biome = Plains; CustomPaint = true; GroundPaint = Dirt; Size = 20", 10)),
              ("b", Host.Cfg("b", "Priority = 2; ForceGroundHeight = true; GroundHeight = 10; ForceBiome = true; Biome = Swamp; CustomPaint = true; GroundPaint = Paved; Size = 20")));
        Texture2D mask = Map(0, 0).m_paintMask;
        // At x 5 both squares overlap, and b with Priority 2 wins height, biome and Paved paint
        // (blue). At x 15 only a applies, giving Dirt in red. Pixels 37 and 47 are world x 5 and
        // 15.
        Assert.Equal((10f, Swamp, 1f), (W.GetBiomeHeight(Meadows, 5, 0), W.GetBiome(5, 0), mask.GetPixel(37, 32).b));
        Assert.Equal((30f, Plains, 1f), (W.GetBiomeHeight(Meadows, 15, 0), W.GetBiome(15, 0), mask.GetPixel(47, 32).r));
    }

    [Fact]
    public void NaturalScopesNestAndNeverGoBelowZero()
    {
        Start(("n", Host.Cfg("n", "ForceBiome = true; Biome = Mountain")));
        NaturalTerrain.EnterBiome();
        // The height query inside the scope must not end it: GetBiome still answers naturally
        // afterwards.
        W.GetHeight(0, 0);
        Assert.Equal(Meadows, W.GetBiome(0, 0));
        NaturalTerrain.ExitBiome();
        // The extra exit is clamped: a single later Enter still switches to natural answers, and a
        // single Exit switches back.
        NaturalTerrain.ExitBiome();
        Assert.Equal(Mountain, W.GetBiome(0, 0));
        NaturalTerrain.EnterBiome();
        Assert.Equal(Meadows, W.GetBiome(0, 0));
        NaturalTerrain.ExitBiome();
        Assert.Equal(Mountain, W.GetBiome(0, 0));
    }
}
