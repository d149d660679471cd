// Stand-in for the Anchor Improvements mod (a BepInEx plug-in): its charged anchor throw. While the
// player holds the anchor and keeps the main button (the left mouse button) down, the throw power
// (Patches.Thrower.currentThrowPower) grows by the seconds held. When the pointer lets go of the
// anchor, one charged past the pointer's throwDelay is thrown along the pointer's forward with its
// throwForce times the charge past the delay (at most 1), for one physics step; then the power
// starts over.
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace AnchorRework
{
    [BepInPlugin("com.authortwo.anchorimprovements", "Anchor Improvements", "1.0.0")]
    public class AnchorImprovementsPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            new Harmony("com.authortwo.anchorimprovements").Patch(AccessTools.Method(typeof(GoPointer), nameof(GoPointer.DropItem)),
                prefix: new HarmonyMethod(typeof(Patches.Thrower), nameof(Patches.Thrower.TakeAnchor)),
                postfix: new HarmonyMethod(typeof(Patches.Thrower), nameof(Patches.Thrower.Throw)));
        }

        private void Update() => Patches.Thrower.Charge();
    }

    public static class Patches
    {
        public static class Thrower
        {
            private static float currentThrowPower;

            internal static void Charge()
            {
                GoPointer pointer = Object.FindObjectOfType<GoPointer>();
                if (pointer == null || !(pointer.GetHeldItem() is Anchor)) currentThrowPower = 0f;
                else if (Input.GetKey(KeyCode.Mouse0)) currentThrowPower += Time.deltaTime;
            }

            internal static void TakeAnchor(GoPointer __instance, out Anchor __state) => __state = __instance.GetHeldItem() as Anchor;

            internal static void Throw(GoPointer __instance, Anchor __state)
            {
                float charge = Mathf.Min(currentThrowPower - __instance.throwDelay, 1f);
                currentThrowPower = 0f;
                Rigidbody body = __state != null ? __state.GetComponent<Rigidbody>() : null;
                if (body == null || charge <= 0f) return;
                body.isKinematic = false;
                body.AddForce(__instance.transform.forward * __instance.throwForce * charge, ForceMode.Acceleration);
            }
        }
    }
}
