// Stand-in for the Better Tables mod (a BepInEx plug-in): tables that stay where they are set down.
// Its table takes the bread's slot (4) of the game's prefab directory, so a new world has one on the
// boat. A table's AutoLevel locks it in place on what it stands on (its pose there is kept each frame)
// once it is set down and has come to rest; a player who takes it up unlocks it, and it is locking
// again (it locks once at rest) as it is carried.
using BepInEx;
using UnityEngine;

namespace BetterTables
{
    [BepInPlugin("com.nandbrew.bettertables", "Better Tables", "1.0.0")]
    public class BetterTablesPlugin : BaseUnityPlugin
    {
        private void Awake() => PlaceTable();

        // The title scene (and so the directory) is built again after a world is left.
        private void Update() => PlaceTable();

        private static void PlaceTable()
        {
            PrefabsDirectory directory = PrefabsDirectory.instance;
            if (directory == null || directory.shipItems[4].GetComponent<AutoLevel>() != null) return;
            ShipItem item = directory.Replace<ShipItem>(4, "table");
            AutoLevel level = item.gameObject.AddComponent<AutoLevel>();
            level.shipItem = item;
            level.locking = true;
        }
    }

    /// <summary>Keeps a table where it was set down.</summary>
    public class AutoLevel : MonoBehaviour
    {
        public ShipItem shipItem;

        /// <summary>The table is held in place at its locked pose.</summary>
        public bool locked;

        /// <summary>The table locks once it comes to rest.</summary>
        public bool locking;

        private Vector3 _lastPosition;
        private Quaternion _lastRotation;

        /// <summary>Where the table was as the last physics step began, and whether it lay loose then.</summary>
        private Vector3 _stepPosition;
        private Quaternion _stepRotation;
        private bool _stepped;

        private void FixedUpdate()
        {
            _stepped = shipItem.held == null;
            _stepPosition = transform.localPosition;
            _stepRotation = transform.localRotation;
        }

        private void LateUpdate()
        {
            Transform t = transform;
            if (shipItem.held != null)
            {
                locked = false;
                locking = true;
            }
            else if (locked)
            {
                t.localPosition = _lastPosition;
                t.localRotation = _lastRotation;
            }
            // At rest: a physics step since it was let go left it where it was.
            else if (locking && _stepped && t.localPosition == _stepPosition && t.localRotation == _stepRotation)
            {
                locked = true;
                locking = false;
                _lastPosition = t.localPosition;
                _lastRotation = t.localRotation;
            }
        }
    }
}
