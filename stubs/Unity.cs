/*
 * Stand-in for the parts of Unity, its UI and TextMeshPro that the mod and the game's screen use:
 * a tree of game objects with components, copied whole by Instantiate, and positions that follow
 * the parents' local position and scale (nothing here rotates). No rendering.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 zero => new Vector2(0f, 0f);

        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 one => new Vector3(1f, 1f, 1f);
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public static Quaternion identity => new Quaternion { w = 1f };
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        public float xMin => x;
        public float xMax => x + width;
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white => new Color(1f, 1f, 1f, 1f);
    }

    public static class Mathf
    {
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Abs(float a) => Math.Abs(a);
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
    }

    public class Object : Il2CppObjectBase
    {
        private string _name = "";

        public virtual string name
        {
            get => _name;
            set => _name = value;
        }

        /// <summary>
        /// Copies the object with its children and components; a reference inside the copied
        /// tree points at the copy, as in Unity.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Transform parent, bool worldPositionStays)
        {
            var map = new Dictionary<Object, Object>();
            // The copy keeps the original's name unchanged, where Unity's Instantiate gives the
            // copy the original's name with "(Clone)" added.
            var copy = original.Copy(map);
            // Only public instance fields are redirected to the copy here, while Unity also
            // redirects private fields that are marked to be serialized.
            foreach (var o in map.Values)
                if (o is Component c)
                    foreach (var f in c.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
                        if (f.GetValue(c) is Object r && map.TryGetValue(r, out var to)) f.SetValue(c, to);
            copy.transform.SetParent(parent, worldPositionStays);
            return copy;
        }
    }

    public class GameObject : Object
    {
        private readonly List<Component> _components = new();
        public int layer;

        public GameObject(string name)
        {
            this.name = name;
            AddComponent<Transform>();
        }

        public Transform transform { get; private set; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only the flag changes here: unlike Unity, no OnEnable or OnDisable runs on the object's
        /// components when it is switched on or off.
        /// </summary>
        public void SetActive(bool on)
        {
            activeSelf = on;
        }

        /// <summary>
        /// A RectTransform takes the place of the plain Transform, as in Unity; it is added right
        /// after the object is made, before it has a parent or children.
        /// </summary>
        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T { gameObject = this };
            if (c is Transform t)
            {
                _components.Remove(transform);
                transform = t;
            }
            _components.Add(c);
            return c;
        }

        public T GetComponent<T>() where T : Component
        {
            foreach (var c in _components)
                if (c is T t) return t;
            return null;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : Component
        {
            var found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }

        private void Collect<T>(List<T> found, bool includeInactive) where T : Component
        {
            if (!includeInactive && !activeSelf) return;
            foreach (var c in _components)
                if (c is T t) found.Add(t);
            for (int i = 0; i < transform.childCount; i++)
                transform.GetChild(i).gameObject.Collect(found, includeInactive);
        }

        internal GameObject Copy(Dictionary<Object, Object> map)
        {
            var go = new GameObject(name) { layer = layer, activeSelf = activeSelf };
            go._components.Clear();
            foreach (var c in _components)
            {
                var c2 = c.CopyTo(go);
                map[c] = c2;
                go._components.Add(c2);
                if (c2 is Transform t) go.transform = t;
            }
            map[this] = go;
            for (int i = 0; i < transform.childCount; i++)
                transform.GetChild(i).gameObject.Copy(map).transform.SetParent(go.transform, false);
            return go;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();

        internal virtual Component CopyTo(GameObject go)
        {
            var c = (Component)MemberwiseClone();
            c.NewPointer();
            c.gameObject = go;
            return c;
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class BoxCollider : Behaviour
    {
        public Vector3 size = Vector3.one;
    }

    public class Transform : Component
    {
        private List<Transform> _children = new();
        public Vector3 localPosition;
        public Vector3 localScale = Vector3.one;
        public Quaternion localRotation = Quaternion.identity;

        public Transform parent { get; private set; }
        public int childCount => _children.Count;

        public Transform GetChild(int i) => _children[i];

        /// <summary>
        /// worldPositionStays is ignored, so the local position is kept as it was, whereas Unity,
        /// when it is true, changes the local position so the world position stays the same.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays)
        {
            parent?._children.Remove(this);
            parent = p;
            p?._children.Add(this);
        }

        public Vector3 position => parent != null ? parent.TransformPoint(localPosition) : localPosition;

        /// <summary>
        /// Rotation is left out here, unlike Unity's TransformPoint, so under a rotated parent this
        /// would give a different point than Unity.
        /// </summary>
        public Vector3 TransformPoint(Vector3 p)
        {
            var q = new Vector3(localPosition.x + localScale.x * p.x, localPosition.y + localScale.y * p.y,
                localPosition.z + localScale.z * p.z);
            return parent != null ? parent.TransformPoint(q) : q;
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var q = parent != null ? parent.InverseTransformPoint(p) : p;
            return new Vector3((q.x - localPosition.x) / localScale.x, (q.y - localPosition.y) / localScale.y,
                (q.z - localPosition.z) / localScale.z);
        }

        internal override Component CopyTo(GameObject go)
        {
            var t = (Transform)base.CopyTo(go);
            t.parent = null;
            t._children = new List<Transform>();
            return t;
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 pivot = new Vector2(0.5f, 0.5f), anchorMin, anchorMax, sizeDelta;

        // The mod and the game centre every anchor, so the anchored position is the local one.
        public Vector2 anchoredPosition
        {
            get => new Vector2(localPosition.x, localPosition.y);
            set => localPosition = new Vector3(value.x, value.y, localPosition.z);
        }

        /// <summary>
        /// The size comes from sizeDelta alone; in Unity the parent's rect also adds the span
        /// between anchorMin and anchorMax, which matches this only when the two anchors are equal.
        /// </summary>
        public Rect rect => new Rect(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y);
    }
}

namespace UnityEngine.UI
{
    public class Image : Behaviour
    {
    }

    /// <summary>
    /// This stub only holds the values: unlike Unity's layout, it never moves the children into
    /// cells of cellSize with spacing between them.
    /// </summary>
    public class GridLayoutGroup : Behaviour
    {
        public Vector2 spacing, cellSize;
    }

    public class Button : Behaviour
    {
        public ButtonClickedEvent onClick = new();
        public bool interactable = true;

        public class ButtonClickedEvent
        {
            internal readonly List<Action> Listeners = new();

            public void AddListener(Action a)
            {
                Listeners.Add(a);
            }

            public void Invoke()
            {
                foreach (var a in Listeners.ToArray()) a();
            }
        }

        // The copy's event carries the same listeners, as a copied prefab's saved ones would.
        internal override Component CopyTo(GameObject go)
        {
            var b = (Button)base.CopyTo(go);
            b.onClick = new ButtonClickedEvent();
            b.onClick.Listeners.AddRange(onClick.Listeners);
            return b;
        }
    }
}

namespace Il2CppTMPro
{
    using UnityEngine;

    public enum TextAlignmentOptions { Center }

    public enum TextOverflowModes { Ellipsis }

    public class TextMeshProUGUI : Behaviour
    {
        public string text = "";
        public Color color = Color.white;
        public bool enableAutoSizing, enableWordWrapping = true, raycastTarget = true;
        public float fontSizeMin, fontSizeMax;
        public TextAlignmentOptions alignment;
        public TextOverflowModes overflowMode;

        public RectTransform rectTransform => transform as RectTransform;
    }
}
