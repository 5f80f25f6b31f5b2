/*
 * Reads a license key from a text file, trims and uppercases it, and checks its length and
 * characters. It returns either the key with a prefixed hash from Hashing.Sha256Hex or a
 * CheckResult error; exactly one of the pair is non-null.
 */
using TellaTro.Licensing.Models;
using TellaTro.Licensing.Security;

namespace TellaTro.Licensing.Licensing;

internal sealed record LoadedLicense(string NormalizedKey, string LicenseHash);

internal static class LicenseFile
{
    public static (LoadedLicense? License, CheckResult? Error) Load(string? path)
    {
        // File.Exists returns false for a null path, so a missing path also yields LicenseMissing.
        if (!File.Exists(path))
        {
            return (null, new CheckResult(false, ExitCode.LicenseMissing,
                $"No {ProductInfo.Name} license was found. Place license.fdl in the application folder."));
        }

        try
        {
            var normalized = File.ReadAllText(path).Trim().ToUpperInvariant();
            // After normalization the key must be 12 to 128 ASCII letters, digits or hyphens; "
            // ab12-cd34-ef56 " becomes "AB12-CD34-EF56" (14 characters) and passes.
            if (normalized.Length < 12 || normalized.Length > 128 || normalized.Any(c => !char.IsAsciiLetterOrDigit(c) && c != '-'))
            {
                return (null, new CheckResult(false, ExitCode.LicenseMalformed,
                    "The " + ProductInfo.Name + " license file is malformed."));
            }

            return (new LoadedLicense(normalized, Hashing.Sha256Hex("FDLICENSE1|" + normalized)), null);
        }
        catch
        {
            return (null, new CheckResult(false, ExitCode.LicenseMalformed,
                "The " + ProductInfo.Name + " license file could not be read."));
        }
    }
}
