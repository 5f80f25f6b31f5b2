/*
 * Builds licensing state paths under common app data. device.dat is shared by all products.
 * lease.dat and state.dat sit in a per-product folder named by the first 16 characters of
 * Hashing.Sha256Hex of ProductInfo.Name. Each path is recomputed on every access, and nothing here
 * creates folders.
 */
using TellaTro.Licensing.Security;

namespace TellaTro.Licensing;

internal static class LocalPaths
{
    public static string BaseFolder =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            ClientSettings.AppDataFolderName,
            ClientSettings.LicensingFolderName);

    public static string DevicePath => Path.Combine(BaseFolder, "device.dat");

    private static string ProductFolderName
    {
        // Reading any product-local path before ProductInfo.TryConfigure has succeeded throws
        // here.
        get
        {
            if (string.IsNullOrWhiteSpace(ProductInfo.Name))
            {
                throw new InvalidOperationException("ProductInfo must be configured before product-local licensing state is used.");
            }
            return Hashing.Sha256Hex(ProductInfo.Name)[..16];
        }
    }

    public static string ProductFolder => Path.Combine(BaseFolder, ProductFolderName);

    public static string LeasePath => Path.Combine(ProductFolder, "lease.dat");
    public static string StatePath => Path.Combine(ProductFolder, "state.dat");
}
