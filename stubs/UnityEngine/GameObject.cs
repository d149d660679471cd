// Stand-in for the Unity engine: GameObject, the holder of components in the scene tree.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Components[0] is always the Transform that the constructor adds, and transform reads it from
    /// there. The object registers itself with Scene when it is built, and SetActive and
    /// AddComponent send their changes to Scene.
    /// </summary>
    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        private bool _activeSelf = true;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Components.Add(new Transform { GameObjectRef = this });
            Scene.Register(this);
            foreach (Type type in components) AddComponent(type);
        }

        public Transform transform => (Transform)Components[0];
        public GameObject gameObject => this;
        /// <summary>
        /// Any string is accepted as a tag here, and FindWithTag does no check either; Unity throws
        /// when a tag is set or searched for that is not defined in its tag manager.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public int layer { get; set; }
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public bool CompareTag(string value) => tag == value;

        internal void SetActiveSilently(bool value) => _activeSelf = value;

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            bool before = activeInHierarchy;
            _activeSelf = value;
            bool after = activeInHierarchy;
            if (before != after) Scene.ActiveChanged(this, after);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            foreach (var require in type.GetCustomAttributes(typeof(RequireComponent), true).Cast<RequireComponent>())
                if (require.m_Type0 != null && GetComponent(require.m_Type0) == null) AddComponent(require.m_Type0);
            var component = (Component)Activator.CreateInstance(type, true);
            component.GameObjectRef = this;
            Components.Add(component);
            Scene.Added(component);
            return component;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => Components.FirstOrDefault(c => !c.Destroyed && type.IsInstanceOfType(c));
        public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;
        public T[] GetComponents<T>() => Components.Where(c => !c.Destroyed).OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => transform.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.GetComponentsInChildren<T>(includeInactive);
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) =>
            Array.FindAll(transform.GetComponentsInChildren<Component>(includeInactive), type.IsInstanceOfType);
        public T GetComponentInParent<T>() => transform.GetComponentInParent<T>();

        public static GameObject Find(string name) =>
            Scene.AllObjects().FirstOrDefault(g => g.activeInHierarchy && (g.name == name || Scene.PathOf(g.transform).EndsWith("/" + name)));

        public static GameObject FindWithTag(string tag) =>
            Scene.AllObjects().FirstOrDefault(g => g.activeInHierarchy && g.tag == tag);
    }
}
