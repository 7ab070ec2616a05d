/*
 * Provides the sign-in, first-time password setup and password-change dialogs for store servers,
 * along with the access object those dialogs hand out. ConsoleAccess holds either a time-limited
 * password or a broker session. It lazily builds the LocalClient that the dialogs use to send
 * identity, login and change-password requests. AuthenticateDirect runs server setup first when
 * the store is unconfigured, then contacts the first target and merges confirmed identities into
 * the node list through ConfirmLoginNodes. ChangePassword sends the new secret to each target and
 * then logs the session out.
 */
using System.Drawing;
using System.Net;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using Microsoft.Win32;

namespace TorvaRix.EtcEngine;

/// <summary>
/// Works in one of two modes. In direct mode it holds the password until a monotonic deadline. In
/// broker mode every check and request goes through the broker and the password is never exposed.
/// Dispose ends either mode, and in direct mode it makes IsValid false because the secret is
/// dropped.
/// </summary>
public sealed class ConsoleAccess : IDisposable
{
    /// <summary>
    /// The deadline uses Environment.TickCount64, so wall-clock changes do not move it. With the
    /// default 30 minutes, a session created at tick 1,000,000 stays valid until tick 2,800,000.
    /// </summary>
    string? secret; readonly long expiresAt;
    readonly ManagementBroker.BrokerClient? broker;
    LocalClient? client;
    public ConsoleAccess(string password) : this(password, TimeSpan.FromMinutes(30)) { }
    internal ConsoleAccess(string password, TimeSpan lifetime)
    { secret = password; expiresAt = Environment.TickCount64 + (long)lifetime.TotalMilliseconds; }
    internal ConsoleAccess(ManagementBroker.BrokerClient broker) { this.broker = broker; }
    /// <summary>
    /// The ?? operator binds looser than &amp;&amp;, so in broker mode only the broker's validity
    /// counts. The password deadline applies only in direct mode.
    /// </summary>
    public bool IsValid => broker?.IsValid ?? secret is not null && Environment.TickCount64 < expiresAt;
    /// <summary>
    /// Throws in broker mode as well as after expiry or Dispose, so the direct client's password
    /// callback also fails once the session ends.
    /// </summary>
    public string Password => broker is not null || !IsValid
        ? throw new UnauthorizedAccessException("관리 인증이 만료되었거나 위임 세션입니다. 비밀번호를 편집기로 전달하지 않습니다.") : secret!;
    /// <summary>
    /// Created once and reused for every request until Dispose clears it. In direct mode it fetches
    /// the password through a callback on each use.
    /// </summary>
    public LocalClient Client() => client ??= broker is null
        ? new LocalClient(null, () => Password, ManagementDialogs.ApproveFirstConnection)
        : new LocalClient(broker.Send);
    /// <summary>
    /// Direct mode checks the password against the local store for the current Windows user on
    /// loopback. Broker mode forwards the check to the broker.
    /// </summary>
    public void VerifyLocal()
    { if (broker is not null) broker.VerifyLocal(); else new StoreSecurity(StoreSecurity.DefaultDirectory).Verify(Password, Environment.UserName, IPAddress.Loopback); }
    public void ChangeLocalPassword(string password)
    { if (broker is not null) broker.ChangeLocalPassword(password); else new StoreSecurity(StoreSecurity.DefaultDirectory).Change(Password, password, Environment.UserName, IPAddress.Loopback); }
    public void Logout() { broker?.Logout(); Dispose(); }
    public void Dispose() { broker?.Release(); secret = null; client = null; }
}

