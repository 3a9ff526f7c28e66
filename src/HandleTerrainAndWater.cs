/*
 * Repairs terrain and water after lands change. Apply queues every loaded heightmap near a changed
 * area in Pending, pokes it and resets grass there; the Regenerate prefix consumes that entry,
 * moves the map to Rebuilt and clears its build data and corner biome lists so they are computed
 * again. The UpdateCornerDepths postfix then consumes Rebuilt and, for ground-enabled maps, writes
 * natural corner depths before refreshing the map's water volumes through reverse-patched game
 * methods. BiomesDirty makes the next GetBiomeArea call empty the generator's static biome caches
 * once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using static Heightmap;
using static Territory.TerritoryState;
using Object = UnityEngine.Object;

namespace Territory;

// Terrain and water: refresh pool and deferred rebuilds repair corner biomes, grass and water depth.

/// Heightmaps pending a forced rebuild after lands changed, and those just rebuilt.
static class TerrainRefresh
{
    internal static readonly HashSet<Heightmap> Pending = new();
    internal static readonly HashSet<Heightmap> Rebuilt = new();
    internal static bool BiomesDirty;
    internal static void Apply(List<Vector3> areas)
    {
        // Destroyed Unity objects compare equal to null, so this drops maps destroyed since they
        // were queued.
        Pending.RemoveWhere(map => map == null);
        Rebuilt.RemoveWhere(map => map == null);
        foreach (Heightmap map in Heightmap.GetAllHeightmaps().ToArray())
        {
            if (map == null) continue;
            Vector3 center = map.transform.position;
            float half = map.m_width * map.m_scale / 2;
            foreach (Vector3 area in areas)
            {
                // Each area holds center x, z and a radius in y; map center 0 with half 32 and an
                // area at x 40 with radius 10 overlaps, since 40 is not above 42.
                if (Math.Abs(center.x - area.x) > half + area.y || Math.Abs(center.z - area.z) > half + area.y) continue;
                Pending.Add(map);
                map.Poke(2, false);
                // One matching area is enough, so a map is queued and poked once.
                break;
            }
        }
        if (ClutterSystem.instance != null)
            foreach (Vector3 area in areas)
                ClutterSystem.instance.ResetGrass(new Vector3(area.x, 0f, area.z), area.y * 1.42f);
    }
    internal static void Reset() { Pending.Clear(); Rebuilt.Clear(); BiomesDirty = false; }
}

// Pending maps rebuild with fresh corner biomes and are marked as rebuilt.
[HarmonyPatch(typeof(Heightmap), nameof(Heightmap.Regenerate))]
static class Heightmap_Regenerate_Refresh
{
    static void Prefix(Heightmap __instance, ref HeightmapBuilder.HMBuildData ___m_buildData)
    {
        // Remove returns false for maps Apply never queued, so ordinary regenerations pass through
        // unchanged.
        if (!TerrainRefresh.Pending.Remove(__instance)) return;
        TerrainRefresh.Rebuilt.Add(__instance);
        ___m_buildData = null;                       // regenerate corner biomes
        __instance.m_cornerBiomeList.Clear();
        __instance.m_cornerAltBiomes.Clear();
    }
    /// <summary>
    /// Runs after every regeneration, queued or not.
    /// </summary>
    static void Postfix(Heightmap __instance) { TerritoryRuntime.TerrainChanged(__instance); }
}

// Drop the cached biome areas once lands changed so refreshes see current lands.
[HarmonyPatch(typeof(WorldGenerator), nameof(WorldGenerator.GetBiomeArea), typeof(Vector2s))]
static class WorldGenerator_GetBiomeArea_ClearCache
{
    static void Prefix(Dictionary<Vector2s, Biome> ___s_cachedBiomes, Dictionary<Vector2s, BiomeArea> ___s_cachedBiomeAreas)
    {
        // The caches are emptied once per dirty flag, then the flag is cleared.
        if (!TerrainRefresh.BiomesDirty) return;
        ___s_cachedBiomes.Clear();
        ___s_cachedBiomeAreas.Clear();
        TerrainRefresh.BiomesDirty = false;
    }
}

/// Water depth of ground-enabled maps follows the natural terrain at the map's four corners.
[HarmonyPatch]
static class WaterDepth
{
    /// <summary>
    /// Depth is this level minus the natural height, floored at zero: height 25 gives 5, height 32
    /// gives 0.
    /// </summary>
    const float WaterLevel = 30f;
    [HarmonyPatch(typeof(WaterVolume), nameof(WaterVolume.DetectWaterDepth))]
    [HarmonyReversePatch]
    static void Detect(WaterVolume instance) { }

    [HarmonyPatch(typeof(WaterVolume), nameof(WaterVolume.SetupMaterial))]
    [HarmonyReversePatch]
    static void Setup(WaterVolume instance) { }

    internal static void Refresh(Heightmap map)
    {
        var waters = WaterVolume.Instances;
        if (waters == null) return;
        for (int i = 0; i < waters.Count; i++)
        {
            WaterVolume water = waters[i];
            // Only volumes bound to this map and having a water surface are refreshed.
            if (water == null || water.m_heightmap != map || water.m_waterSurface == null) continue;
            Detect(water);
            Setup(water);
        }
    }

    /// Natural-terrain corner depths; false when the map is outside every ground-enabled land.
    internal static bool Natural(Heightmap map, float[] depth)
    {
        WorldGenerator world = WorldGenerator.instance;
        if (world == null || depth == null || depth.Length < 4) return false;
        float half = map.m_width * map.m_scale / 2;
        Vector3 center = map.transform.position;
        if (!TouchesGround(center, half)) return false;
        float left = center.x - half, right = center.x + half, back = center.z - half, fore = center.z + half;
        // Raising the ground guard keeps the GetBiomeHeight postfix from substituting land
        // heights, so the corners read natural terrain; finally keeps the counter balanced.
        NaturalTerrain.EnterGround();
        try
        {
            depth[0] = Mathf.Max(0f, WaterLevel - world.GetHeight(left, fore));    //   0   1
            depth[1] = Mathf.Max(0f, WaterLevel - world.GetHeight(right, fore));   //
            depth[2] = Mathf.Max(0f, WaterLevel - world.GetHeight(right, back));   //   3   2
            depth[3] = Mathf.Max(0f, WaterLevel - world.GetHeight(left, back));
        }
        finally { NaturalTerrain.ExitGround(); }
        return true;
    }
}

/// Ground-enabled maps get natural corner depths; waters of changed or rebuilt maps are refreshed.
[HarmonyPatch(typeof(Heightmap), nameof(Heightmap.UpdateCornerDepths))]
static class Heightmap_UpdateCornerDepths_Water
{
    static void Postfix(Heightmap __instance, float[] ___m_oceanDepth, Material ___m_materialInstance)
    {
        // Removing the flag means a rebuilt map triggers one water refresh.
        bool fresh = TerrainRefresh.Rebuilt.Remove(__instance);
        bool changed = WaterDepth.Natural(__instance, ___m_oceanDepth);
        // The shader's depth array is updated only when natural depths were written.
        if (changed && ___m_materialInstance != null) ___m_materialInstance.SetFloatArray("_depth", ___m_oceanDepth);
        if (changed || fresh) WaterDepth.Refresh(__instance);
    }
}
