// Stand-in for the game's pointer buttons (Assembly-CSharp): the objects the player's pointer
// clicks, and the settings page's control toggles.
using UnityEngine;

public partial class GoPointerButton : MonoBehaviour
{
    /// <summary>Clicks are ignored.</summary>
    public bool unclickable;

    /// <summary>The pointer clicked this button.</summary>
    public virtual void OnActivate() { }
}

/// <summary>An on/off control setting; its renderer shows onMaterial or offMaterial.</summary>
public class GPButtonControlToggle : GoPointerButton
{
    public Material onMaterial;
    public Material offMaterial;
    private bool isOn;

    public override void OnActivate()
    {
        if (unclickable) return;
        isOn = !isOn;
        MeshRenderer renderer = GetComponent<MeshRenderer>();
        Material shown = isOn ? onMaterial : offMaterial;
        if (renderer != null && shown != null) renderer.sharedMaterial = shown;
    }
}
