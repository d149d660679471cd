// Stand-in for the game's port market (IslandMarket, in Assembly-CSharp): the stock of each good a
// port's market holds, the price that stock makes, and the trades the market's trade screen makes
// for the player's purse (PlayerGold): buying a good hands the player a crate of it at the market,
// selling one takes an owned crate of it from the market's trading ground. The goods are the
// directory's items that have a Good, in directory order. The market's price reports (one per port,
// the player's knowledge of each port's prices) and the daily economy cycle are here too.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class IslandMarket : MonoBehaviour
{
    /// <summary>How far from the market its trading ground reaches, in metres.</summary>
    private const float TradeRadius = 6f;

    /// <summary>The market's stock of each good, by good index.</summary>
    public float[] currentSupply;

    /// <summary>How many goods the market has bought and sold in all.</summary>
    public float debugTotalGoodsTraded;

    /// <summary>What the player knows of each port's prices, by port index; null where nothing is known.</summary>
    public PriceReport[] knownPrices;

    /// <summary>This market's stock at which a good costs its base price; 0 uses the game's (DebugMarketTracker).</summary>
    public float goodsSoftCapOverride;

    /// <summary>The stock of a good the market keeps: it sells only what it has above this.</summary>
    public float supplyPurchaseLimit = 1f;

    /// <summary>The currency (PlayerGold.currency index) the market trades in: its region's coins.</summary>
    public int currency;

    /// <summary>Each good's price at the soft cap, by good index.</summary>
    public int[] basePrices;

    /// <summary>The stock each good drifts back to in the daily cycle, by good index.</summary>
    public float[] production;

    public int GetPortIndex() => GetComponent<Port>().portIndex;

    /// <summary>What one of the good costs, and fetches, at its current stock: more while the stock is short.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetPrice(int goodIndex)
    {
        float cap = goodsSoftCapOverride > 0f ? goodsSoftCapOverride : DebugMarketTracker.goodsAmountSoftCap;
        return Mathf.Max(1, Mathf.RoundToInt(basePrices[goodIndex] * 2f * cap / (cap + Mathf.Max(0f, currentSupply[goodIndex]))));
    }

    /// <summary>Writes this port's prices, as they are now, into the player's report of it.</summary>
    public void UpdateSelfPriceReportForPlayer()
    {
        var prices = new int[currentSupply.Length];
        for (int i = 0; i < prices.Length; i++) prices[i] = GetPrice(i);
        knownPrices[GetPortIndex()] = new PriceReport { day = GameState.day, approved = true, prices = prices };
    }

    /// <summary>
    /// The player buys one of the good: paid from the purse at the current price, taken from the
    /// stock, and handed over as a crate of it on the market's ground. Nothing happens when the
    /// market has none to spare or the purse is short.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PurchaseGood(int goodIndex)
    {
        int price = GetPrice(goodIndex);
        if (currentSupply[goodIndex] - 1f < supplyPurchaseLimit || PlayerGold.currency[currency] < price) return;
        int prefabIndex = GoodPrefab(goodIndex);
        GameObject prefab = PrefabsDirectory.instance.directory[prefabIndex];
        GameObject crate = Instantiate(prefab);
        crate.name = prefab.name;
        crate.transform.position = transform.position + new Vector3(0f, 0.5f, 1.5f);
        SaveablePrefab saveable = crate.GetComponent<SaveablePrefab>();
        saveable.prefabIndex = prefabIndex;
        saveable.instanceId = NewInstanceId();
        crate.GetComponent<ShipItem>().sold = true;
        crate.SetActive(true);
        PlayerGold.currency[currency] -= price;
        currentSupply[goodIndex] -= 1f;
        debugTotalGoodsTraded += 1f;
        Debug.Log("[IslandMarket] bought " + crate.name + " for " + price);
    }

    /// <summary>
    /// The player sells one of the good: an owned crate of it lying on the market's ground goes to
    /// the market, whose stock grows, and its price goes into the purse. Nothing happens when no
    /// such crate is there.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SellGood(int goodIndex)
    {
        ShipItem crate = CrateOnGround(goodIndex);
        if (crate == null) return;
        int price = GetPrice(goodIndex);
        string name = crate.name;
        crate.DestroyItem();
        PlayerGold.currency[currency] += price;
        currentSupply[goodIndex] += 1f;
        debugTotalGoodsTraded += 1f;
        Debug.Log("[IslandMarket] sold " + name + " for " + price);
    }

    /// <summary>The day's economy: each good's stock moves a tenth of the way back to what the port produces.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EconCycle()
    {
        for (int i = 0; i < currentSupply.Length; i++)
            currentSupply[i] += (production[i] - currentSupply[i]) * 0.1f;
    }

    private ShipItem CrateOnGround(int goodIndex)
    {
        foreach (Good good in FindObjectsOfType<Good>())
        {
            ShipItem item = good.GetComponent<ShipItem>();
            if (good.goodIndex == goodIndex && item != null && item.sold && item.held == null
                && Vector3.Distance(item.transform.position, transform.position) <= TradeRadius)
                return item;
        }
        return null;
    }

    /// <summary>The directory slot of the good's item.</summary>
    private static int GoodPrefab(int goodIndex)
    {
        GameObject[] directory = PrefabsDirectory.instance.directory;
        for (int i = 0; i < directory.Length; i++)
        {
            Good good = directory[i].GetComponent<Good>();
            if (good != null && good.goodIndex == goodIndex) return i;
        }
        throw new System.ArgumentException("no item is good " + goodIndex);
    }

    /// <summary>An instance id no item of the world has: one past the highest.</summary>
    private static int NewInstanceId()
    {
        int highest = 0;
        foreach (SaveablePrefab item in FindObjectsOfType<SaveablePrefab>())
            highest = Mathf.Max(highest, item.instanceId);
        return highest + 1;
    }

    /// <summary>
    /// A world is loaded: the port's market stands at its stall (once; a later load keeps it), with
    /// a stock of each good and the port in Port.ports.
    /// </summary>
    public static void Populate(Vector3 stall)
    {
        if (Port.ports != null && Port.ports.Length > 0 && Port.ports[0] != null) return;
        var go = new GameObject("market");
        go.transform.position = stall;
        Port port = go.AddComponent<Port>();
        port.portIndex = 0;
        Port.ports = new[] { port };
        IslandMarket market = go.AddComponent<IslandMarket>();
        int goods = 0;
        foreach (GameObject prefab in PrefabsDirectory.instance.directory)
            if (prefab.GetComponent<Good>() != null) goods++;
        market.currentSupply = new float[goods];
        market.production = new float[goods];
        market.basePrices = new int[goods];
        for (int i = 0; i < goods; i++)
        {
            market.currentSupply[i] = market.production[i] = 20f;
            market.basePrices[i] = 30;
        }
        market.knownPrices = new PriceReport[Port.ports.Length];
        // The port's ground, where what is dropped at the market comes to rest.
        var ground = new GameObject("port ground", typeof(BoxCollider));
        ground.transform.SetParent(go.transform, false);
        BoxCollider floor = ground.GetComponent<BoxCollider>();
        floor.center = new Vector3(0f, -0.5f, 0f);
        floor.size = new Vector3(20f, 1f, 20f);
    }
}

/// <summary>A port of the world; Port.ports holds them by port index.</summary>
public class Port : MonoBehaviour
{
    public static Port[] ports;

    public int portIndex;

    /// <summary>The port's region, whose coins (PlayerGold.currency index) are paid there.</summary>
    public int region;
}

/// <summary>What the player learned of a port's prices, and on which day.</summary>
public class PriceReport
{
    public int day;
    public bool approved;
    /// <summary>Each good's price, by good index.</summary>
    public int[] prices;
}

/// <summary>The game's market tuning: the stock at which goods cost their base price.</summary>
public class DebugMarketTracker : MonoBehaviour
{
    /// <summary>The scene's tracker, or null; this world has none, so its multipliers are the game's own.</summary>
    public static DebugMarketTracker instance;

    public static float goodsAmountSoftCap = 20f;

    public float positivePriceMult = 1f;
    public float negativePriceMult = 1f;
}
