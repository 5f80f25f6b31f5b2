/*
 * Fixed licensing client settings: the default license file name and folder names, primary and
 * backup endpoints for license and trial checks, network timeouts, how far the clock may roll
 * back, and the longest allowed lease lifetime.
 */
namespace TellaTro.Licensing;

internal static class ClientSettings
{
    public const string DefaultLicenseFileName = "license.fdl";
    public const string AppDataFolderName = "TellaTro";
    public const string LicensingFolderName = "Licensing";

    public static readonly Uri[] ServerEndpoints =
    [
        new Uri("https://license.example/v1/license/check"),
        new Uri("https://license-backup.example/v1/license/check")
    ];

    public static readonly Uri[] TrialServerEndpoints =
    [
        new Uri("https://license.example/v1/trial/check"),
        new Uri("https://license-backup.example/v1/trial/check")
    ];

    public static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(3);
    public static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(15);
    public static readonly TimeSpan AllowedClockRollback = TimeSpan.FromMinutes(5);
    public static readonly TimeSpan MaximumLeaseLifetime = TimeSpan.FromDays(14) + TimeSpan.FromMinutes(10);
}
