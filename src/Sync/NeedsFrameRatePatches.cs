/*
 * Changes how hunger, thirst and food debt drain during co-op. Drains are cut to ConsumptionScale,
 * and when the config option is on and time is not frozen they are rescaled against a 60 fps
 * reference. LateUpdate gets a prefix that skips the tick while world gameplay is paused, and a
 * transpiler that rewrites its IL. DrainEnergyFromMovement gets a prefix that saves the three
 * needs and a postfix that rescales what the original method changed. Outside co-op, FoodDebtStep
 * and ScaleDrain return the game's own values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using HarmonyLib;
using SailwindCoop.Runtime;
using UnityEngine;

namespace SailwindCoop.Sync
{
    internal static class NeedsFrameRatePatches
    {
        private const float ReferenceFps = 60f;
        internal const float ConsumptionScale = 0.7f;

        private static bool InCoop => CoopBehaviour.Instance?.PlayingCoop == true;
        private static bool NormalizeFrameRate =>
            Plugin.Cfg.NeedsFrameRateFix.Value && Time.timeScale > 0f;

        internal static void Apply(Harmony harmony)
        {
            var hooks = new PatchHookCatalog();
            hooks.Install(typeof(PlayerNeeds), nameof(PlayerNeeds.LateUpdate), Type.EmptyTypes,
                target => harmony.Patch(target,
                    prefix: new HarmonyMethod(typeof(NeedsFrameRatePatches), nameof(NeedsTickAllowed)),
                    transpiler: new HarmonyMethod(typeof(NeedsFrameRatePatches), nameof(PatchNeedsDrain))));
            hooks.Install(typeof(PlayerNeeds), nameof(PlayerNeeds.DrainEnergyFromMovement), Type.EmptyTypes,
                target => harmony.Patch(target,
                    prefix: new HarmonyMethod(typeof(NeedsFrameRatePatches), nameof(BeforeMovement)),
                    postfix: new HarmonyMethod(typeof(NeedsFrameRatePatches), nameof(AfterMovement))));
            PatchHealth.Report("Needs FPS", hooks);
        }

        private static bool NeedsTickAllowed() => CoopBehaviour.Instance?.WorldGameplayPaused != true;

        private static float FoodDebtStep()
        {
            if (!InCoop)
                return .5f;
            // When SleepSync reports HoldsBed and NeedsDeltaTime is zero or less, food debt does
            // not grow.
            if (SleepSync.Instance?.HoldsBed == true && SleepSync.NeedsDeltaTime() <= 0f)
                return 0f;
            const float limiter = .35f;
            if (!NormalizeFrameRate)
                return limiter;
            // Example: at 30 fps unscaledDeltaTime is about 0.033, and times 60 that gives 2, so
            // the step is 0.7. A 60 fps frame gives 0.35, and the clamp caps the step at 3.5.
            return limiter * Mathf.Clamp(Time.unscaledDeltaTime * ReferenceFps, 0f, 10f);
        }

        private static float ScaleDrain(float amount) => InCoop ? amount * ConsumptionScale : amount;

        private static IEnumerable<CodeInstruction> PatchNeedsDrain(IEnumerable<CodeInstruction> instructions)
        {
            var code = instructions.ToList();
            var timescale = AccessTools.Field(typeof(Sun), nameof(Sun.timescale));
            var deltaTime = AccessTools.PropertyGetter(typeof(Time), nameof(Time.deltaTime));
            var timedSeconds = AccessTools.Method(typeof(SleepSync), nameof(SleepSync.NeedsDeltaTime));
            // Matches each Time.deltaTime call whose result meets Sun.timescale either directly or
            // after one multiply, and redirects it to SleepSync.NeedsDeltaTime. Any count other
            // than nine throws, so a changed game method is not left half rewritten.
            var timedMatches = Enumerable.Range(0, code.Count - 4)
                .Where(i => code[i].Calls(deltaTime) && (code[i + 2].LoadsField(timescale) ||
                    code[i + 2].opcode == OpCodes.Mul && code[i + 4].LoadsField(timescale))).ToArray();
            if (timedMatches.Length != 9)
                throw new InvalidOperationException("Expected nine timed needs calculations, found " + timedMatches.Length);
            foreach (var match in timedMatches)
                code[match].operand = timedSeconds;

            var matches = new List<int>();
            // Finds the literal 0.5 that is multiplied after timescale in the food-debt updates.
            // FoodDebtStep replaces it below.
            for (var i = 1; i < code.Count - 1; i++)
            {
                if (!code[i - 1].LoadsField(timescale) || code[i].opcode != OpCodes.Ldc_R4)
                    continue;
                if (!(code[i].operand is float f) || f != .5f || code[i + 1].opcode != OpCodes.Mul)
                    continue;
                matches.Add(i);
            }
            if (matches.Count != 2)
                throw new InvalidOperationException("Expected two food-debt multiplications, found " + matches.Count);

            var sinks = new List<int>(3);
            foreach (var name in new[] { nameof(PlayerNeeds.food), nameof(PlayerNeeds.foodDebt), nameof(PlayerNeeds.water) })
            {
                var target = AccessTools.Field(typeof(PlayerNeeds), name);
                // The passive drain for each field is a product subtracted just before the store.
                // Subtractions whose product ends with a matched 0.5 constant are excluded.
                var store = Enumerable.Range(2, code.Count - 3)
                    .Where(i => code[i].opcode == OpCodes.Sub && code[i - 1].opcode == OpCodes.Mul &&
                        !matches.Contains(i - 2) && code[i + 1].StoresField(target)).ToArray();
                if (store.Length != 1)
                    throw new InvalidOperationException("Expected one passive drain for " + name + ", found " + store.Length);
                sinks.Add(store[0]);
            }

            var foodDebtStep = AccessTools.Method(typeof(NeedsFrameRatePatches), nameof(FoodDebtStep));
            foreach (var match in matches)
            {
                // A parameterless static call that returns a float leaves the stack shape the same
                // as the constant it replaces.
                code[match].opcode = OpCodes.Call;
                code[match].operand = foodDebtStep;
            }
            var scale = AccessTools.Method(typeof(NeedsFrameRatePatches), nameof(ScaleDrain));
            // ScaleDrain takes the product and pushes the scaled amount, and the inserted Sub then
            // restores the subtraction. Going from the highest index down keeps the saved indexes
            // valid while instructions are inserted.
            foreach (var sink in sinks.OrderByDescending(i => i))
            {
                code[sink].opcode = OpCodes.Call;
                code[sink].operand = scale;
                code.Insert(sink + 1, new CodeInstruction(OpCodes.Sub));
            }
            return code;
        }

        private static bool BeforeMovement(out Vector3? __state)
        {
            var allowed = NeedsTickAllowed();
            // x, y and z hold food, foodDebt and water. A null state tells the postfix that the
            // original method was skipped.
            __state = allowed ? new Vector3(PlayerNeeds.food, PlayerNeeds.foodDebt, PlayerNeeds.water) : (Vector3?)null;
            return allowed;
        }

        private static void AfterMovement(Vector3? __state)
        {
            try
            {
                if (!InCoop || !__state.HasValue)
                    return;
                var before = __state.Value;
                var scale = ConsumptionScale;
                if (NormalizeFrameRate && Time.deltaTime > 0f)
                    scale *= Mathf.Clamp(1f / (Time.deltaTime * ReferenceFps), .1f, 10f);
                // Only the change made by the original method is scaled, so at the base scale a
                // drop of 1 becomes 0.7.
                PlayerNeeds.food = before.x + (PlayerNeeds.food - before.x) * scale;
                PlayerNeeds.foodDebt = before.y + (PlayerNeeds.foodDebt - before.y) * scale;
                PlayerNeeds.water = before.z + (PlayerNeeds.water - before.z) * scale;
            }
            catch (Exception error) { PatchGuard.Fail(Report, error); }
        }

        private static void Report(Exception error) =>
            Plugin.Logger.LogWarning("[Needs FPS] " + error.Message);
    }
}
