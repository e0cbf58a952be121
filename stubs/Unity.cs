// Stand-in for the Unity engine (UnityEngine, UnityEngine.UI, UnityEngine.Events, UnityEngine.EventSystems),
// which cannot run here: a plain tree of objects and components with the members that Crafting Speed and its
// example host call, and no rendering, input device or layout pass.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Events;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 one => new Vector2(1f, 1f);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public override string ToString() => $"({x:0.0}, {y:0.0})";
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color clear => new Color(0f, 0f, 0f, 0f);
        public static Color white => new Color(1f, 1f, 1f);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float xMin => x;
        public float xMax => x + width;
        public float yMin => y;
        public float yMax => y + height;
        public override string ToString() => $"(x:{x:0.0}, y:{y:0.0}, width:{width:0.0}, height:{height:0.0})";
    }

    // Unity's bounds are three-dimensional; the UI only has x and y.
    public struct Bounds
    {
        public Vector2 min, max;
        public Vector2 size => max - min;
    }

    public enum TextAnchor { MiddleLeft, MiddleCenter, MiddleRight }
    public enum HorizontalWrapMode { Overflow }
    public enum VerticalWrapMode { Overflow }
    public enum KeyCode { LeftShift, RightShift, LeftControl, RightControl }

    public class Font { }

    public class RectOffset
    {
        public RectOffset(int left, int right, int top, int bottom) { }
    }

    public static class Mathf
    {
        public static int RoundToInt(float f) => (int)Math.Round(f);
    }

    public static class Input
    {
        // The keys that the host holds down.
        public static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        public static bool GetKey(KeyCode key) => held.Contains(key);
    }

    public class Object
    {
        /// <summary>
        /// Only a GameObject is affected, and only by being unparented at once; Unity destroys any
        /// object, components included, at the end of the frame.
        /// </summary>
        public static void Destroy(Object obj) => (obj as GameObject)?.transform.SetParent(null, false);

        // Copies the object with its components and children; references among them point at the copies.
        public static GameObject Instantiate(GameObject original, Transform parent, bool worldPositionStays)
        {
            var copies = new Dictionary<object, object>();
            var copy = original.Copy(copies);
            foreach (var item in copies.Values)
            {
                for (var type = item.GetType(); type != null; type = type.BaseType)
                {
                    foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (field.GetValue(item) is object value && copies.TryGetValue(value, out var replacement))
                        {
                            field.SetValue(item, replacement);
                        }
                    }
                }
            }
            copy.transform.SetParent(parent, worldPositionStays);
            return copy;
        }
    }

    public class GameObject : Object
    {
        public string name;
        public bool activeSelf = true;
        private List<Component> components = new List<Component>();

        /// <summary>
        /// Of the component types passed, only RectTransform is honoured, and only as the
        /// transform; Unity adds every listed component.
        /// </summary>
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Add(components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform());
        }

        public Transform transform => (Transform)components[0];
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only the flag changes; Unity would also call OnEnable or OnDisable on the components.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        // As in Unity, a new component's Awake runs at once: that is how BepInEx starts a plug-in.
        public T AddComponent<T>() where T : Component, new()
        {
            // Only Awake is called; this stub never calls OnEnable, Start or Update, which Unity
            // calls on its own.
            var component = Add(new T());
            typeof(T).GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(component, null);
            return component;
        }

        private T Add<T>(T component) where T : Component
        {
            component.gameObject = this;
            components.Add(component);
            return component;
        }

        internal IEnumerable<T> InChildren<T>(bool includeInactive) => !includeInactive && !activeInHierarchy
            ? Enumerable.Empty<T>()
            : components.OfType<T>().Concat(transform.children.SelectMany(child => child.gameObject.InChildren<T>(includeInactive)));

        internal GameObject Copy(Dictionary<object, object> copies)
        {
            var copy = (GameObject)MemberwiseClone();
            copies[this] = copy;
            copy.components = components.Select(c => copies[c] = c.Copy()).Cast<Component>().ToList();
            copy.transform.children = transform.children.Select(child => child.gameObject.Copy(copies).transform).ToList();
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject;
        public Transform transform => gameObject.transform;
        public string name => gameObject.name;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.InChildren<T>(includeInactive).ToArray();
        internal Component Copy() => (Component)MemberwiseClone();
    }

    public class MonoBehaviour : Component { }

    public class Transform : Component, IEnumerable
    {
        public Transform parent;
        internal List<Transform> children = new List<Transform>();

        /// <summary>
        /// worldPositionStays is ignored, so nothing moves on reparenting; Unity adjusts the local
        /// position when it is true.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
        }

        /// <summary>
        /// Only direct children are matched, by exact name; a path with slashes, which Unity
        /// follows down the tree, finds nothing here.
        /// </summary>
        public Transform Find(string childName) => children.FirstOrDefault(child => child.name == childName);

        public bool IsChildOf(Transform ancestor)
        {
            for (var t = this; t != null; t = t.parent)
            {
                if (t == ancestor)
                {
                    return true;
                }
            }
            return false;
        }

        public IEnumerator GetEnumerator() => children.GetEnumerator();
    }

    public class RectTransform : Transform
    {
        /// <summary>
        /// Plain fields: offsetMin and offsetMax are not tied to sizeDelta and anchoredPosition,
        /// and rect comes from sizeDelta alone, ignoring anchors and parent size, unlike Unity.
        /// </summary>
        public Vector2 anchorMin, anchorMax, pivot = new Vector2(0.5f, 0.5f), sizeDelta, anchoredPosition, offsetMin, offsetMax;
        public Rect rect => new Rect(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y);
    }

    public static class RectTransformUtility
    {
        // A plain layout: the child's rect moved by the anchored positions between it and the root.
        public static Bounds CalculateRelativeRectTransformBounds(Transform root, Transform child)
        {
            var rect = ((RectTransform)child).rect;
            var offset = Vector2.zero;
            for (var t = child; t != null && t != root; t = t.parent)
            {
                offset += ((RectTransform)t).anchoredPosition;
            }
            return new Bounds { min = new Vector2(rect.xMin, rect.yMin) + offset, max = new Vector2(rect.xMax, rect.yMax) + offset };
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent
    {
        private UnityAction calls;
        public void AddListener(UnityAction call) => calls += call;
        public void Invoke() => calls?.Invoke();
    }

    public class UnityEvent<T0>
    {
        private UnityAction<T0> calls;
        public void AddListener(UnityAction<T0> call) => calls += call;
        public void Invoke(T0 arg0) => calls?.Invoke(arg0);
    }
}

namespace UnityEngine.EventSystems
{
    public interface IScrollHandler
    {
        void OnScroll(PointerEventData eventData);
    }

    public class PointerEventData
    {
        public Vector2 scrollDelta;
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
    }

    public class Image : Graphic { }

    public class Text : Graphic
    {
        public Font font;
        public int fontSize = 14;
        public TextAnchor alignment;
        public HorizontalWrapMode horizontalOverflow;
        public VerticalWrapMode verticalOverflow;
        public string text = "";
    }

    public struct ColorBlock
    {
        public Color normalColor, highlightedColor, pressedColor;
        public float colorMultiplier;
    }

    public class Button : MonoBehaviour
    {
        public Graphic targetGraphic;
        public ColorBlock colors;
        public UnityEvent onClick = new UnityEvent();
    }

    public class Slider : MonoBehaviour
    {
        public class SliderEvent : UnityEvent<float> { }

        public SliderEvent onValueChanged = new SliderEvent();
        public float minValue, maxValue = 1f;
        public bool wholeNumbers;
        public RectTransform handleRect, fillRect;
        private float current;

        // Clamped to min..max, rounded when wholeNumbers; the callback runs only when the value changes.
        public float value
        {
            get => current;
            set
            {
                var next = Math.Min(Math.Max(value, minValue), maxValue);
                next = wholeNumbers ? (float)Math.Round(next) : next;
                if (next != current)
                {
                    current = next;
                    onValueChanged.Invoke(next);
                }
            }
        }
    }

    public class InputField : MonoBehaviour
    {
        public enum ContentType { Standard, DecimalNumber }
        public class EndEditEvent : UnityEvent<string> { }
        public class OnChangeEvent : UnityEvent<string> { }

        public EndEditEvent onEndEdit = new EndEditEvent();
        public OnChangeEvent onValueChanged = new OnChangeEvent();
        public ContentType contentType;
        public int characterLimit;
        public bool isFocused;
        /// <summary>
        /// A plain field: setting it raises no onValueChanged and applies no content-type check,
        /// unlike Unity's InputField.
        /// </summary>
        public string text = "";
    }

    public class HorizontalLayoutGroup : MonoBehaviour
    {
        public TextAnchor childAlignment;
        public float spacing;
        public RectOffset padding;
        public bool childControlWidth, childControlHeight, childForceExpandWidth, childForceExpandHeight;
    }
}
