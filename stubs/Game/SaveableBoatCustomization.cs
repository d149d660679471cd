// Stand-in for the game's boat customization (Assembly-CSharp): SaveableBoatCustomization on a boat
// keeps which option each of its changeable parts (BoatPart) has, as the shipyard set them. GetData
// reads them for the save (SaveBoatCustomizationData), LoadData rigs the boat with them again.
// A part's options are its child objects; only the active option's is shown.
using System.Runtime.CompilerServices;
using UnityEngine;

public class SaveableBoatCustomization : MonoBehaviour
{
    /// <summary>The boat's changeable parts, in the order their options are saved.</summary>
    public BoatPart[] parts = new BoatPart[0];

    /// <summary>The option of each part, for the save.</summary>
    public SaveBoatCustomizationData GetData()
    {
        var data = new SaveBoatCustomizationData { partActiveOptions = new int[parts.Length] };
        for (int i = 0; i < parts.Length; i++) data.partActiveOptions[i] = parts[i].activeOption;
        return data;
    }

    /// <summary>Rigs the boat with the saved options; a part the data has no option for keeps its own.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadData(SaveBoatCustomizationData data)
    {
        if (data?.partActiveOptions == null) return;
        for (int i = 0; i < parts.Length && i < data.partActiveOptions.Length; i++)
            parts[i].SetActiveOption(data.partActiveOptions[i]);
    }
}

/// <summary>A boat's customization as the save keeps it.</summary>
public class SaveBoatCustomizationData
{
    public int[] partActiveOptions;
}

/// <summary>A part of a boat the shipyard can change (a bowsprit, a cabin); its options are its children.</summary>
public class BoatPart : MonoBehaviour
{
    public int activeOption;

    /// <summary>Shows option <paramref name="option"/> and hides the others; an option the part lacks is refused.</summary>
    public void SetActiveOption(int option)
    {
        if (option < 0 || option >= transform.childCount) throw new System.ArgumentOutOfRangeException(nameof(option), name + " has no option " + option);
        activeOption = option;
        for (int i = 0; i < transform.childCount; i++) transform.GetChild(i).gameObject.SetActive(i == option);
    }
}
