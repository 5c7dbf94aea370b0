// Stand-in for UnityEngine.GameObject and Component, written for this project: the object tree
// with its components, active state and the messages that adding, activating and destroying send.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere = 0, Capsule = 1, Cylinder = 2, Cube = 3, Plane = 4, Quad = 5 }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> s_All = new();
        readonly List<Component> m_Components = new();
        internal bool m_ActiveSelf = true;
        Transform m_Transform;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, typeof(Transform), true) { }
        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (var type in components) AddComponent(type);
        }
        internal GameObject(string name, Type transformType, bool _)
        {
            this.name = name;
            m_Transform = (Transform)Activator.CreateInstance(transformType);
            m_Transform.m_GameObject = this;
            m_Components.Add(m_Transform);
            s_All.Add(this);
        }

        internal IReadOnlyList<Component> Components => m_Components;
        public Transform transform => m_Transform;
        public GameObject gameObject => this;
        /// <summary>
        /// Any int is kept here; Unity accepts only layers 0 to 31.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted as a tag here; Unity throws when the tag is not defined in the
        /// project.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => m_ActiveSelf;
        public bool activeInHierarchy => !m_Destroyed && m_ActiveSelf && (m_Transform.parent == null || m_Transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (value == m_ActiveSelf) return;
            bool was = activeInHierarchy;
            m_ActiveSelf = value;
            if (was && !activeInHierarchy) DeactivateTree();
            else if (!was && activeInHierarchy) ActivateTree();
        }

        internal void ActivateTree()
        {
            if (!activeInHierarchy) return;
            foreach (var c in m_Components.ToArray())
                if (c is Behaviour b) b.Activate();
            foreach (var child in m_Transform.Children)
                child.gameObject.ActivateTree();
        }

        void DeactivateTree()
        {
            foreach (var child in m_Transform.Children)
                if (child.gameObject.m_ActiveSelf) child.gameObject.DeactivateTree();
            foreach (var c in m_Components.ToArray())
                if (c is Behaviour b) b.Deactivate();
        }

        /// <summary>A unit primitive: mesh, renderer (no material) and the matching collider.</summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            var mesh = new Mesh { name = type.ToString() };
            if (type == PrimitiveType.Cylinder || type == PrimitiveType.Capsule) mesh.bounds = new Bounds(Vector3.zero, new Vector3(1f, 2f, 1f));
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
                // Plane and Quad also get a BoxCollider here; Unity gives those two a
                // MeshCollider.
                default: go.AddComponent<BoxCollider>(); break;
            }
            return go;
        }

        /// <summary>
        /// This matches the whole name only, so a path with slashes finds nothing; Unity's Find
        /// walks such paths through the hierarchy.
        /// </summary>
        public static GameObject Find(string name) => s_All.FirstOrDefault(g => g && g.activeInHierarchy && g.name == name);

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = AddComponentUnawakened(type);
            if (c is Behaviour b && activeInHierarchy) b.Activate();
            return c;
        }

        internal Component AddComponentUnawakened(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type))
            {
                if (type.IsInstanceOfType(m_Transform)) return m_Transform;
                var t = (Transform)Activator.CreateInstance(type);
                t.m_GameObject = this;
                m_Transform.CopyLocalTo(t);
                m_Transform.MoveRelationsTo(t);
                m_Components[0] = t;
                return m_Transform = t;
            }
            foreach (RequireComponent req in type.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var needed in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
                    if (needed != null && GetComponent(needed) == null) AddComponent(needed);
            var comp = (Component)Activator.CreateInstance(type);
            comp.m_GameObject = this;
            m_Components.Add(comp);
            Component.OnAdded?.Invoke(comp);
            return comp;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => m_Components.FirstOrDefault(c => c && type.IsInstanceOfType(c));
        public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;
        public T[] GetComponents<T>() => m_Components.Where(c => c && c is T).Cast<T>().ToArray();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var result = new List<T>();
            Collect(this, includeInactive, result);
            return result.ToArray();
        }

        static void Collect<T>(GameObject go, bool includeInactive, List<T> result)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            result.AddRange(go.GetComponents<T>());
            foreach (var child in go.transform.Children) Collect(child.gameObject, includeInactive, result);
        }

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (var t = m_Transform; t != null; t = t.parent)
                if ((includeInactive || t.gameObject.activeInHierarchy) && t.gameObject.GetComponent<T>() is T found && found is Object o && o) return found;
            return default;
        }

        internal override void DestroyNow()
        {
            if (m_Destroyed) return;
            foreach (var child in m_Transform.Children) child.gameObject.DestroyNow();
            bool wasActive = activeInHierarchy;
            foreach (var c in m_Components.ToArray()) if (c is not Transform) c.DestroyNow(wasActive);
            m_Transform.SetParent(null, true);
            m_Transform.m_Destroyed = true;
            m_Destroyed = true;
            s_All.Remove(this);
        }

        internal void RemoveComponent(Component c) => m_Components.Remove(c);
    }

    public class Component : Object
    {
        internal GameObject m_GameObject;
        internal static Action<Component> OnAdded;

        public GameObject gameObject => m_GameObject;
        public Transform transform => m_GameObject?.transform;
        public override string name { get => m_GameObject?.name ?? base.name; set { if (m_GameObject != null) m_GameObject.name = value; } }
        public string tag { get => m_GameObject.tag; set => m_GameObject.tag = value; }

        public T GetComponent<T>() => m_GameObject.GetComponent<T>();
        public Component GetComponent(Type type) => m_GameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => m_GameObject.TryGetComponent(out component);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_GameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => m_GameObject.GetComponentInParent<T>(includeInactive);

        internal override void DestroyNow() => DestroyNow(m_GameObject != null && m_GameObject.activeInHierarchy);
        internal virtual void DestroyNow(bool wasActive)
        {
            if (m_Destroyed) return;
            if (this is Transform && m_GameObject != null && !m_GameObject.m_Destroyed) { m_GameObject.DestroyNow(); return; }
            m_Destroyed = true;
            m_GameObject?.RemoveComponent(this);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        internal readonly Type m_Type0, m_Type1, m_Type2;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2) : this(requiredComponent) { m_Type1 = requiredComponent2; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2, Type requiredComponent3) : this(requiredComponent, requiredComponent2) { m_Type2 = requiredComponent3; }
    }
}
