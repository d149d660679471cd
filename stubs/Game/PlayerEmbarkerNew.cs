// Stand-in for the game's player embarker (Assembly-CSharp): the component on the player that
// takes it aboard a boat and off it. The game walks the player on a copy of the boat's colliders
// (the walk collider) and shows it in the boat through the observer; in the stand-in world the
// walk collider is the boat's own "deck", in place, so the body is its own observer. A boat's
// embark trigger (BoatEmbarkCollider) holds what is within EmbarkReach of it: the observer coming
// into it embarks the player where it stands (ObserverTriggerEnter, as the game's trigger message),
// going out of it disembarks. Embarking parents the body under the walk collider and sets
// GameState.currentBoat to the boat; disembarking puts it back in the world and clears that.
using System.Runtime.CompilerServices;
using UnityEngine;

public class PlayerEmbarkerNew : MonoBehaviour
{
    /// <summary>How far a boat's embark trigger reaches from its BoatEmbarkCollider, in metres.</summary>
    private const float EmbarkReach = 5f;
    /// <summary>The body's middle above the walk collider's top when it stands there (as a load places it).</summary>
    private const float StandHeight = 0.9f;

    /// <summary>The player as seen in the boat; the stand-in's body itself.</summary>
    public Transform playerObserver;

    /// <summary>The world a disembarking player goes back to; null is the scene root.</summary>
    public Transform shiftingWorld;

    /// <summary>The boat the player is aboard, for the game's debugging; null ashore.</summary>
    public Transform debugOutCurrentBoat;

    /// <summary>The boat aboard, or null ashore.</summary>
    private EmbarkBoat currentBoat;

    /// <summary>The embark trigger the player came aboard through.</summary>
    private Collider currentSmallCol;

    /// <summary>Frames the trigger checks still wait, after the player was moved across.</summary>
    private int frameDelay;

    private void Awake()
    {
        if (playerObserver == null) playerObserver = transform;
    }

    private void Update()
    {
        if (frameDelay > 0)
        {
            frameDelay--;
            return;
        }
        BoatEmbarkCollider inside = TriggerAt(playerObserver.position);
        if (currentBoat != null && (inside == null || inside.walkCollider != currentBoat.walkCol)) PlayerDisembark();
        if (currentBoat == null && inside != null) ObserverTriggerEnter(inside.GetComponent<Collider>());
    }

    /// <summary>The observer entered a trigger: a boat's embark collider takes the player aboard.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ObserverTriggerEnter(Collider other)
    {
        BoatEmbarkCollider embark = other != null ? other.GetComponent<BoatEmbarkCollider>() : null;
        if (embark == null || embark.walkCollider == null) return;
        if (currentBoat != null && currentBoat.walkCol == embark.walkCollider) return;
        if (currentBoat != null) PlayerDisembark();
        currentBoat = new EmbarkBoat(embark.transform.parent, embark.walkCollider);
        currentSmallCol = other;
        PlayerEmbark();
    }

    /// <summary>The body entered a trigger. The stand-in's physics sends no trigger messages; the observer's path does the work.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnTriggerEnter(Collider other)
    {
        ObserverTriggerEnter(other);
    }

    /// <summary>Stands the body on the walk collider's top, under the observer's spot.</summary>
    private void TeleportToWalkCol()
    {
        if (currentBoat == null || currentBoat.walkCol == null) return;
        Vector3 spot = currentBoat.walkCol.InverseTransformPoint(playerObserver.position);
        spot.y = StandHeight;
        transform.position = currentBoat.walkCol.TransformPoint(spot);
    }

    /// <summary>Takes the player aboard currentBoat: the body rides its walk collider.</summary>
    private void PlayerEmbark()
    {
        if (currentBoat == null || currentBoat.walkCol == null) return;
        transform.SetParent(currentBoat.walkCol, true);
        GameState.currentBoat = currentBoat.worldBoat;
        debugOutCurrentBoat = currentBoat.worldBoat;
    }

    /// <summary>Puts the player back in the world, where it stands.</summary>
    private void PlayerDisembark()
    {
        transform.SetParent(shiftingWorld, true);
        currentBoat = null;
        currentSmallCol = null;
        GameState.currentBoat = null;
        debugOutCurrentBoat = null;
    }

    /// <summary>The embark trigger that holds <paramref name="point"/>, the nearest if several; null if none.</summary>
    private static BoatEmbarkCollider TriggerAt(Vector3 point)
    {
        BoatEmbarkCollider nearest = null;
        float nearestDistance = EmbarkReach;
        foreach (BoatEmbarkCollider embark in FindObjectsOfType<BoatEmbarkCollider>())
        {
            Collider trigger = embark.GetComponent<Collider>();
            if (trigger == null || !trigger.enabled || embark.walkCollider == null) continue;
            float distance = Vector3.Distance(embark.transform.position, point);
            if (distance > nearestDistance) continue;
            nearest = embark;
            nearestDistance = distance;
        }
        return nearest;
    }
}

/// <summary>A boat the player is aboard: the boat in the world and the walk collider the body walks on.</summary>
public class EmbarkBoat
{
    public Transform worldBoat;
    public Transform walkCol;

    public EmbarkBoat(Transform worldBoat, Transform walkCol)
    {
        this.worldBoat = worldBoat;
        this.walkCol = walkCol;
    }
}
