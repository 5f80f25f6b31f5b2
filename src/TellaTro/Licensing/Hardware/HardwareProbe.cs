/*
 * Detects whether the process runs under Wine and recognises identity sources marked as made under
 * Wine. Detection first looks for a wine_get_version export in ntdll.dll, then for a Software\Wine
 * key under the current user or the local machine; an exception in either step counts as not
 * found.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace TellaTro.Licensing.Hardware;

internal static class HardwareProbe
{
    public const string WineSourcePrefix = "wine:";

    /// <summary>
    /// True when ntdll.dll exports wine_get_version, or the registry holds Software\Wine.
    /// </summary>
    public static bool IsWineEnvironment()
    {
        try
        {
            if (NativeLibrary.TryLoad("ntdll.dll", out IntPtr ntdll) && NativeLibrary.TryGetExport(ntdll, "wine_get_version", out _))
            {
                return true;
            }
        }
        catch
        {
            // Fall through to the registry.
        }

        try
        {
            using RegistryKey? user = Registry.CurrentUser.OpenSubKey(@"Software\Wine");
            using RegistryKey? machine = Registry.LocalMachine.OpenSubKey(@"Software\Wine");
            return user is not null || machine is not null;
        }
        catch
        {
            return false;
        }
    }

    public static bool IsWineIdentitySource(string? source)
    {
        // Case is ignored, so "WINE:..." also matches; a null source is never a Wine source.
        return source is not null && source.StartsWith(WineSourcePrefix, StringComparison.OrdinalIgnoreCase);
    }
}
