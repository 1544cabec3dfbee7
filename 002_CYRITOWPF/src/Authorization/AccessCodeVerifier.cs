/*
 * Checks an access code against a stored PBKDF2-SHA256 hash and reports a status that separates a
 * wrong code from an unusable configuration. The public Verify passes its result through
 * VerifyWithStatus, which calls the four-argument Verify with the class constants. The
 * configuration is validated before the code is looked at.
 */
using System;
using System.Security.Cryptography;

namespace NORNEZO.Authorization;

internal static class AccessCodeVerifier
{
    private const int Iterations = 100000;
    private const string SaltBase64 = "<SALT_BASE64_PLACEHOLDER>";
    private const string HashBase64 = "<HASH_BASE64_PLACEHOLDER>";
    private const int HashSize = 32;

    private const int MinimumIterations = 10000;
    private const int MaximumIterations = 10000000;
    private const int MinimumSaltSize = 16;
    private const int MaximumSaltSize = 64;

    public static bool Verify(string? accessCode)
        => VerifyWithStatus(accessCode) == AccessCodeVerificationStatus.Success;

    internal static AccessCodeVerificationStatus VerifyWithStatus(string? accessCode)
        => Verify(accessCode, SaltBase64, HashBase64, Iterations);

    internal static AccessCodeVerificationStatus Verify(
        string? accessCode,
        string saltBase64,
        string hashBase64,
        int iterations)
    {
        // An iteration count outside 10,000–10,000,000 or a blank salt or hash string is a setup
        // problem, not a wrong code. For example, 5,000 iterations returns
        // ConfigurationUnavailable for any input.
        if (iterations is < MinimumIterations or > MaximumIterations
            || string.IsNullOrWhiteSpace(saltBase64)
            || string.IsNullOrWhiteSpace(hashBase64))
        {
            return AccessCodeVerificationStatus.ConfigurationUnavailable;
        }

        byte[] salt;
        byte[] expectedHash;
        try
        {
            salt = Convert.FromBase64String(saltBase64);
            expectedHash = Convert.FromBase64String(hashBase64);
        }
        catch (FormatException)
        {
            return AccessCodeVerificationStatus.ConfigurationUnavailable;
        }

        // The salt must decode to 16–64 bytes and the stored hash to exactly HashSize (32) bytes,
        // the same length derived below, so the comparison always sees equal-length arrays.
        if (salt.Length is < MinimumSaltSize or > MaximumSaltSize
            || expectedHash.Length != HashSize)
        {
            return AccessCodeVerificationStatus.ConfigurationUnavailable;
        }

        // Runs only after the configuration checks, so with a broken configuration even a null or
        // empty code reports ConfigurationUnavailable rather than InvalidCode.
        if (string.IsNullOrEmpty(accessCode))
            return AccessCodeVerificationStatus.InvalidCode;

        byte[] actualHash;
        try
        {
            using var pbkdf2 = new Rfc2898DeriveBytes(
                accessCode,
                salt,
                iterations,
                HashAlgorithmName.SHA256);
            actualHash = pbkdf2.GetBytes(HashSize);
        }
        catch (CryptographicException)
        {
            return AccessCodeVerificationStatus.ConfigurationUnavailable;
        }

        try
        {
            // FixedTimeEquals does not stop at the first differing byte, so the time taken does
            // not show how much of the hash matched.
            return CryptographicOperations.FixedTimeEquals(actualHash, expectedHash)
                ? AccessCodeVerificationStatus.Success
                : AccessCodeVerificationStatus.InvalidCode;
        }
        finally
        {
            // The derived bytes are cleared in finally, whether the match succeeds or fails.
            CryptographicOperations.ZeroMemory(actualHash);
        }
    }
}
