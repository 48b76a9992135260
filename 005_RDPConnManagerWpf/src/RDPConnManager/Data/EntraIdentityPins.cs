using System.Security.Cryptography;
using RDPConnManager.Models;

namespace RDPConnManager.Data
{
    /// <summary>Which tenant account a user record is pinned to.</summary>
    public enum IdentityPinState
    {
        /// <summary>No identity asserted for the user (password-only).</summary>
        Missing,
        /// <summary>No pin yet — first use and migration are trust-on-first-use.</summary>
        FirstUse,
        /// <summary>Asserted identity matches the pin.</summary>
        Match,
        /// <summary>Asserted identity differs from the pin — fail closed.</summary>
        Mismatch,
    }

    /// <summary>Trust-on-first-use pin store inside the config's EntraIdentityKeys map.</summary>
    public static class EntraIdentityPins
    {
        /// <summary>Pinned identity key for a user, or null when none.</summary>
        public static string? Pinned(AppConfig config, string profileKey)
        {
            // An empty stored string counts as no pin, so a blank entry reopens trust-on-first-use
            // for that profile.
            if (config.EntraIdentityKeys.TryGetValue(profileKey, out var raw) && !string.IsNullOrEmpty(raw))
            {
                return raw;
            }

            return null;
        }

        /// <summary>Classifies an asserted identity against the stored pin.</summary>
        public static IdentityPinState Check(AppConfig config, string profileKey, string? identityKey)
        {
            // A blank identity is checked before the pin, so a password-only login reports Missing
            // even when a pin exists.
            if (string.IsNullOrWhiteSpace(identityKey))
            {
                return IdentityPinState.Missing;
            }

            var pinned = Pinned(config, profileKey);
            if (pinned is not null)
            {
                // Ordinal string comparison; keys differing only in case or padding count as a
                // mismatch.
                return pinned == identityKey ? IdentityPinState.Match : IdentityPinState.Mismatch;
            }

            return IdentityPinState.FirstUse;
        }

        /// <summary>Pins only when none exists — a commit never overwrites a pin; returns whether it pinned.</summary>
        public static bool PinIfFirst(AppConfig config, string profileKey, string? identityKey)
        {
            // Refuses blank identities and any existing pin; only Replace can change a stored pin.
            if (string.IsNullOrWhiteSpace(identityKey) || Pinned(config, profileKey) is not null)
            {
                return false;
            }

            config.EntraIdentityKeys[profileKey] = identityKey;
            return true;
        }

        /// <summary>Unconditionally re-pins — only after an explicit re-link / takeover consent.</summary>
        public static void Replace(AppConfig config, string profileKey, string? identityKey)
        {
            // Writes a null or blank key as given, which Pinned then reads as no pin.
            config.EntraIdentityKeys[profileKey] = identityKey;
        }

        /// <summary>Short fingerprint of an identity key for dialog display;
        /// never the raw key. Undecodable input yields a fixed placeholder.</summary>
        public static string Fingerprint(string? identityKey)
        {
            if (string.IsNullOrWhiteSpace(identityKey))
            {
                return "—";
            }

            try
            {
                // The key must be Base64; the hash is over the decoded bytes, not the text.
                var hash = SHA256.HashData(Convert.FromBase64String(identityKey));
                // First 8 of the 32 hash bytes as colon-separated hex, e.g. "3F:A0:…" with 8
                // groups, 23 characters.
                return string.Join(":", hash.Take(8).Select(b => b.ToString("X2")));
            }
            catch (FormatException)
            {
                // Only Base64 format errors are caught; any other exception from hashing
                // propagates.
                return "?";
            }
        }
    }
}
