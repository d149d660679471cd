using System;
using System.Globalization;

namespace SailwindCoop.Net
{
    // Derives a lowercase 16-hex-char voice key from the player's identity
    // string, or, when there is none, an identifier from the session NetId.
    // FNV-1a over UTF-8 bytes. Not cryptography.
    internal static class VoiceKeyUtil
    {
        public static string Derive(string playerGuid, uint fallbackNetId)
        {
            // Null and whitespace-only values count as missing; trimming keeps surrounding spaces
            // from changing the key.
            string seed = (playerGuid ?? "").Trim();
            if (seed.Length == 0)
                return "netid-" + fallbackNetId.ToString(CultureInfo.InvariantCulture);
            ulong h = 14695981039346656037UL; // FNV-1a offset basis
            // Changing the prefix changes every derived key.
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes("sailwind-voice-v1:" + seed);
            for (int i = 0; i < bytes.Length; ++i)
            {
                h ^= bytes[i];
                // ulong multiplication wraps modulo 2^64, as FNV-1a expects.
                h *= 1099511628211UL; // FNV-1a prime
            }
            // Zero-padded to 16 digits: 0xab gives "00000000000000ab".
            return h.ToString("x16", CultureInfo.InvariantCulture);
        }
    }
}
