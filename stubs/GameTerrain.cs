// Stand-in for the host game's terrain types (global namespace): heightmaps and their builder, the world
// generator with a plain natural world, biome sectors, clutter and water. Plain, and only what src/ and a host
// program call.
//
// The natural world: biomes are rings around the origin, 1200 m wide, in the order of WorldGenerator.Rings,
// and Ocean beyond them. Height = 40 + x / 100 (a gentle slope along x), Swamp 8 lower, Mountain 60 higher,
// Ocean 40 lower. The water level is 30.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public enum BiomeArea { Median }

public readonly record struct Vector2s(int x, int y);

public class BiomeSector
{
    public Heightmap.Biome Biome;
    public BiomeSector(object data, Heightmap.Biome biome) => Biome = biome;
}

public class World
{
    public class BiomeData { public bool IsReady { get; set; } = true; }
    public BiomeData m_biomeData = new();
}

// Set WorldGenerator.instance = new WorldGenerator() when the world loads.
public class WorldGenerator
{
    public static WorldGenerator instance;
    public const float RingWidth = 1200f;
    static readonly Heightmap.Biome[] Rings =
    {
        Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp, Heightmap.Biome.Mountain,
        Heightmap.Biome.Plains, Heightmap.Biome.Mistlands, Heightmap.Biome.AshLands, Heightmap.Biome.DeepNorth,
    };
    static readonly Dictionary<Vector2s, Heightmap.Biome> s_cachedBiomes = new();
    static readonly Dictionary<Vector2s, BiomeArea> s_cachedBiomeAreas = new();
    public World m_world = new();

    static Heightmap.Biome Natural(float wx, float wy)
    {
        int ring = (int)(Math.Sqrt(wx * wx + wy * wy) / RingWidth);
        return ring < Rings.Length ? Rings[ring] : Heightmap.Biome.Ocean;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Heightmap.Biome GetBiome(float wx, float wy, float extra = 0f, bool flag = false) => Natural(wx, wy);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public BiomeSector GetBiomeSector(float wx, float wy, bool flag = false) => new(null, Natural(wx, wy));
    [MethodImpl(MethodImplOptions.NoInlining)]
    public BiomeSector GetBiomeSector(Vector3 worldPos, bool flag = false) => new(null, Natural(worldPos.x, worldPos.z));
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetHeight(float wx, float wy) => GetBiomeHeight(GetBiome(wx, wy), wx, wy);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetHeight(float wx, float wy, out Color mask) { mask = Color.black; return GetHeight(wx, wy); }
    public float GetHeight(Vector3 worldPos) => GetHeight(worldPos.x, worldPos.z);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetPregenerationHeight(float wx, float wy) => GetBiomeHeight(GetBiome(wx, wy), wx, wy);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetBiomeHeight(Heightmap.Biome biome, float wx, float wy) => 40f + wx * 0.01f + biome switch
    {
        Heightmap.Biome.Swamp => -8f, Heightmap.Biome.Mountain => 60f, Heightmap.Biome.Ocean => -40f, _ => 0f,
    };
    // Sectors are 64 m squares; their biome and area are cached.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public BiomeArea GetBiomeArea(Vector2s sector)
    {
        if (s_cachedBiomeAreas.TryGetValue(sector, out BiomeArea area)) return area;
        s_cachedBiomes[sector] = Natural(sector.x * 64f, sector.y * 64f);
        return s_cachedBiomeAreas[sector] = BiomeArea.Median;
    }
}

public class HeightmapBuilder
{
    public class HMBuildData
    {
        public Vector3 m_center;
        public int m_width;
        public float m_scale;
        public Heightmap.Biome[] m_cornerBiomes = new Heightmap.Biome[4];
        public List<float> m_baseHeights = new();
    }

