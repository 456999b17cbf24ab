// Stand-in for the Unity engine's UI and IMGUI core types (UnityEngine.UIModule, IMGUIModule):
// Canvas with willRenderCanvases, CanvasGroup, CanvasRenderer, RectOffset (layout padding), and
// GUI.Label, which records what it would draw in the frame so the host can print it.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay = 0, WorldSpace = 2 }
    public enum FontStyle { Normal = 0, Bold = 1 }
    public enum TextAnchor { UpperCenter = 1, MiddleLeft = 3, MiddleCenter = 4 }

    public sealed class Canvas : Behaviour
    {
        public static event Action willRenderCanvases;
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }

        internal static void RaiseWillRender() { willRenderCanvases?.Invoke(); }
    }

    /// <summary>Padding inside a layout group: left, right, top, bottom.</summary>
    public sealed class RectOffset
    {
        public RectOffset(int left, int right, int top, int bottom) { }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
    }

    public sealed class CanvasRenderer : Component { }

    public sealed class GUIStyleState
    {
        public Color textColor { get; set; } = Color.white;
    }

    public sealed class GUIStyle
    {
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public GUIStyleState normal { get; } = new GUIStyleState();

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            normal = new GUIStyleState { textColor = other.normal.textColor };
        }
    }

    public sealed class GUISkin
    {
        public GUIStyle label { get; } = new GUIStyle();
    }

    public static class GUI
    {
        private static readonly List<string> _frame = new List<string>();
        public static GUISkin skin { get; } = new GUISkin();

        /// <summary>The labels drawn in the last OnGUI pass.</summary>
        public static IReadOnlyList<string> Drawn => _frame;

        public static void Label(Rect position, string text, GUIStyle style) { _frame.Add(text); }

        internal static void BeginFrame() { _frame.Clear(); }
    }
}
