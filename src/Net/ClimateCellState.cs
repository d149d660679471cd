using UnityEngine;

namespace SailwindCoop.Net
{
    /// <summary>
    /// One Climate weather cell as ClimateStateMsg carries it: seven floats then two ints, 36
    /// bytes. Origin and Velocity are on the map plane.
    /// </summary>
    public struct ClimateCellState
    {
        public Vector2 Origin, Velocity;
        public float Radius, Intensity, MoistureDelta;
        public int SpawnDay, LifespanDays;
    }
}
