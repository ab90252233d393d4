// Stand-in for Unity's object model (UnityEngine): a registry of live objects, destroyed-is-null,
// the GameObject/Component/Transform hierarchy and RectTransform rects. No renderer.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public class Object : Il2CppObjectBase
    {
        private static readonly LinkedList<Object> Live = new();
        private static int _nextId;
        private readonly int _id = ++_nextId;
        private readonly LinkedListNode<Object> _node;
        private bool _destroyed;

        public string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }

        public Object() => _node = Live.AddLast(this);

        public int GetInstanceID() => _id;

        /// <summary>Destroys the object at once; a GameObject takes its components and children along.</summary>
        public static void Destroy(Object obj)
        {
            if (obj is null || obj._destroyed) return;
            obj._destroyed = true;
            Live.Remove(obj._node);
            obj.OnDestroyed();
        }

        private protected virtual void OnDestroyed() { }

        public static T FindObjectOfType<T>(bool includeInactive = false) where T : Object =>
            Query<T>(includeInactive).FirstOrDefault();

        public static T[] FindObjectsOfType<T>(bool includeInactive = false) where T : Object =>
            Query<T>(includeInactive).ToArray();

        /// <summary>Live objects of the type; components of inactive GameObjects only when asked.</summary>
        private static IEnumerable<T> Query<T>(bool includeInactive) where T : Object =>
            Live.OfType<T>().Where(o => includeInactive || o is not Component c || c.gameObject.activeInHierarchy);

        internal static T[] All<T>() where T : Object => Live.OfType<T>().ToArray();

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a._destroyed, bNull = b is null || b._destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object obj) => obj is not null && !obj._destroyed;
        public override bool Equals(object other) => other is Object o ? this == o : other is null && !this;
        public override int GetHashCode() => _id;
        public override string ToString() => name;
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.All<T>();
    }

    public class ScriptableObject : Object { }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new();
        private bool _active = true;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            Attach(transform);
            foreach (var type in components.Where(t => !typeof(Transform).IsAssignableFrom(t))) AddComponent(type);
        }

        public Transform transform { get; private set; }
        public int layer { get; set; }
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);
        public GameObject gameObject => this;

        public void SetActive(bool value) => _active = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type);
            if (component is RectTransform rect && transform is not RectTransform)
            {
                rect.Adopt(transform);
                Components.Remove(transform);
                Object.Destroy(transform);
                transform = rect;
            }
            Attach(component);
            return component;
        }

        private void Attach(Component component)
        {
            component.gameObject = this;
            component.name = name;
            Components.Add(component);
        }

        public T GetComponent<T>() where T : class => Components.OfType<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : class
        {
            var found = new List<T>();
            Collect(this, found, includeInactive);
            return found.ToArray();
        }

        private static void Collect<T>(GameObject go, List<T> found, bool includeInactive) where T : class
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            found.AddRange(go.Components.OfType<T>());
            foreach (var child in go.transform.Children.ToArray()) Collect(child.gameObject, found, includeInactive);
        }

        private protected override void OnDestroyed()
        {
            foreach (var child in transform.Children.ToArray()) Destroy(child.gameObject);
            transform.SetParent(null);
            foreach (var component in Components.ToArray()) Destroy(component);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        private protected override void OnDestroyed() => gameObject?.Components.Remove(this);
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : class =>
            gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour { }

    public class Transform : Component
    {
        internal readonly List<Transform> Children = new();

        public Transform parent { get; private set; }
        public Vector3 position { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public int childCount => Children.Count;

        public Transform GetChild(int index) => Children[index];

        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            parent?.Children.Remove(this);
            parent = newParent;
            newParent?.Children.Add(this);
        }

        public int GetSiblingIndex() => parent?.Children.IndexOf(this) ?? 0;

        public void SetSiblingIndex(int index)
        {
            if (parent is null) return;
            parent.Children.Remove(this);
            parent.Children.Insert(Math.Clamp(index, 0, parent.Children.Count), this);
        }

        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        public void Rotate(float x, float y, float z) => localRotation *= Quaternion.Euler(x, y, z);

        /// <summary>Takes over the place of the plain Transform it replaces on its GameObject.</summary>
        internal void Adopt(Transform old)
        {
            if (old.parent is not null)
            {
                int at = old.GetSiblingIndex();
                old.parent.Children[at] = this;
                parent = old.parent;
            }
            Children.AddRange(old.Children);
            foreach (var child in Children) child.parent = this;
            position = old.position;
        }
    }

    /// <summary>A UI transform: its rect follows the parent's rect through anchors, pivot and offsets.</summary>
    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new(100f, 100f);

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                var shift = value - offsetMin;
                sizeDelta -= shift;
                anchoredPosition += Vector2.Scale(shift, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                var shift = value - offsetMax;
                sizeDelta += shift;
                anchoredPosition += Vector2.Scale(shift, pivot);
            }
        }

        public Rect rect
        {
            get
            {
                var size = parent is RectTransform p
                    ? Vector2.Scale(p.rect.size, anchorMax - anchorMin) + sizeDelta
                    : sizeDelta;
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }
    }
}
