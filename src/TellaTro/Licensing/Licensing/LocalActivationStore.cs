/*
 * Keeps the cached activation in two files: the lease as plain text, and a state record serialized
 * to JSON and passed through Dpapi.Protect. Writes go to a temp file that is then moved over the
 * target. The load methods return null on any failure instead of throwing. SaveOnlineActivation
 * writes the lease before the state that holds the lease's hash.
 */
using System.Text.Json;
using TellaTro.Licensing.Models;
using TellaTro.Licensing.Security;

namespace TellaTro.Licensing.Licensing;

internal static class LocalActivationStore
{
    public static string? TryLoadLease()
    {
        try
        {
            return File.Exists(LocalPaths.LeasePath) ? File.ReadAllText(LocalPaths.LeasePath).Trim() : null;
        }
        catch
        {
            return null;
        }
    }

    public static LocalState? TryLoadState()
    {
        try
        {
            if (!File.Exists(LocalPaths.StatePath)) return null;
            var protectedBytes = File.ReadAllBytes(LocalPaths.StatePath);
            var json = Dpapi.Unprotect(protectedBytes);
            return JsonSerializer.Deserialize<LocalState>(json);
        }
        catch
        {
            return null;
        }
    }

    public static void SaveOnlineActivation(string lease, LeasePayload payload)
    {
        Directory.CreateDirectory(LocalPaths.ProductFolder);
        // LastSeen starts at the lease's issue time, giving the offline rollback check a baseline.
        var state = new LocalState
        {
            Product = payload.Product,
            LicenseHash = payload.LicenseHash,
            DeviceHash = payload.DeviceHash,
            LeaseHash = Hashing.Sha256Hex(lease),
            LastSeenUnix = payload.IssuedAtUnix
        };
        AtomicWriteText(LocalPaths.LeasePath, lease);
        SaveState(state);
    }

    public static void SaveState(LocalState state)
    {
        Directory.CreateDirectory(LocalPaths.ProductFolder);
        var json = JsonSerializer.SerializeToUtf8Bytes(state);
        var protectedBytes = Dpapi.Protect(json);
        AtomicWriteBytes(LocalPaths.StatePath, protectedBytes);
    }

    /// <summary>
    /// Best-effort: deletion errors are swallowed, so a denial never fails because of a locked
    /// file.
    /// </summary>
    public static void InvalidateLease()
    {
        TryDelete(LocalPaths.LeasePath);
        TryDelete(LocalPaths.StatePath);
    }

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch { }
    }

    /// <summary>
    /// Writing to a temp file first means an interrupted write leaves the previous target file in
    /// place.
    /// </summary>
    private static void AtomicWriteText(string path, string value)
    {
        var tempPath = path + ".tmp";
        File.WriteAllText(tempPath, value);
        File.Move(tempPath, path, true);
    }

    private static void AtomicWriteBytes(string path, byte[] value)
    {
        var tempPath = path + ".tmp";
        File.WriteAllBytes(tempPath, value);
        File.Move(tempPath, path, true);
    }
}
