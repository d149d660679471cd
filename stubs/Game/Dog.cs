// Stand-in for the game's dog (Assembly-CSharp): a dog for sale at the port. The player buys it
// (Buy) for its price in the port's currency, when the purse holds that much; a bought dog is the
// player's from then on.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Dog : MonoBehaviour
{
    private static readonly Vector3 Kennel = new Vector3(117f, 0f, 84f);

    /// <summary>Which of PlayerGold.currency the dog is sold for.</summary>
    public int currency;

    /// <summary>What the dog costs, in that currency.</summary>
    public int price = 40;

    /// <summary>The dog was bought: it is the player's.</summary>
    public bool owned;

    /// <summary>A world is loaded: the port's dog waits for a buyer there (once).</summary>
    public static void Populate()
    {
        if (FindObjectOfType<Dog>() != null) return;
        new GameObject("dog").AddComponent<Dog>().transform.position = Kennel;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Buy()
    {
        if (owned || PlayerGold.currency[currency] < price) return;
        PlayerGold.currency[currency] -= price;
        owned = true;
    }
}