public static class ManagementDialogs
{
    /// <summary>
    /// Matches each registered node to a response that has an equal ServerId or shares any address
    /// key with it. Unmatched nodes stay unchanged. If a match contradicts an already pinned
    /// ServerId or certificate hash (compared case-insensitively), the whole call throws, so
    /// nothing is merged. Otherwise pinned values are kept, missing ones are filled in, and name,
    /// addresses, inventory and checks are refreshed. For example, a node with no id and address
    /// key X matched to a response with id S1 and key X gains S1.
    /// </summary>
    internal static List<ServerNode> ConfirmLoginNodes(List<ServerNode> original, List<ServerNode> confirmed)
        => original.Select(node =>
        {
            var response = confirmed.FirstOrDefault(c => (node.ServerId is not null && c.ServerId == node.ServerId)
                || c.Addresses.Any(a => node.Addresses.Any(b => a.Key == b.Key)));
            if (response is null) return node;
            if ((node.ServerId is not null && node.ServerId != response.ServerId)
                || (node.CertificateSha256 is not null && !string.Equals(node.CertificateSha256, response.CertificateSha256, StringComparison.OrdinalIgnoreCase)))
                throw new UnauthorizedAccessException("등록된 서버 신원·보안 키가 로그인 응답과 다릅니다. 기존 서버 목록을 유지합니다.");
            return node with
            {
                ServerId = node.ServerId ?? response.ServerId,
                CertificateSha256 = node.CertificateSha256 ?? response.CertificateSha256,
                Name = response.Name, ReportedAddresses = response.ReportedAddresses,
                NetworkInventory = response.NetworkInventory, EndpointChecks = response.EndpointChecks
            };
        }).ToList();

    /// <summary>
    /// Passed to the direct-mode client in ConsoleAccess.Client. Returns true only when the user
    /// presses OK.
    /// </summary>
    public static bool ApproveFirstConnection(string host, string fingerprint)
        => MessageBox.Show($"{host}\n\n처음 연결하는 서버입니다. 관리자가 지정한 매장 서버 주소가 맞는지 확인하세요.\n이 연결의 보안 키를 등록하고, 이후 키가 달라지면 연결을 차단합니다.\n최초 등록은 현재 내부망을 신뢰하는 절차입니다. 다른 서버로 의심되면 취소하세요.", "최초 매장 서버 연결 확인", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) == DialogResult.OK;

