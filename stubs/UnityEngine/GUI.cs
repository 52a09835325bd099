// Stand-in of Unity's immediate-mode GUI for the Coastal Fishing mod: not the real engine.
// Nothing is drawn: GUI.Labels keeps the text labelled this frame.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public sealed class GUIContent
    {
        public string text;
        public GUIContent(string text) => this.text = text;
    }

    public sealed class GUIStyleState { public Color textColor; }

    public sealed class GUIStyle
    {
        public TextAnchor alignment;
        public int fontSize = 14;
        public bool richText, wordWrap;
        public GUIStyleState normal = new GUIStyleState();
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            alignment = other.alignment; fontSize = other.fontSize; richText = other.richText; wordWrap = other.wordWrap;
            normal = new GUIStyleState { textColor = other.normal.textColor };
        }
        public float CalcHeight(GUIContent content, float width) =>
            (content.text ?? "").Split('\n').Length * fontSize * 1.25f;
    }

    public sealed class GUISkin { public GUIStyle label = new GUIStyle(); }

    public static class GUI
    {
        /// <summary>Stand-in only: the text of every label drawn this frame.</summary>
        public static readonly List<string> Labels = new();
        public static GUISkin skin { get; } = new GUISkin();
        public static Color color = Color.white;
        public static void DrawTexture(Rect position, Texture image) { }
        public static void Label(Rect position, GUIContent content, GUIStyle style) => Labels.Add(content.text);
    }
}
