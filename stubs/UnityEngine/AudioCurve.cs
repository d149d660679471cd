// Stand-in for the Unity engine: AnimationCurve and its Keyframes. Unity's general curve; the
// mix evaluates it (cubic Hermite between keys, as Unity does) for an AudioSource's custom rolloff.
namespace UnityEngine
{
    public struct Keyframe
    {
        internal readonly float Time;
        internal readonly float Value;
        internal readonly float InTangent;
        internal readonly float OutTangent;

        /// <summary>A key with flat tangents.</summary>
        public Keyframe(float time, float value) : this(time, value, 0f, 0f) { }

        public Keyframe(float time, float value, float inTangent, float outTangent)
        {
            Time = time;
            Value = value;
            InTangent = inTangent;
            OutTangent = outTangent;
        }
    }

    public sealed class AnimationCurve
    {
        private readonly Keyframe[] _keys;

        /// <summary>The keys, sorted by time.</summary>
        public AnimationCurve(params Keyframe[] keys)
        {
            _keys = (Keyframe[])(keys ?? new Keyframe[0]).Clone();
            System.Array.Sort(_keys, (a, b) => a.Time.CompareTo(b.Time));
        }

        /// <summary>
        /// The value at <paramref name="time"/>: the first or last key's value outside the keys
        /// (Unity's default clamp), 0 with no keys; between two keys the Hermite segment that their
        /// values and tangents give, held at the left key's value if a tangent is infinite (a step).
        /// </summary>
        internal float Evaluate(float time)
        {
            if (_keys.Length == 0) return 0f;
            if (time <= _keys[0].Time) return _keys[0].Value;
            Keyframe last = _keys[_keys.Length - 1];
            if (time >= last.Time) return last.Value;
            int i = 0;
            while (time > _keys[i + 1].Time) i++;
            Keyframe a = _keys[i], b = _keys[i + 1];
            float dt = b.Time - a.Time;
            if (dt <= 0f) return b.Value;
            if (float.IsInfinity(a.OutTangent) || float.IsInfinity(b.InTangent)) return a.Value;
            float s = (time - a.Time) / dt;
            float s2 = s * s, s3 = s2 * s;
            float h00 = 2f * s3 - 3f * s2 + 1f;
            float h10 = s3 - 2f * s2 + s;
            float h01 = -2f * s3 + 3f * s2;
            float h11 = s3 - s2;
            return h00 * a.Value + h10 * dt * a.OutTangent + h01 * b.Value + h11 * dt * b.InTangent;
        }
    }
}
