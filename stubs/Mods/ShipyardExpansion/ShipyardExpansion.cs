// Stand-in for the Shipyard Expansion mod (a BepInEx plug-in): more ways to rig a boat's sails at
// the shipyard. On the refit page each rigged sail of the boat can be turned about its mast
// (SailRig.Turn) and flipped to hang on the mast's other side (SailRig.Flip, a half turn). The
// mod keeps each boat's sails in the world's mod data under "SEboatSails.<sceneIndex>"
// (SailDataManager.SaveSailConfig, as the world is saved) and rigs the sails from it again
// (SailDataManager.LoadSailConfig, as a world's mod data loads). A record is one
// "NAME(x,y,z,angle,flip)]" per sail of the boat, in the boat's order: the sail's place on the
// boat, its turn in degrees and whether it is flipped.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace ShipyardExpansion
{
    [BepInPlugin("com.nandbrew.shipyardexpansion", "Shipyard Expansion", "1.0.0")]
    public class ShipyardExpansionPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            var harmony = new Harmony("com.nandbrew.shipyardexpansion");
            harmony.Patch(AccessTools.Method(typeof(SaveLoadManager), nameof(SaveLoadManager.LoadModData)),
                postfix: new HarmonyMethod(typeof(ShipyardExpansionPlugin), nameof(LoadBoats)));
            harmony.Patch(AccessTools.Method(typeof(SaveLoadManager), nameof(SaveLoadManager.SaveGame)),
                prefix: new HarmonyMethod(typeof(ShipyardExpansionPlugin), nameof(SaveBoats)));
        }

        /// <summary>Every rigged sail gets the refit page's controls.</summary>
        private void Update()
        {
            foreach (Sail sail in FindObjectsOfType<Sail>())
                if (sail.IsInstalled() && sail.GetComponent<SailRig>() == null) sail.gameObject.AddComponent<SailRig>();
        }

        /// <summary>A world's mod data has loaded: every boat's sails are rigged as its record says.</summary>
        private static void LoadBoats()
        {
            foreach (BoatRefs refs in FindObjectsOfType<BoatRefs>()) SailDataManager.LoadSailConfig(refs);
        }

        /// <summary>The world is being saved: every boat's sails go into its record first.</summary>
        private static void SaveBoats()
        {
            foreach (BoatRefs refs in FindObjectsOfType<BoatRefs>()) SailDataManager.SaveSailConfig(refs);
        }
    }

    /// <summary>A rigged sail's turn about its mast and its flip, which the refit page changes.</summary>
    public class SailRig : MonoBehaviour
    {
        public float angle;
        public bool flipped;

        /// <summary>The player flips the sail to the mast's other side, or back.</summary>
        public void Flip()
        {
            RefitPageOpen();
            flipped = !flipped;
            Rig();
        }

        /// <summary>The player turns the sail about its mast by <paramref name="degrees"/>.</summary>
        public void Turn(float degrees)
        {
            RefitPageOpen();
            angle = Mathf.Repeat(angle + degrees, 360f);
            Rig();
        }

        /// <summary>Hangs the sail at its turn; a flipped sail is turned half round more.</summary>
        internal void Rig() => transform.localRotation = Quaternion.Euler(0f, angle + (flipped ? 180f : 0f), 0f);

        private static void RefitPageOpen()
        {
            if (GameState.currentShipyard == null) throw new InvalidOperationException("sails are rigged on a shipyard's refit page");
        }
    }

    /// <summary>Each boat's sails in the world's mod data.</summary>
    public static class SailDataManager
    {
        private const string KeyPrefix = "SEboatSails.";

        /// <summary>Writes the boat's sails into its record.</summary>
        public static void SaveSailConfig(BoatRefs refs)
        {
            var record = new StringBuilder();
            foreach (Sail sail in SailsOf(refs))
            {
                SailRig rig = sail.GetComponent<SailRig>();
                Vector3 at = sail.transform.localPosition;
                record.Append(sail.name).Append('(')
                    .Append(Figure(at.x)).Append(',').Append(Figure(at.y)).Append(',').Append(Figure(at.z)).Append(',')
                    .Append(Figure(rig != null ? rig.angle : 0f)).Append(',')
                    .Append(rig != null && rig.flipped ? "true" : "false").Append(")]");
            }
            GameState.modData[Key(refs)] = record.ToString();
        }

        /// <summary>Rigs the boat's sails as its record says; a boat with no record keeps its sails as they are.</summary>
        public static void LoadSailConfig(BoatRefs refs)
        {
            if (!GameState.modData.TryGetValue(Key(refs), out string record) || string.IsNullOrEmpty(record)) return;
            List<Sail> sails = SailsOf(refs);
            string[] entries = record.Split(new[] { ']' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < entries.Length && i < sails.Count; i++)
            {
                string[] figures = entries[i].Substring(entries[i].LastIndexOf('(') + 1).TrimEnd(')').Split(',');
                if (figures.Length < 5) throw new FormatException("sail record " + i + " of " + Key(refs) + " has " + figures.Length + " figures");
                Sail sail = sails[i];
                sail.transform.localPosition = new Vector3(Parse(figures[0]), Parse(figures[1]), Parse(figures[2]));
                SailRig rig = sail.GetComponent<SailRig>() ?? sail.gameObject.AddComponent<SailRig>();
                rig.angle = Parse(figures[3]);
                rig.flipped = bool.Parse(figures[4]);
                rig.Rig();
            }
        }

        private static string Key(BoatRefs refs) => KeyPrefix + refs.GetComponent<SaveableObject>().sceneIndex;

        /// <summary>The boat's rigged sails, in the boat's order.</summary>
        private static List<Sail> SailsOf(BoatRefs refs) => new List<Sail>(refs.GetComponentsInChildren<Sail>());

        private static string Figure(float value) => value.ToString("R", CultureInfo.InvariantCulture);

        private static float Parse(string figure) => float.Parse(figure, CultureInfo.InvariantCulture);
    }
}
