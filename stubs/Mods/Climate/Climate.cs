// Stand-in for the Climate mod (a BepInEx plug-in): the sea's weather made of moving pressure cells
// and a few pressure systems that keep their places. When a world starts its cells are spawned anew
// (LoadPressureCells) and the systems wiggle about their places (UpdateAllWiggles); each new day the
// cells move on by their velocity, those past their lifespan are gone and new ones are spawned at
// random (UpdatePressureCells), and the systems wiggle again. The day's wind field is then worked
// out from the cells and systems (WindService.UpdateDailyWindField): each blows around its centre,
// and the plug-in's WindAt reads it at a point of the map. Its settings are the real mod's: the
// custom winds can be turned off (no wind then) and a cell's wind is capped.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace Climate
{
    [BepInPlugin("com.raddude.climate", "Climate", "1.0.0")]
    public class ClimatePlugin : BaseUnityPlugin
    {
        internal static ConfigEntry<bool> CustomWinds;
        internal static ConfigEntry<float> CellMaxWind;

        private bool _inWorld;
        private int _day;

        private void Awake()
        {
            Config.Bind("Settings", "Days In A Year", 360);
            CustomWinds = Config.Bind("Settings", "Enable Custom Winds", true);
            Config.Bind("Wind Settings", "Maximum Trade Wind Speed", 8f);
            CellMaxWind = Config.Bind("Wind Settings", "Pressure Cell Max Wind Contribution", 10f);
            Config.Bind("Wind Settings", "Wind Stability", 0.5f);
        }

        private void Update()
        {
            if (!GameState.playing || GameState.currentlyLoading)
            {
                _inWorld = false;
                return;
            }
            if (!_inWorld)
            {
                _inWorld = true;
                _day = GameState.day;
                PressureCell.LoadPressureCells();
            }
            else if (GameState.day != _day)
            {
                _day = GameState.day;
                PressureCell.UpdatePressureCells();
            }
            else
            {
                return;
            }
            PressureSystem.UpdateAllWiggles();
            WindService.UpdateDailyWindField();
        }

        /// <summary>The day's wind at a point of the map (x, z), in m/s on the sea's plane.</summary>
        public Vector3 WindAt(float x, float z)
        {
            WindService.WindAt(x, z, out float east, out float north);
            return new Vector3(east, 0f, north);
        }
    }

    /// <summary>A moving low or high: it blows around its origin within about its radius.</summary>
    public class PressureCell
    {
        /// <summary>How many cells the sea has at once.</summary>
        private const int Count = 6;
        /// <summary>Cells are spawned within this distance of the map's centre, on each axis.</summary>
        private const float Spread = 10000f;

        public static List<PressureCell> cells = new List<PressureCell>();

        /// <summary>The centre on the map (x, z) and how far it moves a day.</summary>
        public Vector2 origin;
        public Vector2 velocity;
        public float radius;
        /// <summary>Wind speed near the centre, m/s; negative blows the other way round.</summary>
        public float intensity;
        public float moistureDelta;
        public int spawnDay;
        public int lifespanDays;

        /// <summary>The day's cells: they move on, the old ones are gone and new ones fill their places.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void UpdatePressureCells()
        {
            int day = GameState.day;
            cells.RemoveAll(cell => day - cell.spawnDay >= cell.lifespanDays);
            foreach (PressureCell cell in cells)
                cell.origin = new Vector2(cell.origin.x + cell.velocity.x, cell.origin.y + cell.velocity.y);
            while (cells.Count < Count) cells.Add(Spawn(day));
        }

        /// <summary>A started world's cells: the weather of the moment is not saved, so they are spawned anew.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void LoadPressureCells()
        {
            cells.Clear();
            while (cells.Count < Count) cells.Add(Spawn(GameState.day));
        }

        private static PressureCell Spawn(int day) => new PressureCell
        {
            origin = new Vector2(Random.Range(-Spread, Spread), Random.Range(-Spread, Spread)),
            velocity = new Vector2(Random.Range(-1500f, 1500f), Random.Range(-1500f, 1500f)),
            radius = Random.Range(1500f, 4000f),
            intensity = Random.Range(-12f, 12f),
            moistureDelta = Random.Range(-0.3f, 0.3f),
            spawnDay = day,
            lifespanDays = Random.Range(2, 6),
        };
    }

    /// <summary>A standing high or low of the sea, which wiggles about its place from day to day.</summary>
    public class PressureSystem
    {
        public static List<PressureSystem> systems = new List<PressureSystem>
        {
            new PressureSystem(-6000f, 4000f, 9f),
            new PressureSystem(5000f, -3000f, -7f),
            new PressureSystem(0f, 8000f, 5f),
        };

        private readonly float _x, _z, _strength;

        /// <summary>Today's offset from its place (x, z) and from its strength.</summary>
        public float dx, dy, da;

        private PressureSystem(float x, float z, float strength)
        {
            _x = x;
            _z = z;
            _strength = strength;
        }

        internal float X => _x + dx;
        internal float Z => _z + dy;
        internal float Strength => _strength + da;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void UpdateAllWiggles()
        {
            foreach (PressureSystem system in systems)
            {
                system.dx = Random.Range(-800f, 800f);
                system.dy = Random.Range(-800f, 800f);
                system.da = Random.Range(-2f, 2f);
            }
        }
    }

    /// <summary>The day's wind on a grid over the map, from the cells and systems.</summary>
    public static class WindService
    {
        private const int Grid = 17;
        private const float Step = 1250f;
        private const float Half = (Grid - 1) * Step / 2f;
        private const float SystemRadius = 6000f;

        private static readonly float[,] East = new float[Grid, Grid];
        private static readonly float[,] North = new float[Grid, Grid];

        public static void UpdateDailyWindField()
        {
            bool custom = ClimatePlugin.CustomWinds.Value;
            float cellMax = ClimatePlugin.CellMaxWind.Value;
            for (int i = 0; i < Grid; i++)
            {
                for (int j = 0; j < Grid; j++)
                {
                    float x = i * Step - Half, z = j * Step - Half;
                    float east = 0f, north = 0f;
                    if (!custom)
                    {
                        East[i, j] = North[i, j] = 0f;
                        continue;
                    }
                    foreach (PressureCell cell in PressureCell.cells)
                        Around(x, z, cell.origin.x, cell.origin.y, cell.radius, Mathf.Clamp(cell.intensity, -cellMax, cellMax), ref east, ref north);
                    foreach (PressureSystem system in PressureSystem.systems)
                        Around(x, z, system.X, system.Z, SystemRadius, system.Strength, ref east, ref north);
                    East[i, j] = east;
                    North[i, j] = north;
                }
            }
        }

        /// <summary>The wind at the grid point nearest (x, z).</summary>
        internal static void WindAt(float x, float z, out float east, out float north)
        {
            int i = Mathf.Clamp(Mathf.RoundToInt((x + Half) / Step), 0, Grid - 1);
            int j = Mathf.Clamp(Mathf.RoundToInt((z + Half) / Step), 0, Grid - 1);
            east = East[i, j];
            north = North[i, j];
        }

        /// <summary>Adds the wind blowing round a centre: across the line to it, fading with distance.</summary>
        private static void Around(float x, float z, float cx, float cz, float radius, float strength, ref float east, ref float north)
        {
            float ox = x - cx, oz = z - cz;
            float distance = Mathf.Sqrt(ox * ox + oz * oz);
            if (distance < 1f) return;
            float fade = strength * Mathf.Exp(-(distance / radius) * (distance / radius)) / distance;
            east += -oz * fade;
            north += ox * fade;
        }
    }
}
