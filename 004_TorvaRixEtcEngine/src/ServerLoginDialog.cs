/*
 * Shows the store management login window: a server list with an address and status per server, a
 * masked password box, and reload and login buttons. The buttons are public so a caller can attach
 * their handlers. The constructor builds and docks the controls and fills the list through
 * ShowServers. While a login runs, SetWorking locks the inputs, and SetServerStatus writes each
 * server's result into the status column, finding the row by the node key stored as the item name.
 */
namespace TorvaRix.EtcEngine;

/// <summary>
/// The store management login: the servers the login goes to, each with its status, the password
/// box and the reload/login buttons. ManagementDialogs.AuthenticateDirect wires the buttons.
/// </summary>
public sealed class ServerLoginDialog : Form
{
    private readonly ListView servers = new()
    {
        Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HeaderStyle = ColumnHeaderStyle.Nonclickable,
        MultiSelect = false, BorderStyle = BorderStyle.None
    };
    private readonly Label guide = new() { Dock = DockStyle.Top, Height = 44, Padding = new Padding(12, 10, 12, 0) };
    public Button ReloadButton { get; } = new() { Text = "서버 목록 새로 읽기", AutoSize = true };
    public Button LoginButton { get; } = new() { Text = "로그인", AutoSize = true };
    public Label StatusLabel { get; } = new() { Dock = DockStyle.Bottom, Height = 52, Padding = new Padding(12, 6, 12, 0) };
    public TextBox PasswordBox { get; } = new() { UseSystemPasswordChar = true, Width = 300 };

    public ServerLoginDialog(NetworkSettings config, bool server)
    {
        Text = "매장 관리 로그인";
        Width = 620; Height = 420; MinimumSize = new Size(480, 340);
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
        Font = new Font("맑은 고딕", 10F);
        servers.Columns.Add("서버", 200);
        servers.Columns.Add("접속 주소", 200);
        // Status is the third column, index 2, which SetServerStatus writes into.
        servers.Columns.Add("상태", 160);
        var entry = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 52, Padding = new Padding(10, 8, 10, 0), WrapContents = false };
        entry.Controls.Add(new Label { Text = "매장 관리 비밀번호", AutoSize = true, Margin = new Padding(0, 8, 8, 0) });
        entry.Controls.Add(PasswordBox);
        // RightToLeft puts the first control added at the right: Login is rightmost, then Cancel,
        // then Reload at the left.
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 52, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
        var cancel = new Button { Text = "취소", AutoSize = true, DialogResult = DialogResult.Cancel };
        buttons.Controls.AddRange([LoginButton, cancel, ReloadButton]);
        // Enter presses Login, and Escape presses Cancel, which closes the dialog with
        // DialogResult.Cancel.
        AcceptButton = LoginButton; CancelButton = cancel;
        // Docking starts from the last control added. The buttons take the bottom edge, the
        // password row sits above them and the status label above that. The guide takes the top,
        // and the list fills the middle.
        Controls.Add(servers); Controls.Add(guide); Controls.Add(StatusLabel); Controls.Add(entry); Controls.Add(buttons);
        ShowServers(config, server);
        // DialogStyle restyles every button, so the login button is marked primary after it.
        ConsoleTheme.DialogStyle(this); ConsoleTheme.ButtonStyle(LoginButton, "server", true);
        Shown += (_, _) => PasswordBox.Focus();
    }

    /// <summary>Lists the servers the login goes to, which is only the main server (the first).</summary>
    public void ShowServers(NetworkSettings config, bool server)
    {
        servers.Items.Clear();
        foreach (var node in ManagementDialogs.LoginTargets(config))
        {
            // The node's first candidate address is shown; if it has none, a placeholder text is
            // shown instead.
            var endpoint = ServerTopology.Candidates(node, []).FirstOrDefault()?.Key ?? "사용 주소 없음";
            // The item Name is the node key, which SetServerStatus searches for; every row starts
            // with the waiting status.
            servers.Items.Add(new ListViewItem([node.Name ?? "확인 필요", endpoint, "대기"]) { Name = node.Key });
        }
        guide.Text = server
            ? "이 서버의 관리 비밀번호를 확인한 뒤 대표 서버에 로그인합니다."
            : servers.Items.Count == 0 ? "저장된 서버 목록이 없습니다. 서버에서 목록을 먼저 저장하세요."
            : "대표 서버에 매장 관리 비밀번호로 로그인합니다.";
    }

    /// <summary>While working, the password and buttons are locked so a second login cannot start.</summary>
    public void SetWorking(bool working)
    {
        UseWaitCursor = working;
        PasswordBox.Enabled = ReloadButton.Enabled = LoginButton.Enabled = !working;
    }

    public void SetServerStatus(string nodeKey, string text, bool ok)
    {
        // Find matches item names only, so an unknown key changes nothing and rows with a
        // duplicate key all get the same text.
        foreach (ListViewItem item in servers.Items.Find(nodeKey, false))
        {
            item.SubItems[2].Text = text;
            item.ForeColor = ok ? Color.FromArgb(18, 122, 68) : Color.FromArgb(190, 40, 40);
        }
    }
}
