using System.Security.Cryptography;

namespace RDPConnManager.Security;

/// <summary>Random passwords for new accounts, items and credentials: upper and lower case, digits and symbols, each at least once.</summary>
public static class PasswordGenerator
{
    private const string Upper = "ABCDEFGHJKLMNPQRSTUVWXYZ";
    private const string Lower = "abcdefghijkmnopqrstuvwxyz";
    private const string Digits = "23456789";
    private const string Symbols = "!#$%&*+-=?@_";

    public static string Generate(int length)
    {
        string[] sets = [Upper, Lower, Digits, Symbols];
        var all = string.Concat(sets);
        var chars = new char[Math.Max(length, sets.Length)];
        for (var i = 0; i < chars.Length; i++)
        {
            // The first characters take one from each set, so every kind is present.
            var set = i < sets.Length ? sets[i] : all;
            chars[i] = set[RandomNumberGenerator.GetInt32(set.Length)];
        }

        RandomNumberGenerator.Shuffle(chars.AsSpan());
        return new string(chars);
    }
}
