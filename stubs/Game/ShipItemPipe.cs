// Stand-in for the game's pipe (Assembly-CSharp): an item the player smokes by holding the use
// button (the game's Activate input) with it in hand. The first draw lights the bowl with a match
// (its spark); while the player draws, the draw sounds and smoke rises from the bowl; letting go
// breathes the smoke out (PipeExhaleEffect), the harder the longer the draw.
using UnityEngine;

public class ShipItemPipe : ShipItem
{
    /// <summary>The smoke rising from the bowl, a particle system at the bowl; null on a pipe without one.</summary>
    private ParticleSystem smokeParticles;

    /// <summary>The draw on the pipe, playing while the player inhales.</summary>
    private AudioSource inhaleAudio;

    /// <summary>The spark of a match lighting the bowl.</summary>
    private AudioSource sparkAudio;

    private bool lit;

    /// <summary>How long the draw under way has gone on, in seconds.</summary>
    private float drawSeconds;

    private void Start()
    {
        inhaleAudio = Sound("pipe draw", 1f, true);
        sparkAudio = Sound("pipe spark", 0.3f, false);
        var bowl = new GameObject("pipe smoke", typeof(ParticleSystem));
        bowl.transform.SetParent(transform, false);
        smokeParticles = bowl.GetComponent<ParticleSystem>();
    }

    private AudioSource Sound(string clip, float seconds, bool loop)
    {
        AudioSource source = gameObject.AddComponent<AudioSource>();
        source.playOnAwake = false;
        source.loop = loop;
        source.clip = AudioClip.Create(clip, (int)(44100 * seconds), 1, 44100, false);
        return source;
    }

    public override void ExtraLateUpdate()
    {
        if (inhaleAudio == null) return;
        if (held != null && GameInput.GetKey(InputName.Activate))
        {
            if (!lit)
            {
                lit = true;
                sparkAudio.Play();
                smokeParticles.Play();
            }
            if (!inhaleAudio.isPlaying) inhaleAudio.Play();
            drawSeconds += Time.deltaTime;
        }
        else if (inhaleAudio.isPlaying)
        {
            inhaleAudio.Stop();
            if (PipeExhaleEffect.instance != null) PipeExhaleEffect.instance.Exhale(drawSeconds);
            drawSeconds = 0f;
        }
    }
}
