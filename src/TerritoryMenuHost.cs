using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Territory
{
    /// <summary>
    /// On the menu root, each button and the name field: the UI's cancel (Escape or the gamepad's
    /// back button on a selected control) closes the menu.
    /// </summary>
    internal sealed class TerritoryMenuCancel : MonoBehaviour, ICancelHandler
    {
        public void OnCancel(BaseEventData eventData) => TerritoryMenu.Close();
    }

    /// <summary>
    /// On the menu root: runs the menu's per-frame checks and keeps the panel fitted to the screen.
    /// </summary>
    internal sealed class TerritoryMenuHost : MonoBehaviour
    {
        void Update()
        {
            TerritoryMenu.Tick();
            TerritoryMenu.Resize();
        }
    }

    // While the menu is open, and in the frame it closed, the player's controls take no input.
    [HarmonyPatch(typeof(PlayerController), "TakeInput")]
    static class PlayerController_TakeInput_Menu
    {
        static void Postfix(ref bool __result)
        {
            if (TerritoryMenu.BlocksInput) __result = false;
        }
    }

    // The Escape press that closed the menu does not also open the game's menu.
    [HarmonyPatch(typeof(Menu), "Update")]
    static class Menu_Update_Menu
    {
        static bool Prefix() => !TerritoryMenu.BlocksInput;
    }
}
