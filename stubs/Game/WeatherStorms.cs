// Stand-in for the game's storms (Assembly-CSharp): WeatherStorms keeps the world's wandering
// storms in one array (mods add theirs after the game's); a load makes it with the game's three
// storms, "storm 1" to "storm 3", out at sea. A WanderingStorm drifts on its own heading while it
// is active (raging).
using UnityEngine;

public class WeatherStorms : MonoBehaviour
{
    public static WeatherStorms instance;

    public WanderingStorm[] storms = new WanderingStorm[0];

    private void Awake()
    {
        instance = this;
        storms = new[]
        {
            NewStorm("storm 1", new Vector3(1500f, 0f, 2500f), new Vector3(2f, 0f, 1f)),
            NewStorm("storm 2", new Vector3(-3000f, 0f, 1000f), new Vector3(1f, 0f, -2f)),
            NewStorm("storm 3", new Vector3(500f, 0f, -4000f), new Vector3(-2f, 0f, 2f)),
        };
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private WanderingStorm NewStorm(string name, Vector3 position, Vector3 velocity)
    {
        var storm = new GameObject(name);
        storm.transform.SetParent(transform, false);
        storm.transform.position = position;
        WanderingStorm wandering = storm.AddComponent<WanderingStorm>();
        wandering.velocity = velocity;
        return wandering;
    }
}

public class WanderingStorm : MonoBehaviour
{
    /// <summary>The storm rages: it moves, and its rain and wind are felt.</summary>
    public bool active = true;

    /// <summary>Its drift, in m/s.</summary>
    public Vector3 velocity;

    /// <summary>How far its rain and wind reach from its centre, in metres.</summary>
    public float radius = 800f;

    public float GetRadius() => radius;

    private void Update()
    {
        if (active && GameState.playing) transform.position += velocity * Time.deltaTime;
    }
}
