// Stand-in for the Unity engine's immediate-mode GUI and textures (UnityEngine): GUI.Box and
// GUI.Label record what is drawn this frame instead of rendering it.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, MiddleCenter }
    public enum FontStyle { Normal, Bold }

    public class Texture2D : Object
    {
        private readonly Color[] _pixels;
        public int width { get; }
        public int height { get; }
        public Texture2D(int width, int height) { this.width = width; this.height = height; _pixels = new Color[width * height]; }
        public void SetPixel(int x, int y, Color color) => _pixels[y * width + x] = color;
        /// <summary>
        /// Does nothing here; in Unity, Apply uploads the pixels set so far to the GPU.
        /// </summary>
        public void Apply() { }
    }

    public class GUIStyleState
    {
        public Texture2D background;
        public Color textColor;
    }

    public class GUIStyle
    {
        public GUIStyleState normal = new GUIStyleState();
        public TextAnchor alignment;
        public int fontSize;
        public FontStyle fontStyle;
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            normal = new GUIStyleState { background = other.normal.background, textColor = other.normal.textColor };
            alignment = other.alignment; fontSize = other.fontSize; fontStyle = other.fontStyle;
        }
    }

    public static class GUI
    {
        public struct Drawn
        {
            public string Kind;
            public Rect Rect;
            public string Text;
        }

        /// <summary>What OnGUI drew in the last frame, in order.</summary>
        public static readonly List<Drawn> Frame = new List<Drawn>();

        internal static void BeginFrame() => Frame.Clear();

        /// <summary>
        /// The style is ignored and nothing is rendered; Unity draws the box or label with the
        /// given style.
        /// </summary>
        public static void Box(Rect position, string text, GUIStyle style) => Frame.Add(new Drawn { Kind = "Box", Rect = position, Text = text });
        public static void Label(Rect position, string text, GUIStyle style) => Frame.Add(new Drawn { Kind = "Label", Rect = position, Text = text });
    }
}