    // Corners 0 lower-left, 1 lower-right, 2 upper-left, 3 upper-right; heights row by row from the lower-left
    // corner, relative to m_center.y.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Build(HMBuildData data)
    {
        WorldGenerator world = WorldGenerator.instance;
        float extent = data.m_width * data.m_scale;
        Vector3 origin = data.m_center - new Vector3(extent / 2f, 0f, extent / 2f);
        for (int i = 0; i < 4; i++)
            data.m_cornerBiomes[i] = world.GetBiomeSector(origin.x + (i % 2 == 1 ? extent : 0f), origin.z + (i >= 2 ? extent : 0f)).Biome;
        data.m_baseHeights.Clear();
        for (int y = 0; y <= data.m_width; y++)
            for (int x = 0; x <= data.m_width; x++)
                data.m_baseHeights.Add(world.GetHeight(origin.x + x * data.m_scale, origin.z + y * data.m_scale) - data.m_center.y);
    }
}

// A square terrain tile of m_width * m_scale metres centred on transform.position. It regenerates on the first
// frame after it is added (once WorldGenerator.instance exists) and after Poke, or when Regenerate is called.
public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome
    {
        None = 0, Meadows = 1, BlackForest = 2, Swamp = 4, Mountain = 8, Plains = 16, Mistlands = 32, AshLands = 64,
        DeepNorth = 128, Ocean = 256,
    }
    const float WaterLevel = 30f;
    static readonly List<Heightmap> s_heightmaps = new();
    public int m_width = 64;
    public float m_scale = 1f;
    public bool m_isDistantLod;
    public List<float> m_heights = new();
    public Texture2D m_paintMask;
    public Mesh m_renderMesh;
    public HeightmapBuilder.HMBuildData m_buildData;
    public List<Biome> m_cornerBiomeList = new(), m_cornerAltBiomes = new();
    public float[] m_oceanDepth = new float[4];
    public Material m_materialInstance = new();
    float m_regenerateTime;

    void Awake() => s_heightmaps.Add(this);
    void OnDestroy() => s_heightmaps.Remove(this);
    void Update()
    {
        if (m_regenerateTime < 0f || Time.time < m_regenerateTime || WorldGenerator.instance == null) return;
        m_regenerateTime = -1f;
        Regenerate();
    }

    public static List<Heightmap> GetAllHeightmaps() => s_heightmaps;
    public static Heightmap FindHeightmap(Vector3 point) => s_heightmaps.FirstOrDefault(map => map != null &&
        Math.Abs(point.x - map.transform.position.x) <= map.m_width * map.m_scale / 2f &&
        Math.Abs(point.z - map.transform.position.z) <= map.m_width * map.m_scale / 2f);
    // From the heightmap under the point (its nearest vertex), else from the world generator.
    public static bool GetHeight(Vector3 worldPos, out float height)
    {
        Heightmap map = FindHeightmap(worldPos);
        if (map != null && map.m_heights.Count > 0)
        {
            Vector3 center = map.transform.position;
            float half = map.m_width * map.m_scale / 2f;
            int x = Math.Clamp(Mathf.RoundToInt((worldPos.x - center.x + half) / map.m_scale), 0, map.m_width);
            int z = Math.Clamp(Mathf.RoundToInt((worldPos.z - center.z + half) / map.m_scale), 0, map.m_width);
            height = map.m_heights[z * (map.m_width + 1) + x] + center.y;
            return true;
        }
        height = WorldGenerator.instance?.GetHeight(worldPos.x, worldPos.z) ?? 0f;
        return WorldGenerator.instance != null;
    }
    public static Color32 GetBiomeColor(Biome biome) => biome switch
    {
        Biome.Meadows => new Color32(110, 160, 60, 255),
        Biome.BlackForest => new Color32(40, 70, 40, 255),
        Biome.Swamp => new Color32(90, 80, 50, 255),
        Biome.Mountain => new Color32(220, 220, 230, 255),
        Biome.Plains => new Color32(200, 180, 90, 255),
        Biome.Mistlands => new Color32(90, 90, 110, 255),
        Biome.AshLands => new Color32(140, 50, 30, 255),
        Biome.DeepNorth => new Color32(230, 240, 255, 255),
        _ => new Color32(40, 80, 160, 255),
    };

