// Stand-in for the Better Storm mod (a BepInEx plug-in): nine storms of its own kinds, added after
// the game's in the world's storm array (WeatherStorms.storms) as a world starts, each an object
// named after its kind (CustomStormId) with the game's WanderingStorm and the mod's controller. Each
// kind is turned on or off in the mod's settings ([Storms] KIND = true/false, read by IsEnabled).
// The plug-in runs each controller's CustomUpdate every frame, which keeps its storm on or off as
// set (SetModEnabled: an off storm's object is inactive) and, once a second, lets its cloud's
// particles emit while the storm rages and the player is within its CloudDistance. The magnetic
// mist's cloud takes its green look as it comes to show (ApplyMistCloud), and the aurora
// (MistAurora.Visible) shows while it does.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace BetterStorm
{
    [BepInPlugin("DogEggz.BetterStorm", "Better Storm", "1.0.0")]
    public class BetterStormPlugin : BaseUnityPlugin
    {
        internal static BetterStormPlugin Instance;

        private readonly Dictionary<CustomStormId, ConfigEntry<bool>> _enabled = new Dictionary<CustomStormId, ConfigEntry<bool>>();
        private readonly List<ModStormController> _controllers = new List<ModStormController>();
        private WeatherStorms _weather;

        private void Awake()
        {
            Instance = this;
            foreach (CustomStormId id in Enum.GetValues(typeof(CustomStormId)))
                _enabled[id] = Config.Bind("Storms", id.ToString(), true);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsEnabled(CustomStormId id) => _enabled[id].Value;

        private void Update()
        {
            WeatherStorms weather = WeatherStorms.instance;
            if (weather == null) return;
            if (weather != _weather)
            {
                _weather = weather;
                AddStorms(weather);
            }
            foreach (ModStormController controller in _controllers)
                if (controller != null) controller.CustomUpdate();
        }

        /// <summary>The mod's storms, out at sea in a ring, after the game's in the array.</summary>
        private void AddStorms(WeatherStorms weather)
        {
            _controllers.Clear();
            var storms = new List<WanderingStorm>();
            foreach (CustomStormId id in Enum.GetValues(typeof(CustomStormId)))
            {
                float angle = (int)id * 40f * Mathf.Deg2Rad;
                var storm = new GameObject(id.ToString());
                storm.transform.SetParent(weather.transform, false);
                storm.transform.position = new Vector3(Mathf.Cos(angle) * 6000f, 0f, Mathf.Sin(angle) * 6000f);
                WanderingStorm wandering = storm.AddComponent<WanderingStorm>();
                wandering.velocity = new Vector3(-Mathf.Sin(angle), 0f, Mathf.Cos(angle)) * 3f;
                storm.AddComponent<ParticleSystem>();
                ModStormController controller = storm.AddComponent<ModStormController>();
                controller.Definition = new StormDefinition { Id = id, CloudDistance = 2000f };
                _controllers.Add(controller);
                storms.Add(wandering);
            }
            weather.storms = weather.storms.Concat(storms).ToArray();
        }
    }

    /// <summary>Better Storm's kinds of storm, one storm each.</summary>
    public enum CustomStormId
    {
        Squall,
        Waterspout,
        ThunderCell,
        Hailstorm,
        FogBank,
        Monsoon,
        Whiteout,
        Tempest,
        MagneticMist,
    }

    public class StormDefinition
    {
        public CustomStormId Id;
        /// <summary>How near the player must be to see the cloud, in metres.</summary>
        public float CloudDistance;
    }

    /// <summary>Runs one of the mod's storms.</summary>
    public class ModStormController : MonoBehaviour
    {
        private Transform player;
        private float oneSecondTimer;
        internal bool mistCloudShown;

        public StormDefinition Definition { get; internal set; }

        /// <summary>A storm shows its cloud while it rages.</summary>
        public bool ShowsCloud => GetComponent<WanderingStorm>().active;

        public float CloudDistance => Definition.CloudDistance;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetModEnabled(bool enabled) => gameObject.SetActive(enabled);

        public void SetParticleEmission(bool on)
        {
            ParticleSystem.EmissionModule emission = GetComponent<ParticleSystem>().emission;
            emission.enabled = on;
        }

        /// <summary>The magnetic mist's cloud glows green.</summary>
        public void ApplyMistCloud()
        {
            ParticleSystem.MainModule main = GetComponent<ParticleSystem>().main;
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.3f, 1f, 0.6f, 0.5f));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CustomUpdate()
        {
            bool enabled = BetterStormPlugin.Instance.IsEnabled(Definition.Id);
            if (enabled != gameObject.activeSelf) SetModEnabled(enabled);
            if (!enabled) return;
            oneSecondTimer -= Time.deltaTime;
            if (oneSecondTimer > 0f) return;
            oneSecondTimer = 1f;
            if (player == null && Camera.main != null) player = Camera.main.transform;
            if (player == null) return;
            Vector3 offset = transform.position - player.position;
            offset.y = 0f;
            if (Definition.Id == CustomStormId.MagneticMist)
            {
                if (ShowsCloud && !mistCloudShown) ApplyMistCloud();
                mistCloudShown = ShowsCloud;
            }
            SetParticleEmission(ShowsCloud && offset.sqrMagnitude <= CloudDistance * CloudDistance);
        }
    }

    /// <summary>The aurora over the magnetic mist.</summary>
    public static class MistAurora
    {
        public static bool Visible
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                GameObject mist = GameObject.Find(CustomStormId.MagneticMist.ToString());
                ModStormController controller = mist != null ? mist.GetComponent<ModStormController>() : null;
                return controller != null && controller.mistCloudShown;
            }
        }
    }
}
