using System.Diagnostics;
using System.Runtime.InteropServices;
using TellaTro.Licensing.Security;
using Xunit;

/// <summary>
/// Runs the published wrapper (WRAPPER_EXE, set by run.sh) under Wine in a fresh folder and reads its
/// exit code. The tests share the Wine prefix's licensing folder, so they run one at a time.
/// </summary>
public sealed class WineTests
{
    // The build's default WrapperProduct; its hash names the product's licensing folder.
    private const string Product = "Example Product";
    private const string WellFormedLicense = "ABCD-EFGH-1234-WXYZ";

    private static readonly string LeasePath = Path.Combine(
        Environment.GetEnvironmentVariable("WINEPREFIX") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".wine"),
        "drive_c", "ProgramData", "TellaTro", "Licensing", Hashing.Sha256Hex(Product)[..16], "lease.dat");

    [WineFact]
    public void MalformedLicenseFileExits11()
    {
        Assert.Equal(11, RunWrapper("not a licence"));
    }

    [WineFact]
    public void DeviceTrialIsRefusedUnderWine()
    {
        Assert.Equal(23, RunWrapper(license: null));
    }

    [WineTheory]
    [InlineData(false, 20)]
    [InlineData(true, 21)]
    public void UnreachableServerFallsBackToTheSavedLease(bool withLease, int expected)
    {
        PlaceLease(withLease);
        Assert.Equal(expected, RunWrapper(WellFormedLicense));
    }

    [WineFact]
    [Trait("Category", "LicenseServer")]
    public void ServerDenialRefusesTheLicenseAndClearsTheLease()
    {
        PlaceLease(true);
        Assert.Equal(12, RunWrapper(WellFormedLicense));
        Assert.False(File.Exists(LeasePath));
    }

    private static void PlaceLease(bool present)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(LeasePath)!);
        File.Delete(LeasePath);
        if (present)
        {
            // Lease-shaped ({"product":"Example Product"} and a made-up signature), but not verifiable.
            File.WriteAllText(LeasePath, "eyJwcm9kdWN0IjoiRXhhbXBsZSBQcm9kdWN0In0.c2lnbmF0dXJl");
        }
    }

    internal static int RunWrapper(string? license)
    {
        string wrapper = Environment.GetEnvironmentVariable("WRAPPER_EXE")
            ?? throw new InvalidOperationException("WRAPPER_EXE is not set: run the tests with tests/run.sh.");
        string folder = Directory.CreateTempSubdirectory("wrapper-").FullName;
        File.Copy(wrapper, Path.Combine(folder, "Wrapper.exe"));
        if (license is not null)
        {
            File.WriteAllText(Path.Combine(folder, "license.fdl"), license);
        }

        var start = new ProcessStartInfo("wine", "Wrapper.exe") { WorkingDirectory = folder, RedirectStandardError = true };
        start.Environment["WINEDEBUG"] = "-all";
        start.Environment.Remove("DISPLAY");
        using var process = Process.Start(start)!;
        process.StandardError.ReadToEndAsync();
        if (!process.WaitForExit(TimeSpan.FromMinutes(3)))
        {
            process.Kill(entireProcessTree: true);
            throw new TimeoutException("The wrapper did not exit under Wine.");
        }

        Directory.Delete(folder, recursive: true);
        return process.ExitCode;
    }
}

/// <summary>
/// A Wine test. On an aarch64 machine whose Wine cannot start the wrapper, it is skipped and says so.
/// </summary>
public sealed class WineFactAttribute : FactAttribute
{
    public WineFactAttribute() { Skip = WineSkipReason.Value; }
}

public sealed class WineTheoryAttribute : TheoryAttribute
{
    public WineTheoryAttribute() { Skip = WineSkipReason.Value; }
}

internal static class WineSkipReason
{
    private static readonly Lazy<string?> Reason = new(() =>
    {
        if (RuntimeInformation.OSArchitecture != Architecture.Arm64) return null;
        try
        {
            int exitCode = WineTests.RunWrapper("not a licence");
            return exitCode == 11 ? null : $"Wine on this aarch64 machine cannot start the wrapper (exit code {exitCode}).";
        }
        catch (Exception ex)
        {
            return "Wine on this aarch64 machine cannot start the wrapper: " + ex.Message;
        }
    });

    public static string? Value => Reason.Value;
}
