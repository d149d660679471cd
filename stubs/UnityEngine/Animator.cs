// Stand-in for the Unity engine: animators. A controller holds its parameters and its states (one
// layer); an animator holds the float values set on it and the state it plays, which CrossFade
// sets at once (there is no blending) at the given normalized time. Nothing is drawn and no time
// passes in a state.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AnimatorControllerParameterType
    {
        Float = 1,
        Int = 3,
        Bool = 4,
        Trigger = 9,
    }

    public class AnimatorControllerParameter
    {
        public string name { get; set; } = "";
        public AnimatorControllerParameterType type { get; set; }
        public int nameHash => Animator.StringToHash(name);
    }

    /// <summary>An animator controller: its parameters, and its states by name with whether each loops.</summary>
    public class RuntimeAnimatorController : Object
    {
        public AnimatorControllerParameter[] parameters = new AnimatorControllerParameter[0];
        public Dictionary<string, bool> states = new Dictionary<string, bool>();
    }

    public struct AnimatorStateInfo
    {
        public int fullPathHash { get; internal set; }
        public float normalizedTime { get; internal set; }
        public bool loop { get; internal set; }
    }

    public class Animator : Behaviour
    {
        private readonly Dictionary<int, float> _floats = new Dictionary<int, float>();
        private AnimatorStateInfo _state;

        public RuntimeAnimatorController runtimeAnimatorController { get; set; }

        public AnimatorControllerParameter[] parameters =>
            runtimeAnimatorController != null ? runtimeAnimatorController.parameters : new AnimatorControllerParameter[0];

        /// <summary>A controller has the one base layer.</summary>
        public int layerCount => runtimeAnimatorController != null ? 1 : 0;

        /// <summary>Unity's hash of a state or parameter name; any stable hash of the name serves here.</summary>
        public static int StringToHash(string name)
        {
            unchecked
            {
                int hash = (int)2166136261;
                foreach (char c in name ?? "") hash = (hash ^ c) * 16777619;
                return hash;
            }
        }

        public float GetFloat(int id) => _floats.TryGetValue(id, out float value) ? value : 0f;

        public void SetFloat(int id, float value) => _floats[id] = value;

        public bool IsInTransition(int layerIndex) => false;

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => _state;

        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) => default;

        public bool HasState(int layerIndex, int stateID) => Find(stateID) != null;

        /// <summary>Plays the state from <paramref name="normalizedTimeOffset"/> at once.</summary>
        public void CrossFade(int stateHashName, float normalizedTransitionDuration, int layer = -1, float normalizedTimeOffset = 0f)
        {
            string name = Find(stateHashName);
            if (name == null) return;
            _state = new AnimatorStateInfo
            {
                fullPathHash = stateHashName,
                normalizedTime = normalizedTimeOffset,
                loop = runtimeAnimatorController.states[name],
            };
        }

        private string Find(int hash)
        {
            if (runtimeAnimatorController == null) return null;
            foreach (string name in runtimeAnimatorController.states.Keys)
                if (StringToHash(name) == hash) return name;
            return null;
        }
    }
}
