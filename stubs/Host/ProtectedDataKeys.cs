// Stand-in for the host's DPAPI keys (ProtectedData), which Windows holds before any program starts. Mono makes its
// key for each scope on the first Protect or Unprotect, with no check inside its lock: threads making that first call
// at once each make and save a key of their own, and data protected under the key not kept can't be unprotected.
// Under Mono a module initializer makes both keys once, before the program's threads use them. Part 002 protects
// nothing and leaves this file out.
using System.Runtime.CompilerServices;
using System.Security.Cryptography;

namespace HostStubs.Cryptography;

internal static class ProtectedDataKeys
{
    [ModuleInitializer]
    internal static void Create()
    {
        if (Type.GetType("Mono.Runtime") is null) return;
        foreach (var scope in new[] { DataProtectionScope.CurrentUser, DataProtectionScope.LocalMachine })
        {
            // A key store this user can't write refuses here as it refuses the program's own call.
            try { ProtectedData.Protect([0], null, scope); }
            catch (CryptographicException) { }
        }
    }
}
