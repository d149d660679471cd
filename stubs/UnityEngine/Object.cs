// Stand-in for the Unity engine (UnityEngine.CoreModule): the base object with Unity's
// destroyed-equals-null comparison, and the scene queries over live objects.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        HideInInspector = 2,
        DontSaveInEditor = 4,
        NotEditable = 8,
        DontSaveInBuild = 16,
        DontUnloadUnusedAsset = 32,
        DontSave = 52,
        HideAndDontSave = 61,
    }

    public class Object
    {
        private string _name = "";
        internal bool Destroyed;

        public virtual string name
        {
            get => _name;
            set => _name = value ?? "";
        }

        public HideFlags hideFlags { get; set; }

        /// <summary>
        /// GetInstanceID uses the runtime hash code, which two objects may share. Unity's instance
        /// IDs are unique among loaded objects.
        /// </summary>
        public int GetInstanceID() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);

        public override string ToString() => name + " (" + GetType().Name + ")";

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null) || a.Destroyed;
            bool bNull = ReferenceEquals(b, null) || b.Destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o.Destroyed;

        public override bool Equals(object other) => other is Object o ? this == o : other == null && Destroyed;

        public override int GetHashCode() => GetInstanceID();

        public static void Destroy(Object obj) => Destroy(obj, 0f);

        /// <summary>Destroyed at the end of the frame, as in Unity.</summary>
        public static void Destroy(Object obj, float t)
        {
            if (obj == null) return;
            // The delay t is ignored here: the object always goes at the end of the current frame.
            // Unity waits t seconds first.
            Scene.QueueDestroy(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (obj == null) return;
            Scene.DestroyNow(obj);
        }

        public static void DontDestroyOnLoad(Object target) => Scene.KeepOnLoad(target);

        public static T Instantiate<T>(T original) where T : Object => (T)Scene.Clone(original, null);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Scene.Clone(original, parent);

        public static Object Instantiate(Object original) => Scene.Clone(original, null);

        /// <summary>A copy placed at that world position and rotation.</summary>
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            T copy = (T)Scene.Clone(original, null);
            Transform placed = copy is GameObject go ? go.transform : copy is Component c ? c.transform : null;
            if (placed != null)
            {
                placed.position = position;
                placed.rotation = rotation;
            }
            return copy;
        }

        public static T FindObjectOfType<T>() where T : Object => (T)FindObjectOfType(typeof(T));

        public static Object FindObjectOfType(Type type) => Scene.Find(type, false).FirstOrDefault();

        public static T[] FindObjectsOfType<T>() where T : Object => Scene.Find(typeof(T), false).Cast<T>().ToArray();

        public static Object[] FindObjectsOfType(Type type) => Scene.Find(type, false).ToArray();
    }
}
