using System;
using System.Globalization;

namespace SailwindCoop.Avatar
{
    /// <summary>
    /// A 24-bit color. The zero value (<c>default(Rgb24)</c>) is the "no color" sentinel,
    /// told apart from a real black by <see cref="IsSet"/>.
    /// </summary>
    public readonly struct Rgb24 : IEquatable<Rgb24>
    {
        public readonly byte R;
        public readonly byte G;
        public readonly byte B;
        /// <summary>True for any constructed color. False for <c>default(Rgb24)</c>.</summary>
        public readonly bool IsSet;

        public Rgb24(byte r, byte g, byte b)
        {
            R = r;
            G = g;
            B = b;
            IsSet = true;
        }

        public float Rf => R / 255f;
        public float Gf => G / 255f;
        public float Bf => B / 255f;

        /// <summary>
        /// Inputs are 0..1 channels. For example, 0.5 maps to 127.5, which rounds to 128.
        /// </summary>
        public static Rgb24 FromFloats(float r, float g, float b)
            => new Rgb24(ClampByte(r * 255f), ClampByte(g * 255f), ClampByte(b * 255f));

        /// <summary>Upper-case hex with no leading <c>#</c>, e.g. <c>"3A6CB0"</c>. Stable on every culture.</summary>
        public string ToHex()
            => R.ToString("X2", CultureInfo.InvariantCulture) +
               G.ToString("X2", CultureInfo.InvariantCulture) +
               B.ToString("X2", CultureInfo.InvariantCulture);

        /// <summary>Parses a 6-char hex string (case-insensitive, optional leading <c>#</c>). Returns false on any malformed input.</summary>
        public static bool TryParseHex(string s, out Rgb24 color)
        {
            // On any failure the out value is the unset sentinel, not black.
            color = default(Rgb24);
            if (string.IsNullOrWhiteSpace(s)) return false;
            string t = s.Trim();
            if (t.StartsWith("#", StringComparison.Ordinal)) t = t.Substring(1);
            // The exact-length check rejects shorthand like "FFF" and keeps the parsed value
            // within 0xFFFFFF, so it always fits an int.
            if (t.Length != 6) return false;
            if (!int.TryParse(t, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int v)) return false;
            // For example, "3A6CB0" gives v = 0x3A6CB0, so R = 58, G = 108 and B = 176.
            color = new Rgb24((byte)((v >> 16) & 0xFF), (byte)((v >> 8) & 0xFF), (byte)(v & 0xFF));
            return true;
        }

        /// <summary>Channel-wise linear interpolation between two colors. <paramref name="t"/> is clamped to <c>[0, 1]</c>.</summary>
        public static Rgb24 Lerp(Rgb24 a, Rgb24 b, float t)
        {
            // An out-of-range t returns an endpoint unchanged, so an unset endpoint stays unset
            // here.
            if (t <= 0f) return a;
            if (t >= 1f) return b;
            // For example, R from 0 to 200 at t = 0.25 gives 50.
            return new Rgb24(
                ClampByte(a.R + (b.R - a.R) * t),
                ClampByte(a.G + (b.G - a.G) * t),
                ClampByte(a.B + (b.B - a.B) * t));
        }

        /// <summary>
        /// The result is always set, even when this color is not. For example, R = 200 scaled by
        /// 1.5 saturates at 255.
        /// </summary>
        public Rgb24 ScaleClamp(float factor)
            => new Rgb24(ClampByte(R * factor), ClampByte(G * factor), ClampByte(B * factor));

        /// <summary>Squared Euclidean distance in [0, 1] space.</summary>
        public float DistanceSq(Rgb24 other)
        {
            // The result lies in [0, 3]. Black to white gives 3.
            float dr = Rf - other.Rf;
            float dg = Gf - other.Gf;
            float db = Bf - other.Bf;
            return dr * dr + dg * dg + db * db;
        }

        /// <summary>
        /// IsSet takes part in equality, so default(Rgb24) never equals new Rgb24(0, 0, 0).
        /// </summary>
        public bool Equals(Rgb24 other) => IsSet == other.IsSet && R == other.R && G == other.G && B == other.B;
        public override bool Equals(object obj) => obj is Rgb24 c && Equals(c);
        /// <summary>
        /// The 0x1000000 bit keeps a set black (0,0,0) from hashing to 0 like the unset default,
        /// matching Equals, which treats the two as different.
        /// </summary>
        public override int GetHashCode() => IsSet ? ((R << 16) | (G << 8) | B | 0x1000000) : 0;

        private static byte ClampByte(float v)
        {
            // Clamping before the cast makes out-of-range values saturate instead of wrapping.
            if (v <= 0f) return 0;
            if (v >= 255f) return 255;
            // Math.Round rounds halves to even, so 127.5 gives 128 and 126.5 gives 126.
            return (byte)Math.Round(v);
        }
    }

