// Stand-in for the game's needs (PlayerNeeds, in Assembly-CSharp): the player's food, water,
// sleep, vitamins and protein, each 0 to 100 (100 is sated or rested), and the food debt a
// starving body builds up and later pays from its food. LateUpdate drains them by the game
// minutes passed (Time.deltaTime times Sun.timescale, a game minute a second at timescale 1):
// nine timed lines, one passive drain each for food, food debt and water. The food-debt lines
// step by Sun.timescale times 0.5 each frame, not by time, as the game does; movement costs food
// and water in DrainEnergyFromMovement. The plug-in's needs patch rewrites exactly this shape.
using System.Runtime.CompilerServices;
using UnityEngine;

public class PlayerNeeds : MonoBehaviour
{
    private const float FoodPerMinute = 0.035f;
    private const float WaterPerMinute = 0.07f;
    private const float VitaminsPerMinute = 0.02f;
    private const float ProteinPerMinute = 0.02f;
    /// <summary>A debt is forgiven slowly on its own.</summary>
    private const float DebtFadePerMinute = 0.01f;
    private const float TirePerMinute = 0.07f;
    /// <summary>Asleep, a night of eight hours rests the player fully.</summary>
    private const float RestPerMinute = 0.21f;
    /// <summary>Starving or parched, the player tires faster still.</summary>
    private const float ExhaustionPerMinute = 0.07f;
    /// <summary>Each frame's food-debt step is Sun.timescale * 0.5 of this.</summary>
    private const float DebtPerFrame = 0.001f;
    /// <summary>What each metre moved in a frame costs in food and water, times the frame's time.</summary>
    private const float MovementCost = 0.02f;

    public static PlayerNeeds instance;

    public static float food = 100f;
    public static float water = 100f;
    public static float sleep = 50f;
    public static float vitamins = 100f;
    public static float protein = 100f;
    public static float foodDebt;

    private Vector3 _lastPosition;

    private void Awake()
    {
        instance = this;
        _lastPosition = transform.position;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void Update()
    {
        if (GameState.playing) DrainEnergyFromMovement();
        else _lastPosition = transform.position;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LateUpdate()
    {
        if (!GameState.playing) return;
        food -= FoodPerMinute * Time.deltaTime * Sun.timescale;
        water -= WaterPerMinute * Time.deltaTime * Sun.timescale;
        foodDebt -= DebtFadePerMinute * Time.deltaTime * Sun.timescale;
        vitamins -= VitaminsPerMinute * Time.deltaTime * Sun.timescale;
        protein -= ProteinPerMinute * Time.deltaTime * Sun.timescale;
        if (GameState.sleeping) sleep += RestPerMinute * Time.deltaTime * Sun.timescale;
        else sleep -= TirePerMinute * Time.deltaTime * Sun.timescale;
        if (food <= 0f) sleep -= ExhaustionPerMinute * Time.deltaTime * Sun.timescale;
        if (water <= 0f) sleep -= ExhaustionPerMinute * Time.deltaTime * Sun.timescale;

        if (food <= 0f)
        {
            foodDebt += Sun.timescale * 0.5f * DebtPerFrame;
        }
        else if (foodDebt > 0f)
        {
            // Food eaten pays the debt off first.
            float repay = Mathf.Min(Mathf.Min(food, foodDebt), Sun.timescale * 0.5f * DebtPerFrame);
            food -= repay;
            foodDebt -= repay;
        }

        food = Mathf.Clamp(food, 0f, 100f);
        water = Mathf.Clamp(water, 0f, 100f);
        sleep = Mathf.Clamp(sleep, 0f, 100f);
        vitamins = Mathf.Clamp(vitamins, 0f, 100f);
        protein = Mathf.Clamp(protein, 0f, 100f);
        foodDebt = Mathf.Max(foodDebt, 0f);
    }

    /// <summary>The player's movement this frame costs food and water.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DrainEnergyFromMovement()
    {
        Vector3 position = transform.position;
        float effort = (position - _lastPosition).magnitude * MovementCost;
        _lastPosition = position;
        food = Mathf.Max(food - effort * Time.deltaTime, 0f);
        water = Mathf.Max(water - effort * Time.deltaTime, 0f);
    }
}
