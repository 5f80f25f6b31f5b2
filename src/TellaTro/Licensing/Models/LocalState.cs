/*
 * Holds the product, licence, device and lease hashes together with a last-seen Unix time; Version
 * starts at 1.
 */
namespace TellaTro.Licensing.Models;

internal sealed class LocalState
{
    public int Version { get; set; } = 1;
    public string Product { get; set; } = string.Empty;
    public string LicenseHash { get; set; } = string.Empty;
    public string DeviceHash { get; set; } = string.Empty;
    public string LeaseHash { get; set; } = string.Empty;
    public long LastSeenUnix { get; set; }
}
