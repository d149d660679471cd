using System.Collections.Generic;

namespace SailwindCoop.Net
{
    /// <summary>
    /// A message bound to one boat. Code that holds only the interface (a sender or the
    /// dispatcher) can stamp the boat's generation or drop a message whose generation is stale.
    /// </summary>
    public interface IBoatLayoutMessage
    {
        ushort LayoutBoat { get; }
        uint LayoutGeneration { get; set; }
    }

    /// <summary>
    /// The current generation of each boat index in this session. A boat index is reused when its
    /// scene node is rebuilt, and the generation tells messages about the old boat from messages
    /// about the new one. Main thread only.
    /// </summary>
    public sealed class BoatGenerationBook
    {
        public static BoatGenerationBook Session { get; } = new BoatGenerationBook();

        readonly Dictionary<ushort, uint> _generations = new Dictionary<ushort, uint>();

        /// <summary>The boat's generation, or 0 when none is set.</summary>
        public uint Get(ushort boat)
        {
            return _generations.TryGetValue(boat, out uint generation) ? generation : 0u;
        }

        /// <summary>Records the boat's generation; 0 forgets it.</summary>
        public void Set(ushort boat, uint generation)
        {
            if (generation == 0) _generations.Remove(boat);
            else _generations[boat] = generation;
        }
    }
}
