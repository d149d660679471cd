/*
 * Decides whether an item value has moved far enough from the last sent value to send it again.
 * Each check fires when the gap reaches its step or the value crosses or lands on one of its
 * marks, with Crossed as the shared helper.
 */
using System;

namespace SailwindCoop.Sync
{
    // estas regras precisam ser iguais dos dois lados
    internal static class ItemAgeing
    {
        internal const float Step = 0.01f;
        internal const float RottenStep = 0.002f;
        internal const float Rotten = 0.9f;
        internal const float SpoiledStep = 0.1f; // raw soup que passa de 100%
        internal const float HeatStep = 0.02f;
        internal const float FuelStep = 2f;

        /// <summary>
        /// Testing both &gt; and &gt;= means landing exactly on the mark counts as a crossing. For
        /// example, with a=0.69, b=0.7 and mark=0.7, the &gt; test shows no change but the &gt;=
        /// test does.
        /// </summary>
        internal static bool Crossed(float a, float b, float mark)
        {
            return a > mark != b > mark || (a >= mark) != (b >= mark);
        }

        internal static bool Dried(float sent, float now)
        {
            return Math.Abs(now - sent) >= Step
                || Crossed(sent, now, 0f)
                || Crossed(sent, now, 0.7f)
                || Crossed(sent, now, 0.99f)
                || Crossed(sent, now, 1f);
        }

        /// <summary>
        /// The step tightens from 0.01 to 0.002 once either value passes 0.9 and loosens to 0.1
        /// above 1. For example, 0.92 to 0.921 is a gap of 0.001, below 0.002, so nothing is sent.
        /// </summary>
        internal static bool Spoiled(float sent, float now)
        {
            // raw soup os limites passam de 1
            float limit = Math.Max(sent, now) > 1f
                ? SpoiledStep
                : Math.Max(sent, now) > Rotten ? RottenStep : Step;
            return Math.Abs(now - sent) >= limit
                || Crossed(sent, now, 0.2f)
                || Crossed(sent, now, Rotten)
                || Crossed(sent, now, 1f);
        }

        internal static bool Heat(float sent, float now)
        {
            return Math.Abs(now - sent) >= HeatStep
                || Crossed(sent, now, 0f)
                || Crossed(sent, now, 0.5f)
                || Crossed(sent, now, 1f)
                || Crossed(sent, now, 2f);
        }

        // sopa crua e cozida muda proporcional a energy
        internal static bool SoupSpoiled(float sent, float now, float energy)
        {
            // If energy is zero, negative or NaN it can't scale the values, so any change at all
            // is sent. Otherwise, with energy 2, a move from 1.0 to 1.01 becomes 0.5 to 0.505,
            // which is too small to send.
            if (!(energy > 0f))
            {
                return !sent.Equals(now);
            }
            return Spoiled(sent / energy, now / energy);
        }

        internal static bool Fuel(float sent, float now)
        {
            return Math.Abs(now - sent) >= FuelStep || Crossed(sent, now, 0f);
        }

        // toco aceso vai pelo fuel, lanterna pela %
        internal static bool Health(float sent, float now, bool burningLog, float lampFull)
        {
            // The burning log check runs first, so it wins even when lampFull is also set.
            if (burningLog)
            {
                return Fuel(sent, now);
            }
            if (lampFull > 0f)
            {
                return Lamp(sent, now, lampFull);
            }
            return !sent.Equals(now);
        }

        // lanterna so muda quando a % arredondada muda
        internal static bool Lamp(float sent, float now, float full)
        {
            if (!(full > 0f))
            {
                return !sent.Equals(now);
            }
            // Math.Round sends halves to the even number. With full=10, 4.04 and 3.96 both round
            // to 40%, so nothing is sent unless zero is crossed.
            return Math.Round((double)(sent / full * 100f)) != Math.Round((double)(now / full * 100f))
                || Crossed(sent, now, 0f);
        }
    }
}
