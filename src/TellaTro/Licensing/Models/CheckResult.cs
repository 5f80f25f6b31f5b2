namespace TellaTro.Licensing.Models;

internal enum ValidationSource
{
    Online,
    Offline
}

internal sealed record CheckResult(bool IsValid, ExitCode ExitCode, string Message)
{
    public string? LicenseType { get; init; }

    /// <summary>
    /// Where a valid result was decided. Null for a failed check.
    /// </summary>
    public ValidationSource? ValidationSource { get; init; }

    public static CheckResult Valid(ValidationSource source, string? licenseType)
    {
        return new CheckResult(true, ExitCode.Success, "The license is valid.")
        {
            ValidationSource = source,
            LicenseType = licenseType
        };
    }
}
