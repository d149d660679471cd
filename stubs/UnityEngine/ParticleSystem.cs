// Stand-in for the Unity engine: a particle system, as far as the plug-in emits from one. It
// counts the particles emitted and draws nothing.
namespace UnityEngine
{
    public class ParticleSystem : Component
    {
        /// <summary>The particles emitted so far; the stand-in's particles never die.</summary>
        public int particleCount { get; private set; }

        /// <summary>Emits <paramref name="count"/> particles at once.</summary>
        public void Emit(int count)
        {
            if (count > 0) particleCount += count;
        }
    }
}
