// Stand-in for the licensing server, for running and testing the wrapper on this machine. It is not
// the real server: it knows no licences, issues no lease, signs nothing and refuses every check.
// start.sh beside it makes its certificate and points the server's hosts at 127.0.0.1.
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

// start.sh passes the certificate's and its key's PEM files.
var certificate = X509Certificate2.CreateFromPemFile(args[0], args[1]);

var builder = WebApplication.CreateSlimBuilder();
builder.WebHost.ConfigureKestrel(kestrel =>
    kestrel.Listen(IPAddress.Loopback, 443, listen => listen.UseHttps(certificate)));
var app = builder.Build();

app.MapPost("/v1/license/check", async (HttpRequest request) =>
{
    var check = await ReadCheckAsync(request, needsLicenseHash: true);
    if (check is null) return Results.BadRequest();
    string asked = check.LicenseHash![..Math.Min(12, check.LicenseHash.Length)];
    return Results.Json(
        new { status = "not_found", message = $"No {check.Product} license matches {asked}." },
        statusCode: StatusCodes.Status404NotFound);
});

app.MapPost("/v1/trial/check", async (HttpRequest request) =>
{
    var check = await ReadCheckAsync(request, needsLicenseHash: false);
    if (check is null) return Results.BadRequest();
    return Results.Json(
        new { status = "denied", message = $"No device trial is offered for {check.Product} here." },
        statusCode: StatusCodes.Status403Forbidden);
});

app.Run();

// A readable request is a JSON object with the product, the device hash and, for a licence, the
// licence hash, as ServerClient sends them.
static async Task<CheckRequest?> ReadCheckAsync(HttpRequest request, bool needsLicenseHash)
{
    try
    {
        var check = await JsonSerializer.DeserializeAsync<CheckRequest>(request.Body, JsonSerializerOptions.Web);
        bool complete = check is not null
            && !string.IsNullOrWhiteSpace(check.Product)
            && !string.IsNullOrWhiteSpace(check.DeviceHash)
            && (!needsLicenseHash || !string.IsNullOrWhiteSpace(check.LicenseHash));
        return complete ? check : null;
    }
    catch (JsonException)
    {
        return null;
    }
}

internal sealed record CheckRequest(string? Product, string? LicenseHash, string? DeviceHash, string? ClientVersion);
