// Stand-in for the game's shops (Shopkeeper, in Assembly-CSharp): the port's shopkeeper and the
// goods for sale on its counter, each lying in a bin of its own. The player buys a good (BuyItem)
// for the shop's price in the port's currency: the item becomes the player's (sold) and leaves its
// bin (ItemTaken). A load stocks the empty bins again (Populate); goods not bought are not saved.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Shopkeeper : MonoBehaviour
{
    private static readonly Vector3 Counter = new Vector3(120f, 1f, 84f);

    /// <summary>Which of PlayerGold.currency the shop takes.</summary>
    public int currency;

    /// <summary>What each good costs, in that currency.</summary>
    public int price = 12;

    /// <summary>The prefab index of the good each bin is stocked with: a bottle and a lantern.</summary>
    public int[] goods = { 1, 2 };

    /// <summary>The good lying in each bin, or null once it was taken.</summary>
    public ShipItem[] bins = new ShipItem[0];

    /// <summary>A world is loaded: the port's shop stands there (once) and its empty bins are stocked.</summary>
    public static void Populate()
    {
        Shopkeeper shop = FindObjectOfType<Shopkeeper>();
        if (shop == null)
        {
            shop = new GameObject("shopkeeper").AddComponent<Shopkeeper>();
            shop.transform.position = Counter;
        }
        shop.Restock();
    }

    private void Restock()
    {
        if (bins.Length != goods.Length) bins = new ShipItem[goods.Length];
        for (int i = 0; i < bins.Length; i++)
        {
            if (bins[i] != null) continue;
            GameObject prefab = PrefabsDirectory.instance.directory[goods[i]];
            GameObject good = Instantiate(prefab, transform);
            good.name = prefab.name;
            good.transform.localPosition = new Vector3(0.5f * i, 0f, 0f);
            bins[i] = good.GetComponent<ShipItem>();
            bins[i].sold = false;
            good.SetActive(true);
        }
    }

    /// <summary>The player buys a good from a bin, when the purse holds its price.</summary>
    public void BuyItem(ShipItem item)
    {
        if (item == null || item.sold || System.Array.IndexOf(bins, item) < 0) return;
        if (PlayerGold.currency[currency] < price) return;
        PlayerGold.currency[currency] -= price;
        item.sold = true;
        ItemTaken(item);
    }

    /// <summary>The good left its bin, which stays empty until the shop restocks.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ItemTaken(ShipItem item)
    {
        int bin = System.Array.IndexOf(bins, item);
        if (bin >= 0) bins[bin] = null;
    }
}
