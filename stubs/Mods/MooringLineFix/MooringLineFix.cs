// Stand-in for the Mooring Line Fix mod (a BepInEx plug-in): it repairs mooring lines on its own.
// A rope moored when its world was loaded is tied again (Loaded, then TieWaiting); a moored rope
// keeps the length it was tied at, however its rope was paid out since (Rejoin, KeepLength).
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace MooringLineFix
{
    [BepInPlugin("DogEggz.Moorlinefix", "Mooring Line Fix", "1.0.0")]
    public class MooringLineFixPlugin : BaseUnityPlugin
    {
        private void Update()
        {
            foreach (PickupableBoatMooringRope rope in Object.FindObjectsOfType<PickupableBoatMooringRope>())
                if (Lines.Seen.Add(rope)) Lines.Loaded(rope);
            Lines.TieWaiting();
            Lines.Rejoin();
        }
    }

    public static class Lines
    {
        /// <summary>The ropes met so far.</summary>
        internal static readonly HashSet<PickupableBoatMooringRope> Seen = new HashSet<PickupableBoatMooringRope>();

        /// <summary>Each moored rope's length as it was tied.</summary>
        private static readonly Dictionary<PickupableBoatMooringRope, float> TiedLengths = new Dictionary<PickupableBoatMooringRope, float>();

        /// <summary>Ropes loaded moored, waiting to be tied again.</summary>
        private static readonly List<PickupableBoatMooringRope> Waiting = new List<PickupableBoatMooringRope>();

        /// <summary>A rope came with the loaded world: one saved moored waits to be tied again.</summary>
        public static void Loaded(PickupableBoatMooringRope rope)
        {
            if (rope.moored) Waiting.Add(rope);
        }

        /// <summary>Ties the waiting ropes at their lengths; how many were tied.</summary>
        public static int TieWaiting()
        {
            int tied = 0;
            foreach (PickupableBoatMooringRope rope in Waiting)
            {
                if (rope == null) continue;
                rope.moored = true;
                TiedLengths[rope] = rope.ropeLength;
                tied++;
            }
            Waiting.Clear();
            return tied;
        }

        /// <summary>Every moored rope is held at its tied length.</summary>
        public static void Rejoin()
        {
            foreach (PickupableBoatMooringRope rope in Object.FindObjectsOfType<PickupableBoatMooringRope>())
                KeepLength(rope);
        }

        /// <summary>
        /// A moored rope goes back to the length it was tied at (a rope newly moored is tied at its
        /// length now); a loose one is forgotten.
        /// </summary>
        public static void KeepLength(PickupableBoatMooringRope rope)
        {
            if (!rope.moored)
            {
                TiedLengths.Remove(rope);
                return;
            }
            if (TiedLengths.TryGetValue(rope, out float length)) rope.ropeLength = length;
            else TiedLengths[rope] = rope.ropeLength;
        }
    }
}
