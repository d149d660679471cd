// Stand-in for the Sea Life mod (a BepInEx plug-in): whales swimming about the player. Its species
// (MarineSpecies) each have a model prefab; while a world is played the plug-in tries a natural
// encounter every few seconds (TrySpawnNaturalEncounter): while fewer natural animals live than its
// setting allows, it makes one of a species' model some way from the player, under the shifting
// world, with the animal's AI (MarineAnimalAI), which swims forward at the species' speed, turning
// gently. Natural animals are listed in naturalAnimals, every animal in activeAnimals; one that has
// swum far from the player is gone. An orca bull wears the model's "OrcaMale" blend shape, and the
// orca's blow comes from an EffectController rooted at its model.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace SeaLife
{
    [BepInPlugin("com.yourname.sailwind.sealifeplugin", "Sea Life", "0.1.20")]
    public class SeaLifePlugin : BaseUnityPlugin
    {
        private const float EncounterInterval = 5f;
        private const float DespawnDistance = 600f;

        private readonly List<GameObject> naturalAnimals = new List<GameObject>();
        private readonly List<GameObject> activeAnimals = new List<GameObject>();
        private MarineSpecies[] species;
        private ConfigEntry<int> _maxNatural;
        private float _nextEncounter;

        private void Awake()
        {
            _maxNatural = Config.Bind("Encounters", "MaxNaturalAnimals", 1, "How many natural animals swim at once.");
            var orca = new GameObject("orca model");
            orca.transform.SetParent(transform, false);
            var body = new GameObject("orca body");
            body.transform.SetParent(orca.transform, false);
            var mesh = new Mesh();
            mesh.AddBlendShapeFrame("OrcaMale", 100f, new Vector3[0], new Vector3[0], new Vector3[0]);
            body.AddComponent<SkinnedMeshRenderer>().sharedMesh = mesh;
            species = new[]
            {
                new MarineSpecies { PrefabName = "Orca", Prefab = orca, SwimSpeed = 3f, OrcaAppearanceAndAnimations = true },
            };
        }

        private void Update()
        {
            naturalAnimals.RemoveAll(a => a == null);
            activeAnimals.RemoveAll(a => a == null);
            if (!GameState.playing || GameState.currentlyLoading || Refs.charController == null)
            {
                _nextEncounter = Time.time + 1f;
                return;
            }
            Vector3 player = Refs.charController.transform.position;
            foreach (GameObject animal in naturalAnimals.ToArray())
                if (Vector3.Distance(animal.transform.position, player) > DespawnDistance)
                {
                    naturalAnimals.Remove(animal);
                    activeAnimals.Remove(animal);
                    Destroy(animal);
                }
            if (Time.time < _nextEncounter) return;
            _nextEncounter = Time.time + EncounterInterval;
            TrySpawnNaturalEncounter();
        }

        /// <summary>Makes a natural animal of a random species near the player, unless enough swim already.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TrySpawnNaturalEncounter()
        {
            if (naturalAnimals.Count >= _maxNatural.Value || Refs.charController == null) return false;
            MarineSpecies kind = species[Random.Range(0, species.Length)];
            float angle = Random.Range(0f, 360f);
            Vector3 at = Refs.charController.transform.position
                + Quaternion.Euler(0f, angle, 0f) * Vector3.forward * Random.Range(40f, 80f);
            at.y = -2f;
            GameObject model = Instantiate(kind.Prefab, at, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
            model.name = kind.PrefabName;
            if (Refs.shiftingWorld != null) model.transform.SetParent(Refs.shiftingWorld, true);
            MarineAnimalAI ai = model.AddComponent<MarineAnimalAI>();
            ai.Species = kind;
            ai.IsMale = Random.Range(0, 2) == 1;
            if (kind.OrcaAppearanceAndAnimations)
            {
                if (ai.IsMale)
                    foreach (SkinnedMeshRenderer renderer in model.GetComponentsInChildren<SkinnedMeshRenderer>())
                        renderer.SetBlendShapeWeight(renderer.sharedMesh.GetBlendShapeIndex("OrcaMale"), 100f);
                model.AddComponent<EffectController>().SetEffectRoot(model.transform);
            }
            naturalAnimals.Add(model);
            activeAnimals.Add(model);
            return true;
        }
    }
}

/// <summary>A kind of animal: its model and how it swims.</summary>
public class MarineSpecies
{
    public string PrefabName;
    public GameObject Prefab;
    /// <summary>The animator's swim speed parameter; these models have no animator.</summary>
    public string SwimSpeedParameter;
    public float SwimSpeed;
    public bool HasFinWhaleAnimations;
    public bool OrcaAppearanceAndAnimations;
}

/// <summary>An animal's mind: it swims forward at its species' speed, turning gently.</summary>
public class MarineAnimalAI : MonoBehaviour
{
    private const float TurnDegreesPerSecond = 6f;

    public MarineSpecies Species { get; set; }
    public Vector3 SwimVelocity { get; private set; }
    public bool IsMale { get; set; }

    private void Update()
    {
        transform.Rotate(0f, TurnDegreesPerSecond * Time.deltaTime, 0f);
        SwimVelocity = transform.forward * Species.SwimSpeed;
        transform.position += SwimVelocity * Time.deltaTime;
    }
}

/// <summary>An animal's blow and splashes, shown at its root.</summary>
public class EffectController : MonoBehaviour
{
    private Transform _root;

    public void SetEffectRoot(Transform root) => _root = root;
}
