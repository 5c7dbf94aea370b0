// Stand-in for UnityEngine.Object, written for this project: engine objects with Unity's
// destroyed-equals-null comparison, Destroy at the end of the frame, Instantiate as a copy of
// a prefab's GameObject tree and serialized fields, and the Find queries over live objects.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{

    [AttributeUsage(AttributeTargets.Class)] internal sealed class CopiedOnInstantiate : Attribute { }

    public class Object
    {
        static int s_NextId;
        readonly int m_Id = ++s_NextId;
        internal bool m_Destroyed;
        string m_Name = "";

        public virtual string name { get => m_Name; set => m_Name = value ?? ""; }
        public override int GetHashCode() => m_Id;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !IsAlive(this);
        /// <summary>
        /// This shows the short type name, whereas Unity's ToString gives the full one, as in "Cube
        /// (UnityEngine.GameObject)".
        /// </summary>
        public override string ToString() => $"{name} ({GetType().Name})";

        static bool IsAlive(Object o) => o is not null && !o.m_Destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool aLive = IsAlive(a), bLive = IsAlive(b);
            if (!aLive || !bLive) return aLive == bLive;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => IsAlive(o);

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (!IsAlive(obj)) return;
            EngineLoop.QueueDestroy(obj, Time.time + Mathf.Max(0f, t));
        }
        public static void DestroyImmediate(Object obj) { if (IsAlive(obj)) obj.DestroyNow(); }
        internal virtual void DestroyNow() => m_Destroyed = true;

        public static T Instantiate<T>(T original) where T : Object => (T)Copy(original, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Copy(original, parent);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => Instantiate(original, position, rotation, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
            => (T)Copy(original, parent, true, position, rotation);

        static Object Copy(Object original, Transform parent, bool place = false, Vector3 position = default, Quaternion rotation = default)
        {
            if (!IsAlive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original is Component c ? c.gameObject : original as GameObject;
            if (source == null)
            {
                var clone = (Object)Activator.CreateInstance(original.GetType());
                CopyFields(original, clone, new Dictionary<Object, Object>());
                clone.name = original.name + "(Clone)";
                return clone;
            }
            var map = new Dictionary<Object, Object>();
            var copy = CloneTree(source, parent, map);
            copy.name = source.name + "(Clone)";
            if (place) copy.transform.SetPositionAndRotation(position, rotation);
            foreach (var pair in map)
                if (pair.Key is Component from && pair.Key is not Transform) CopyFields(from, pair.Value, map);
            copy.ActivateTree();
            return map[original];
        }

        static GameObject CloneTree(GameObject source, Transform parent, Dictionary<Object, Object> map)
        {
            var go = new GameObject(source.name, source.transform.GetType(), true) { layer = source.layer, tag = source.tag };
            go.m_ActiveSelf = source.activeSelf;
            map[source] = go;
            var t = go.transform;
            map[source.transform] = t;
            source.transform.CopyLocalTo(t);
            if (parent != null) t.SetParent(parent, false);
            foreach (var comp in source.Components)
            {
                if (comp is Transform) continue;
                var clone = go.AddComponentUnawakened(comp.GetType());
                if (clone is Behaviour b && comp is Behaviour sb) b.m_Enabled = sb.enabled;
                map[comp] = clone;
            }
            foreach (var child in source.transform.Children)
                CloneTree(child.gameObject, t, map);
            return go;
        }

        static readonly Dictionary<Type, FieldInfo[]> s_Fields = new();

        static FieldInfo[] SerializedFields(Type type)
        {
            if (s_Fields.TryGetValue(type, out var found)) return found;
            var list = new List<FieldInfo>();
            for (var t = type; t != null; t = t.BaseType)
            {
                // Stand-in components marked [CopiedOnInstantiate] keep all their state in a copy.
                bool stub = t.Assembly == typeof(Object).Assembly, whole = stub && t.IsDefined(typeof(CopiedOnInstantiate), false);
                if (stub && !whole) continue;
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (whole || (!f.IsInitOnly && !f.IsNotSerialized && (f.IsPublic || f.IsDefined(typeof(SerializeField)))))
                        list.Add(f);
            }
            return s_Fields[type] = list.ToArray();
        }

        static void CopyFields(Object from, Object to, Dictionary<Object, Object> map)
        {
            foreach (var f in SerializedFields(from.GetType()))
                f.SetValue(to, CopyValue(f.GetValue(from), map));
        }

        /// <summary>
        /// Values other than engine objects, arrays and generic lists are returned as they are, so
        /// a copy shares class instances held in fields with its original. Unity's serializer
        /// instead gives the copy its own instances of [Serializable] classes.
        /// </summary>
        static object CopyValue(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case Object o: return map.TryGetValue(o, out var mapped) ? mapped : o;
                case Array array:
                    var copy = (Array)array.Clone();
                    for (int i = 0; i < copy.Length; i++) copy.SetValue(CopyValue(copy.GetValue(i), map), i);
                    return copy;
                case IList list when value.GetType().IsGenericType:
                    var listCopy = (IList)Activator.CreateInstance(value.GetType());
                    foreach (var item in list) listCopy.Add(CopyValue(item, map));
                    return listCopy;
                default: return value;
            }
        }

        /// <summary>
        /// This takes no sort mode, whereas Unity's FindObjectsByType requires a
        /// FindObjectsSortMode argument.
        /// </summary>
        public static T[] FindObjectsByType<T>() where T : Object
        {
            var result = new List<T>();
            foreach (var go in GameObject.s_All.ToArray())
            {
                if (!go || !go.activeInHierarchy) continue;
                if (go is T g) result.Add(g);
                foreach (var c in go.Components)
                    if (c is T t) result.Add(t);
            }
            return result.ToArray();
        }
    }
}
