/*
 * Harmony patches that enforce territory rules on the game's own methods. Most prefixes ask Rules
 * (Blocked, Flag, Interaction or LocalFlag) or TerritoryState about a position and a flag name.
 * When the rule applies, they set __result where the method returns one and return false so the
 * original never runs; otherwise they return true and leave the call alone. Postfixes instead
 * adjust a result after the original has run: speed factors, stamina and eitr checks, structural
 * support and the death penalty. Two small static holders share state across patches:
 * OpenContainer follows the container the inventory shows, and AutoPickup marks when the local
 * player's auto-pickup is running so CanPickup is narrowed only then.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Territory
{
    // ── No building / placing ────────────────────────────────────────────────
    [HarmonyPatch(typeof(Player), "TryPlacePiece")]
    static class Player_TryPlacePiece_NoBuild
    {
        /// <summary>
        /// This runs only while a placement ghost exists; without one the original runs. The check
        /// uses the ghost's position, not the player's, so a player standing outside a NoBuild area
        /// still cannot place a piece inside it.
        /// </summary>
        static bool Prefix(Player __instance, GameObject ___m_placementGhost, ref bool __result)
        {
            if (___m_placementGhost == null || !Rules.Blocked(___m_placementGhost.transform.position, "NoBuild", __instance))
                return true;
            __result = false;
            return false;
        }
    }

    // Deconstruct.
    [HarmonyPatch(typeof(WearNTear), "Remove")]
    static class WearNTear_Remove_NoBuild
    {
        /// <summary>
        /// Removal is checked against the local player, not whoever triggered it, and returning
        /// false skips Remove entirely.
        /// </summary>
        static bool Prefix(WearNTear __instance) => !Rules.Blocked(__instance.transform.position, "NoBuild", Player.m_localPlayer);
    }

    [HarmonyPatch(typeof(WearNTear), "Damage")]
    static class WearNTear_Damage_NoBuildDamage
    {
        /// <summary>
        /// Damage is skipped for pieces that Rules.Flag reports NoBuildDamage for. ApplyDamage
        /// below is patched as well, so the flag also holds on that path and reports a false result
        /// there.
        /// </summary>
        static bool Prefix(WearNTear __instance) => !Rules.Flag(__instance, "NoBuildDamage");
    }

    [HarmonyPatch(typeof(WearNTear), "ApplyDamage")]
    static class WearNTear_ApplyDamage_NoBuildDamage
    {
        static bool Prefix(WearNTear __instance, ref bool __result)
        {
            if (!Rules.Flag(__instance, "NoBuildDamage")) return true;
            __result = false;
            return false;
        }
    }

    // ── Joints and structural support ─────────────────────────────────────────
    // With the flag, a structure keeps the support cached for it rather than losing it.
    [HarmonyPatch(typeof(WearNTear), "HaveSupport")]
    static class WearNTear_HaveSupport_NoStructureSupport
    {
        /// <summary>
        /// This can only upgrade a failed check. When the original finds no support,
        /// NoStructureSupport is active according to TerritoryState.Has, and SupportCache.Get is
        /// true for this piece, the piece is reported as supported. A piece that already has
        /// support is never turned unsupported here.
        /// </summary>
        static void Postfix(WearNTear __instance, ref bool __result)
        {
            if (!__result && TerritoryState.Has("NoStructureSupport") && SupportCache.Get(__instance))
                __result = true;
        }
    }

    [HarmonyPatch(typeof(WearNTear), "OnDestroy")]
    static class WearNTear_OnDestroy_SupportCache
    {
        /// <summary>
        /// The piece's cache entry is dropped when the piece is destroyed, so the cache keeps no
        /// entries for pieces that no longer exist.
        /// </summary>
        static void Postfix(WearNTear __instance) => SupportCache.Remove(__instance);
    }

    // ── No terrain modification (pickaxe) ─────────────────────────────────────
    [HarmonyPatch(typeof(Attack), "SpawnOnHitTerrain")]
    static class Attack_SpawnOnHitTerrain_NoPickaxe
    {
        /// <summary>
        /// The check uses the terrain hit point rather than the attacker's position, and a
        /// non-player attacker reaches Rules.Blocked as null through the as cast. A null result
        /// replaces the object the original would return.
        /// </summary>
        static bool Prefix(Vector3 hitPoint, Character character, ref GameObject __result)
        {
            if (!Rules.Blocked(hitPoint, "NoPickaxe", character as Player)) return true;
            __result = null;
            return false;
        }
    }

    [HarmonyPatch(typeof(MineRock), "Damage")]
    static class MineRock_Damage_NoPickaxe
    {
        /// <summary>
        /// Both rock types check the rock's own position and pass the hit's attacker, so mining
        /// into a NoPickaxe area from outside it is blocked too. The skipped Damage leaves the rock
        /// unharmed.
        /// </summary>
        static bool Prefix(MineRock __instance, HitData hit)
            => !Rules.Blocked(__instance.transform.position, "NoPickaxe", hit.GetAttacker());
    }

    [HarmonyPatch(typeof(MineRock5), "Damage")]
    static class MineRock5_Damage_NoPickaxe
    {
        static bool Prefix(MineRock5 __instance, HitData hit)
            => !Rules.Blocked(__instance.transform.position, "NoPickaxe", hit.GetAttacker());
    }

    // ── No inventory / container interaction ──────────────────────────────────
    static class OpenContainer
    {
        /// <summary>
        /// This is set by the InventoryGui Show and Hide postfixes from m_currentContainer and
        /// cleared by CloseContainer; it is null when no container is tracked.
        /// </summary>
        internal static Container Current;

        /// <summary>
        /// This closes the inventory when the tracked container sits where NoInteractChests or
        /// NoInteract applies for the local player. It returns early when there is no local player,
        /// no tracked container or no InventoryGui.
        /// </summary>
        public static void HideIfBlocked()
        {
            var player = Player.m_localPlayer;
            if (player == null || Current == null || InventoryGui.instance == null) return;
            var position = Current.transform.position;
            if (Rules.Blocked(position, "NoInteractChests", player, false) ||
                Rules.Blocked(position, "NoInteract", player, false))
                InventoryGui.instance.Hide();
        }
    }

    [HarmonyPatch(typeof(Container), "Interact")]
    static class Container_Interact_NoInteract
    {
        /// <summary>
        /// When Rules.Interaction returns true, the original opens the chest; when it returns
        /// false, Interact is skipped and reports a failed interaction.
        /// </summary>
        static bool Prefix(Container __instance, Humanoid __0, ref bool __result)
        {
            if (Rules.Interaction(__instance, "NoInteractChests", __0)) return true;
            __result = false;
            return false;
        }
    }

    // Tracks the container the inventory currently shows.
    [HarmonyPatch(typeof(InventoryGui), "Show")]
    static class InventoryGui_Show_Track
    {
        static void Postfix(Container ___m_currentContainer) => OpenContainer.Current = ___m_currentContainer;
    }

    [HarmonyPatch(typeof(InventoryGui), "Hide")]
    static class InventoryGui_Hide_Track
    {
        static void Postfix(Container ___m_currentContainer) => OpenContainer.Current = ___m_currentContainer;
    }

    [HarmonyPatch(typeof(InventoryGui), "CloseContainer")]
    static class InventoryGui_CloseContainer_Track
    {
        static void Postfix() => OpenContainer.Current = null;
    }

    // ── No interaction with world objects ─────────────────────────────────────
    [HarmonyPatch(typeof(Player), "Interact")]
    static class Player_Interact_NoInteract
    {
        /// <summary>
        /// A null target is left to the original. Anything under a TerritoryTotem is exempt, so the
        /// totem stays usable inside a NoInteract area; every other object is checked at its own
        /// position.
        /// </summary>
        static bool Prefix(Player __instance, GameObject go)
        {
            if (go == null) return true;
            var totem = go.GetComponentInParent<TerritoryTotem>();
            if (totem != null) return true;
            return !Rules.Blocked(go.transform.position, "NoInteract", __instance);
        }
    }

    [HarmonyPatch(typeof(ItemDrop), "Interact")]
    static class ItemDrop_Interact_NoInteract
    {
        /// <summary>
        /// Items, crafting stations, item and armor stands, doors and portals all follow this same
        /// shape. Each hands its own flag name and the interacting humanoid to Rules.Interaction.
        /// </summary>
        static bool Prefix(ItemDrop __instance, Humanoid __0, ref bool __result)
        {
            if (Rules.Interaction(__instance, "NoInteractItems", __0)) return true;
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(CraftingStation), "Interact")]
    static class CraftingStation_Interact_NoInteract
    {
        static bool Prefix(CraftingStation __instance, Humanoid __0, ref bool __result)
        {
            if (Rules.Interaction(__instance, "NoInteractCraftingStation", __0)) return true;
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(ItemStand), "Interact")]
    static class ItemStand_Interact_NoInteract
    {
        static bool Prefix(ItemStand __instance, Humanoid __0, ref bool __result)
        {
            if (Rules.Interaction(__instance, "NoInteractItemStands", __0)) return true;
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(ItemStand), "UseItem")]
    static class ItemStand_UseItem_NoInteract
    {
        static bool Prefix(ItemStand __instance, Humanoid __0, ref bool __result)
        {
            if (Rules.Interaction(__instance, "NoInteractItemStands", __0)) return true;
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(ArmorStand), "UseItem")]
    static class ArmorStand_UseItem_NoInteract
    {
        /// <summary>
        /// ArmorStand.UseItem is bound by its parameter name user here, rather than by index as
        /// __0.
        /// </summary>
        static bool Prefix(ArmorStand __instance, Humanoid user, ref bool __result)
        {
            if (Rules.Interaction(__instance, "NoInteractItemStands", user)) return true;
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(Door), "Interact")]
    static class Door_Interact_NoInteract
    {
        static bool Prefix(Door __instance, Humanoid __0, ref bool __result)
        {
            if (Rules.Interaction(__instance, "NoInteractDoors", __0)) return true;
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(TeleportWorld), "Interact")]
    static class TeleportWorld_Interact_NoInteract
    {
        static bool Prefix(TeleportWorld __instance, Humanoid __0, ref bool __result)
        {
            if (Rules.Interaction(__instance, "NoInteractPortals", __0)) return true;
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(Humanoid), "Pickup")]
    static class Humanoid_Pickup_NoInteract
    {
        static bool Prefix(Humanoid __instance, GameObject go, ref bool __result)
        {
            // Only players are restricted, and a null object passes through to the original.
            if (!(__instance is Player player) || go == null) return true;
            // Pickup is refused when either NoInteractItems or the general NoInteract applies at
            // the item's position.
            if (!Rules.Blocked(go.transform.position, "NoInteractItems", player) &&
                !Rules.Blocked(go.transform.position, "NoInteract", player))
                return true;
            __result = false;
            return false;
        }
    }

    static class AutoPickup
    {
        /// <summary>
        /// This is true only between the Prefix and the Finalizer of Player.AutoPickup for the
        /// local player.
        /// </summary>
        internal static bool Active;
    }

    // Marks the local player's auto-pickup while it runs.
    [HarmonyPatch(typeof(Player), "AutoPickup")]
    static class Player_AutoPickup_Scope
    {
        /// <summary>
        /// Another player's auto-pickup sets Active to false, so only the local player is filtered.
        /// The Finalizer resets the flag even when AutoPickup throws, so later CanPickup calls are
        /// not left filtered.
        /// </summary>
        static void Prefix(Player __instance) => AutoPickup.Active = __instance == Player.m_localPlayer;
        static void Finalizer() => AutoPickup.Active = false;
    }

    // During the local player's auto-pickup, items in blocked areas are not picked up.
    [HarmonyPatch(typeof(ItemDrop), "CanPickup")]
    static class ItemDrop_CanPickup_NoInteract
    {
        static void Postfix(ItemDrop __instance, ref bool __result)
        {
            // This can only turn a true result into false, and only during the local player's
            // auto-pickup.
            if (!__result || !AutoPickup.Active) return;
            var player = Player.m_localPlayer;
            var position = __instance.transform.position;
            if (Rules.Blocked(position, "NoInteractItems", player, false) ||
                Rules.Blocked(position, "NoInteract", player, false))
                __result = false;
        }
    }

    /// <summary>
    /// Shows a no-access marker at a position: a particle effect plus a floating red text that
    /// removes itself after a while.
    /// </summary>
    static class NoAccess
    {
        const float Cooldown = 2f;
        const float Lifetime = 2f;

        /// <summary>
        /// This starts at -10 so the first call always passes the cooldown: Time.time minus -10 is
        /// at least 10, which is above Cooldown.
        /// </summary>
        static float _last = -10f;
        /// <summary>
        /// This becomes true once the effect's renderer has taken the material of the vfx_lootspawn
        /// prefab. Until both renderers are found, each call tries again.
        /// </summary>
        static bool _material;

        internal static void Show(Vector3 position)
        {
            // Calls within Cooldown seconds of the last marker are dropped. For example, a call at
            // 5.0 after one at 4.0 gives 1.0, which is below 2, so it returns.
            if (Time.time - _last < Cooldown) return;
            _last = Time.time;

            var effect = TerritoryRuntime.NoAccessEffect;
            if (effect != null)
            {
                if (!_material)
                {
                    var loot = ZNetScene.instance?.GetPrefab("vfx_lootspawn")?.GetComponent<ParticleSystemRenderer>();
                    var particle = effect.GetComponent<ParticleSystemRenderer>();
                    if (loot != null && particle != null)
                    {
                        particle.sharedMaterial = loot.sharedMaterial;
                        _material = true;
                    }
                }
                UnityEngine.Object.Instantiate(effect, position, Quaternion.identity);
            }

            // Without the message HUD's font no text is created, but the particle effect above
            // still shows.
            var font = MessageHud.instance?.m_messageText?.font;
            if (font == null) return;
            var go = new GameObject("Territory No Access");
            // The object is built inactive and switched on only after its text, billboard and
            // timer are configured.
            go.SetActive(false);
            go.transform.position = position + Vector3.up * 1.5f;
            var tmp = go.AddComponent<TMPro.TextMeshPro>();
            tmp.font = font;
            tmp.fontSize = 4f;
            tmp.richText = false;
            tmp.alignment = TMPro.TextAlignmentOptions.Center;
            tmp.textWrappingMode = TMPro.TextWrappingModes.NoWrap;
            tmp.color = TerritoryText.Red;
            tmp.text = TerritoryText.L("$territory_no_access");
            tmp.rectTransform.sizeDelta = new Vector2(8f, 1.5f);
            var billboard = go.AddComponent<Billboard>();
            billboard.m_vertical = true;
            billboard.m_invert = true;
            var timed = go.AddComponent<TimedDestruction>();
            timed.m_timeout = Lifetime;
            go.SetActive(true);
            // Trigger starts the timed destruction, set to Lifetime seconds.
            timed.Trigger();
        }
    }

    // ── Attacks ────────────────────────────────────────────────────────────────
    [HarmonyPatch(typeof(Attack), "Start")]
    static class Attack_Start_NoAttack
    {
        static bool Prefix(Humanoid character, ref bool __result)
        {
            // Only players are stopped, and the check uses where the attacker stands; a false
            // result means the attack did not start.
            if (!(character is Player player)) return true;
            if (!Rules.Blocked(player.transform.position, "NoAttack", player)) return true;
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(Character), "Damage")]
    static class Character_Damage_NoAttack
    {
        /// <summary>
        /// The victim's position is checked against the hit's attacker. A blocked hit skips Damage
        /// entirely, so no part of that hit lands.
        /// </summary>
        static bool Prefix(Character __instance, HitData hit)
            => !Rules.Blocked(__instance.transform.position, "NoAttack", hit.GetAttacker(), false);
    }

    // ── Portals ────────────────────────────────────────────────────────────────
    [HarmonyPatch(typeof(Player), "TeleportTo")]
    static class Player_TeleportTo_NoPortals
    {
        static bool Prefix(Player __instance, Vector3 pos, ref bool __result)
        {
            // Teleporting is refused if the player's current position is NoPortals, or if the
            // destination is NoPortals or PushAway.
            if (!Rules.Blocked(__instance.transform.position, "NoPortals", __instance) &&
                !Rules.Blocked(pos, "NoPortals", __instance) &&
                !Rules.Blocked(pos, "PushAway", __instance)) return true;
            __result = false;
            return false;
        }
    }

    // ── Movement ───────────────────────────────────────────────────────────────
    [HarmonyPatch(typeof(Player), "GetRunSpeedFactor")]
    static class Player_GetRunSpeedFactor_Speed
    {
        static void Postfix(Player __instance, ref float __result)
        {
            // Run and jog speed are both scaled by Rules.SpeedFactor. For example, a base factor
            // of 1.2 with a factor of 0.5 gives 0.6.
            __result = __result * Rules.SpeedFactor(__instance);
        }
    }

    [HarmonyPatch(typeof(Player), "GetJogSpeedFactor")]
    static class Player_GetJogSpeedFactor_Speed
    {
        static void Postfix(Player __instance, ref float __result)
        {
            __result = __result * Rules.SpeedFactor(__instance);
        }
    }

    // ── Stamina ──────────────────────────────────────────────────────────────
    [HarmonyPatch(typeof(Player), "UseStamina")]
    static class Player_UseStamina_InfiniteStamina
    {
        /// <summary>
        /// With InfiniteStamina, UseStamina is skipped so nothing is drained, and HaveStamina below
        /// reports true whatever the actual stamina is. Eitr uses the same pair of patches.
        /// </summary>
        static bool Prefix(Player __instance) => !Rules.LocalFlag(__instance, "InfiniteStamina");
    }

    [HarmonyPatch(typeof(Player), "HaveStamina")]
    static class Player_HaveStamina_InfiniteStamina
    {
        static void Postfix(Player __instance, ref bool __result)
        {
            if (Rules.LocalFlag(__instance, "InfiniteStamina")) __result = true;
        }
    }

    // ── Eitr (magic) ─────────────────────────────────────────────────────────
    [HarmonyPatch(typeof(Player), "UseEitr")]
    static class Player_UseEitr_InfiniteEitr
    {
        static bool Prefix(Player __instance) => !Rules.LocalFlag(__instance, "InfiniteEitr");
    }

    [HarmonyPatch(typeof(Player), "HaveEitr")]
    static class Player_HaveEitr_InfiniteEitr
    {
        static void Postfix(Player __instance, ref bool __result)
        {
            if (Rules.LocalFlag(__instance, "InfiniteEitr")) __result = true;
        }
    }

    // ── Death ──────────────────────────────────────────────────────────────────
    [HarmonyPatch(typeof(Player), "HardDeath")]
    static class Player_HardDeath_NoDeathPenalty
    {
        static void Postfix(Player __instance, ref bool __result)
        {
            // A null from TerritoryState.At does not compare equal to true, so the original result
            // stays.
            if (TerritoryState.At(__instance.transform.position, false)?.On("NoDeathPenalty") == true)
                __result = false;
        }
    }

    [HarmonyPatch(typeof(Player), "CreateTombStone")]
    static class Player_CreateTombStone_NoItemLoss
    {
        /// <summary>
        /// CreateTombStone is skipped only when NoItemLoss is on at the death position. A null
        /// territory gives != true, so the tombstone is created as usual.
        /// </summary>
        static bool Prefix(Player __instance)
            => TerritoryState.At(__instance.transform.position, false)?.On("NoItemLoss") != true;
    }
}
