using System.Security.Cryptography;

namespace TellaTro.Licensing.Security;

/// <summary>
/// Machine-scoped DPAPI: the protected files live in ProgramData, shared by the machine's users.
/// </summary>
internal static class Dpapi
{
    public static byte[] Protect(byte[] data)
    {
        return ProtectedData.Protect(data, null, DataProtectionScope.LocalMachine);
    }

    public static byte[] Unprotect(byte[] data)
    {
        return ProtectedData.Unprotect(data, null, DataProtectionScope.LocalMachine);
    }
}
