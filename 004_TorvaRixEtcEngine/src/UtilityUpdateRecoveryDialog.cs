/*
 * A WinForms dialog lists earlier utility-update operations that UtilityUpdateOperation.Review
 * finds for a root and utility. It shows the selected operation's outcome, recovery state, report
 * state and release hash. After the user confirms, it runs a recovery for that operation. In
 * local-user mode it calls UtilityUpdateLocalUser.RecoverOriginalAsync. Otherwise it goes through
 * an existing agent connection and UtilityUpdateOperation.RecoverAsync, using the machine-wide
 * agent state folder. A busy flag disables the controls and blocks closing while a recovery runs,
 * and each result or error is appended to the detail text.
 */
namespace TorvaRix.EtcEngine;

public sealed class UtilityUpdateRecoveryDialog : Form
{
    private readonly ComboBox operations = new() { Dock = DockStyle.Top, DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly TextBox detail = new() { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
    private readonly Button recover = new() { Dock = DockStyle.Bottom, Height = 42, Text = "선택한 원 작업 · 안전 복구 / 결과 재보고" };
    /// <summary>
    /// True for the whole of a recovery click; it stops a second click from starting another run
    /// and lets FormClosing refuse to close.
    /// </summary>
    private bool busy;
    public UtilityUpdateRecoveryDialog(string root, string utility, bool localUser = false)
    {
        Text = utility + (localUser ? " 로컬 사용자 원 작업" : " 기존 관리형 업데이트 작업");
        Width = 720;
        Height = 420;
        StartPosition = FormStartPosition.CenterParent;
        Controls.Add(detail);
        Controls.Add(operations);
        Controls.Add(recover);
        var agentState = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TorvaRix", "ETCAgent");
        // Local-user mode reads the handoff state root; central mode reads
        // "utility-update-operations" under the ProgramData agent folder, which is also handed to
        // the agent call below.
        string stateRoot = localUser ? UtilityUpdateUserHandoff.StateRoot : Path.Combine(agentState, "utility-update-operations");
        foreach (var item in UtilityUpdateOperation.Review(root, stateRoot, utility, localUser ? "local-user" : "central")) operations.Items.Add(item);
        operations.DisplayMember = nameof(UtilityUpdateOperationReview.OperationId);
        operations.SelectedIndexChanged += (_, _) =>
        {
            if (operations.SelectedItem is UtilityUpdateOperationReview record) detail.Text = $"원 ID: {record.OperationId}\r\n결과: {record.Outcome} / 복구: {record.RecoveryState} / 보고: {record.ReportState}\r\n릴리스 SHA: {record.ReleaseSha256}\r\n\r\n파일 교체를 새로 승인하지 않습니다. 기존 저널의 검증된 백업 복구 또는 같은 원 영수증 보고만 합니다.\r\n수정·불명 파일은 보존하며 실제 프로그램을 자동 실행하지 않습니다.";
        };
        // With no reviewed operations the button stays disabled, so the click handler never runs
        // without a selection.
        if (operations.Items.Count > 0) operations.SelectedIndex = 0; else { recover.Enabled = false; detail.Text = "현재 ETC 위치/제품에 해당하는 검증된 원 작업이 없습니다. 손상·다른 권한의 원장은 보존합니다."; }
        recover.Click += async (_, _) =>
        {
            if (busy || operations.SelectedItem is not UtilityUpdateOperationReview item) return;
            if (MessageBox.Show(this, item.OperationId + "\r\n기존 작업 복구 / 같은 결과 재보고를 진행할까요?", "원 작업 확인", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            busy = true;
            recover.Enabled = false;
            operations.Enabled = false;
            try
            {
                UtilityUpdateOperationResult? result = null;
                if (localUser)
                {
                    result = await UtilityUpdateLocalUser.RecoverOriginalAsync(root, item, CancellationToken.None);
                }
                else
                {
                    var report = await InstallerOutcomeReporting.WithExistingAgentAsync(agentState, async (transport, api, _) =>
                    {
                        transport.Client.BaseAddress = api;
                        // The host's receive/install callback always throws, so a recovery through
                        // this host cannot fetch or install a new release.
                        var host = new UtilityUpdateHttpHost(transport.Client, agentState, (_, _, _, _) => throw new IOException("recovery-cannot-receive-or-install"), null);
                        // Recovery gets a 30-second budget, and Task.Run keeps its work off the UI
                        // thread.
                        using var budget = new CancellationTokenSource(TimeSpan.FromSeconds(30));
                        result = await Task.Run(() => UtilityUpdateOperation.RecoverAsync(root, stateRoot, item.OperationId, host, budget.Token));
                        return new InstallerReportResult(0, 0, "recovery-reviewed");
                    });
                    // result is still null if the agent callback never reached the assignment, so
                    // the agent's report status is raised as an error.
                    if (result is null) throw new IOException("기존 기계 등록 확인 필요 · " + report.Status);
                }
                detail.AppendText($"\r\n\r\n복구 관측: {result.Outcome} / 파일 목표 확인 {result.FilesVerified}\r\n보고: {result.ReportState} / 기동: {result.LaunchObservation}\r\n원 영수증과 후속 복구 관측은 별도 보존합니다.");
            }
            catch (Exception error) { detail.AppendText("\r\n확인 필요 · 원 작업 보존: " + error.Message); }
            finally { busy = false; recover.Enabled = true; operations.Enabled = true; }
        };
        // Closing is cancelled while busy so the awaited recovery can still update this form's
        // controls.
        FormClosing += (_, e) => { if (busy) e.Cancel = true; };
    }
}
