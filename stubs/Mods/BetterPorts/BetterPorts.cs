// Stand-in for the Better Ports mod (a BepInEx plug-in): a dry dock beside the port's shipyard,
// from the asset bundle "betterports" in the mod's folder (Better Ports under the plug-ins, beside
// its scenery bundle). The dock (Patches.drydock) has two gates, "drydock left" and "drydock
// right", and a "water mask" that hides the sea inside it: while the player has the shipyard's
// page open, the boat is in the dock, whose gates are shut (turned home) and whose mask is up;
// as the page closes the gates swing open (135° about Z, each its own way) and the mask goes.
// Without its bundle the mod has no dock.
using System.IO;
using BepInEx;
using UnityEngine;

namespace BetterPorts
{
    [BepInPlugin("com.winter.betterports", "Better Ports", "1.0.0")]
    public class BetterPortsPlugin : BaseUnityPlugin
    {
        private AssetBundle _bundle;
        private bool _inYard;

        private void Awake() =>
            _bundle = AssetBundle.LoadFromFile(Path.Combine(Path.GetDirectoryName(typeof(BetterPortsPlugin).Assembly.Location), "betterports"));

        /// <summary>A world's port gets its dock; the gates move as the player opens or leaves the shipyard.</summary>
        private void Update()
        {
            Shipyard yard = FindObjectOfType<Shipyard>();
            if (_bundle == null || yard == null) return;
            if (Patches.drydock == null)
            {
                Patches.Build(yard.transform.position);
                _inYard = false;
            }
            bool inYard = GameState.currentShipyard != null;
            if (inYard == _inYard) return;
            _inYard = inYard;
            Patches.Shut(inYard);
        }
    }

    /// <summary>What the mod adds to the port, as its patches keep it.</summary>
    public static class Patches
    {
        /// <summary>The port's dry dock, made as the world loads.</summary>
        public static GameObject drydock;

        internal static void Build(Vector3 at)
        {
            var dock = new GameObject("drydock");
            dock.transform.position = at;
            new GameObject("water mask").transform.SetParent(dock.transform, false);
            new GameObject("drydock left").transform.SetParent(dock.transform, false);
            new GameObject("drydock right").transform.SetParent(dock.transform, false);
            drydock = dock;
            Shut(false);
        }

        /// <summary>Shuts the gates and raises the water mask, or opens them and lowers it.</summary>
        internal static void Shut(bool shut)
        {
            Transform dock = drydock.transform;
            dock.Find("water mask").gameObject.SetActive(shut);
            dock.Find("drydock left").localRotation = shut ? Quaternion.identity : Quaternion.Euler(0f, 0f, 135f);
            dock.Find("drydock right").localRotation = shut ? Quaternion.identity : Quaternion.Euler(0f, 0f, -135f);
        }
    }
}
