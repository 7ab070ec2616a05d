// Stand-in for the host's ProtectedData (DPAPI), whose keys Windows holds before any program starts. Mono makes its
// key for each scope on the first Protect or Unprotect, with no check inside its lock: threads making that first call
// at once each make and save a key of their own, and data protected under the key not kept can't be unprotected.
// Declared in namespace TorvaRix, it is found before the host's by the project's calls, and hands each call to the
// host's one at a time (these calls are few; on Windows nothing else changes). Part 002 protects nothing and leaves
// this file out.
using System.Security.Cryptography;

namespace TorvaRix;

internal static class ProtectedData
{
    private static readonly object Gate = new();

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        lock (Gate) return System.Security.Cryptography.ProtectedData.Protect(userData, optionalEntropy, scope);
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        lock (Gate) return System.Security.Cryptography.ProtectedData.Unprotect(encryptedData, optionalEntropy, scope);
    }
}
