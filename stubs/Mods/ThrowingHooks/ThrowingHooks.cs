// Stand-in for the Throwing Hooks mod (a BepInEx plug-in): a grappling hook on a rope. The player
// throws the hook at an item (Lanzar); a hook that may take it (Valido) latches it, frees its body to
// the physics and pays out the rope to it. While it is latched (fase Clavada) the rope reels in,
// and each physics step a taut rope pulls the item toward the player's hand (Mano) with a spring
// force (Rigidez per metre of slack, at most TiroMax, less Freno times the item's speed along the
// rope). A fish caught on the hook (EngancharPez) becomes the player's and hangs on the rope.
using System.Runtime.CompilerServices;
using BepInEx;
using UnityEngine;

namespace GarfioMod
{
    /// <summary>Where the hook is: with the player, or latched in an item.</summary>
    public enum Fase
    {
        Libre,
        Clavada,
    }

    [BepInPlugin("examplemaker.grapplinghook", "Throwing Hooks", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>The rope's pull per metre of slack, in m/s², up to TiroMax; Freno damps it by the item's speed along the rope.</summary>
        public const float Rigidez = 8f;
        public const float TiroMax = 20f;
        public const float Freno = 2f;
        /// <summary>How fast the rope reels in, in m/s, and how short it gets, in metres.</summary>
        private const float Recogida = 1.5f;
        private const float LargoMin = 0.5f;

        public static Plugin Instancia;

        public Fase fase;

        /// <summary>The item the hook is latched in, or null.</summary>
        public ShipItem objetivo;

        /// <summary>The rope paid out, in metres.</summary>
        public float largo;

        private void Awake()
        {
            Instancia = this;
        }

        /// <summary>The hand that holds the rope: before and below the player's eyes.</summary>
        public static Vector3 Mano(Transform camara) => camara.position + camara.forward * 0.4f - camara.up * 0.3f;

        /// <summary>Why the hook cannot take the item, or null when it can.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public string Valido(ShipItem item)
        {
            if (item == null) return "sin objetivo";
            if (item.held != null) return "en la mano";
            if (item.nailed) return "esta fijo";
            ItemRigidbody rigid = item.GetItemRigidbody();
            if (rigid == null || rigid.GetBody() == null) return "sin cuerpo";
            return null;
        }

        /// <summary>The player throws the hook at the item: it latches it when it may, else the hook comes back.</summary>
        public void Lanzar(ShipItem item)
        {
            string motivo = Valido(item);
            if (motivo != null)
            {
                Logger.LogInfo("The hook does not hold: " + motivo);
                return;
            }
            Enganchar(item);
        }

        /// <summary>A fish caught on the hook: it is the player's catch, hanging on the rope.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void EngancharPez(ShipItem pez)
        {
            pez.sold = true;
            Enganchar(pez);
        }

        /// <summary>Lets go of what the hook holds.</summary>
        public void Soltar(string motivo)
        {
            if (fase == Fase.Clavada) Logger.LogInfo("The hook lets go: " + motivo);
            fase = Fase.Libre;
            objetivo = null;
            largo = 0f;
        }

        private void Enganchar(ShipItem item)
        {
            Camera camara = Camera.main;
            if (camara == null) return;
            Rigidbody cuerpo = item.GetItemRigidbody().GetBody();
            cuerpo.isKinematic = false;
            objetivo = item;
            largo = Vector3.Distance(Mano(camara.transform), cuerpo.position);
            fase = Fase.Clavada;
            Logger.LogInfo("The hook holds " + item.name);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void FixedUpdate()
        {
            if (fase != Fase.Clavada) return;
            if (objetivo == null || objetivo.held != null)
            {
                Soltar(objetivo == null ? "the item is gone" : "the item was taken");
                return;
            }
            Camera camara = Camera.main;
            if (camara == null) return;
            largo = Mathf.Max(LargoMin, largo - Recogida * Time.fixedDeltaTime);
            Rigidbody cuerpo = objetivo.GetItemRigidbody().GetBody();
            Vector3 tiro = Mano(camara.transform) - cuerpo.position;
            float distancia = tiro.magnitude;
            float flojo = distancia - largo;
            if (flojo <= 0f || distancia <= 0f) return;
            Vector3 direccion = tiro / distancia;
            float fuerza = Mathf.Min(flojo * Rigidez, TiroMax) - Vector3.Dot(cuerpo.velocity, direccion) * Freno;
            if (fuerza > 0f) cuerpo.AddForce(direccion * fuerza, ForceMode.Acceleration);
        }
    }
}
