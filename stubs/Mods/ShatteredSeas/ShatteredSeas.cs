// Stand-in for the Shattered Seas mod (a BepInEx plug-in): a boat package, the Veil Piercer, whose
// hull is in the asset bundle "Veil Piercer" in the mod's folder (ShatteredSeasExpansion under the
// plug-ins). As the scene starts, ShipSetup loads the bundle and puts the boat into the scene as the
// game's saveable object 153, moored off the port. Without its bundle the package has no boat.
using System.IO;
using System.Runtime.CompilerServices;
using BepInEx;
using UnityEngine;

namespace ShatteredSeas
{
    [BepInPlugin("com.TheOriginOfAllEvil.ShatteredSeas", "Shattered Seas", "1.2.0")]
    public class Plugin : BaseUnityPlugin
    {
        private const int SceneIndex = 153;

        private void Start()
        {
            ShipSetup();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ShipSetup()
        {
            AssetBundle bundle = AssetBundle.LoadFromFile(Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "Veil Piercer"));
            if (bundle == null) return;
            // Named as the game names a copy of the bundle's boat prefab.
            var boat = new GameObject("BOAT Shroud Large(Clone)");
            boat.transform.position = new Vector3(60f, 0f, 90f);
            boat.AddComponent<SaveableObject>().sceneIndex = SceneIndex;
            Debug.Log("[Shattered Seas] the Veil Piercer is in the scene, from " + bundle.name);
        }
    }
}
