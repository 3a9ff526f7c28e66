/*
 * Lets ground-enabled land override terrain height, write the paint mask and reshape normals along
 * forced-height edges, and provides the per-thread guard that switches territory overrides off.
 * Heights are replaced twice: in the GetBiomeHeight postfix for single queries, and across a built
 * map's height grid in the ApplyModifiers postfix, both through GroundAt. After a render mesh
 * rebuild, GroundEdge fixes edge normals first and ForcedBiome colors the mesh second. The
 * NaturalTerrain counters are raised in prefixes and lowered in finalizers around GetHeight and
 * GetPregenerationHeight, so biome overrides stay off while those compute height.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using static Heightmap;
using static Territory.TerritoryState;
using Object = UnityEngine.Object;

namespace Territory;

// Natural pipeline: ground-enabled land restores its height, paint and edges.

// Final biome height: ground-enabled land replaces it with its own.
[HarmonyPatch(typeof(WorldGenerator), nameof(WorldGenerator.GetBiomeHeight))]
static class WorldGenerator_GetBiomeHeight_Ground
{
    static void Postfix(float wx, float wy, ref float __result)
    {
        // While a ground query is nested, as in WaterDepth.Natural, the height is left as
        // generated; otherwise GroundAt gets the current height and may hand back the land's
        // replacement.
        if (!NaturalTerrain.Ground && GroundAt(wx, wy, __result, out var natural)) __result = natural;
    }
}

// Ground edits for land touching the map: ground height and custom paint.
[HarmonyPatch(typeof(Heightmap), nameof(Heightmap.ApplyModifiers))]
static class Heightmap_ApplyModifiers_GroundAndPaint
{
    static void Postfix(Heightmap __instance, List<float> ___m_heights, bool ___m_isDistantLod, Texture2D ___m_paintMask)
    {
        Vector3 center = __instance.transform.position;
        // Half the map's side in world units: width 64 at scale 1 gives 32.
        float half = __instance.m_width * __instance.m_scale / 2;
        // Lower-left corner, so grid cell (x, y) lies at origin plus (x·scale, y·scale).
        Vector3 origin = center - new Vector3(half, 0f, half);
        if (TouchesGround(center, half)) Ground(__instance, ___m_heights, origin);
        // Distant LOD maps and maps without a paint mask get no paint.
        if (!___m_isDistantLod && ___m_paintMask != null && Touches(center, half, "CustomPaint"))
            Paint(__instance, ___m_paintMask, origin);
    }

    static void Ground(Heightmap map, List<float> heights, Vector3 origin)
    {
        // Heights form a (width+1)² grid, one more than cells per side: width 64 gives 65×65 =
        // 4225 entries.
        int size = map.m_width + 1;
        // Stored heights are relative to the map's own y, so the surface is added before GroundAt
        // and subtracted again when writing back.
        float surface = map.transform.position.y;
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                int index = y * size + x;
                Vector3 world = origin + new Vector3(x * map.m_scale, 0f, y * map.m_scale);
                if (GroundAt(world.x, world.z, heights[index] + surface, out float ground))
                    heights[index] = ground - surface;
            }
    }

    // Paint only the pixels whose land has custom paint enabled.
    static void Paint(Heightmap map, Texture2D texture, Vector3 origin)
    {
        // The texture is uploaded with Apply only when at least one pixel was written.
        bool changed = false;
        for (int y = 0; y < texture.height; y++)
            for (int x = 0; x < texture.width; x++)
            {
                Land land = At(origin + new Vector3(x * map.m_scale, 0f, y * map.m_scale));
                if (land?.On("CustomPaint") != true) continue;
                // Any GroundPaint value other than the three named writes black.
                Color color = land.Values["GroundPaint"] switch
                { "Paved" => Color.blue, "Cultivated" => Color.green, "Dirt" => Color.red, _ => Color.black };
                texture.SetPixel(x, y, color);
                changed = true;
            }
        if (changed) texture.Apply();
    }
}

// Rebuilt render meshes get their ground edges and forced biome colors.
[HarmonyPatch(typeof(Heightmap), nameof(Heightmap.RebuildRenderMesh))]
static class Heightmap_RebuildRenderMesh_Finish
{
    static void Postfix(Heightmap __instance, Mesh ___m_renderMesh)
    {
        // No render mesh means nothing to adjust; edges run before colors.
        if (___m_renderMesh == null) return;
        GroundEdge.Apply(__instance, ___m_renderMesh);
        ForcedBiome.ApplyColors(__instance, ___m_renderMesh);
    }
}

/// Rebuilds the normals along the edges of forced-height land on a ground map.
static class GroundEdge
{
    /// <summary>
    /// Tolerance for matching the forced height and for the land's edge bounds.
    /// </summary>
    const float Epsilon = 0.01f;

    /// Edge vertices at the forced height take their normal from the slope to the neighbouring vertex outside the land.
    internal static void Apply(Heightmap map, Mesh mesh)
    {
        Vector3 offset = map.transform.position;
        float scale = map.m_scale;
        float half = map.m_width * scale / 2f;
        if (!TouchesGround(offset, half)) return;
        // Unity returns copies of these arrays, so edits only take effect when normals is assigned
        // back at the end.
        Vector3[] vertices = mesh.vertices;
        Vector3[] normals = mesh.normals;
        // Meshes without one normal per vertex are left alone.
        if (normals.Length != vertices.Length) return;
        bool changed = false;
        for (int index = 0; index < vertices.Length; index++)
        {
            // Mesh vertices are local to the map; adding its position gives world coordinates.
            Vector3 world = vertices[index] + offset;
            if (At(world) is not Land land || !land.On("ForceGroundHeight")) continue;
            float height = land.Number("GroundHeight");
            if (Math.Abs(world.y - height) > Epsilon) continue;
            float dx = world.x - land.Center.x, dz = world.z - land.Center.z;
            float ax = Math.Abs(dx), az = Math.Abs(dz);
            float edge = land.HalfSize + Epsilon;
            // The vertex must lie inside the land's square, widened by Epsilon.
            if (ax > edge || az > edge) continue;
            // A vertex is on the edge when one more step outward leaves the square: HalfSize 10,
            // scale 1, dx 9.5 gives 10.5 > 10.01, so it crosses on x.
            bool crossX = ax + scale > edge, crossZ = az + scale > edge;
            if (!crossX && !crossZ) continue;
            float sx = dx >= 0 ? 1 : -1, sz = dz >= 0 ? 1 : -1;
            // Slope is the forced height minus the height one step outward; an axis that does not
            // cross contributes zero.
            float slopeX = crossX ? height - Sample(map, vertices, offset, world + new Vector3(sx * scale, 0, 0)) : 0;
            float slopeZ = crossZ ? height - Sample(map, vertices, offset, world + new Vector3(0, 0, sz * scale)) : 0;
            // Height 40 with 38 outside on +x at scale 1 gives (2, 2, 0), normalized to about
            // (0.71, 0.71, 0), tilting toward the lower side.
            normals[index] = new Vector3(sx * slopeX, 2 * scale, sz * slopeZ).normalized;
            changed = true;
        }
        if (changed) mesh.normals = normals;
    }

    /// <summary>
    /// Reads the neighbour from this mesh's own grid when the rounded vertex exists and sits at the
    /// same x and z; otherwise asks the loaded heightmaps, then the world generator, and finally
    /// returns the point's own y.
    /// </summary>
    static float Sample(Heightmap map, Vector3[] vertices, Vector3 offset, Vector3 world)
    {
        int size = map.m_width + 1;
        float origin = map.m_width * map.m_scale / 2f;
        int vx = Mathf.RoundToInt((world.x - offset.x + origin) / map.m_scale);
        int vz = Mathf.RoundToInt((world.z - offset.z + origin) / map.m_scale);
        if (vx >= 0 && vz >= 0 && vx < size && vz < size && vz * size + vx < vertices.Length &&
            vertices[vz * size + vx] is Vector3 v && v + offset is Vector3 match &&
            Math.Abs(match.x - world.x) < Epsilon && Math.Abs(match.z - world.z) < Epsilon)
            return match.y;
        return Heightmap.GetHeight(world, out float height) ? height :
            WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(world.x, world.z) : world.y;
    }
}

// Natural queries: while nested, biome and ground lookups skip the territory overrides.
static class NaturalTerrain
{
    /// <summary>
    /// Per-thread counters, so a query on one thread never suppresses overrides on another; nesting
    /// lets calls re-enter safely.
    /// </summary>
    [ThreadStatic] static int _biomeNesting;
    [ThreadStatic] static int _groundNesting;
    internal static bool Biome => _biomeNesting > 0;
    internal static bool Ground => _groundNesting > 0;
    internal static void EnterBiome() { _biomeNesting++; }
    /// <summary>
    /// Exit stops at zero, so an unmatched exit cannot push the count negative.
    /// </summary>
    internal static void ExitBiome() { if (_biomeNesting > 0) _biomeNesting--; }
    internal static void EnterGround() { _groundNesting++; }
    internal static void ExitGround() { if (_groundNesting > 0) _groundNesting--; }
}

// Height queries read the natural biomes.
[HarmonyPatch(typeof(WorldGenerator), nameof(WorldGenerator.GetHeight), typeof(float), typeof(float))]
static class WorldGenerator_GetHeight_Natural
{
    /// <summary>
    /// The finalizer also runs when GetHeight throws, keeping the counter balanced.
    /// </summary>
    static void Prefix() { NaturalTerrain.EnterBiome(); }
    static void Finalizer() { NaturalTerrain.ExitBiome(); }
}

/// <summary>
/// The overload that also outputs a color mask gets the same guard.
/// </summary>
[HarmonyPatch(typeof(WorldGenerator), nameof(WorldGenerator.GetHeight),
    new[] { typeof(float), typeof(float), typeof(Color) },
    new[] { ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Out })]
static class WorldGenerator_GetHeightMask_Natural
{
    static void Prefix() { NaturalTerrain.EnterBiome(); }
    static void Finalizer() { NaturalTerrain.ExitBiome(); }
}

[HarmonyPatch(typeof(WorldGenerator), nameof(WorldGenerator.GetPregenerationHeight))]
static class WorldGenerator_GetPregenerationHeight_Natural
{
    static void Prefix() { NaturalTerrain.EnterBiome(); }
    static void Finalizer() { NaturalTerrain.ExitBiome(); }
}
