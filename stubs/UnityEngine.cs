/*
 * Stand-in for the Unity engine, which is not on this machine: only the members the plug-in calls.
 * IMGUI renders as text: GUI.Window runs its window function, and each Label, Button and Toggle
 * puts its text, rich-text tags removed, on the frame's lines; the controls of one horizontal group
 * share a line. EngineHost is the host's side: it sends Unity's messages by name, presses a key
 * for the next frame, clicks a button or toggle by its text (the first one drawn that holds the
 * text takes the click), moves a slider by its order in the window, and runs a frame.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public class MonoBehaviour
    {
    }

    /// <summary>
    /// The engine's side that the host drives: messages, input and frames.
    /// </summary>
    public static class EngineHost
    {
        private static readonly Regex RichTextTags = new Regex("</?(b|i|color|size)(=[^>]*)?>");
        private static readonly HashSet<KeyCode> _pressedKeys = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> _keysDown = new HashSet<KeyCode>();
        private static readonly Dictionary<int, float> _sliderMoves = new Dictionary<int, float>();
        private static readonly List<string> _lines = new List<string>();
        private static readonly List<string> _clicks = new List<string>();
        private static int _sliderIndex;
        private static List<string> _row;

        /// <summary>
        /// Calls the behaviour's method of that name, as Unity calls Awake, Update, OnGUI and
        /// OnDestroy.
        /// </summary>
        public static void Send(MonoBehaviour behaviour, string message)
        {
            MethodInfo method = behaviour.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            try
            {
                method?.Invoke(behaviour, null);
            }
            catch (TargetInvocationException ex)
            {
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
            }
        }

        public static void PressKey(KeyCode key) => _pressedKeys.Add(key);

        public static void Click(string text) => _clicks.Add(text);

        public static void MoveSlider(int order, float value) => _sliderMoves[order] = value;

        /// <summary>
        /// One frame: Update, then OnGUI; returns the lines drawn. Keys pressed before it are down
        /// during it, and clicks and slider moves that it does not take are dropped.
        /// </summary>
        public static IReadOnlyList<string> RunFrame(MonoBehaviour behaviour)
        {
            _keysDown.Clear();
            _keysDown.UnionWith(_pressedKeys);
            _pressedKeys.Clear();
            _lines.Clear();
            _sliderIndex = 0;

            Send(behaviour, "Update");
            Send(behaviour, "OnGUI");

            _keysDown.Clear();
            _clicks.Clear();
            _sliderMoves.Clear();
            return _lines.ToArray();
        }

        internal static bool IsKeyDown(KeyCode key) => _keysDown.Contains(key);

        internal static void BeginRow() => _row = new List<string>();

        internal static void EndRow()
        {
            if (_row != null && _row.Count > 0) _lines.Add(string.Join("  ", _row));
            _row = null;
        }

        /// <summary>
        /// Puts a control's text on the frame's lines and tells whether it takes the host's click.
        /// </summary>
        internal static bool Draw(string text, string shown, bool clickable)
        {
            string plain = RichTextTags.Replace(text ?? string.Empty, string.Empty);
            if (_row != null) _row.Add(string.Format(shown, plain));
            else _lines.Add(string.Format(shown, plain));

            int click = clickable ? _clicks.FindIndex(plain.Contains) : -1;
            if (click < 0) return false;
            _clicks.RemoveAt(click);
            return true;
        }

        internal static float Slide(float value)
        {
            return _sliderMoves.TryGetValue(_sliderIndex++, out float moved) ? moved : value;
        }
    }

    public enum KeyCode
    {
        None = 0,
        F9 = 290,
    }

    public static class Input
    {
        public static bool GetKeyDown(KeyCode key) => EngineHost.IsKeyDown(key);
    }

    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
    }

    public static class Mathf
    {
        public static float Min(float a, float b) => Math.Min(a, b);
        public static int Min(int a, int b) => Math.Min(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static int RoundToInt(float f) => (int)Math.Round(f);
    }

    public struct Vector2
    {
        public static Vector2 zero => default;
    }

    public struct Rect
    {
        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        public float x { get; set; }
        public float y { get; set; }
        public float width { get; set; }
        public float height { get; set; }
    }

    /// <summary>
    /// Padding and margins play no part in text rendering.
    /// </summary>
    public class RectOffset
    {
        public RectOffset(int left, int right, int top, int bottom)
        {
        }
    }

    public enum FontStyle
    {
        Normal,
        Bold,
    }

    public class GUIStyle
    {
        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            fontStyle = other.fontStyle;
            richText = other.richText;
            wordWrap = other.wordWrap;
            fontSize = other.fontSize;
            padding = other.padding;
            margin = other.margin;
        }

        public FontStyle fontStyle { get; set; }
        public bool richText { get; set; }
        public bool wordWrap { get; set; }
        public int fontSize { get; set; }
        public RectOffset padding { get; set; }
        public RectOffset margin { get; set; }
    }

    public class GUISkin
    {
        public GUIStyle label { get; set; } = new GUIStyle();
        public GUIStyle box { get; set; } = new GUIStyle();
        public GUIStyle button { get; set; } = new GUIStyle();
    }

    public sealed class GUILayoutOption
    {
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        public static GUISkin skin { get; set; } = new GUISkin();

        /// <summary>
        /// Draws the title as a line, then runs the window's contents; the window stays where it is.
        /// </summary>
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text)
        {
            EngineHost.Draw(text, "== {0} ==", false);
            func(id);
            return clientRect;
        }

        public static void DragWindow(Rect position)
        {
        }
    }

    public static class GUILayout
    {
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options)
        {
        }

        public static void EndVertical()
        {
        }

        public static void BeginHorizontal(params GUILayoutOption[] options) => EngineHost.BeginRow();

        public static void EndHorizontal() => EngineHost.EndRow();

        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => scrollPosition;

        public static void EndScrollView()
        {
        }

        public static void FlexibleSpace()
        {
        }

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => EngineHost.Draw(text, "{0}", false);

        public static bool Button(string text, params GUILayoutOption[] options) => EngineHost.Draw(text, "<{0}>", true);

        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => EngineHost.Draw(text, "<{0}>", true);

        /// <summary>
        /// A click flips the value.
        /// </summary>
        public static bool Toggle(bool value, string text, params GUILayoutOption[] options)
        {
            return EngineHost.Draw(text, (value ? "[x]" : "[ ]") + "{0}", true) ? !value : value;
        }

        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options) => EngineHost.Slide(value);

        public static GUILayoutOption Width(float width) => new GUILayoutOption();
        public static GUILayoutOption Height(float height) => new GUILayoutOption();
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption();
        public static GUILayoutOption ExpandHeight(bool expand) => new GUILayoutOption();
    }
}
