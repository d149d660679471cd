// Stand-in for the game's trade screen (EconomyUI, in Assembly-CSharp), the part that says whether
// it is open. The stand-in world has no market stall to open it from, so it stays closed.
using UnityEngine;

public class EconomyUI : MonoBehaviour
{
    /// <summary>The trade screen of the scene, set as it wakes.</summary>
    public static EconomyUI instance;

    /// <summary>The trade screen is open and takes the player's input.</summary>
    public bool uiActive;

    private void Awake()
    {
        instance = this;
    }
}
