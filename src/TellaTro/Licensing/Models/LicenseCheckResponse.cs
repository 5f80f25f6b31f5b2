namespace TellaTro.Licensing.Models;

/// <summary>
/// The licensing server's answer: a status, an optional message for the user, and a signed lease
/// when the status is "active".
/// </summary>
internal sealed class LicenseCheckResponse
{
    public string? Status { get; set; }
    public string? Message { get; set; }
    public string? Lease { get; set; }
}
