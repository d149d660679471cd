// Stand-in for the game's boat embark trigger (Assembly-CSharp): on a child of a boat, tagged
// "EmbarkCol", beside its trigger Collider; it names the walk collider the player walks on once
// aboard. PlayerEmbarkerNew embarks the player when it comes into the trigger.
using UnityEngine;

public class BoatEmbarkCollider : MonoBehaviour
{
    /// <summary>The walk collider of the boat: the "deck" in the stand-in world.</summary>
    public Transform walkCollider;
}