    public readonly struct NpcColorOption
    {
        public readonly string Name;
        public readonly Rgb24 Color;

        public NpcColorOption(string name, float r, float g, float b)
        {
            Name = name;
            Color = Rgb24.FromFloats(r, g, b);
        }
    }

    public sealed class NpcPartSlot
    {
        public readonly int Index;
        /// <summary>Persistence key, e.g. "hair".</summary>
        public readonly string Key;
        /// <summary>Player-facing label, e.g. "Hair".</summary>
        public readonly string Label;
        public readonly string MaleGroup;
        public readonly string FemaleGroup;
        public readonly string AllGenderGroup;
        public readonly string MalePairGroup;
        public readonly string FemalePairGroup;
        public readonly string AllGenderPairGroup;
        public readonly bool AllowsNone;
        public readonly bool MatchesTorso;
        public readonly bool Paintable;

        public NpcPartSlot(
            int index,
            string key,
            string label,
            string maleGroup = null,
            string femaleGroup = null,
            string allGenderGroup = null,
            string malePairGroup = null,
            string femalePairGroup = null,
            string allGenderPairGroup = null,
            bool allowsNone = false,
            bool matchesTorso = false,
            bool paintable = false)
        {
            Index = index;
            Key = key;
            Label = label;
            MaleGroup = maleGroup;
            FemaleGroup = femaleGroup;
            AllGenderGroup = allGenderGroup;
            MalePairGroup = malePairGroup;
            FemalePairGroup = femalePairGroup;
            AllGenderPairGroup = allGenderPairGroup;
            AllowsNone = allowsNone;
            MatchesTorso = matchesTorso;
            Paintable = paintable;
        }

        /// <summary>Picks the gender-specific group name on demand: AllGender wins if present, otherwise Male/Female by flag.</summary>
        public string GroupName(bool isFemale) => AllGenderGroup ?? (isFemale ? FemaleGroup : MaleGroup);
        /// <summary>
        /// This uses the same precedence as GroupName: the all-gender pair group wins when it is
        /// non-null.
        /// </summary>
        public string PairGroupName(bool isFemale) => AllGenderPairGroup ?? (isFemale ? FemalePairGroup : MalePairGroup);
    }

    /// <summary>
    /// Describes one user-pickable color and the shader props it drives. <see cref="Expand"/> calls
    /// <c>put(prop, color)</c> for every final prop value, given the chosen color and the resolved skin swatch.
    /// </summary>
    public sealed class NpcColorSlot
    {
        public readonly int Index;
        public readonly string Key;
        public readonly string Label;
        /// <summary>Prefab property names this color drives.</summary>
        public readonly string[] Props;
        public readonly NpcColorOption[] Palette;
        public readonly bool PerPart;

        /// <summary>
        /// The arguments are the chosen color, the skin swatch and the put callback, in that order.
        /// </summary>
        private readonly Action<Rgb24, Rgb24, Action<string, Rgb24>> _expand;

        public NpcColorSlot(int index, string key, string label, string[] props, NpcColorOption[] palette, bool perPart,
                            Action<Rgb24, Rgb24, Action<string, Rgb24>> expand)
        {
            Index = index;
            Key = key;
            Label = label;
            Props = props;
            Palette = palette;
            PerPart = perPart;
            _expand = expand;
        }

        /// <summary>Writes every final prop value for this slot to <paramref name="put"/>, from <paramref name="chosen"/> and the resolved <paramref name="skin"/> swatch.</summary>
        public void Expand(Rgb24 chosen, Rgb24 skin, Action<string, Rgb24> put) => _expand(chosen, skin, put);
    }
}
