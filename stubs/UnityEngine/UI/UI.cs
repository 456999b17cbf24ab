// Stand-in for Unity's UI components (UnityEngine.UI): graphics with a colour, buttons whose
// onClick invokes its listeners, and layout components that hold their values (no layout is run).
// Every UI component lives on a RectTransform.
using UnityEngine.Events;

namespace UnityEngine.UI
{
    /// <summary>Base of what the UI draws: a colour on a RectTransform.</summary>
    [Requires(typeof(RectTransform))]
    public class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class Image : Graphic { }

    public class RawImage : Graphic
    {
        public Texture texture { get; set; }
    }

    /// <summary>The colours a button shows in its states.</summary>
    public struct ColorBlock
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color selectedColor { get; set; }
        public Color disabledColor { get; set; }
        public float colorMultiplier { get; set; }
    }

    [Requires(typeof(RectTransform))]
    public class Button : MonoBehaviour
    {
        public class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
        public bool interactable { get; set; } = true;
        public ColorBlock colors { get; set; } = new ColorBlock
        {
            normalColor = Color.white,
            highlightedColor = Color.white,
            selectedColor = Color.white,
            disabledColor = Color.white,
            colorMultiplier = 1f
        };
    }

    [Requires(typeof(RectTransform))]
    public class LayoutElement : MonoBehaviour
    {
        public bool ignoreLayout { get; set; }
        public float minWidth { get; set; } = -1f;
        public float minHeight { get; set; } = -1f;
        public float preferredWidth { get; set; } = -1f;
        public float preferredHeight { get; set; } = -1f;
    }

    /// <summary>Lays its children out in a row or column (the values are only held).</summary>
    [Requires(typeof(RectTransform))]
    public abstract class HorizontalOrVerticalLayoutGroup : MonoBehaviour
    {
        public RectOffset padding { get; set; } = new RectOffset(0, 0, 0, 0);
        public TextAnchor childAlignment { get; set; }
        public float spacing { get; set; }
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { }
    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

    [Requires(typeof(RectTransform))]
    public class ContentSizeFitter : MonoBehaviour
    {
        public enum FitMode { PreferredSize = 2 }

        public FitMode horizontalFit { get; set; }
        public FitMode verticalFit { get; set; }
    }

    [Requires(typeof(RectTransform))]
    public class CanvasScaler : MonoBehaviour
    {
        public enum ScaleMode { ScaleWithScreenSize = 1 }

        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
        public float matchWidthOrHeight { get; set; }
    }
}
