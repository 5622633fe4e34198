// Stand-in for UnityEngine (not Unity): GameObject, Component, Behaviour and MonoBehaviour.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using StandIn;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool activeSelfField = true;
        internal bool inScene;
        Transform transformField;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] components)
            : this(name, components.FirstOrDefault(t => typeof(Transform).IsAssignableFrom(t)) ?? typeof(Transform), true)
        {
            inScene = true;
            foreach (Type type in components)
                if (!typeof(Transform).IsAssignableFrom(type)) Attach(type);
            Engine.Sync(this);
        }
        internal GameObject(string name, Type transformType, bool detached)
        {
            this.name = name;
            transformField = (Transform)Attach(transformType);
        }

        public Transform transform => transformField;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => activeSelfField;
        public bool activeInHierarchy => activeSelfField && (transformField.parent == null || transformField.parent.gameObject.activeInHierarchy);
        /// In the scene (not a prefab) and active: its behaviours get their messages.
        internal bool Live => activeInHierarchy && transformField.root.gameObject.inScene && !destroyed;

        public void SetActive(bool value)
        {
            if (activeSelfField == value) return;
            activeSelfField = value;
            Engine.Sync(this);
        }

        internal Component Attach(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.owner = this;
            if (component is Transform t && transformField != null)
            {
                // a RectTransform replaces the plain Transform, keeping its place in the hierarchy
                t.CopyFrom(transformField);
                components.Remove(transformField);
                transformField = t;
                components.Insert(0, t);
                return t;
            }
            components.Add(component);
            Engine.Register(component);
            return component;
        }

        public Component AddComponent(Type componentType)
        {
            foreach (RequireComponent require in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                if (GetComponent(require.m_Type0) == null) AddComponent(require.m_Type0);
            Component component = Attach(componentType);
            Engine.Sync(component);
            return component;
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component GetComponent(Type type) => components.FirstOrDefault(c => !c.destroyed && type.IsInstanceOfType(c));
        public T GetComponent<T>() => (T)(object)components.FirstOrDefault(c => !c.destroyed && c is T);
        public T[] GetComponents<T>() => components.Where(c => !c.destroyed).OfType<T>().ToArray();

        internal IEnumerable<GameObject> Subtree(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            yield return this;
            foreach (Transform child in transformField.children.ToArray())
                foreach (GameObject g in child.gameObject.Subtree(includeInactive))
                    yield return g;
        }
        internal IEnumerable<GameObject> Ancestry()
        {
            for (Transform t = transformField; t != null; t = t.parent) yield return t.gameObject;
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) =>
            Subtree(includeInactive).SelectMany(g => g.GetComponents<T>()).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) =>
            Subtree(includeInactive).SelectMany(g => g.GetComponents<T>()).ToArray();
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        /// <summary>
        /// The includeInactive argument is ignored, so inactive ancestors are always searched.
        /// Unity's default call skips components on inactive objects.
        /// </summary>
        public T GetComponentInParent<T>(bool includeInactive) =>
            Ancestry().SelectMany(g => g.GetComponents<T>()).FirstOrDefault();

        /// <summary>
        /// This matches the plain name only. Unity also reads a name that contains '/' as a path
        /// down the hierarchy.
        /// </summary>
        public static GameObject Find(string name) =>
            Engine.LiveComponents().OfType<Transform>().Select(t => t.gameObject).FirstOrDefault(g => g.name == name);
    }

    public class Component : Object
    {
        internal GameObject owner;
        internal bool awoken, started, enabledNow;

        public GameObject gameObject => owner;
        public Transform transform => owner.transform;
        public override string name { get => owner.name; set => owner.name = value; }

        public T GetComponent<T>() => owner.GetComponent<T>();
        public T[] GetComponents<T>() => owner.GetComponents<T>();
        public T GetComponentInChildren<T>() => owner.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => owner.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => owner.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => owner.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => owner.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        bool enabledField = true;
        public bool enabled
        {
            get => enabledField;
            set
            {
                if (enabledField == value) return;
                enabledField = value;
                Engine.Sync(this);
            }
        }
        public bool isActiveAndEnabled => enabledField && owner.Live;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) => Engine.StartCoroutine(this, routine);
    }
}
