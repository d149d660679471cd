// Stand-in for the Hanging Hammocks mod (a BepInEx plug-in): hammocks hung up between their poles.
// Its hammock (a ShipItemBed named "hammock") takes the bread's slot (4) of the game's prefab
// directory, so a new world has one on the boat, with a HammockHanger. The player's use on a set-down
// hammock (Hang) nails it up where it lies and hangs it: its hung twin (the child "hung hammock")
// shows, and Save keeps where it hangs in GameState.modData under KeyPrefix and its instance id. A
// load hangs it again from there (TryRestore). Unhang takes it down, pulls its nail and forgets the
// entry; a hung hammock whose poles stop holding it (its nail pulled) comes down by itself.
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using BepInEx;
using UnityEngine;

namespace HangingHammock
{
    [BepInPlugin("hammockmaker.sailwind.hanginghammock", "Hanging Hammocks", "1.0.0")]
    public class HangingHammockPlugin : BaseUnityPlugin
    {
        private void Awake() => PlaceHammock();

        // The title scene (and so the directory) is built again after a world is left.
        private void Update() => PlaceHammock();

        private static void PlaceHammock()
        {
            PrefabsDirectory directory = PrefabsDirectory.instance;
            if (directory == null || directory.shipItems[4] is ShipItemBed) return;
            ShipItemBed item = directory.Replace<ShipItemBed>(4, "hammock");
            item.gameObject.AddComponent<HammockHanger>().item = item;
        }
    }

    /// <summary>Hangs its hammock up and takes it down, and keeps where it hangs in the save.</summary>
    public class HammockHanger : MonoBehaviour
    {
        public const string KeyPrefix = "HangingHammock.";

        /// <summary>After a restore, the poles are not asked to hold the hammock for this long, in seconds.</summary>
        private const float PoleWait = 1f;

        public ShipItem item;

        /// <summary>Until then a restored hammock stays up whatever its poles say.</summary>
        public float poleWaitUntil;

        private GameObject _twin;

        public bool IsHung { get; private set; }

        private string Key => KeyPrefix + GetComponent<SaveablePrefab>().instanceId;

        /// <summary>The player's use: a free hammock is nailed up where it lies and hung.</summary>
        public void Hang()
        {
            if (IsHung || !FreePolesHold() || !EnsureTwin()) return;
            item.nailed = true;
            Show(true);
            Save();
        }

        /// <summary>Makes the hung twin if it is missing; false when the hammock has nothing to hang from.</summary>
        public bool EnsureTwin()
        {
            if (transform.parent == null) return false;
            if (_twin == null)
            {
                _twin = new GameObject("hung hammock");
                _twin.transform.SetParent(transform, false);
                _twin.SetActive(false);
            }
            return true;
        }

        /// <summary>Hangs the hammock again where its save entry says, nailed there.</summary>
        public void TryRestore()
        {
            if (IsHung || GameState.modData == null || !GameState.modData.TryGetValue(Key, out string saved)
                || string.IsNullOrEmpty(saved) || !EnsureTwin()) return;
            string[] at = saved.Split(' ');
            if (at.Length != 3) return;
            transform.localPosition = new Vector3(Parse(at[0]), Parse(at[1]), Parse(at[2]));
            item.nailed = true;
            poleWaitUntil = Time.time + PoleWait;
            Show(true);
        }

        /// <summary>Takes the hammock down: its twin goes, its nail is pulled and its entry forgotten.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Unhang()
        {
            if (!IsHung) return;
            Show(false);
            item.nailed = false;
            GameState.modData?.Remove(Key);
        }

        /// <summary>Keeps where the hammock hangs (its place on what it hangs from) in the save.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Save()
        {
            Vector3 at = transform.localPosition;
            (GameState.modData ?? (GameState.modData = new Dictionary<string, string>()))[Key] =
                string.Join(" ", Format(at.x), Format(at.y), Format(at.z));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update()
        {
            if (IsHung && Time.time >= poleWaitUntil && !PoleHolds()) Unhang();
        }

        /// <summary>The poles of the hung hammock hold it: it is still nailed up.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool PoleHolds() => item.nailed;

        /// <summary>A hammock that is not hung could be: it lies free, out of any hand.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool FreePolesHold() => item.held == null && !item.nailed;

        private void Show(bool hung)
        {
            IsHung = hung;
            if (_twin != null) _twin.SetActive(hung);
        }

        private static string Format(float value) => value.ToString("R", CultureInfo.InvariantCulture);

        private static float Parse(string text) => float.Parse(text, CultureInfo.InvariantCulture);
    }
}
