namespace TellaTro.Licensing.Models;

/// <summary>
/// The signed body of a lease. Its JSON names are camelCase (see LeaseVerifier).
/// </summary>
internal sealed class LeasePayload
{
    public string Product { get; set; } = string.Empty;
    public string LicenseHash { get; set; } = string.Empty;
    public string DeviceHash { get; set; } = string.Empty;
    public string? LicenseType { get; set; }
    public long IssuedAtUnix { get; set; }
    public long ExpiresAtUnix { get; set; }
    public long LicenseExpiresAtUnix { get; set; }
}
