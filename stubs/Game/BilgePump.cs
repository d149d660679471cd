// Stand-in for the game's bilge pump (BilgePump, in Assembly-CSharp): the player grabs its handle
// (OnActivate with the pointer) and, while pressing the main button on it, cranks it: each frame
// the handle turns about its forward axis and the boat's bilge water (damage.waterLevel) drains by
// the crank's effort times drainRate. The handle turns harder, so slower, while there is water to
// lift. Letting go (OnUnactivate) releases the handle.
using System.Runtime.CompilerServices;
using UnityEngine;

public class BilgePump : GoPointerButton
{
    /// <summary>The pointer on the pump's handle, or null.</summary>
    public GoPointer pumping;

    /// <summary>The hull the pump drains.</summary>
    public BoatDamage damage;

    /// <summary>How fast the handle turns for a full push, in degrees a second before the load.</summary>
    public float rotationSpeed = 20f;

    /// <summary>The water level (a fraction of the hull's capacity) one second of full cranking lifts out.</summary>
    public float drainRate = 0.05f;

    /// <summary>The pump's own working sound, when it has one.</summary>
    private AudioSource audio;

    private void Awake()
    {
        audio = GetComponent<AudioSource>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnActivate(GoPointer pointer)
    {
        if (unclickable) return;
        pumping = pointer;
    }

    public override void OnUnactivate(GoPointer pointer)
    {
        if (pumping == pointer) pumping = null;
    }

    /// <summary>The handle is grabbed and stays so until it is let go.</summary>
    public bool IsStickyClicked() => pumping != null;

    /// <summary>The grabbing pointer presses its main button on the handle now.</summary>
    public bool IsCliked() => pumping != null && Input.GetKey(KeyCode.Mouse0);

    private void Update()
    {
        if (IsCliked()) Crank(1f);
    }

    /// <summary>One frame of cranking with <paramref name="input"/> of a full push.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Crank(float input)
    {
        float delta = input * Time.deltaTime;
        float load = damage != null && damage.waterLevel > 0f ? 0.75f : 2.25f;
        transform.Rotate(Vector3.forward, delta * 1.4f * rotationSpeed * load, Space.Self);
        if (damage != null && !damage.sunk) damage.waterLevel = Mathf.Max(0f, damage.waterLevel - delta * drainRate);
    }
}
