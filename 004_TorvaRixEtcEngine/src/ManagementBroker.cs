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
        return direct is null ? null : new ConsoleAccess(new BrokerClient(direct, utility));
    }

    public sealed class BrokerClient
    {
        private ConsoleAccess? session;
        private readonly string utility;

        /// <summary>The session is the password login; utility "all" is a console's, any other an editor's scope.</summary>
        internal BrokerClient(ConsoleAccess session, string utility) { this.session = session; this.utility = utility; }

        public bool IsValid => session?.IsValid == true;

        private ConsoleAccess Session => session is { IsValid: true } current ? current
            : throw new UnauthorizedAccessException("관리 인증이 만료되었거나 해제되었습니다. 다시 로그인하세요.");

        /// <summary>
        /// The pinned-TLS exchange of the login's client, which adds the Authorization. An editor's
        /// login carries requests for its own utility only.
        /// </summary>
        public Task<WireResponse> Send(ServerAddress server, WireRequest request, CancellationToken ct)
        {
            var client = Session.Client();
            var scope = request.Utility ?? request.Apply?.Utility;
            if (utility != "all" && scope is not null && scope != utility)
                throw new UnauthorizedAccessException("이 편집기의 관리 인증은 다른 유틸리티 요청에 쓸 수 없습니다.");
            return client.SendAsync(server, request, ct);
        }

        public void VerifyLocal() => Session.VerifyLocal();

        public void ChangeLocalPassword(string password) => Session.ChangeLocalPassword(password);

        public void Logout() { session?.Logout(); session = null; }

        /// <summary>Ends this holder's use of the login and drops the password it kept.</summary>
        public void Release() { session?.Dispose(); session = null; }
    }
}
