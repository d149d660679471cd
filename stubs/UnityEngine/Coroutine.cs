// Stand-in for the Unity engine: coroutines. StartCoroutine runs the routine at once up to its first
// yield; each frame after Update, as Unity does, every running routine whose behaviour's object is
// still active moves on to its next yield. Whatever a routine yields waits one frame.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Coroutine
    {
        private static readonly List<Coroutine> Running = new List<Coroutine>();

        private readonly MonoBehaviour _owner;
        private readonly IEnumerator _routine;

        private Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            _owner = owner;
            _routine = routine;
        }

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var coroutine = new Coroutine(owner, routine);
            if (routine.MoveNext()) Running.Add(coroutine);
            return coroutine;
        }

        /// <summary>Moves each running routine on by one yield; a routine ends with its object's destruction or deactivation.</summary>
        internal static void Step()
        {
            foreach (Coroutine coroutine in Running.ToArray())
            {
                MonoBehaviour owner = coroutine._owner;
                if (owner == null || owner.gameObject == null || !owner.gameObject.activeInHierarchy || !coroutine._routine.MoveNext())
                    Running.Remove(coroutine);
            }
        }
    }
}
