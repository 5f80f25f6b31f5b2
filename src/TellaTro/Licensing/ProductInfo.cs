/*
 * Holds the product name for the whole process. Name stays empty until TryConfigure accepts a
 * value.
 */
namespace TellaTro.Licensing;

internal static class ProductInfo
{
    public const string ClientVersion = "0.3.1";

    private static string _name = string.Empty;

    public static string Name => _name;

    /// <summary>
    /// The name is trimmed first, so "  Game\t" becomes "Game" and passes. It is then rejected if
    /// empty, longer than 100 characters or containing any control character. A rejected name
    /// leaves the previous Name unchanged.
    /// </summary>
    public static bool TryConfigure(string? productName, out string error)
    {
        string normalized = (productName ?? string.Empty).Trim();

        if (normalized.Length == 0)
        {
            error = "A product name is required. Use --product \"Product Name\".";
            return false;
        }

        if (normalized.Length > 100)
        {
            error = "The product name is too long.";
            return false;
        }

        if (normalized.Any(char.IsControl))
        {
            error = "The product name contains invalid characters.";
            return false;
        }

        _name = normalized;
        error = string.Empty;
        return true;
    }
}
