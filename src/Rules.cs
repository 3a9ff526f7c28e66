/*
 * Shared checks that turn territory flags into yes-or-no answers for patches. Blocked only ever
 * stops the local player, and LocalFlag and SpeedFactor affect only that player. Any other
 * character gets false or a factor of 1.
 */
using UnityEngine;

namespace Territory
{
    internal static class Rules
    {
        internal static bool Blocked(Vector3 position, string flag, Character actor, bool notify = true)
        {
            // Has(flag) is a cheap first check: when no enabled land carries the flag, the grid
            // lookup is skipped entirely.
            if (actor != null && actor == Player.m_localPlayer && TerritoryState.Has(flag))
            {
                Land land = TerritoryState.At(position);
                // A point is blocked only when its land has the flag and the local identity is not
                // permitted there; notify then plays the no-access effect at that spot.
                bool blocked = land != null && land.On(flag) && !TerritoryState.Permitted(land);
                if (blocked && notify)
                {
                    NoAccess.Show(position);
                }
                return blocked;
            }
            return false;
        }

        internal static bool Interaction(Component target, string flag, Humanoid actor)
        {
            Vector3 position = target.transform.position;
            // Returns true when the interaction may go ahead. The && short-circuits, so a block on
            // the specific flag stops NoInteract from being checked, and at most one notice
            // appears.
            return !Blocked(position, flag, actor) && !Blocked(position, "NoInteract", actor);
        }

        internal static bool Flag(Component target, string flag)
        {
            return TerritoryState.Has(flag) && (TerritoryState.At(target.transform.position)?.On(flag) ?? false);
        }

        internal static bool LocalFlag(Player player, string flag)
        {
            return player == Player.m_localPlayer && (TerritoryRuntime.Current?.On(flag) ?? false);
        }

        internal static float SpeedFactor(Player player)
        {
            // With no current land the factor is 1, meaning normal speed.
            return (player == Player.m_localPlayer) ? (TerritoryRuntime.Current?.Number("MovementSpeedMultiplier") ?? 1f) : 1f;
        }

        internal static bool Fuel(Component obj, ZNetView view)
        {
            return view != null && view.IsValid() && view.IsOwner() && Rules.Flag(obj, "InfiniteFuel");
        }
    }
}
