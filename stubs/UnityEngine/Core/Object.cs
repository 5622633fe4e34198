// Stand-in for UnityEngine (not Unity): Object with Unity's null semantics, Instantiate and Destroy, ScriptableObject, attributes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using StandIn;

namespace UnityEngine
{
    public class Object
    {
        static int nextId;
        internal int instanceId = ++nextId;
        internal bool destroyed;
        string objectName = "";

        public virtual string name { get => objectName; set => objectName = value; }
        public override string ToString() => name;
        public override int GetHashCode() => instanceId;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;

        static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static bool operator ==(Object a, Object b) =>
            IsNull(a) || IsNull(b) ? IsNull(a) && IsNull(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float delay)
        {
            if (!IsNull(obj)) Engine.ScheduleDestroy(obj, delay);
        }
        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        /// <summary>
        /// allowDestroyingAssets is ignored, so prefabs and other assets are destroyed here too.
        /// Unity refuses to destroy an asset unless that argument is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (!IsNull(obj)) Engine.DestroyNow(obj);
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        /// <summary>
        /// Only components are searched, so FindObjectsOfType&lt;GameObject&gt;() is always empty
        /// here. Unity returns the active scene objects for that type.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Object => Engine.LiveComponents().OfType<T>().ToArray();

        public static Object Instantiate(Object original) => Clone(original, null);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) =>
            Clone(original, (position, rotation));
        public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            (T)Instantiate((Object)original, position, rotation);

