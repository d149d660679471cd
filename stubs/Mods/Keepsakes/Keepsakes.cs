// Stand-in for the Sailor's Keepsakes mod (a BepInEx plug-in, assembly AdornosMod): keepsakes for the
// boat. Racks (EspaderoItem) hold items in their slots, stands (SoporteItem) one piece, lamp posts
// (SoporteLamparaItem) a lamp by its handle at the post's height (its amount); an item clicked on one
// with the item in hand is put on it, and leaves it when a pointer takes it. A treasure
// (AdornoItem.esTesoro) stops being one when it is picked up, and the mod counts it found
// (alCoger). An incense burner (IncensoItem) is lit or put out by Alternar; it smokes while lit.
// Mjolnir (MjolnirItem.LlamarTormenta) calls the storm nearest the player to it, upwind at the
// storm's radius plus the configured distance, with lightning (Rayo), then waits its cooldown.
// The incense burner takes the chronometer's slot (6) of the game's prefab directory and the rack
// the bread's (4), so a new world has them on the boat.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace AdornosMod
{
    [BepInPlugin("com.example.adornosmod", "Sailor's Keepsakes", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>Treasures found in this game.</summary>
        internal static int found;

        private void Awake()
        {
            MjolnirItem.distancia = Config.Bind("Mjolnir", "Distance", 50f, "How far past its radius the storm stops, in metres.");
            MjolnirItem.espera = Config.Bind("Mjolnir", "Cooldown", 10f, "Minutes before Mjolnir calls again.");
            AdornoItem.alCoger = new Action<ShipItem>(treasure => found++);
            Place();
        }

        // The title scene (and so the directory) is built again after a world is left.
        private void Update() => Place();

        private static void Place()
        {
            PrefabsDirectory directory = PrefabsDirectory.instance;
            if (directory == null || directory.shipItems[6] is IncensoItem) return;
            // Its smoke waits for the burner to be lit.
            ParticleSystem.MainModule smoke = directory.Replace<IncensoItem>(6, "incense burner").gameObject.AddComponent<ParticleSystem>().main;
            smoke.playOnAwake = false;
            directory.Replace<EspaderoItem>(4, "sword rack");
        }

        /// <summary>Holds an item still on what carries it, or lets it go to fall.</summary>
        internal static void Hold(ShipItem item, bool hold)
        {
            Rigidbody body = item.GetComponent<Rigidbody>();
            if (body != null) body.isKinematic = hold;
        }

        /// <summary>The item in the hand that clicked, which the pointer lets go of to put it down.</summary>
        internal static ShipItem TakeFromHand(PickupableItem heldItem)
        {
            if (!(heldItem is ShipItem item)) return null;
            if (item.held != null) item.held.DropItem();
            return item;
        }
    }

    /// <summary>A rack: each slot holds an item, one above the other.</summary>
    public class EspaderoItem : ShipItem
    {
        public static List<EspaderoItem> todos = new List<EspaderoItem>();

        public ShipItem[] puestas = new ShipItem[3];
        /// <summary>When each slot's item was put there.</summary>
        public float[] desde = new float[3];

        private void OnEnable() => todos.Add(this);

        private void OnDisable() => todos.Remove(this);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool OnItemClick(PickupableItem heldItem)
        {
            int slot = Array.IndexOf(puestas, null);
            if (slot < 0 || !(heldItem is ShipItem) || heldItem == this) return false;
            ShipItem item = Plugin.TakeFromHand(heldItem);
            puestas[slot] = item;
            desde[slot] = Time.time;
            Sujetar(item, true);
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void ExtraLateUpdate()
        {
            for (int i = 0; i < puestas.Length; i++)
            {
                ShipItem item = puestas[i];
                if (item == null) continue;
                if (item.held != null)
                {
                    Sujetar(item, false);
                    puestas[i] = null;
                    continue;
                }
                item.transform.position = transform.TransformPoint(new Vector3(0f, 0.3f * (i + 1), 0f));
                item.transform.rotation = transform.rotation;
            }
        }

        public static void Sujetar(ShipItem item, bool sujetar) => Plugin.Hold(item, sujetar);
    }

    /// <summary>A stand: it holds one piece on its top.</summary>
    public class SoporteItem : ShipItem
    {
        public static List<SoporteItem> soportes = new List<SoporteItem>();

        public ShipItem puesto;
        public float desdeS;

        private void OnEnable() => soportes.Add(this);

        private void OnDisable() => soportes.Remove(this);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool OnItemClick(PickupableItem heldItem)
        {
            if (puesto != null || !(heldItem is ShipItem) || heldItem == this) return false;
            puesto = Plugin.TakeFromHand(heldItem);
            desdeS = Time.time;
            Fijar(puesto, true);
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void ExtraLateUpdate()
        {
            if (puesto == null) return;
            if (puesto.held != null)
            {
                Fijar(puesto, false);
                puesto = null;
                return;
            }
            puesto.transform.position = transform.TransformPoint(new Vector3(0f, 0.5f, 0f));
            puesto.transform.rotation = transform.rotation;
        }

        public static void Fijar(ShipItem item, bool fijar) => Plugin.Hold(item, fijar);
    }

    /// <summary>A lamp post (or a wall bracket): a lamp hangs by its handle from the top, as high as the post is set (its amount).</summary>
    public class SoporteLamparaItem : ShipItem
    {
        public ShipItem lampara;
        /// <summary>The hung lamp's handle.</summary>
        public Transform asa;
        public float desde;
        /// <summary>A standing post, whose height is set; a bracket has none.</summary>
        public bool esPoste = true;

        private float alto;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool OnItemClick(PickupableItem heldItem)
        {
            if (lampara != null || !(heldItem is ShipItem) || heldItem == this) return false;
            lampara = Plugin.TakeFromHand(heldItem);
            asa = Asa(lampara);
            desde = Time.time;
            Sujetar(lampara, true);
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void ExtraLateUpdate()
        {
            if (esPoste && alto != amount) AplicarAlto();
            if (lampara == null) return;
            if (lampara.held != null)
            {
                Sujetar(lampara, false);
                lampara = null;
                asa = null;
                return;
            }
            Vector3 top = transform.TransformPoint(new Vector3(0f, esPoste ? alto : 0f, 0f));
            lampara.transform.position += top - (asa != null ? asa.position : lampara.transform.position);
        }

        /// <summary>Sets the post to its height (its amount, in metres).</summary>
        public void AplicarAlto() => alto = amount;

        /// <summary>The lamp's handle: its child named "handle", else the lamp itself.</summary>
        public static Transform Asa(ShipItem lamp) => lamp.transform.Find("handle") ?? lamp.transform;

        public static void Sujetar(ShipItem item, bool sujetar) => Plugin.Hold(item, sujetar);
    }

    /// <summary>An ornament; a treasure is one until somebody picks it up.</summary>
    public class AdornoItem : ShipItem
    {
        /// <summary>Called with a treasure as it is found.</summary>
        public static Delegate alCoger;

        public bool esTesoro;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void ExtraLateUpdate()
        {
            if (!esTesoro || held == null) return;
            esTesoro = false;
            alCoger?.DynamicInvoke(this);
        }
    }

    /// <summary>An incense burner: it smokes while lit.</summary>
    public class IncensoItem : ShipItem
    {
        public bool Encendido { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Alternar()
        {
            Encendido = !Encendido;
            ParticleSystem smoke = GetComponent<ParticleSystem>();
            if (smoke == null) return;
            if (Encendido) smoke.Play();
            else smoke.Stop(true, ParticleSystemStopBehavior.StopEmitting);
        }
    }

    /// <summary>The hammer that calls a storm.</summary>
    public class MjolnirItem : ShipItem
    {
        /// <summary>How far past its radius the storm stops, in metres.</summary>
        public static ConfigEntry<float> distancia;
        /// <summary>The cooldown, in minutes.</summary>
        public static ConfigEntry<float> espera;
        /// <summary>The time (Time.time) it can call again.</summary>
        public static float proximoUso;

        /// <summary>Calls the storm nearest the player upwind of it; false while cooling down or without a storm.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool LlamarTormenta()
        {
            Camera eye = Camera.main;
            if (Time.time < proximoUso || eye == null) return false;
            Vector3 at = eye.transform.position;
            WanderingStorm nearest = null;
            foreach (WanderingStorm storm in FindObjectsOfType<WanderingStorm>())
                if (nearest == null || Vector3.Distance(storm.transform.position, at) < Vector3.Distance(nearest.transform.position, at))
                    nearest = storm;
            if (nearest == null)
            {
                Trueno(eye.transform);
                return false;
            }
            Vector3 wind = Wind.currentWind;
            wind.y = 0f;
            Vector3 upwind = wind.sqrMagnitude > 0.01f ? wind.normalized : Vector3.forward;
            Vector3 to = at - upwind * (nearest.GetRadius() + Mathf.Max(0f, distancia.Value));
            to.y = nearest.transform.position.y;
            nearest.transform.position = to;
            nearest.active = true;
            Rayo(nearest, at);
            proximoUso = Time.time + espera.Value * 60f;
            return true;
        }

        /// <summary>Thunder rolls: a flash of the sky's particles at <paramref name="donde"/> (the player's when null).</summary>
        public static void Trueno(Transform donde)
        {
            Transform at = donde != null ? donde : Camera.main != null ? Camera.main.transform : null;
            ParticleSystem flash = at != null ? at.GetComponentInChildren<ParticleSystem>() : null;
            if (flash != null) flash.Emit(1);
        }

        /// <summary>Lightning from the storm's cloud, at <paramref name="donde"/>.</summary>
        public static void Rayo(WanderingStorm tormenta, Vector3 donde)
        {
            ParticleSystem cloud = tormenta.GetComponent<ParticleSystem>();
            if (cloud != null) cloud.Emit(1);
        }
    }
}
