/*
 * Posts licence checks and device-trial checks to the licensing server as JSON and turns each
 * reply into a ServerCallResult. Both public methods build an anonymous request carrying the
 * product name and client version, then hand it to PostAsync, so the two checks differ only in
 * their fields and endpoint list. Each call builds its own handler and client with the configured
 * connect and request timeouts, then tries the endpoints in order.
 */
using System.Net.Http.Json;
using System.Text.Json;
using TellaTro.Licensing.Models;

namespace TellaTro.Licensing.Licensing;

/// <summary>
/// Asks the licensing server's endpoints in turn. A readable answer ends the call; anything else
/// moves on to the next endpoint and, after the last, is Unavailable.
/// </summary>
internal sealed class ServerClient
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public Task<ServerCallResult> CheckAsync(string licenseHash, string deviceHash, CancellationToken cancellationToken)
    {
        var request = new { product = ProductInfo.Name, licenseHash, deviceHash, clientVersion = ProductInfo.ClientVersion };
        return PostAsync(ClientSettings.ServerEndpoints, request, cancellationToken);
    }

    public Task<ServerCallResult> CheckDeviceTrialAsync(string deviceHash, CancellationToken cancellationToken)
    {
        var request = new { product = ProductInfo.Name, deviceHash, clientVersion = ProductInfo.ClientVersion };
        return PostAsync(ClientSettings.TrialServerEndpoints, request, cancellationToken);
    }

    private static async Task<ServerCallResult> PostAsync<T>(Uri[] endpoints, T request, CancellationToken cancellationToken)
    {
        using var handler = new SocketsHttpHandler { ConnectTimeout = ClientSettings.ConnectTimeout };
        using var http = new HttpClient(handler) { Timeout = ClientSettings.RequestTimeout };

        foreach (Uri endpoint in endpoints)
        {
            // If the token has been cancelled, the exception filter lets the error escape instead
            // of moving on to the next endpoint.
            try
            {
                using HttpResponseMessage response = await http.PostAsJsonAsync(endpoint, request, JsonOptions, cancellationToken);
                int status = (int)response.StatusCode;
                // Only 2xx and 4xx replies are read: a 1xx, 3xx or 5xx status skips to the next
                // endpoint, so a 503 moves on while a 404 is read as a denial.
                if (status is (< 200 or >= 300) and (< 400 or >= 500))
                {
                    continue;
                }

                var body = await response.Content.ReadFromJsonAsync<LicenseCheckResponse>(JsonOptions, cancellationToken);
                if (body is null)
                {
                    continue;
                }

                // A 4xx body is a denial even if its status says active. Surrounding whitespace
                // and case in the status are ignored, so " Active " on a 200 succeeds.
                bool active = status < 300 && string.Equals(body.Status?.Trim(), "active", StringComparison.OrdinalIgnoreCase);
                return new ServerCallResult(active ? ServerCallKind.Success : ServerCallKind.AuthoritativeDenial, body);
            }
            catch (Exception) when (!cancellationToken.IsCancellationRequested)
            {
                // Network errors, timeouts and unreadable bodies try the next endpoint.
            }
        }

        return new ServerCallResult(ServerCallKind.Unavailable);
    }
}
