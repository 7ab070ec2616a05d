/*
 * Builds a window that updates one utility on the current server through
 * UtilityUpdateLocalUser.RunAsync. Starting the update disables the buttons and runs the work off
 * the UI thread. A Yes/No prompt on the UI thread answers the release confirmation, and progress
 * reports are added to the summary log and the hidden details box. The running flag blocks
 * closing, recovery and a second start until the work ends, and Succeeded records a run that
 * finished without an exception.
 */
using System.Windows.Forms;

namespace TorvaRix.EtcEngine;

public sealed class ManualUtilityUpdateDialog : Form
{
    public bool Succeeded { get; private set; }

    public ManualUtilityUpdateDialog(string root, string utility)
    {
        ManualUtilityUpdate.FileNames(utility);
        Text = utility + " 수동 업데이트 · " + Environment.MachineName;
        Width = 650;
        Height = 300;
        StartPosition = FormStartPosition.CenterScreen;
        var log = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
        var details = new TextBox { Dock = DockStyle.Bottom, Height = 80, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Visible = false };
        var toggle = new Button { Text = "자세히 보기", Dock = DockStyle.Bottom, Height = 30 };
        // Only the extra technical details box is shown or hidden; the summary log always stays
        // visible.
        toggle.Click += (_, _) => details.Visible = !details.Visible;
        var progress = new ProgressBar { Dock = DockStyle.Bottom, Height = 25 };
        var start = new Button { Text = "이 서버에 업데이트", Dock = DockStyle.Bottom, Height = 42 };
        var running = false;
        var localCandidate = new Button { Text = "로컬 TEST 후보 · 승인 / 원 ID 조회", Dock = DockStyle.Bottom, Height = 38 };
        localCandidate.Click += (_, _) =>
        {
            try { LocalUpdateCandidateDialog.Open(this, root, utility); }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "후보 업데이트 확인"); }
        };
        // The form's height grows by each added button's height so the bottom-docked controls do
        // not shrink the log area.
        Controls.Add(log); Controls.Add(details); Controls.Add(toggle); Controls.Add(progress); Controls.Add(start); Controls.Add(localCandidate); Height += 38;
        var recovery = new Button { Text = "로컬 원 작업 조회 · 안전 복구", Dock = DockStyle.Bottom, Height = 34 };
        Controls.Add(recovery); recovery.Click += (_, _) =>
        {
            // Clicks are ignored while an update is running, so recovery cannot start in the
            // middle of it.
            if (running) { return; }
            try { using var dialog = new UtilityUpdateRecoveryDialog(root, utility, localUser: true); dialog.ShowDialog(this); }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "원 작업 보존"); }
        }; Height += 34;
        ConsoleTheme.DialogStyle(this);
        ConsoleTheme.ButtonStyle(start, "save", primary: true);
        log.Text = UserOperationDisplay.DateHeader(DateTimeOffset.UtcNow) + "\r\n" + utility + "만 현재 서버에 업데이트합니다.\r\n설정/이미지 유지 · 다음 실행부터 새 버전 사용";
        details.Text = "대상 위치: " + root;
        // Closing is cancelled while the update runs, so the window stays open until the async
        // handler reaches its finally block.
        FormClosing += (_, e) => { if (running) { e.Cancel = true; } };
        start.Click += async (_, _) =>
        {
            // This check stops a second run after a double click or after a run has already
            // succeeded.
            if (running || Succeeded) { return; }
            running = true;
            start.Enabled = false;
            localCandidate.Enabled = false;
            // The Progress object is created on the UI thread, so reports sent from the worker
            // thread run this handler back on the UI thread.
            var uiProgress = new Progress<ManualUtilityUpdate.Progress>(p =>
            {
                progress.Value = p.Percent;
                log.AppendText("\r\n" + UserOperationDisplay.Entry(DateTimeOffset.UtcNow, UserOperationState.진행, p.Stage));
                details.AppendText("\r\n" + UserOperationDisplay.TechnicalTime(DateTimeOffset.UtcNow) + " | " + UserOperationDisplay.SafeDetail(p.Detail));
            });
            try
            {
                var detail = await Task.Run(() => UtilityUpdateLocalUser.RunAsync(root, utility, release =>
                {
                    // RunContinuationsAsynchronously stops code awaiting this task from running
                    // inline on the UI thread inside SetResult.
                    var answer = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                    // BeginInvoke shows the prompt on the UI thread while the worker waits; the
                    // result is true only when Yes is clicked.
                    BeginInvoke(new Action(() => answer.SetResult(MessageBox.Show(this, $"{root} / {utility}\r\n목표 {release.Version} / 파일 {release.Files.Length}개\r\n릴리스 SHA {UtilityUpdateOperation.ReleaseDigest(release)}\r\n기존 프로그램의 확인된 현재 SHA를 백업하고 이 후보로 교체합니다. 설정은 유지합니다.\r\n로컬 사용자 승인·OS 파일 권한을 사용하며 중앙 승인/Saved로 표시하지 않습니다. 진행할까요?", "현재 서버 업데이트 확인", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)));
                    return answer.Task;
                }, p =>
                {
                    ((IProgress<ManualUtilityUpdate.Progress>)uiProgress).Report(p);
                    return Task.CompletedTask;
                }));
                // This is reached only if RunAsync completes without throwing, and the start
                // button stays disabled afterwards.
                Succeeded = true;
                log.AppendText("\r\n" + UserOperationDisplay.Entry(DateTimeOffset.UtcNow, UserOperationState.완료, "현재 서버의 유틸리티 파일 업데이트를 확인했습니다. 다음 실행과 실제 동작은 별도 확인하세요."));
                details.AppendText("\r\n" + UserOperationDisplay.SafeDetail(detail));
                start.Text = "완료 · 창을 닫으세요";
            }
            catch (Exception exception)
            {
                log.AppendText("\r\n" + UserOperationDisplay.Entry(DateTimeOffset.UtcNow, UserOperationState.실패, UserOperationDisplay.ErrorMessage(exception)));
                details.AppendText("\r\n" + UserOperationDisplay.SafeDetail(exception.ToString()));
                // After a failure the start button is enabled again so the update can be retried.
                start.Enabled = true;
            }
            finally
            {
                running = false;
                localCandidate.Enabled = true;
            }
        };
    }
}
