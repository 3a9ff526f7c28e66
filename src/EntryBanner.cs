/*
 * Shows a short-lived on-screen banner with a territory name. It clones the HUD's biome-found
 * prefab under the HUD transform, moves it, speeds up its animation and replaces its title text.
 * Nothing happens when the HUD or that prefab is missing.
 */
using TMPro;
using UnityEngine;

namespace Territory
{
    internal static class EntryBanner
    {
        private const float Lifetime = 2f;

        private const float Speed = 2f;

        private const float Height = 0.78f;

        internal static void Show(string name)
        {
            MessageHud instance = MessageHud.instance;
            if (instance != null && instance.m_biomeFoundPrefab != null)
            {
                GameObject gameObject = Object.Instantiate<GameObject>(instance.m_biomeFoundPrefab, instance.transform);
                gameObject.name = "Territory Entry";
                RectTransform rectTransform = gameObject.transform as RectTransform;
                if (rectTransform != null)
                {
                    // Anchors the banner horizontally centred at 78% of screen height.
                    Vector2 vector = new Vector2(0.5f, Height);
                    rectTransform.anchorMax = vector;
                    rectTransform.anchorMin = vector;
                    rectTransform.anchoredPosition = Vector2.zero;
                }
                // Only the first child's Animator is changed; at Speed 2 its clip plays in half
                // its normal time.
                if (gameObject.transform.childCount > 0)
                {
                    Animator animator = gameObject.transform.GetChild(0).GetComponent<Animator>();
                    if (animator != null)
                    {
                        animator.speed = Speed;
                    }
                }
                Transform title = Utils.FindChild(gameObject.transform, "Title", Utils.IterativeSearchType.BreadthFirst);
                TMP_Text label = (title != null) ? title.GetComponent<TMP_Text>() : null;
                if (label != null)
                {
                    // Rich text is off, so any tags inside a territory name are shown literally
                    // instead of being read as markup.
                    label.richText = false;
                    label.text = name;
                    label.textWrappingMode = TextWrappingModes.NoWrap;
                    label.overflowMode = TextOverflowModes.Ellipsis;
                    // Wrapping is off, so a long name first shrinks, down to 55% of the prefab's
                    // size, and is then cut with an ellipsis. For example, a 40pt title can drop
                    // to 22pt.
                    label.fontSizeMax = label.fontSize;
                    label.fontSizeMin = label.fontSize * 0.55f;
                    label.enableAutoSizing = true;
                }
                // Removal is left to TimedDestruction with a Lifetime-second timeout; nothing else
                // in this class destroys the copy.
                TimedDestruction timedDestruction = gameObject.AddComponent<TimedDestruction>();
                timedDestruction.m_timeout = Lifetime;
                timedDestruction.Trigger();
            }
        }
    }
}