    static TextBox Box(bool password = false) => new() { Width = 470, UseSystemPasswordChar = password };
    static Form Dialog(string title) => new() { Text = title, Width = 550, Height = 470, StartPosition = FormStartPosition.CenterScreen, Font = new Font("맑은 고딕", 10F), FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false };
    /// <summary>
    /// Adds a caption label and then its control, so fields stack in order in the top-down panel.
    /// </summary>
    static void Line(FlowLayoutPanel panel, string label, Control control)
    { panel.Controls.Add(new Label { Text = label, AutoSize = true, Margin = new Padding(0, 9, 0, 3) }); panel.Controls.Add(control); }
    public static void ConfigureOnServer(bool reset = false)
    {
        // Both conditions are required before the protected store is created or reset.
        if (!ConsoleHost.IsServer() || !StoreSecurity.IsAdministrator())
            throw new UnauthorizedAccessException("매장 서버에서 Agent를 관리자 권한으로 실행한 뒤 비밀번호 설정/복구를 사용하세요.");
        var store = new StoreSecurity(StoreSecurity.DefaultDirectory);
        using var form = Dialog(reset ? "매장 관리 비밀번호 복구" : "매장 관리 비밀번호 최초 설정");
        var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(16) };
        form.Controls.Add(panel);
        var password = Box(true); var confirm = Box(true); var networks = Box();
        networks.Multiline = true; networks.Height = 64;
        networks.Text = store.Configured ? string.Join(Environment.NewLine, store.Networks())
            : string.Join(Environment.NewLine, ServerTopology.LocalAddresses().Where(n => !n.Address.StartsWith("169.254.")).Select(n => $"{n.Address}/{n.PrefixLength}").Distinct());
        Line(panel, "새 비밀번호 (길이·조합 자유, 빈 값은 불가)", password);
        Line(panel, "새 비밀번호 확인", confirm);
        Line(panel, "접속을 허용할 내부망 CIDR · 외부망은 반드시 제외하세요", networks);
        var status = new Label { Width = 470, Height = 50, Text = "이 서버에만 보호 저장됩니다. 다른 서버도 최초 1회 관리자 설정이 필요합니다." };
        panel.Controls.Add(status);
        var save = new Button { Text = reset ? "관리자 확인 후 재설정" : "최초 비밀번호 저장", AutoSize = true }; panel.Controls.Add(save);
        form.AcceptButton = save;
        save.Click += async (_, _) =>
        {
            if (password.Text != confirm.Text) { status.Text = "두 비밀번호가 다릅니다."; return; }
            if (reset && MessageBox.Show(form, "이 서버의 기존 인증을 무효화하고 비밀번호를 재설정할까요?", "관리자 복구", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            save.Enabled = false;
            try
            {
                // Values are read on the UI thread, because the background task must not touch
                // controls.
                var value = password.Text; var allowed = networks.Lines;
                // The directory is protected before the password and networks are written, in the
                // same background step.
                await Task.Run(() => { StoreSecurity.ProtectDirectory(StoreSecurity.DefaultDirectory); if (reset) store.ResetFromTrustedServer(value, allowed); else store.Initialize(value, allowed); });
                form.DialogResult = DialogResult.OK; form.Close();
            }
            catch (Exception exception) { status.Text = exception.Message; }
            finally { save.Enabled = true; }
        };
        ConsoleTheme.DialogStyle(form); form.ShowDialog();
        // Runs after the dialog closes whether the user saved or cancelled.
        password.Clear(); confirm.Clear();
    }
    public static ConsoleAccess? Authenticate(string root, NetworkSettings? proposed = null, string utility = "all") => ManagementBroker.Authenticate(root, proposed, utility);
    internal static ConsoleAccess? AuthenticateDirect(string root, NetworkSettings? proposed = null, TimeSpan? lifetime = null)
    {
        var server = ConsoleHost.IsServer();
        var store = new StoreSecurity(StoreSecurity.DefaultDirectory);
        // If setup is cancelled, the store stays unconfigured and login is not offered.
        if (server && !store.Configured)
        {
            ConfigureOnServer();
            if (!store.Configured) return null;
        }
        // Proposed settings are used in memory and are never saved by this method.
        var config = proposed ?? NetworkSettings.Load(root);
        using var form = new ServerLoginDialog(config, server);
        ConsoleAccess? result = null;
        // Replaces the config that the login handler reads, so the next attempt uses the reloaded
        // list.
        form.ReloadButton.Click += (_, _) =>
        {
            try { config = NetworkSettings.Load(root); form.ShowServers(config, server); }
            catch (Exception exception) { form.StatusLabel.Text = exception.Message; }
        };
        form.LoginButton.Click += async (_, _) =>
        {
            // A client machine needs a target to log in. A server can succeed on local
            // verification alone.
            if (!server && config.Targets.Count == 0)
            { form.StatusLabel.Text = "저장된 서버 목록이 없습니다. 서버에서 목록을 먼저 저장하세요."; return; }
            form.SetWorking(true); form.StatusLabel.Text = "매장 비밀번호로 대표 서버를 확인합니다…";
            // A fresh candidate is created per attempt, and the finally block disposes it unless
            // it was handed over as the result.
            ConsoleAccess? candidate = new ConsoleAccess(form.PasswordBox.Text, lifetime ?? TimeSpan.FromMinutes(30));
            try
            {
                StoreSecurity.ValidatePassword(candidate.Password);
                if (server) await Task.Run(candidate.VerifyLocal);
                var confirmed = new List<ServerNode>(); var errors = new List<string>();
                // LoginTargets yields at most the first target, so only one server is contacted
                // here.
                foreach (var node in LoginTargets(config))
                {
                    try
                    {
                        var connected = await candidate.Client().SendNodeAsync(node, new("identity"));
                        // Login goes to the node returned by the identity reply, not to the
                        // registered entry.
                        await candidate.Client().SendNodeAsync(connected.Node, new("login"));
                        confirmed.Add(connected.Node); form.SetServerStatus(node.Key, "연결 완료", true);
                    }
                    catch (Exception exception) { errors.Add($"{node.Name} · {exception.Message}"); form.SetServerStatus(node.Key, "확인 필요", false); }
                }
                // On a client, reaching no target fails the attempt and shows every error. On a
                // server, local verification has already passed.
                if (!server && confirmed.Count == 0) throw new UnauthorizedAccessException(string.Join(Environment.NewLine, errors));
                if (confirmed.Count > 0)
                {
                    var original = config.Targets;
                    config.Nodes = ConfirmLoginNodes(original, confirmed);
                    if (proposed is null) config.Save(root);
                }
                if (errors.Count > 0 && server)
                    MessageBox.Show(form, "대표 서버에 연결하지 못했습니다. 서버 등록 화면에서 대표 서버 상태를 확인하세요.\n\n" + string.Join("\n", errors), "대표 서버 연결 확인", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // Clearing candidate transfers ownership to result, so the finally block does not
                // dispose the successful session.
                result = candidate; candidate = null; form.SetWorking(false); form.DialogResult = DialogResult.OK; form.Close();
            }
            catch (Exception exception) { form.StatusLabel.Text = exception.Message; }
            finally { candidate?.Dispose(); form.SetWorking(false); }
        };
        form.ShowDialog();
        return result;
    }
    public static IEnumerable<ServerNode> LoginTargets(NetworkSettings network)
        => network.Targets.Take(1);
    public static async Task<bool> ChangePassword(IWin32Window owner, ConsoleAccess access, NetworkSettings network, bool localServer)
    {
        using var form = Dialog("매장 관리 비밀번호 변경"); form.Height = 290;
        var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(16) };
        form.Controls.Add(panel);
        var password = Box(true); var confirm = Box(true);
        Line(panel, "새 비밀번호 (현재 로그인 비밀번호로 변경 권한 확인)", password); Line(panel, "새 비밀번호 확인", confirm);
        var save = new Button { Text = "선택된 매장 서버 비밀번호 변경", AutoSize = true, DialogResult = DialogResult.OK }; panel.Controls.Add(save);
        ConsoleTheme.DialogStyle(form);
        // Closing the dialog any way other than the save button changes nothing.
        if (form.ShowDialog(owner) != DialogResult.OK) return false;
        // Checks run after the dialog has closed, so a mismatch throws to the caller instead of
        // reopening the form.
        var next = password.Text; if (next != confirm.Text) throw new InvalidOperationException("두 비밀번호가 다릅니다."); StoreSecurity.ValidatePassword(next);
        password.Clear(); confirm.Clear();
        if (network.Targets.Count == 0 && !localServer) throw new InvalidOperationException("변경할 매장 서버가 없습니다. 기본 서버 설정에서 서버를 등록하세요.");
        var results = new List<string>();
        // Each target is tried independently; a failure is recorded and the loop continues.
        foreach (var node in network.Targets)
        {
            try
            {
                await access.Client().SendNodeAsync(node, new("change-password", null, null, null, null, false, null, null, new ManagementSecret(next)));
                results.Add($"{node.Name} · 변경 완료");
            }
            catch (Exception exception) { results.Add($"{node.Name} · 변경 확인 실패: {exception.Message}"); }
        }
        // The local store is changed only on a server with no registered targets.
        if (network.Targets.Count == 0 && localServer) { await Task.Run(() => access.ChangeLocalPassword(next)); results.Add("이 서버 · 변경 완료"); }
        // Logs out after every attempt regardless of outcome, so the user must sign in again with
        // the new password.
        access.Logout();
        MessageBox.Show(owner, string.Join(Environment.NewLine, results) + "\n\n인증을 해제합니다. 실패한 서버는 기존 비밀번호 또는 새 비밀번호로 상태를 확인하세요.", "서버별 비밀번호 변경 결과");
        return true;
    }
}
