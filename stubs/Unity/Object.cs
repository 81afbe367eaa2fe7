// Stand-in for the Unity engine's object model (UnityEngine.Object, GameObject, components and
// transforms), written from what the plug-in calls. A destroyed object equals null, Awake runs
// when a component is added to (or its object becomes) active, and Instantiate copies a hierarchy.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        public string name { get; set; }

        static bool Dead(Object o) => o is null || o.destroyed;

        public static bool operator ==(Object a, Object b) => Dead(a) || Dead(b) ? Dead(a) && Dead(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Dead(o);
        public override bool Equals(object other) => other is Object o ? this == o : other is null && destroyed;
        public override int GetHashCode() => base.GetHashCode();

        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Copy(original, parent);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            var copy = Copy(original, parent);
            if (copy is GameObject go) { go.transform.position = position; go.transform.rotation = rotation; }
            return (T)copy;
        }

        static Object Copy(Object original, Transform parent)
        {
            // Unity can also instantiate a component or another object; this stub throws for
            // anything but a GameObject.
            if (!(original is GameObject source)) throw new NotSupportedException("Instantiate copies GameObjects only.");
            var copy = source.Clone(parent);
            copy.name = source.name + "(Clone)";
            copy.Wake();
            return copy;
        }

        public static void Destroy(Object obj)
        {
            // Destruction is immediate here, so children, components and the scene entry go at
            // once, whereas Unity defers Destroy until the end of the frame.
            if (Dead(obj)) return;
            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform.children.ToList()) Destroy(child.gameObject);
                go.transform.SetParent(null);
                foreach (var c in go.components) c.destroyed = true;
                Engine.scene.Remove(go);
            }
            else if (obj is Component c && !(c is Transform)) c.gameObject.components.Remove(c);
            obj.destroyed = true;
        }

        public static T FindObjectOfType<T>() where T : Object =>
            Engine.scene.Where(g => g.activeInHierarchy).SelectMany(g => g.components).OfType<T>().FirstOrDefault();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        bool active = true;
        public int layer;
        public Transform transform { get; }

        public GameObject(string name, params Type[] components) : this(name, true, components) { }

        internal GameObject(string name, bool inScene, params Type[] types)
        {
            this.name = name;
            transform = types.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            transform.gameObject = this;
            components.Add(transform);
            if (inScene) Engine.scene.Add(this);
            foreach (var t in types.Where(t => !typeof(Transform).IsAssignableFrom(t))) AddComponent(t);
        }

        internal bool InScene => Engine.scene.Contains(this);
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            active = value;
            if (value) Wake();
        }

        // Runs Awake on every component of this active hierarchy that has not had it yet.
        internal void Wake()
        {
            if (!activeInHierarchy || !InScene) return;
            foreach (var mb in components.OfType<MonoBehaviour>().ToList()) mb.RunAwake();
            foreach (Transform child in transform.children.ToList()) child.gameObject.Wake();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            if (c is MonoBehaviour mb && activeInHierarchy && InScene) mb.RunAwake();
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            found.AddRange(go.components.OfType<T>());
            foreach (Transform child in go.transform.children) Collect(child.gameObject, includeInactive, found);
        }

        internal GameObject Clone(Transform parent)
        {
            var copy = new GameObject(name, true, transform is RectTransform ? new[] { typeof(RectTransform) } : new Type[0]);
            copy.active = active;
            copy.layer = layer;
            transform.CopyTo(copy.transform);
            foreach (var c in components.Where(c => !(c is Transform)))
            {
                var cc = c.Clone();
                cc.gameObject = copy;
                copy.components.Add(cc);
            }
            copy.transform.SetParent(parent, false);
            foreach (Transform child in transform.children) child.gameObject.Clone(copy.transform);
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);

        // A copy for Instantiate; a component that holds collections copies them too.
        internal virtual Component Clone()
        {
            var c = (Component)MemberwiseClone();
            c.destroyed = false;
            return c;
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class Collider : Component { }

    public class ScriptableObject : Object { }

    public class Transform : Component, System.Collections.IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }
        public Vector3 localPosition;
        public Quaternion rotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Vector3 position
        {
            // World position here is the sum of local positions up the chain; unlike Unity, the
            // parents' rotation and scale are not applied.
            get => parent == null ? localPosition : parent.position + localPosition;
            set => localPosition = parent == null ? value : value - parent.position;
        }

        public int childCount => children.Count;
        public System.Collections.IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

        public Transform Find(string path)
        {
            Transform t = this;
            foreach (var part in path.Split('/'))
            {
                t = t.children.FirstOrDefault(c => c.gameObject.name == part);
                if (t == null) return null;
            }
            return t;
        }

        public void SetParent(Transform newParent) => SetParent(newParent, true);

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            var world = position;
            parent?.children.Remove(this);
            parent = newParent;
            parent?.children.Add(this);
            if (worldPositionStays) position = world;
            if (parent != null) gameObject.Wake();
        }

        public void SetAsFirstSibling()
        {
            // Roots have no order in this stub: SetAsFirstSibling does nothing and GetSiblingIndex
            // gives 0, whereas Unity orders root objects in the scene too.
            if (parent == null) return;
            parent.children.Remove(this);
            parent.children.Insert(0, this);
        }

        public int GetSiblingIndex() => parent == null ? 0 : parent.children.IndexOf(this);

        internal virtual void CopyTo(Transform other)
        {
            other.localPosition = localPosition;
            other.rotation = rotation;
            other.localScale = localScale;
        }
    }

    public class RectTransform : Transform
    {
        /// <summary>
        /// Kept apart from localPosition, so moving the transform leaves it unchanged, unlike
        /// Unity, where the two are tied.
        /// </summary>
        public Vector3 anchoredPosition3D;
        public Vector2 anchorMin, anchorMax, pivot, sizeDelta;

        public Vector2 anchoredPosition
        {
            get => new Vector2(anchoredPosition3D.x, anchoredPosition3D.y);
            set => anchoredPosition3D = new Vector3(value.x, value.y, anchoredPosition3D.z);
        }

        internal override void CopyTo(Transform other)
        {
            base.CopyTo(other);
            if (!(other is RectTransform r)) return;
            r.anchoredPosition3D = anchoredPosition3D;
            r.anchorMin = anchorMin; r.anchorMax = anchorMax; r.pivot = pivot; r.sizeDelta = sizeDelta;
        }
    }
}
