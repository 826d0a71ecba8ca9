// A plain stand-in for the Unity engine: only the members the TwoCards plugin calls, so that it can
// be loaded and drawn here. Nothing is rendered: GUI.Box prints the text it would draw and where,
// and MonoBehaviour.DrawFrame is the host's way to draw a frame. Not the engine.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None, HideAndDontSave }

    public class Object
    {
        public HideFlags hideFlags { get; set; }

        public static void DontDestroyOnLoad(Object target) { }
    }

    public class GameObject : Object
    {
        public string name { get; }

        public GameObject(string name) { this.name = name; }

        /// <summary>Makes the component and runs its Awake, as the engine does.</summary>
        public T AddComponent<T>() where T : MonoBehaviour, new()
        {
            var component = new T();
            MonoBehaviour.Live.Add(component);
            Call(component, "Awake");
            return component;
        }

        internal static void Call(MonoBehaviour component, string message)
        {
            MethodInfo m = component.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (m != null) m.Invoke(component, null);
        }
    }

    public class MonoBehaviour : Object
    {
        internal static readonly List<MonoBehaviour> Live = new List<MonoBehaviour>();

        /// <summary>Draws one frame: OnGUI of each live component.</summary>
        public static void DrawFrame()
        {
            foreach (MonoBehaviour component in Live.ToArray()) GameObject.Call(component, "OnGUI");
        }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero { get { return new Vector3(0, 0, 0); } }
    }

    public struct Quaternion
    {
        public static Quaternion identity { get { return new Quaternion(); } }
    }

    /// <summary>Only the scale is kept: the plugin draws with no translation or rotation.</summary>
    public struct Matrix4x4
    {
        public Vector3 scale;

        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s) { return new Matrix4x4 { scale = s }; }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public static class Mathf
    {
        public static float Clamp(float value, float min, float max) { return value < min ? min : value > max ? max : value; }
    }

    public static class Screen
    {
        public static int width = 1920;
        public static int height = 1080;
    }

    /// <summary>Nothing is rendered, so its pixels are not kept.</summary>
    public class Texture2D : Object
    {
        public Texture2D(int width, int height) { }

        public void SetPixel(int x, int y, Color color) { }
        public void Apply() { }
    }

    public enum TextAnchor { UpperLeft, MiddleLeft, MiddleCenter }
    public enum FontStyle { Normal, Bold }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public class GUIStyleState
    {
        public Texture2D background;
        public Color textColor;
    }

    public class GUIContent
    {
        public string text;
        public GUIContent(string text) { this.text = text; }
    }

    public class GUIStyle
    {
        public int fontSize = 12;
        public TextAnchor alignment;
        public FontStyle fontStyle;
        public GUIStyleState normal = new GUIStyleState();
        public RectOffset padding = new RectOffset();

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize; alignment = other.alignment; fontStyle = other.fontStyle;
            normal = new GUIStyleState { background = other.normal.background, textColor = other.normal.textColor };
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
        }

        /// <summary>A rough size: each character half the font size wide, one line high, plus padding.</summary>
        public Vector2 CalcSize(GUIContent content)
        {
            return new Vector2(content.text.Length * fontSize * 0.5f + padding.left + padding.right,
                               fontSize * 1.2f + padding.top + padding.bottom);
        }
    }

    public class GUISkin
    {
        public GUIStyle box = new GUIStyle { padding = new RectOffset(4, 4, 4, 4) };
    }

    public static class GUI
    {
        public static GUISkin skin = new GUISkin();
        public static Matrix4x4 matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(1, 1, 1));

        /// <summary>Stands in for the renderer: prints the box's text and its place on screen, in pixels.</summary>
        public static void Box(Rect position, string text, GUIStyle style)
        {
            float sx = matrix.scale.x, sy = matrix.scale.y;
            Console.WriteLine("[GUI] box at (" + Math.Round(position.x * sx) + ", " + Math.Round(position.y * sy) + "), " +
                              Math.Round(position.width * sx) + "x" + Math.Round(position.height * sy) + ": " + text);
        }
    }
}