    public void Poke(float delay, bool immediate)
    {
        if (immediate) Regenerate();
        else m_regenerateTime = Time.time + delay;
    }
    // The biome of the built map's corner nearest the point (the game weighs its four corner biomes).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Biome GetBiome(Vector3 point) =>
        m_cornerBiomeList[(point.x >= transform.position.x ? 1 : 0) + (point.z >= transform.position.z ? 2 : 0)];
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveBiome(Biome biome) => m_cornerBiomeList.Any(corner => (corner & biome) != 0);

    // Builds once (kept in m_buildData), then applies modifiers, rebuilds the mesh and the water corner depths.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Regenerate()
    {
        if (m_buildData == null)
        {
            m_buildData = new HeightmapBuilder.HMBuildData { m_center = transform.position, m_width = m_width, m_scale = m_scale };
            HeightmapBuilder.Build(m_buildData);
        }
        m_cornerBiomeList.Clear();
        m_cornerBiomeList.AddRange(m_buildData.m_cornerBiomes);
        ApplyModifiers();
        RebuildRenderMesh();
        UpdateCornerDepths();
    }
    // No terrain edits here: heights come back to the built ones and the paint mask to black (no paint).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyModifiers()
    {
        m_heights.Clear();
        m_heights.AddRange(m_buildData.m_baseHeights);
        if (m_isDistantLod) return;
        if (m_paintMask == null) m_paintMask = new Texture2D(m_width, m_width);
        for (int y = 0; y < m_paintMask.height; y++)
            for (int x = 0; x < m_paintMask.width; x++)
                m_paintMask.SetPixel(x, y, Color.black);
    }
    // Vertices relative to transform.position, normals up, colours of the nearest corner's biome.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RebuildRenderMesh()
    {
        int size = m_width + 1;
        float half = m_width * m_scale / 2f;
        var vertices = new Vector3[size * size];
        var colors = new Color32[size * size];
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                vertices[y * size + x] = new Vector3(x * m_scale - half, m_heights[y * size + x], y * m_scale - half);
                colors[y * size + x] = GetBiomeColor(m_cornerBiomeList[(x * 2 >= m_width ? 1 : 0) + (y * 2 >= m_width ? 2 : 0)]);
            }
        if (m_renderMesh == null) m_renderMesh = new Mesh();
        m_renderMesh.vertices = vertices;
        m_renderMesh.normals = Enumerable.Repeat(Vector3.up, vertices.Length).ToArray();
        m_renderMesh.colors32 = colors;
    }
    // Depth below the water level at the corners: 0 left-far, 1 right-far, 2 right-near, 3 left-near.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateCornerDepths()
    {
        int size = m_width + 1;
        int[] corners = { m_width * size, m_width * size + m_width, m_width, 0 };
        for (int i = 0; i < 4; i++)
            m_oceanDepth[i] = Mathf.Max(0f, WaterLevel - (m_heights[corners[i]] + transform.position.y));
        m_materialInstance.SetFloatArray("_depth", m_oceanDepth);
    }
}

public class ClutterSystem : MonoBehaviour
{
    public static ClutterSystem instance;
    public readonly List<(Vector3 center, float radius)> m_grassResets = new();
    void Awake() => instance = this;
    public void ResetGrass(Vector3 center, float radius) => m_grassResets.Add((center, radius));
}

// Water over a heightmap: DetectWaterDepth copies the map's corner depths, SetupMaterial hands them to the
// surface's material.
public class WaterVolume : MonoBehaviour
{
    public static List<WaterVolume> Instances = new();
    public Heightmap m_heightmap;
    public Renderer m_waterSurface;
    public float[] m_depth = new float[4];
    void Awake() => Instances.Add(this);
    void OnDestroy() => Instances.Remove(this);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DetectWaterDepth() => m_heightmap.m_oceanDepth.CopyTo(m_depth, 0);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupMaterial() => m_waterSurface.sharedMaterial?.SetFloatArray("_depth", m_depth);
}
