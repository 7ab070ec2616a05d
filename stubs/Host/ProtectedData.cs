// Stand-in for the host's ProtectedData (DPAPI), whose keys Windows holds before any program starts. Mono makes its
// key for each scope on the first Protect or Unprotect, with no check inside its lock: threads making that first call
// at once each make and save a key of their own, and data protected under the key not kept can't be unprotected.
// Declared in namespace TorvaRix, it is found before the host's by the project's calls: the first call of each scope
// runs alone (on Windows that changes nothing else), every later one goes straight to the host's. It asks no
// Type.GetType("Mono.Runtime") at its first use: done there while tests first load this assembly on several threads,
// that made Mono's loader crash more often. Part 002 protects nothing and leaves this file out.
using System.Security.Cryptography;

namespace TorvaRix;

internal static class ProtectedData
{
    // Indexed by scope: CurrentUser 0, LocalMachine 1; set once a call of that scope has made or loaded its key.
    private static readonly bool[] Made = new bool[2];

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
        => First(scope, () => System.Security.Cryptography.ProtectedData.Protect(userData, optionalEntropy, scope));

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
        => First(scope, () => System.Security.Cryptography.ProtectedData.Unprotect(encryptedData, optionalEntropy, scope));

    private static byte[] First(DataProtectionScope scope, Func<byte[]> call)
    {
        if (Volatile.Read(ref Made[(int)scope])) return call();
        lock (Made)
        {
            var result = call();
            Volatile.Write(ref Made[(int)scope], true);
            return result;
        }
    }
}
