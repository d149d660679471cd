// Stand-in for the Unity engine's player loop: keeps the live objects, sends MonoBehaviour
// messages in Unity's order and destroys objects at the end of the frame.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    internal static class Scene
    {
        private static readonly List<GameObject> Objects = new List<GameObject>();
        private static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        private static readonly List<Object> DestroyQueue = new List<Object>();
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

        public static IEnumerable<GameObject> AllObjects() => Objects.Where(g => !g.Destroyed).ToList();

        public static string PathOf(Transform t) => t.parent == null ? "/" + t.name : PathOf(t.parent) + "/" + t.name;

        public static void Register(GameObject go) => Objects.Add(go);

        private static readonly HashSet<GameObject> Kept = new HashSet<GameObject>();
        private static int _sceneToLoad = -1;

        /// <summary>Builds a scene's objects by its build index; the GameHost sets it.</summary>
        public static Action<int> SceneBuilder;

        public static void KeepOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            // KeepOnLoad keeps the root of the target's tree even when the target is a child.
            // Unity applies DontDestroyOnLoad only to root objects and warns otherwise.
            if (go != null) Kept.Add(go.transform.root.gameObject);
        }

        /// <summary>Unity loads a scene at the end of the frame: every object not kept goes, then the scene is built.</summary>
        public static void LoadScene(int index) => _sceneToLoad = index;

        private static void SwapScene()
        {
            int index = _sceneToLoad;
            _sceneToLoad = -1;
            foreach (GameObject go in AllObjects())
                if (go.transform.parent == null && !Kept.Contains(go)) DestroyNow(go);
            SceneBuilder?.Invoke(index);
        }

        public static IEnumerable<Object> Find(Type type, bool includeInactive)
        {
            foreach (GameObject go in AllObjects())
            {
                if (!includeInactive && !go.activeInHierarchy) continue;
                if (type.IsInstanceOfType(go)) yield return go;
                foreach (Component c in go.Components.ToList())
                    if (!c.Destroyed && type.IsInstanceOfType(c)
                        && (includeInactive || !(c is Behaviour b) || b.enabled))
                        yield return c;
            }
        }

        public static void Added(Component component)
        {
            if (!(component is MonoBehaviour mb)) return;
            var order = mb.GetType().GetCustomAttribute<DefaultExecutionOrder>(true);
            mb.Order = order?.order ?? 0;
            Behaviours.Add(mb);
            if (mb.gameObject.activeInHierarchy) Wake(mb);
        }

        private static void Wake(MonoBehaviour mb)
        {
            if (!mb.Awoken)
            {
                mb.Awoken = true;
                Send(mb, "Awake");
                if (mb.Destroyed) return;
            }
            if (mb.isActiveAndEnabled) Send(mb, "OnEnable");
        }

        public static void ActiveChanged(GameObject go, bool active)
        {
            foreach (MonoBehaviour mb in go.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (!mb.enabled || !mb.gameObject.activeInHierarchy == active) continue;
                if (active) Wake(mb);
                else if (mb.Awoken) Send(mb, "OnDisable");
            }
        }

        public static void EnabledChanged(Behaviour behaviour, bool enabled)
        {
            if (!(behaviour is MonoBehaviour mb)) return;
            if (enabled) Wake(mb);
            else if (mb.Awoken) Send(mb, "OnDisable");
        }

        public static void QueueDestroy(Object obj)
        {
            if (!DestroyQueue.Contains(obj)) DestroyQueue.Add(obj);
        }

        public static void DestroyNow(Object obj)
        {
            if (obj.Destroyed) return;
            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform.Children.ToList()) DestroyNow(child.gameObject);
                foreach (Component c in go.Components.Skip(1).ToList()) DestroyNow(c);
                go.transform.parent?.Children.Remove(go.transform);
                go.Destroyed = true;
                go.transform.Destroyed = true;
                Objects.Remove(go);
            }
            else if (obj is Transform t)
            {
                DestroyNow(t.gameObject);
            }
            else if (obj is Component c)
            {
                if (c is MonoBehaviour mb)
                {
                    if (mb.isActiveAndEnabled && mb.Awoken) Send(mb, "OnDisable");
                    if (mb.Awoken) Send(mb, "OnDestroy");
                    Behaviours.Remove(mb);
                }
                c.Destroyed = true;
                c.gameObject?.Components.Remove(c);
            }
            else
            {
                obj.Destroyed = true;
            }
        }

        /// <summary>Copies a GameObject tree (or a component's object) with its components' fields.</summary>
        public static Object Clone(Object original, Transform parent)
        {
            if (original is Component component)
            {
                GameObject copy = (GameObject)Clone(component.gameObject, parent);
                return copy.GetComponent(component.GetType());
            }
            if (!(original is GameObject source))
                return (Object)MemberwiseCopy(original);
            var map = new Dictionary<Object, Object>();
            GameObject result = CopyTree(source, map);
            result.name = source.name + "(Clone)";
            Transform root = result.transform;
            root.SetParent(parent, false);
            foreach (var pair in map)
                if (pair.Key is Component from && !(from is Transform)) CopyFields(from, (Component)pair.Value, map);
            foreach (var pair in map)
                if (pair.Value is MonoBehaviour mb && mb.gameObject.activeInHierarchy) Wake(mb);
            return result;
        }

        private static GameObject CopyTree(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name) { tag = source.tag, layer = source.layer };
            copy.SetActiveSilently(source.activeSelf);
            map[source] = copy;
            map[source.transform] = copy.transform;
            copy.transform.localPosition = source.transform.localPosition;
            copy.transform.localRotation = source.transform.localRotation;
            copy.transform.localScale = source.transform.localScale;
            foreach (Component c in source.Components.Skip(1))
            {
                var clone = (Component)Activator.CreateInstance(c.GetType(), true);
                clone.GameObjectRef = copy;
                copy.Components.Add(clone);
                if (clone is MonoBehaviour mb)
                {
                    mb.Order = ((MonoBehaviour)c).Order;
                    Behaviours.Add(mb);
                }
                map[c] = clone;
            }
            foreach (Transform child in source.transform.Children)
            {
                GameObject childCopy = CopyTree(child.gameObject, map);
                childCopy.transform.SetParentSilently(copy.transform);
            }
            return copy;
        }

        private static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            for (Type t = from.GetType(); t != null && t != typeof(Component); t = t.BaseType)
            {
                // Every instance field is copied, private and non-serialized ones included.
                // Unity's Instantiate copies only serialized fields and leaves the rest at their
                // initial values.
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.Name == nameof(MonoBehaviour.Awoken) || f.Name == nameof(MonoBehaviour.Started)) continue;
                    object value = f.GetValue(from);
                    if (value is Object o && map.TryGetValue(o, out Object mapped)) value = mapped;
                    // A value that is not an Object from this tree is shared with the original, so
                    // a list field points at the same list. Unity copies serialized lists.
                    f.SetValue(to, value);
                }
            }
        }

        private static object MemberwiseCopy(object original) =>
            typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(original, null);

        public static bool Send(MonoBehaviour mb, string message)
        {
            MethodInfo method = MessageOf(mb.GetType(), message);
            if (method == null) return false;
            try
            {
                method.Invoke(mb, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
            return true;
        }

        private static MethodInfo MessageOf(Type type, string message)
        {
            if (Messages.TryGetValue((type, message), out MethodInfo cached)) return cached;
            MethodInfo found = null;
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && found == null; t = t.BaseType)
                found = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
            return Messages[(type, message)] = found;
        }

        /// <summary>Runs one frame: fixed steps (FixedUpdate, then the bodies move), Start, Update, LateUpdate, the particles, the cameras' render, the audio, the OnGUI passes, then pending destroys.</summary>
        public static void Frame(float deltaTime)
        {
            Time.Advance(deltaTime);
            int fixedSteps = Time.TakeFixedSteps();
            foreach (MonoBehaviour mb in Ordered())
                if (!mb.Started && mb.isActiveAndEnabled)
                {
                    mb.Started = true;
                    Send(mb, "Start");
                }
            for (int i = 0; i < fixedSteps; i++)
            {
                Time.inFixedTimeStep = true;
                Each("FixedUpdate");
                Time.inFixedTimeStep = false;
                Rigidbody.Step(Time.fixedDeltaTime);
            }
            Each("Update");
            Coroutine.Step();
            Each("LateUpdate");
            ParticleSystem.Step(Time.deltaTime, Time.unscaledDeltaTime);
            Camera.RenderFrame();
            AudioEngine.Frame();
            GUI.BeginFrame();
            while (GUI.NextPass()) Each("OnGUI");
            GUI.EndFrame();
            foreach (Object obj in DestroyQueue.ToList()) DestroyNow(obj);
            DestroyQueue.Clear();
            if (_sceneToLoad >= 0) SwapScene();
            Input.EndFrame();
        }

        public static void Quit()
        {
            foreach (MonoBehaviour mb in Ordered())
                if (mb.Awoken) Send(mb, "OnApplicationQuit");
        }

        private static void Each(string message)
        {
            foreach (MonoBehaviour mb in Ordered())
                if (mb.isActiveAndEnabled && mb.Started) Send(mb, message);
        }

        private static List<MonoBehaviour> Ordered() =>
            Behaviours.Where(b => !b.Destroyed).OrderBy(b => b.Order).ToList();
    }
}
