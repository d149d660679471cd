using System.Reflection;
using BepInEx.Bootstrap;
using UnityEngine;

namespace SailwindCoop.Sync;

/// The throw of an anchor released with Anchor Improvements' charged throw,
/// as one physics step's worth of its throw force.
internal static class AnchorThrow
{
    private static bool _resolved;
    private static FieldInfo _power;

    internal static Vector3 Velocity(GoPointer pointer)
    {
        try
        {
            if (pointer == null) return Vector3.zero;
            if (!_resolved)
            {
                // This is set first so the lookup runs only once, even when Anchor Improvements is
                // absent or its field is missing.
                _resolved = true;
                if (Chainloader.PluginInfos.TryGetValue(
                    "com.nandbrew.anchorimprovements", out var info) && info?.Instance != null)
                {
                    var asm = info.Instance.GetType().Assembly;
                    _power = asm.GetType("AnchorRework.Patches+Thrower")
                        ?.GetField("currentThrowPower",
                            BindingFlags.Static | BindingFlags.NonPublic);
                }
                if (_power != null)
                    Plugin.Logger.LogInfo("[AnchorSync] Anchor Improvements found: "
                        + "thrown anchors carry their throw to the host");
            }
            if (_power == null) return Vector3.zero;
            float power = (float)_power.GetValue(null);
            if (power <= pointer.throwDelay) return Vector3.zero;
            // The charge is the power past the delay, capped at 1. A delay of 0.5 with power 1.2
            // gives 0.7; power 2 gives 1.
            float charge = Mathf.Min(power - pointer.throwDelay, 1f);
            // With throwForce 100, charge 0.5 and fixedDeltaTime 0.02, this gives 1 along forward.
            return pointer.transform.forward * pointer.throwForce * charge
                * Time.fixedDeltaTime;
        }
        catch { return Vector3.zero; }
    }
}
