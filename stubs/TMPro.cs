// Stand-in for TextMeshPro (TMPro): text components and the input field as plain holders of what the code
// sets. Plain, only what src/ calls, plus TMP_InputField.Type/Submit so a host can type into a field.
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft, Center, MidlineLeft, MidlineRight }
    public enum HorizontalAlignmentOptions { Left }
    public enum VerticalAlignmentOptions { Top }
    public enum TextWrappingModes { NoWrap, Normal }
    public enum TextOverflowModes { Overflow, Ellipsis }
    [System.Flags] public enum FontStyles { Normal = 0, Bold = 1, Italic = 2 }

    public class TMP_FontAsset : Object { }

    public abstract class TMP_Text : MaskableGraphic
    {
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public float fontSizeMax { get; set; } = 72f;
        public float fontSizeMin { get; set; } = 18f;
        public bool enableAutoSizing { get; set; }
        public FontStyles fontStyle { get; set; }
        public bool richText { get; set; } = true;
        public TextAlignmentOptions alignment { get; set; }
        public HorizontalAlignmentOptions horizontalAlignment { get; set; }
        public VerticalAlignmentOptions verticalAlignment { get; set; }
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode { get; set; }
        public string text { get; set; } = "";

        // Rendered size, roughly: half a font size per character of the longest line, a font size per line,
        // centred on the pivot.
        public Bounds textBounds
        {
            get
            {
                if (string.IsNullOrEmpty(text)) return new Bounds(Vector3.zero, Vector3.zero);
                string[] lines = text.Split('\n');
                int longest = 0;
                foreach (string line in lines) longest = Mathf.Max(longest, line.Length);
                return new Bounds(Vector3.zero, new Vector3(longest * fontSize * 0.5f, lines.Length * fontSize, 0f));
            }
        }
    }

    public class TextMeshProUGUI : TMP_Text { }
    public class TextMeshPro : TMP_Text { }

    public class TMP_InputField : Selectable
    {
        public enum LineType { SingleLine, MultiLineNewline }
        public string text { get; set; } = "";
        public UnityEvent<string> onValueChanged { get; } = new();
        public UnityEvent<string> onSubmit { get; } = new();
        public RectTransform textViewport { get; set; }
        public TMP_Text textComponent { get; set; }
        public Graphic placeholder { get; set; }
        public int characterLimit { get; set; }
        public bool richText { get; set; } = true;
        public LineType lineType { get; set; }

        // The user edits the field so that it reads value (typing is cut at characterLimit, a single-line field
        // drops line breaks); onValueChanged fires when the text changed. Nothing happens if the field is not
        // interactable or not shown.
        public void Type(string value)
        {
            if (!interactable || !gameObject.activeInHierarchy) return;
            if (lineType == LineType.SingleLine) value = value.Replace("\r", "").Replace("\n", "");
            if (characterLimit > 0 && value.Length > characterLimit) value = value.Substring(0, characterLimit);
            if (value == text) return;
            text = value;
            onValueChanged.Invoke(value);
        }

        // The user presses Enter in the field.
        public void Submit()
        {
            if (interactable && gameObject.activeInHierarchy) onSubmit.Invoke(text);
        }
    }
}
