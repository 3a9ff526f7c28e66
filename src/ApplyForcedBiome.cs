using HarmonyLib;
using UnityEngine;
using static Heightmap;
using static Territory.TerritoryState;

namespace Territory;

// Forced-biome pipeline: every biome query prefers the land that claims it; unclaimed space stays natural.

// Corner biomes of a built map take the forced sector's biome wherever one claims the corner.
[HarmonyPatch(typeof(HeightmapBuilder), nameof(HeightmapBuilder.Build))]
static class HeightmapBuilder_Build_CornerBiomes
{
    /// <summary>
    /// Builder queries read natural biomes and ground, so the corners start natural and only claimed
    /// corners are swapped below, and ApplyModifiers blends the forced ground once.
    /// </summary>
    static void Prefix() { NaturalTerrain.EnterBiome(); NaturalTerrain.EnterGround(); }
    static void Postfix(HeightmapBuilder.HMBuildData data)
    {
        // Builder data may be missing or hold fewer than four corners; then nothing is overridden.
        if (data?.m_cornerBiomes == null || data.m_cornerBiomes.Length < 4) return;
        float extent = data.m_width * data.m_scale;
        // The map's lower-left corner: extent 64 at center 100 gives 68.
        Vector3 corner = data.m_center - new Vector3(extent / 2, 0, extent / 2);
        for (int i = 0; i < 4; i++)
        {
            // Odd indices take the right edge and indices 2 and 3 the far edge: 0 lower-left, 1
            // lower-right, 2 upper-left, 3 upper-right.
            BiomeSector sector = ForcedBiome.Sector(
                corner.x + ((i % 2) == 1 ? extent : 0),
                corner.z + (i >= 2 ? extent : 0));
            if (sector != null) data.m_cornerBiomes[i] = sector.Biome;
        }
    }
    /// <summary>
    /// The finalizer runs even when Build throws, so the nesting count cannot stay raised.
    /// </summary>
    static void Finalizer() { NaturalTerrain.ExitBiome(); NaturalTerrain.ExitGround(); }
}

// Biome queries prefer the forced land; other territory space reads its sector, unclaimed space stays natural.
[HarmonyPatch(typeof(WorldGenerator), nameof(WorldGenerator.GetBiome), typeof(float), typeof(float), typeof(float), typeof(bool))]
static class WorldGenerator_GetBiome_Forced
{
    /// <summary>
    /// Running last lets the forced biome win over other postfixes on the same method.
    /// </summary>
    [HarmonyPriority(Priority.Last)]
    static void Postfix(WorldGenerator __instance, World ___m_world, float wx, float wy, ref Biome __result)
    {
        if (NaturalTerrain.Biome) return;
        Land land = BiomeAt(wx, wy);
        if (land != null) { __result = land.Biome; return; }
        // Territory space without a forcing land reads its sector's biome, but only once the
        // world's biome data is ready.
        if (At(new Vector3(wx, 0f, wy)) == null || ___m_world.m_biomeData?.IsReady != true) return;
        __result = __instance.GetBiomeSector(wx, wy).Biome;
    }
}

// Callers that read the sector get the forced one too.
[HarmonyPatch(typeof(WorldGenerator), nameof(WorldGenerator.GetBiomeSector), typeof(float), typeof(float), typeof(bool))]
static class WorldGenerator_GetBiomeSector_Forced
{
    [HarmonyPriority(Priority.Last)]
    static void Postfix(float wx, float wy, ref BiomeSector __result)
    {
        if (ForcedBiome.At(wx, wy) is BiomeSector sector) __result = sector;
    }
}

[HarmonyPatch(typeof(WorldGenerator), nameof(WorldGenerator.GetBiomeSector), typeof(Vector3), typeof(bool))]
static class WorldGenerator_GetBiomeSectorPosition_Forced
{
    [HarmonyPriority(Priority.Last)]
    static void Postfix(Vector3 worldPos, ref BiomeSector __result)
    {
        if (ForcedBiome.At(worldPos.x, worldPos.z) is BiomeSector sector) __result = sector;
    }
}

// Runtime queries read the forced biome wherever a land forces one.
[HarmonyPatch(typeof(Heightmap), nameof(Heightmap.GetBiome))]
static class Heightmap_GetBiome_Forced
{
    [HarmonyPriority(Priority.Last)]
    static void Postfix(Vector3 point, ref Biome __result)
    {
        // Natural-height lookups must see the real biome, or forced land would reshape its own
        // ground.
        if (NaturalTerrain.Biome || !Has("ForceBiome")) return;
        if (BiomeAt(point.x, point.z) is Land land) __result = land.Biome;
    }
}

[HarmonyPatch(typeof(Heightmap), nameof(Heightmap.HaveBiome))]
static class Heightmap_HaveBiome_Forced
{
    [HarmonyPriority(Priority.Last)]
    static void Postfix(Heightmap __instance, Biome biome, ref bool __result)
    {
        // A true result is kept; the lands are scanned only to add a forced biome the map lacks.
        if (__result || !Has("ForceBiome")) return;
        Vector3 center = __instance.transform.position;
        float half = __instance.m_width * __instance.m_scale / 2;
        foreach (Land land in Lands)
            if (land.Enabled && land.On("ForceBiome") && (land.Biome & biome) != 0 && land.TouchesBiome(center, half))
            {
                __result = true;
                break;
            }
    }
}
