using UnityEngine;

namespace Territory;

/// <summary>
/// Texts shown to players: $territory_ keys translated through the game's localization, and the
/// colours the menu, map and labels use.
/// </summary>
internal static class TerritoryText
{
	internal static readonly Color Lime = new Color(0.6f, 1f, 0.3f);

	internal static readonly Color Gold = new Color(1f, 0.8f, 0.35f);

	internal static readonly Color Green = new Color(0.4f, 0.9f, 0.4f);

	internal static readonly Color Red = new Color(1f, 0.35f, 0.3f);

	internal static readonly Color White = new Color(0.95f, 0.95f, 0.95f);

	internal static readonly Color Grey = new Color(0.65f, 0.65f, 0.65f);

	/// <summary>
	/// Every $key in the text is translated, then $1, $2... are filled with the arguments in order.
	/// </summary>
	internal static string L(string text, params string[] args)
	{
		return Localization.instance.Localize(text, args);
	}

	internal static string Paint(string text, Color color)
	{
		return "<color=#" + ColorUtility.ToHtmlStringRGB(color) + ">" + text + "</color>";
	}
}
