// Stand-in for BiomeLock's API, another plug-in that locks biomes until players unlock them:
// whether it is loaded, which biomes are locked (both set by the host), and the bypass
// delegates that other plug-ins give it, kept so that they can be called.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BiomeLockAPI
{
    public static class API
    {
        public static bool IsLoaded { get; set; }
        public static readonly HashSet<Heightmap.Biome> LockedBiomes = new();
        public static readonly List<Func<Vector3, bool>> Bypasses = new();

        public static bool IsBiomeLocked(Heightmap.Biome biome) => IsLoaded && LockedBiomes.Contains(biome);
        public static void AddRestrictionBypass(Func<Vector3, bool> bypass) => Bypasses.Add(bypass);
        public static void RemoveRestrictionBypass(Func<Vector3, bool> bypass) => Bypasses.Remove(bypass);
    }
}
