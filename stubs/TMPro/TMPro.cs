// Stand-in for TextMesh Pro (TMPro): texts hold their text, colour, size, font and layout options
// (nothing is drawn), the input field holds its text, and font assets carry their material.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    [System.Flags]
    public enum TextAlignmentOptions
    {
        Left = 0x1,
        Center = 0x2,
        Right = 0x4,
        Top = 0x100,
        Midline = 0x200
    }

    [System.Flags]
    public enum FontStyles { Bold = 1 }

    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1 }

    public enum TextWrappingModes { NoWrap = 0, Normal = 1 }

    /// <summary>A font; its material is the one its glyphs are drawn with.</summary>
    public class TMP_FontAsset : UnityEngine.Object
    {
        public Material material { get; }
    }

    public static class TMP_Settings
    {
        /// <summary>The font texts use when none is given.</summary>
        public static TMP_FontAsset defaultFontAsset { get; }
    }

    public class TMP_Text : Graphic
    {
        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public float fontSize { get; set; } = 36f;
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.Left | TextAlignmentOptions.Top;
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode { get; set; }
    }

    public class TextMeshProUGUI : TMP_Text { }

    [Requires(typeof(RectTransform))]
    public class TMP_InputField : MonoBehaviour
    {
        public string text { get; set; } = "";
    }
}
