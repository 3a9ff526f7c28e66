/*
 * Harmony patches that let territory flags override spawning and fuel. Creature spawners and the
 * spawn system skip spawning inside lands flagged NoMonsters. Fireplaces, smelters and cooking
 * stations are refilled to maximum fuel before each update when Rules.Fuel holds. That means the
 * local peer owns the object's valid network view and its land has InfiniteFuel.
 */
using HarmonyLib;
using UnityEngine;

namespace Territory
{
    [HarmonyPatch(typeof(CreatureSpawner), "Spawn")]
    internal static class CreatureSpawner_Spawn_NoMonsters
    {
        private static bool Prefix(CreatureSpawner __instance, ref ZNetView __result)
        {
            if (!Rules.Flag(__instance, "NoMonsters"))
            {
                return true;
            }
            // Returning false skips the original Spawn, and the null result tells callers that
            // nothing was spawned.
            __result = null;
            return false;
        }
    }

    [HarmonyPatch(typeof(SpawnSystem), "Spawn")]
    internal static class SpawnSystem_Spawn_NoMonsters
    {
        private static bool Prefix(Vector3 spawnPoint)
        {
            // Spawning goes ahead unless a land exists at the point with NoMonsters on; with no
            // land the expression is null, which is not true, so the original runs.
            return TerritoryState.At(spawnPoint)?.On("NoMonsters") != true;
        }
    }

    [HarmonyPatch(typeof(Fireplace), "UpdateFireplace")]
    internal static class Fireplace_UpdateFireplace_InfiniteFuel
    {
        private static void Prefix(Fireplace __instance, ZNetView ___m_nview)
        {
            if (Rules.Fuel(__instance, ___m_nview))
            {
                __instance.SetFuel((float)__instance.m_maxFuel);
            }
        }
    }

    [HarmonyPatch(typeof(Smelter), "UpdateSmelter")]
    internal static class Smelter_UpdateSmelter_InfiniteFuel
    {
        private static void Prefix(Smelter __instance, ZNetView ___m_nview)
        {
            // Fuel is written straight into the ZDO, and only for smelters whose m_maxFuel is
            // above zero.
            if (Rules.Fuel(__instance, ___m_nview) && __instance.m_maxFuel > 0)
            {
                ___m_nview.GetZDO().Set(ZDOVars.s_fuel, (float)__instance.m_maxFuel);
            }
        }
    }

    [HarmonyPatch(typeof(CookingStation), "UpdateCooking")]
    internal static class CookingStation_UpdateCooking_InfiniteFuel
    {
        private static void Prefix(CookingStation __instance, ZNetView ___m_nview)
        {
            if (Rules.Fuel(__instance, ___m_nview) && __instance.m_useFuel)
            {
                ___m_nview.GetZDO().Set(ZDOVars.s_fuel, __instance.m_maxFuel, false);
            }
        }
    }
}
