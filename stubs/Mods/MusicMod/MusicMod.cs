// Stand-in for the MusicMod plug-in (a BepInEx plug-in, assembly LaudMod): instruments to play on
// deck. Its lute takes the lantern's slot (2) of the game's prefab directory and its flute the
// bread's (4), so a new world has them on the boat. Held, the lute plays the note of each note key
// pressed (the Alpha1..Alpha8 keys, in the plug-in's settings) through Golpe, a one-shot of the
// note's clip on the lute's own audio source. A flute (FlautaItem) instead reads its keys each frame
// in LeerTeclas and sounds the held note for as long as its key is down.
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace LaudMod
{
    [BepInPlugin("com.vikingdmike.musicmod", "MusicMod", "1.0.0")]
    public class MusicModPlugin : BaseUnityPlugin
    {
        internal static Instrumento Teclado;

        private void Awake()
        {
            var teclas = new ConfigEntry<KeyCode>[8];
            for (int i = 0; i < teclas.Length; i++)
                teclas[i] = Config.Bind("Keys", "Note" + (i + 1), KeyCode.Alpha1 + i, "The key that plays note " + (i + 1) + ".");
            Teclado = new Instrumento { Teclas = teclas };
            PlaceLute();
        }

        // The title scene (and so the directory) is built again after a world is left.
        private void Update() => PlaceLute();

        private static void PlaceLute()
        {
            PrefabsDirectory directory = PrefabsDirectory.instance;
            if (directory == null || directory.shipItems[2] is InstrumentoItem) return;
            Place<InstrumentoItem>(directory, 2, "lute");
            Place<FlautaItem>(directory, 4, "flute");
        }

        /// <summary>The mod's instrument in the directory's slot, in place of the game's item.</summary>
        private static void Place<T>(PrefabsDirectory directory, int slot, string name) where T : InstrumentoItem
        {
            directory.Replace<T>(slot, name).gameObject.AddComponent<AudioSource>().playOnAwake = false;
        }
    }

    /// <summary>An instrument's settings: the keys of its notes.</summary>
    public class Instrumento
    {
        public ConfigEntry<KeyCode>[] Teclas;
    }

    /// <summary>An instrument the player holds and plays.</summary>
    public class InstrumentoItem : ShipItem
    {
        /// <summary>A note is sounding.</summary>
        public bool tocando;

        public Instrumento Datos => MusicModPlugin.Teclado;

        private void Update()
        {
            if (held == null) return;
            for (int i = 0; i < Datos.Teclas.Length; i++)
                if (Input.GetKeyDown(Datos.Teclas[i].Value)) Golpe(i);
        }

        /// <summary>Strikes the note <paramref name="nota"/>.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Golpe(int nota)
        {
            tocando = true;
            GetComponent<AudioSource>().PlayOneShot(Note(name, nota), 1f);
        }

        internal static AudioClip Note(string instrument, int nota) =>
            AudioClip.Create(instrument + " note " + (nota + 1), 88200, 1, 44100, false);
    }

    /// <summary>A flute: its note sounds while its key is held.</summary>
    public class FlautaItem : InstrumentoItem
    {
        /// <summary>The note sounding, or -1.</summary>
        public int notaActual = -1;

        private void Update() => LeerTeclas(held != null);

        /// <summary>Reads the note keys while <paramref name="activo"/>; a key pressed this frame wins over one held.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LeerTeclas(bool activo)
        {
            int nota = -1;
            for (int i = 0; activo && i < Datos.Teclas.Length; i++)
                if (Input.GetKeyDown(Datos.Teclas[i].Value) || (nota < 0 && Input.GetKey(Datos.Teclas[i].Value))) nota = i;
            if (nota == notaActual) return;
            notaActual = nota;
            tocando = nota >= 0;
            AudioSource sound = GetComponent<AudioSource>();
            if (!tocando)
            {
                sound.Stop();
                return;
            }
            sound.clip = Note(name, nota);
            sound.loop = true;
            sound.Play();
        }
    }
}
