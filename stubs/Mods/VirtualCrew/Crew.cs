// Stand-in for the Virtual Crew mod's crew: the manager that hires the crew, pays it each day and
// gives it orders (the "virtual crew" object), a bailing order worked stroke by stroke, and the
// supercargo's sale of a cargo at a port.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace SailwindVirtualCrew
{
    public class VirtualCrewManager : MonoBehaviour
    {
        public static VirtualCrewManager Instance { get; private set; }

        public List<Crewman> Crew { get; } = new List<Crewman>();

        /// <summary>All the salaries paid to the crew so far.</summary>
        public int TotalSalaryPay { get; private set; }

        /// <summary>All the cargo shares paid to the crew so far, by currency.</summary>
        public int[] TotalSharePayByCurrency { get; private set; } = new int[3];

        /// <summary>The cargo the crew is owed a share of, by the item's instance id.</summary>
        public Dictionary<int, CargoPaySaveData> CargoPayRecords { get; private set; } = new Dictionary<int, CargoPaySaveData>();

        private BailRequest _bail;
        private int _day = -1;

        private void Awake() => Instance = this;

        /// <summary>A crewman joins for a daily salary.</summary>
        public void Hire(string name, int salary)
        {
            Crew.Add(new Crewman { name = name, salary = salary });
            Debug.Log("[Virtual Crew] hired " + name + " for " + salary + " a day");
        }

        /// <summary>The crew bails the hull until it is dry.</summary>
        public void OrderBail(BoatDamage boat)
        {
            _bail = new BailRequest { boatDamage = boat, phaseStart = Time.time };
            Debug.Log("[Virtual Crew] the crew bails");
        }

        /// <summary>The supercargo sells the cargo at the market if it pays at least the price named.</summary>
        public bool SellCargo(ShipItem cargo, IslandMarket market, int minimumPrice) =>
            SupercargoTradeService.TrySellCargoAtPort(cargo, market, minimumPrice);

        public void RestoreShipCrew(List<CrewmanSaveData> crew)
        {
            Crew.Clear();
            foreach (CrewmanSaveData member in crew) Crew.Add(new Crewman { name = member.name, salary = member.salary });
        }

        public void RestorePayData(int totalSalaryPay, int[] totalSharePayByCurrency, Dictionary<int, CargoPaySaveData> cargoPayRecords)
        {
            TotalSalaryPay = totalSalaryPay;
            TotalSharePayByCurrency = totalSharePayByCurrency;
            CargoPayRecords = cargoPayRecords;
        }

        /// <summary>Each crewman's salary comes out of the purse.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PayDailySalaries()
        {
            foreach (Crewman member in Crew)
            {
                PlayerGold.currency[0] -= member.salary;
                TotalSalaryPay += member.salary;
            }
            if (Crew.Count > 0) Debug.Log("[Virtual Crew] paid the crew's salaries, " + TotalSalaryPay + " in all");
        }

        private void Update()
        {
            if (!GameState.playing || GameState.currentlyLoading)
            {
                _day = -1;
                return;
            }
            // The first day seen is taken as it is; each later one is paid.
            if (_day >= 0 && GameState.day != _day) PayDailySalaries();
            _day = GameState.day;
            if (_bail == null) return;
            _bail.Tick();
            if (_bail.Status != BailStatus.InProgress)
            {
                _bail = null;
                Debug.Log("[Virtual Crew] the crew stops bailing");
            }
        }
    }

    public enum BailStatus
    {
        InProgress,
        Finished,
    }

    /// <summary>
    /// A bailing order: a crewman dips the bucket (the pickup phase, which ends with a full scoop
    /// out of the hull), then empties it over the side, and dips again while water is left.
    /// </summary>
    public class BailRequest
    {
        public BoatDamage boatDamage;
        public float phaseStart;
        public float phaseDuration = 1f;
        public bool inPickupPhase = true;

        public BailStatus Status { get; private set; } = BailStatus.InProgress;

        /// <summary>The units of water one scoop takes out.</summary>
        public float UnitsPerScoop { get; } = 10f;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Tick()
        {
            if (Status != BailStatus.InProgress) return;
            if (boatDamage == null || boatDamage.sunk)
            {
                Status = BailStatus.Finished;
                return;
            }
            if (Time.time < phaseStart + phaseDuration) return;
            if (inPickupPhase)
            {
                boatDamage.waterLevel = Mathf.Max(0f, boatDamage.waterLevel - UnitsPerScoop / boatDamage.waterUnitsCapacity);
                inPickupPhase = false;
            }
            else if (boatDamage.waterLevel <= 0f)
            {
                Status = BailStatus.Finished;
                return;
            }
            else inPickupPhase = true;
            phaseStart = Time.time;
        }
    }

    public static class SupercargoTradeService
    {
        /// <summary>
        /// The supercargo carries the cargo to the market's trading ground and sells it there, when
        /// the market pays at least <paramref name="minimumPrice"/> for it. Whether it was sold.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool TrySellCargoAtPort(ShipItem cargo, IslandMarket market, int minimumPrice)
        {
            Good good = cargo != null ? cargo.GetComponent<Good>() : null;
            if (good == null || market == null || market.GetPrice(good.goodIndex) < minimumPrice) return false;
            cargo.transform.position = market.transform.position + new Vector3(0f, 0.5f, 0f);
            float stock = market.currentSupply[good.goodIndex];
            market.SellGood(good.goodIndex);
            return market.currentSupply[good.goodIndex] > stock;
        }
    }
}
