// Stand-in for UnityEngine's input, screen, GUI (prints a label when it changes) and canvas pieces.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        LeftShift = 304, LeftControl = 306, LeftAlt = 308,
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        private static readonly Dictionary<KeyCode, int> downFrame = new Dictionary<KeyCode, int>();

        // The host's keyboard: a press counts as "down" on the next frame.
        public static void Press(KeyCode key) { if (held.Add(key)) downFrame[key] = Time.frameCount + 1; }
        public static void Release(KeyCode key) => held.Remove(key);

        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => downFrame.TryGetValue(key, out int f) && f == Time.frameCount;
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1920 by 1080 and writable here, while Unity's Screen.width and height are
        /// read-only and report the actual window.
        /// </summary>
        public static int width = 1920;
        public static int height = 1080;
    }

    public enum EventType { Layout = 8, Repaint = 7 }

    public class Event
    {
        public EventType type;
        public static Event current;
    }

    public enum TextAnchor { MiddleCenter = 4 }
    public enum FontStyle { Normal, Bold }

    public class GUIStyle
    {
        public TextAnchor alignment;
        public FontStyle fontStyle;
        public int fontSize;
        public GUIStyle() { }
        public GUIStyle(GUIStyle other) { alignment = other.alignment; fontStyle = other.fontStyle; fontSize = other.fontSize; }
    }

    public class GUISkin
    {
        public GUIStyle label = new GUIStyle();
    }

    public static class GUI
    {
        public static Color color = Color.white;
        public static GUISkin skin = new GUISkin();
        private static string lastLabel;

        /// <summary>
        /// Both texture calls draw nothing in this stub, unlike Unity's GUI, which renders the
        /// texture into the rectangle.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) { }
        public static void Label(Rect position, string text, GUIStyle style)
        {
            // Unity draws a label on every call, but this stub prints only when the text differs
            // from the last printed label, so a label repeated frame after frame is logged once.
            if (text == lastLabel) return;
            lastLabel = text;
            Debug.Show("GUI", "label \"" + text + "\"");
        }
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class RectTransform : Transform
    {
        // The rectangle in its own space (pixels on a screen-space overlay canvas).
        public Rect rect;

        public void GetWorldCorners(Vector3[] corners)
        {
            corners[0] = TransformPoint(new Vector3(rect.x, rect.y, 0f));
            corners[1] = TransformPoint(new Vector3(rect.x, rect.yMax, 0f));
            corners[2] = TransformPoint(new Vector3(rect.xMax, rect.yMax, 0f));
            corners[3] = TransformPoint(new Vector3(rect.xMax, rect.y, 0f));
        }
    }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode = RenderMode.ScreenSpaceOverlay;
        public Camera worldCamera;
        public Canvas rootCanvas
        {
            get
            {
                Canvas top = this;
                for (Transform t = transform.parent; t != null; t = t.parent)
                {
                    var c = t.gameObject.GetComponent<Canvas>();
                    if (c) top = c;
                }
                return top;
            }
        }
    }

    public class CanvasGroup : Component
    {
        public float alpha = 1f;
    }

    public static class RectTransformUtility
    {
        // On an overlay canvas world space is screen space.
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => new Vector2(worldPoint.x, worldPoint.y);
    }
}
