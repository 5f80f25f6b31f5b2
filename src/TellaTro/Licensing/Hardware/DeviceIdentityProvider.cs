/*
 * Loads a device identity from a machine-scoped, DPAPI-protected JSON file. If no usable one is
 * there, it builds one by hashing the registry MachineGuid, or a random GUID when that can't be
 * read, then saves and returns it. Reading first keeps the hash stable across runs. The file is
 * rewritten only when it is missing, unreadable or incomplete.
 */
using System.Text.Json;
using Microsoft.Win32;
using TellaTro.Licensing.Security;

namespace TellaTro.Licensing.Hardware;

internal static class DeviceIdentityProvider
{
    /// <summary>
    /// Returns the identity saved at LocalPaths.DevicePath. When none can be read, one is made from
    /// the Windows MachineGuid (or a random id when that can't be read), saved and returned.
    /// </summary>
    public static async Task<DeviceIdentity> GetOrCreateAsync(CancellationToken cancellationToken)
    {
        // Any read, decrypt or parse failure falls through to rebuilding, but once cancellation is
        // requested the exception propagates.
        try
        {
            if (File.Exists(LocalPaths.DevicePath))
            {
                byte[] json = Dpapi.Unprotect(await File.ReadAllBytesAsync(LocalPaths.DevicePath, cancellationToken));
                var saved = JsonSerializer.Deserialize<DeviceIdentity>(json);
                if (saved is not null && !string.IsNullOrEmpty(saved.DeviceHash) && saved.Source is not null)
                {
                    return saved;
                }
            }
        }
        catch (Exception) when (!cancellationToken.IsCancellationRequested)
        {
            // An unreadable identity file is replaced below.
        }

        string? machineGuid = ReadMachineGuid();
        string source = machineGuid is null ? "random" : "MachineGuid";
        string id = machineGuid ?? Guid.NewGuid().ToString("N");
        if (HardwareProbe.IsWineEnvironment())
        {
            source = HardwareProbe.WineSourcePrefix + source;
        }

        // Trimming and upper-casing make GUIDs that differ only in case or surrounding spaces hash
        // alike. The result is 64 lower-case hex characters.
        var identity = new DeviceIdentity(Hashing.Sha256Hex("FDDEVICE1|" + id.Trim().ToUpperInvariant()), source);
        Directory.CreateDirectory(LocalPaths.BaseFolder);
        await File.WriteAllBytesAsync(LocalPaths.DevicePath, Dpapi.Protect(JsonSerializer.SerializeToUtf8Bytes(identity)), cancellationToken);
        return identity;
    }

    private static string? ReadMachineGuid()
    {
        try
        {
            using RegistryKey? key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            // A missing key, a non-string value or a blank string yields null.
            return key?.GetValue("MachineGuid") is string value && !string.IsNullOrWhiteSpace(value) ? value : null;
        }
        catch
        {
            return null;
        }
    }
}
