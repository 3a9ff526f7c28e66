/*
 * Tells which forced biome applies at a world XZ point and recolours terrain mesh vertices inside
 * lands that force a biome. Both go through TerritoryState.BiomeAt. At gives null whenever
 * NaturalTerrain.Biome is set, while Sector ignores that switch. Each biome maps to one shared
 * BiomeSector, built once from Schema.Biomes.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Territory
{
    internal static class ForcedBiome
    {
        internal static BiomeSector At(float x, float z)
        {
            if (NaturalTerrain.Biome)
            {
                return null;
            }
            return ForcedBiome.Sector(x, z);
        }

        internal static BiomeSector Sector(float x, float z)
        {
            Land land = TerritoryState.BiomeAt(x, z);
            if (land == null)
            {
                return null;
            }
            // The land's biome must be one of Schema.Biomes, the only keys in Sectors.
            return ForcedBiome.Sectors[land.Biome];
        }

        internal static void ApplyColors(Heightmap map, Mesh mesh)
        {
            Vector3 position = map.transform.position;
            // This is a quick rejection test. The half extent is width times scale over two, so a
            // 64-wide map at scale 1 tests a 32-unit half-square around its position.
            if (!TerritoryState.TouchesBiome(position, map.m_width * map.m_scale / 2f))
            {
                return;
            }
            Vector3[] vertices = mesh.vertices;
            Color32[] colors = mesh.colors32;
            // A mesh whose colour array does not match its vertex count is left untouched.
            if (colors.Length != vertices.Length)
            {
                return;
            }
            bool changed = false;
            for (int i = 0; i < vertices.Length; i++)
            {
                // Vertices are local offsets; only the map position is added, so transform
                // rotation and scale play no part.
                Vector3 world = vertices[i] + position;
                Land land = TerritoryState.BiomeAt(world.x, world.z);
                if (land != null)
                {
                    colors[i] = Heightmap.GetBiomeColor(land.Biome);
                    changed = true;
                }
            }
            // Colours are written back only when at least one vertex got a forced biome colour, so
            // untouched meshes are not rewritten.
            if (changed)
            {
                mesh.colors32 = colors;
            }
        }

        private static readonly Dictionary<Heightmap.Biome, BiomeSector> Sectors = Enumerable.ToDictionary<Heightmap.Biome, Heightmap.Biome, BiomeSector>(Schema.Biomes, (Heightmap.Biome b) => b, (Heightmap.Biome b) => new BiomeSector(null, b));
    }
}
