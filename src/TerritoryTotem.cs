/*
 * Makes a totem hoverable and usable. Hover text and interaction look up the land by ID each time,
 * so they follow the current state. A plain press by the local player opens that land's menu only
 * when TerritoryMenu.CanOpen allows it; otherwise a not-owner notice appears. Items cannot be used
 * on the totem.
 */
using UnityEngine;

namespace Territory
{
    public sealed class TerritoryTotem : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// Stays empty until SyncTotems sets the land ID right after adding the component.
        /// </summary>
        internal string ID = "";

        public string GetHoverName()
        {
            Land land = TerritoryState.Get(this.ID);
            // A totem whose land no longer exists shows the generic menu title.
            return land?.Name ?? TerritoryText.L("$territory_menu_title");
        }

        public string GetHoverText()
        {
            Land land = TerritoryState.Get(this.ID);
            if (land == null || !TerritoryMenu.CanOpen(land))
            {
                return this.GetHoverName();
            }
            return this.GetHoverName() + "\n" + TerritoryText.L("[<color=yellow><b>$KEY_Use</b></color>] $territory_hover_open");
        }

        public float GetHoverOffset()
        {
            return 1.5f;
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Held presses and any character other than the local player are ignored.
            if (hold || user != Player.m_localPlayer)
            {
                return false;
            }
            Land land = TerritoryState.Get(this.ID);
            if (land == null)
            {
                return false;
            }
            if (!TerritoryMenu.CanOpen(land))
            {
                TerritoryHud.Notice(TerritoryText.L("$territory_err_notowner"));
                return false;
            }
            TerritoryMenu.Open(this.ID);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }
    }
}
