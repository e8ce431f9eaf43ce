/*
 * Builds random strings from the 62 letters and digits using a cryptographic generator; a length
 * of 8 gives eight characters from that set.
 */
using System.Security.Cryptography;

namespace ObroVo_SharedKernal.Helper;

public static class StringHelper
{
    private const string Characters = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";

    public static string GenerateRandomString(int length)
    {
        return RandomNumberGenerator.GetString(Characters, length);
    }
}
