// Stand-in for the Sail Emblems mod (a BepInEx plug-in): an emblem and a paint colour on a boat's
// sail. Each rigged sail gets a SailEmblem; the player paints it (SailEmblem.Paint, committed at
// once), and the sail shows what it wears as a label under it ("emblem E, paint P"). Paint staged
// for a sail not rigged yet waits in EmblemStore.pending under the sail's save key until a sail is
// rigged under that key. EmblemState encodes as "e:EMBLEM|p:PAINT", each part left out when empty;
// names under "custom/" are the player's own pictures.
using System;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace SailEmblems
{
    [BepInPlugin("sampleauthor.sailwind.sailemblems", "Sail Emblems", "1.0.0")]
    public class SailEmblemsPlugin : BaseUnityPlugin
    {
        /// <summary>Every rigged sail gets its emblem part, and takes the paint staged under its key.</summary>
        private void Update()
        {
            foreach (Sail sail in FindObjectsOfType<Sail>())
            {
                if (!sail.IsInstalled()) continue;
                SailEmblem.Of(sail, true);
                string key = EmblemStore.SaveKey(sail);
                if (!EmblemStore.pending.TryGetValue(key, out EmblemState staged)) continue;
                EmblemStore.pending.Remove(key);
                SailEmblem.Set(sail, staged, true);
            }
        }
    }

    /// <summary>A sail's emblem and paint.</summary>
    public class EmblemState
    {
        public string Emblem = "";
        public string Paint = "";

        public string Encode()
        {
            var parts = new List<string>();
            if (Emblem.Length > 0) parts.Add("e:" + Emblem);
            if (Paint.Length > 0) parts.Add("p:" + Paint);
            return string.Join("|", parts);
        }

        public static bool TryDecode(string text, out EmblemState state)
        {
            state = new EmblemState();
            if (text.Length == 0) return true;
            foreach (string part in text.Split('|'))
            {
                if (part.StartsWith("e:", StringComparison.Ordinal)) state.Emblem = part.Substring(2);
                else if (part.StartsWith("p:", StringComparison.Ordinal)) state.Paint = part.Substring(2);
                else
                {
                    state = null;
                    return false;
                }
            }
            return true;
        }
    }

    /// <summary>What a sail wears: State as shown (a shipyard preview included), Committed as the player chose it.</summary>
    public class SailEmblem : MonoBehaviour
    {
        public EmblemState State = new EmblemState();
        public EmblemState Committed = new EmblemState();

        /// <summary>The sail's emblem part, made when asked to create it.</summary>
        public static SailEmblem Of(Sail sail, bool create)
        {
            SailEmblem emblem = sail.GetComponent<SailEmblem>();
            if (emblem == null && create) emblem = sail.gameObject.AddComponent<SailEmblem>();
            return emblem;
        }

        /// <summary>The sail shows the state; a commit also makes it the player's choice.</summary>
        public static void Set(Sail sail, EmblemState state, bool commit)
        {
            SailEmblem emblem = Of(sail, true);
            emblem.State = state;
            if (commit) emblem.Committed = state;
            emblem.Draw();
        }

        /// <summary>The player paints the sail with an emblem and a colour.</summary>
        public void Paint(string emblem, string paint) =>
            Set(GetComponent<Sail>(), new EmblemState { Emblem = emblem, Paint = paint }, true);

        /// <summary>The sail's label shows its emblem and paint, or nothing when it is plain.</summary>
        private void Draw()
        {
            Transform label = transform.Find("emblem");
            if (label == null)
            {
                label = new GameObject("emblem", typeof(TextMesh)).transform;
                label.SetParent(transform, false);
            }
            var parts = new List<string>();
            if (State.Emblem.Length > 0) parts.Add("emblem " + State.Emblem);
            if (State.Paint.Length > 0) parts.Add("paint " + State.Paint);
            label.GetComponent<TextMesh>().text = string.Join(", ", parts);
        }
    }

    /// <summary>The saved paint: each sail by its key, and paint staged for sails not rigged yet.</summary>
    public static class EmblemStore
    {
        public static Dictionary<string, EmblemState> pending = new Dictionary<string, EmblemState>();

        /// <summary>A sail's key: its boat's scene index and its name.</summary>
        public static string SaveKey(Sail sail)
        {
            SaveableObject boat = sail.GetComponentInParent<SaveableObject>();
            return boat == null ? "" : "sail." + boat.sceneIndex + "." + sail.name;
        }
    }
}