        static Object Clone(Object original, (Vector3 p, Quaternion r)? pose)
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null)
            {
                Object copy = Cloner.CopyAsset(original);
                copy.name = original.name + "(Clone)";
                return copy;
            }
            var map = Cloner.CopyHierarchy(source, inScene: true);
            GameObject root = (GameObject)map[source];
            root.name = source.name + "(Clone)";
            if (pose is var (p, r)) root.transform.SetPositionAndRotation(p, r);
            Engine.Sync(root);
            return map[original];
        }
    }

    /// Copies objects the way Unity's Instantiate does: serialized fields copied, references inside the copied
    /// hierarchy pointed at the copies, assets outside it shared.
    public static class Cloner
    {
        public static Dictionary<Object, Object> CopyHierarchy(GameObject source, bool inScene)
        {
            var map = new Dictionary<Object, Object>(Identity.Instance);
            var pairs = new List<(Component from, Component to)>();
            GameObject root = Build(source, null, map, pairs);
            root.inScene = inScene;
            foreach (var (from, to) in pairs) CopyFields(from, to, map);
            return map;
        }

        static GameObject Build(GameObject source, Transform parent, Dictionary<Object, Object> map,
            List<(Component, Component)> pairs)
        {
            var copy = new GameObject(source.name, source.transform.GetType(), detached: true);
            copy.layer = source.layer; copy.tag = source.tag; copy.activeSelfField = source.activeSelf;
            map[source] = copy;
            map[source.transform] = copy.transform;
            if (parent != null) copy.transform.AttachTo(parent);
            copy.transform.localPosition = source.transform.localPosition;
            copy.transform.localRotation = source.transform.localRotation;
            copy.transform.localScale = source.transform.localScale;
            pairs.Add((source.transform, copy.transform));
            foreach (Component component in source.components.ToArray())
            {
                if (component is Transform || component.destroyed) continue;
                Component clone = copy.Attach(component.GetType());
                map[component] = clone;
                pairs.Add((component, clone));
            }
            foreach (Transform child in source.transform.children.ToArray())
                Build(child.gameObject, copy.transform, map, pairs);
            return copy;
        }

        public static Object CopyAsset(Object original)
        {
            var copy = (Object)Activator.CreateInstance(original.GetType(), true);
            // all: true copies every field, private, readonly and unserialized ones included.
            // Unity's Instantiate of an asset copies only its serialized fields.
            CopyFields(original, copy, new Dictionary<Object, Object>(Identity.Instance), all: true);
            return copy;
        }

        static readonly Dictionary<(Type, bool), FieldInfo[]> fieldCache = new Dictionary<(Type, bool), FieldInfo[]>();

        static FieldInfo[] Fields(Type type, bool all)
        {
            if (fieldCache.TryGetValue((type, all), out var cached)) return cached;
            var list = new List<FieldInfo>();
            for (Type t = type; t != null && t != typeof(Object) && t != typeof(Component) && t != typeof(Behaviour)
                 && t != typeof(MonoBehaviour) && t != typeof(object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (all || Serialized(f)) list.Add(f);
            return fieldCache[(type, all)] = list.ToArray();
        }

        /// <summary>
        /// This differs from Unity in one case: an auto-property's backing field counts as
        /// serialized here without any attribute. Unity serializes such a field only when it is
        /// marked [field: SerializeField].
        /// </summary>
        static bool Serialized(FieldInfo f)
        {
            if (f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute))) return false;
            if (f.IsPublic || f.IsDefined(typeof(SerializeField))) return Serializable(f.FieldType);
            // auto-properties and the stand-in's own plain state
            return f.Name.EndsWith(">k__BackingField") && Serializable(f.FieldType)
                || f.DeclaringType.Assembly == typeof(Object).Assembly && f.IsDefined(typeof(SerializeField));
        }

        static bool Serializable(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray) return Serializable(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Serializable(t.GetGenericArguments()[0]);
            if (typeof(Delegate).IsAssignableFrom(t)) return false;
            return t.IsValueType || t.IsSerializable || t.Assembly == typeof(Object).Assembly && !t.IsGenericType
                && !typeof(IEnumerable).IsAssignableFrom(t);
        }

        static void CopyFields(object from, object to, Dictionary<Object, Object> map, bool all = false)
        {
            foreach (FieldInfo f in Fields(from.GetType(), all))
                f.SetValue(to, CopyValue(f.GetValue(from), map));
        }

        static object CopyValue(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case null: return null;
                case string _: return value;
                case Object o: return map.TryGetValue(o, out var mapped) ? mapped : o;
                case Array array:
                    var arrayCopy = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                    for (int i = 0; i < array.Length; i++) arrayCopy.SetValue(CopyValue(array.GetValue(i), map), i);
                    return arrayCopy;
                case IList list when value.GetType().IsGenericType:
                    var listCopy = (IList)Activator.CreateInstance(value.GetType());
                    foreach (object item in list) listCopy.Add(CopyValue(item, map));
                    return listCopy;
                case Delegate _: return null;
            }
            Type type = value.GetType();
            if (type.IsPrimitive || type.IsEnum) return value;
            if (!Serializable(type)) return null;
            object copy = type.IsValueType ? value : Activator.CreateInstance(type, true);
            foreach (FieldInfo f in Fields(type, true))
                if (!typeof(Delegate).IsAssignableFrom(f.FieldType))
                {
                    object v = CopyValue(f.GetValue(value), map);
                    f.SetValue(copy, v);
                }
            return copy;
        }
    }

    sealed class Identity : IEqualityComparer<Object>
    {
        public static readonly Identity Instance = new Identity();
        public bool Equals(Object a, Object b) => ReferenceEquals(a, b);
        public int GetHashCode(Object o) => o.instanceId;
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var instance = (ScriptableObject)Activator.CreateInstance(type, true);
            instance.name = "";
            // Only Awake is run. Unity's CreateInstance also calls OnEnable on the new object.
            type.GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(instance, null);
            return instance;
        }
    }

    public class UnityException : Exception
    {
        public UnityException() { }
    }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public sealed class DisallowMultipleComponentAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public readonly Type m_Type0;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
    }
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrderAttribute : Attribute
    {
        public int order { get; }
        public DefaultExecutionOrderAttribute(int order) { this.order = order; }
    }
}
