using System.Security.Cryptography;
using System.Text;

namespace TellaTro.Licensing.Security;

internal static class Hashing
{
    /// <summary>
    /// Lower-case hex SHA-256 of the UTF-8 text.
    /// </summary>
    public static string Sha256Hex(string value)
    {
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
    }

    /// <summary>
    /// Compares two hex strings in fixed time over their bytes. Null or non-hex input is unequal.
    /// </summary>
    public static bool FixedTimeHexEquals(string? left, string? right)
    {
        if (left is null || right is null)
        {
            return false;
        }

        try
        {
            return CryptographicOperations.FixedTimeEquals(Convert.FromHexString(left), Convert.FromHexString(right));
        }
        catch (FormatException)
        {
            return false;
        }
    }
}
