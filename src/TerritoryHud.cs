/*
 * Shows centered HUD messages, dropping any that arrive within one second of the last one shown.
 */
using UnityEngine;

namespace Territory;

// Centered notices, at most one per cooldown.
static class TerritoryHud
{
    const float Cooldown = 1f;
    /// <summary>
    /// Starting at -5 lets the very first notice through.
    /// </summary>
    static float _last = -5f;

    internal static void Notice(string text)
    {
        if (Time.time - _last < Cooldown) return;
        _last = Time.time;
        MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, text, 0, null, false, true);
    }
}
