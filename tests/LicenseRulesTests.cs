/*
 * xUnit tests of the licence-file and lease rules. Licence tests write a key to a temporary UTF-8
 * file without a BOM, then check the returned licence or the exit code of its error. Lease tests
 * call LeaseVerifier.TryVerify through AssertRefused, which requires false, a null payload and a
 * non-empty error.
 */
using System.Text;
using System.Text.Json;
using TellaTro.Licensing.Licensing;
using TellaTro.Licensing.Models;
using TellaTro.Licensing.Security;
using Xunit;

public sealed class LicenseRulesTests
{
    private const string Product = "Example Product";

    [Fact]
    public void LicenseHashIgnoresSurroundingWhitespaceAndCase()
    {
        var (plain, _) = LicenseFile.Load(WriteTemp("ABCD-EFGH-1234-WXYZ"));
        // The two keys differ only in case and padding, so their hashes must match and the padded
        // key normalises to upper case.
        var (padded, _) = LicenseFile.Load(WriteTemp("  abcd-efgh-1234-wxyz\r\n"));

        Assert.NotNull(plain);
        Assert.Equal(plain.LicenseHash, padded?.LicenseHash);
        Assert.Equal("ABCD-EFGH-1234-WXYZ", padded?.NormalizedKey);
    }

    /// <summary>
    /// Each key is "K" plus filler, so length counts the whole key. 11 and 129 characters fail
    /// while 12 and 128 pass, which makes 12 to 128 the accepted range; an underscore or an
    /// accented letter fails at length 16.
    /// </summary>
    [Theory]
    [InlineData(11, 'A', (int)ExitCode.LicenseMalformed)]
    [InlineData(12, 'A', null)]
    [InlineData(128, '-', null)]
    [InlineData(129, 'A', (int)ExitCode.LicenseMalformed)]
    [InlineData(16, '_', (int)ExitCode.LicenseMalformed)]
    [InlineData(16, 'É', (int)ExitCode.LicenseMalformed)]
    public void LicenseKeyLengthAndCharactersAreBounded(int length, char filler, int? expected)
    {
        var (license, error) = LicenseFile.Load(WriteTemp("K" + new string(filler, length - 1)));

        Assert.Equal(expected, (int?)error?.ExitCode);
        // A valid key yields a licence and no error; a rejected key yields an error and no
        // licence.
        Assert.Equal(expected is null, license is not null);
    }

    [Fact]
    public void MissingLicenseFileIsReportedAsMissing()
    {
        // A random name in the temp folder that is never created.
        var (license, error) = LicenseFile.Load(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")));

        Assert.Null(license);
        Assert.Equal(ExitCode.LicenseMissing, error?.ExitCode);
    }

    [Theory]
    [InlineData("")]
    [InlineData("no-separator")]
    [InlineData("one.two.three")]
    [InlineData("!!!.abcd")]
    public void LeaseVerifierRefusesMalformedLeases(string lease)
    {
        AssertRefused(lease, Hashing.Sha256Hex("license"), Hashing.Sha256Hex("device"));
    }

    [Fact]
    public void LeaseVerifierRefusesALeaseTheServerDidNotSign()
    {
        // Well-formed and bound to this product, licence and device, with a lifetime in bounds:
        // only its signature, which no server key made, is wrong.
        string licenseHash = Hashing.Sha256Hex("license");
        string deviceHash = Hashing.Sha256Hex("device");
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var payload = new LeasePayload
        {
            Product = Product, LicenseHash = licenseHash, DeviceHash = deviceHash, LicenseType = "personal",
            IssuedAtUnix = now, ExpiresAtUnix = now + 3600
        };
        byte[] json = JsonSerializer.SerializeToUtf8Bytes(payload, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase });

        AssertRefused(Base64UrlEncode(json) + "." + Base64UrlEncode(new byte[64]), licenseHash, deviceHash);
    }

    private static void AssertRefused(string lease, string licenseHash, string deviceHash)
    {
        bool verified = new LeaseVerifier().TryVerify(lease, Product, licenseHash, deviceHash, out var payload, out string error);

        Assert.False(verified);
        Assert.Null(payload);
        Assert.NotEmpty(error);
    }

    /// <summary>
    /// Standard Base64 with the padding removed and + and / swapped for - and _, the URL-safe form
    /// that LeaseVerifier decodes.
    /// </summary>
    private static string Base64UrlEncode(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static string WriteTemp(string text)
    {
        // A fresh name on each call keeps the tests from sharing a file.
        string path = Path.Combine(Path.GetTempPath(), "license-" + Guid.NewGuid().ToString("N") + ".fdl");
        File.WriteAllText(path, text, new UTF8Encoding(false));
        return path;
    }
}
