// Stands in for WindowsIdentity.User and the logon SID among WindowsIdentity.Groups, which Mono does
// not implement (NotImplementedException). On Windows the real SIDs are returned; under Mono the
// Unix user id (WindowsIdentity.Token there) is given as its S-1-22-1-<uid> SID, and the logon SID
// as the session-bound S-1-5-5-0-<session id>.
using System.Security.Principal;

namespace System;

internal static class WindowsIdentitySids
{
    extension(WindowsIdentity identity)
    {
        public string UserSidValue
        {
            get { try { return identity.User?.Value ?? ""; } catch (NotImplementedException) { return "S-1-22-1-" + identity.Token.ToInt64(); } }
        }

        public string LogonSidValue
        {
            get
            {
                try { return identity.Groups?.Select(group => group.Value).FirstOrDefault(value => value.StartsWith("S-1-5-5-", StringComparison.Ordinal)) ?? ""; }
                catch (NotImplementedException) { return "S-1-5-5-0-" + Diagnostics.Process.GetCurrentProcess().SessionId; }
            }
        }
    }
}
