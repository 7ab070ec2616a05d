namespace TorvaRix.EtcEngine;

/// <summary>
/// Gives a console or utility editor one management login and carries its requests under it.
/// The password stays inside the broker: the ConsoleAccess handed out holds only a BrokerClient,
/// so ConsoleAccess.Password refuses, and every request goes through BrokerClient.Send.
/// </summary>
public static class ManagementBroker
{
    /// <summary>Returns the authenticated access, or null when the administrator cancels.</summary>
    public static ConsoleAccess? Authenticate(string root, NetworkSettings? proposed, string utility)
    {
        var direct = ManagementDialogs.AuthenticateDirect(root, proposed);
        return direct is null ? null : new ConsoleAccess(new BrokerClient(direct));
    }

    public sealed class BrokerClient
    {
        private ConsoleAccess? session;

        /// <summary>The session is the password login.</summary>
        internal BrokerClient(ConsoleAccess session) => this.session = session;

        public bool IsValid => session?.IsValid == true;

        private ConsoleAccess Session => session is { IsValid: true } current ? current
            : throw new UnauthorizedAccessException("관리 인증이 만료되었거나 해제되었습니다. 다시 로그인하세요.");

        /// <summary>The pinned-TLS exchange of the login's client, which adds the Authorization.</summary>
        public Task<WireResponse> Send(ServerAddress server, WireRequest request, CancellationToken ct) =>
            Session.Client().SendAsync(server, request, ct);

        public void VerifyLocal() => Session.VerifyLocal();

        public void ChangeLocalPassword(string password) => Session.ChangeLocalPassword(password);

        public void Logout() { session?.Logout(); session = null; }

        /// <summary>Ends this holder's use of the login and drops the password it kept.</summary>
        public void Release() { session?.Dispose(); session = null; }
    }
}
