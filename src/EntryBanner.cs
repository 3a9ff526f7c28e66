using TMPro;
using UnityEngine;

namespace Territory
{
    /// <summary>
    /// Reuses the game's biome-found banner to show a zone name when the player enters.
    /// </summary>
    internal static class EntryBanner
    {
        private const float Lifetime = 2f;

        private const float Speed = 2f;

        private const float Height = 0.78f;

        internal static void Show(string name)
        {
            MessageHud instance = MessageHud.instance;
            // Without the HUD or its banner prefab nothing is shown.
            if (!((Object)instance == (Object)null) && !((Object)instance.m_biomeFoundPrefab == (Object)null))
            {
                GameObject gameObject = Object.Instantiate<GameObject>(instance.m_biomeFoundPrefab, instance.transform);
                ((Object)gameObject).name = "Territory Entry";
                RectTransform rectTransform = gameObject.transform as RectTransform;
                if (rectTransform != null)
                {
                    RectTransform rectTransform2 = rectTransform;
                    RectTransform rectTransform3 = rectTransform;
                    // Anchors the banner horizontally centred at 78% of screen height, the same
                    // value as Height.
                    Vector2 vector = new Vector2(0.5f, 0.78f);
                    rectTransform3.anchorMax = vector;
                    rectTransform2.anchorMin = vector;
                    rectTransform.anchoredPosition = Vector2.zero;
                }
                if (gameObject.transform.childCount > 0)
                {
                    Animator component = gameObject.transform.GetChild(0).GetComponent<Animator>();
                    if (component != null)
                    {
                        // Plays the banner animation at double speed, which matches the 2 second
                        // lifetime.
                        component.speed = 2f;
                    }
                }
                Transform transform = Utils.FindChild(gameObject.transform, "Title", Utils.IterativeSearchType.BreadthFirst);
                TMP_Text tmp_Text = (transform != null) ? transform.GetComponent<TMP_Text>() : null;
                if (tmp_Text != null)
                {
                    // Rich text is turned off so tags in a zone name show as literal text.
                    tmp_Text.richText = false;
                    tmp_Text.text = name;
                    tmp_Text.textWrappingMode = TextWrappingModes.NoWrap;
                    tmp_Text.overflowMode = TextOverflowModes.Ellipsis;
                    // Long names shrink to as little as 55% of the original size, then are cut off
                    // with an ellipsis.
                    tmp_Text.fontSizeMax = tmp_Text.fontSize;
                    tmp_Text.fontSizeMin = tmp_Text.fontSize * 0.55f;
                    tmp_Text.enableAutoSizing = true;
                }
                // The banner copy destroys itself after 2 seconds.
                TimedDestruction timedDestruction = gameObject.AddComponent<TimedDestruction>();
                timedDestruction.m_timeout = 2f;
                timedDestruction.Trigger();
            }
        }
    }
}
