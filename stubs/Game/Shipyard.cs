// Stand-in for the game's shipyard (Assembly-CSharp): the yard whose refit page the player has
// open. While it is open (GameState.currentShipyard) the yard holds the boat the player came in,
// GameState.currentBoat, out of the water for the refit. The port has one yard beside its market;
// the player opens its page (Open), picks an option for a part of the boat (SelectOption) and
// leaves the page (Close).
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Shipyard : MonoBehaviour
{
    /// <summary>Where the port's shipyard stands, along the quay from its market.</summary>
    private static readonly Vector3 Yard = new Vector3(150f, 0f, 86f);

    /// <summary>A world's port gets its shipyard as the world loads.</summary>
    public static void Populate()
    {
        if (FindObjectOfType<Shipyard>() != null) return;
        new GameObject("shipyard").AddComponent<Shipyard>().transform.position = Yard;
    }

    /// <summary>The player opens the refit page for the boat it is aboard.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Open()
    {
        if (GameState.currentBoat == null) throw new InvalidOperationException("the player is aboard no boat to refit");
        GameState.currentShipyard = this;
    }

    /// <summary>The player picks option <paramref name="option"/> for a part of the boat in the yard.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SelectOption(BoatPart part, int option)
    {
        if (GameState.currentShipyard != this) throw new InvalidOperationException("the shipyard's refit page is not open");
        if (part.GetComponentInParent<SaveableBoatCustomization>() != GameState.currentBoat.GetComponentInParent<SaveableBoatCustomization>())
            throw new InvalidOperationException(part.name + " is not a part of the boat in the yard");
        part.SetActiveOption(option);
    }

    /// <summary>The player leaves the refit page; the boat goes back in the water as refitted.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Close()
    {
        if (GameState.currentShipyard == this) GameState.currentShipyard = null;
    }

    private void OnDestroy()
    {
        if (GameState.currentShipyard == this) GameState.currentShipyard = null;
    }
}

public static partial class GameState
{
    /// <summary>The shipyard whose refit page is open, or null.</summary>
    public static Shipyard currentShipyard;
}
