/*
 * Decodes Base64URL text by mapping '-' and '_' back to '+' and '/' and restoring the padding that
 * URL-safe encoding drops.
 */
namespace TellaTro.Licensing.Security;

internal static class Base64Url
{
    public static byte[] Decode(string value)
    {
        string normalized = value
            .Replace('-', '+')
            .Replace('_', '/');

        // Length mod 4 decides the padding: 0 needs none, 2 needs "==", 3 needs "=", and 1 can
        // never be valid. For example, a 3-character input gets one "=" appended.
        int remainder = normalized.Length % 4;
        string padding = remainder switch
        {
            0 => "",
            2 => "==",
            3 => "=",
            _ => throw new FormatException("Invalid Base64URL length.")
        };

        return Convert.FromBase64String(normalized + padding);
    }
}
