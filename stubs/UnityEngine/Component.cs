// Stand-in for the Unity engine: components, behaviours and MonoBehaviour, whose messages
// (Awake, OnEnable, Start, Update, ...) the frame loop in Scene sends.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Component reaches everything through the GameObject it is attached to, so its tag and its
    /// component, child and parent lookups work only once GameObjectRef is set. Behaviour reports a
    /// change in isActiveAndEnabled to Scene, and MonoBehaviour carries the internal Awoken,
    /// Started and Order fields.
    /// </summary>
    public class Component : Object
    {
        internal GameObject GameObjectRef;

        public GameObject gameObject => GameObjectRef;
        public Transform transform => GameObjectRef?.transform;

        public override string name
        {
            get => GameObjectRef != null ? GameObjectRef.name : base.name;
            set { if (GameObjectRef != null) GameObjectRef.name = value; }
        }

        public string tag
        {
            get => GameObjectRef.tag;
            set => GameObjectRef.tag = value;
        }

        public bool CompareTag(string value) => GameObjectRef.CompareTag(value);
        public T GetComponent<T>() => GameObjectRef.GetComponent<T>();
        public Component GetComponent(Type type) => GameObjectRef.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => GameObjectRef.TryGetComponent(out component);
        public T[] GetComponents<T>() => GameObjectRef.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => transform.GetComponentInChildren<T>(includeInactive);
        public Component GetComponentInChildren(Type type, bool includeInactive = false) =>
            Array.Find(transform.GetComponentsInChildren<Component>(includeInactive), type.IsInstanceOfType);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.GetComponentsInChildren<T>(includeInactive);
        /// <summary>Fills <paramref name="result"/> (emptied first) with the components, so a caller can reuse one list.</summary>
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result)
        {
            result.Clear();
            result.AddRange(GetComponentsInChildren<T>(includeInactive));
        }
        public T GetComponentInParent<T>() => transform.GetComponentInParent<T>();
        public Component GetComponentInParent(Type type)
        {
            for (Transform t = transform; t != null; t = t.parent)
                if (t.gameObject.activeInHierarchy && t.gameObject.GetComponent(type) is Component found) return found;
            return null;
        }
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                bool before = isActiveAndEnabled;
                _enabled = value;
                if (before != isActiveAndEnabled) Scene.EnabledChanged(this, !before);
            }
        }

        public bool isActiveAndEnabled => _enabled && !Destroyed && GameObjectRef != null && GameObjectRef.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool Awoken;
        internal bool Started;
        internal int Order;

        /// <summary>
        /// print is an instance method here, while Unity's MonoBehaviour.print is static, so a call
        /// from a static context that builds against Unity does not build against this stub.
        /// </summary>
        public void print(object message) => Debug.Log(message);

        public Coroutine StartCoroutine(System.Collections.IEnumerator routine) => Coroutine.Start(this, routine);
    }

    /// <summary>The components AddComponent adds first, if the object lacks them.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        /// <summary>
        /// Only one type can be given here; Unity's RequireComponent also has constructors for two
        /// and three types (m_Type1, m_Type2), which this stub lacks.
        /// </summary>
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
        public Type m_Type0;
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) { this.order = order; }
        public int order { get; }
    }
}
