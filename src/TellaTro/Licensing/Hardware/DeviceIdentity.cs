namespace TellaTro.Licensing.Hardware;

/// <summary>
/// DeviceHash is sent to the licensing server and bound into leases. Source names what the id
/// was made from, and whether that happened under Wine (see HardwareProbe.IsWineIdentitySource).
/// </summary>
internal sealed record DeviceIdentity(string DeviceHash, string Source);
