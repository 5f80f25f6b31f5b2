using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TellaTro.Licensing.Models;

namespace TellaTro.Licensing.Security;

/// <summary>
/// A lease is Base64Url(payload JSON) + "." + Base64Url(signature). The signature is ECDSA P-256
/// with SHA-256 over the first part's bytes, made with the licensing server's private key.
/// </summary>
internal sealed class LeaseVerifier
{
    // The licensing server's public key (SubjectPublicKeyInfo, Base64). It belongs to the server's
    // operator and is not part of this source: while it is empty, no lease verifies.
    private const string ServerPublicKey = "";

    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    public bool TryVerify(string lease, string product, string licenseHash, string deviceHash, out LeasePayload? payload, out string error)
    {
        payload = null;
        try
        {
            string[] parts = lease.Split('.');
            if (parts.Length != 2 || parts[0].Length == 0 || parts[1].Length == 0)
            {
                error = "The lease is not in payload.signature form.";
                return false;
            }

            byte[] body = Base64Url.Decode(parts[0]);
            byte[] signature = Base64Url.Decode(parts[1]);

            using var key = ECDsa.Create();
            key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(ServerPublicKey), out _);
            if (!key.VerifyData(Encoding.ASCII.GetBytes(parts[0]), signature, HashAlgorithmName.SHA256))
            {
                error = "The lease signature is invalid.";
                return false;
            }

            var candidate = JsonSerializer.Deserialize<LeasePayload>(body, JsonOptions);
            if (candidate is null)
            {
                error = "The lease payload is empty.";
                return false;
            }

            if (!string.Equals(candidate.Product, product, StringComparison.Ordinal))
            {
                error = "The lease is for another product.";
                return false;
            }

            if (!Hashing.FixedTimeHexEquals(candidate.LicenseHash, licenseHash) ||
                !Hashing.FixedTimeHexEquals(candidate.DeviceHash, deviceHash))
            {
                error = "The lease is for another license or device.";
                return false;
            }

            long lifetime = candidate.ExpiresAtUnix - candidate.IssuedAtUnix;
            if (lifetime <= 0 || lifetime > (long)ClientSettings.MaximumLeaseLifetime.TotalSeconds)
            {
                error = "The lease lifetime is out of bounds.";
                return false;
            }

            payload = candidate;
            error = string.Empty;
            return true;
        }
        catch (Exception ex)
        {
            error = "The lease could not be verified: " + ex.Message;
            return false;
        }
    }
}
