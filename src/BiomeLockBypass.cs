/*
 * Connects territories to BiomeLockAPI: once linked, the API calls a bypass that frees positions
 * inside a territory when BypassBiomeLock is set, and Locked lets admins and that setting override
 * lock checks.
 */
using BiomeLockAPI;
using UnityEngine;

namespace Territory;

internal static class BiomeLockBypass {
  private static bool _linked;

  private static bool Inside(Vector3 position) =>
    TerritoryPlugin.BypassBiomeLock.Value &&
    (TerritoryState.At(position, false) != null ||
     TerritoryState.BiomeAt(position.x, position.z) != null);

  internal static bool Locked(Heightmap.Biome biome) =>
    !TerritoryPlugin.BypassBiomeLock.Value && !TerritoryState.LocalAdmin &&
    BiomeLockAPI.API.IsBiomeLocked(biome);

  internal static void Link() {
    if (_linked || !BiomeLockAPI.API.IsLoaded) return;
    BiomeLockAPI.API.AddRestrictionBypass(Bypass);
    _linked = true;
  }

  internal static void Unlink() {
    if (!_linked) return;
    BiomeLockAPI.API.RemoveRestrictionBypass(Bypass);
    _linked = false;
  }

  /// <summary>
  /// One stored delegate, so Unlink removes the same instance that Link added.
  /// </summary>
  private static readonly System.Func<Vector3, bool> Bypass = Inside;
}
