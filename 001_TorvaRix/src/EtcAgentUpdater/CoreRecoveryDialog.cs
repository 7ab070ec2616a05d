/*
 * Shows a modal WinForms dialog where the user checks the local recovery state of a pending core
 * update and then commits the recovery. When the dialog is first shown, Review runs
 * CoreLocalRecovery.Review on a worker thread and fills the summary and details tabs. The backup
 * button repeats the review against a chosen backup folder. The recover button asks again for
 * confirmation and then runs CoreLocalRecovery.Recover. The local functions and handlers share the
 * captured busy, reviewed and completed state. Show returns completed once the dialog closes.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows.Forms;
using TorvaRix.EtcEngine;

namespace TorvaRix.EtcAgentUpdater;

internal static class CoreRecoveryDialog
{
    internal static bool Show(
        Form owner,
        PendingCoreUpdateEvidence pending,
        string root,
        Action<Form>? previewForTest = null,
        CoreInstaller.Manifest? verifiedRelease = null)
    {
        // One host is built up front and shared by every review and recovery call, carrying
        // verifiedRelease even when it is null.
        var host = new WindowsLocalRecoveryHost(verifiedRelease);
        // Holds the result of the last successful review; while it is null, recovery cannot run.
        LocalRecoveryReview? reviewed = null;
        var busy = false;
        var consent = new CheckBox();
        var refresh = new Button();
        var backup = new Button();
        var recover = new Button();
        var close = new Button();
        var summary = new TextBox();
        TextBox details;
        // backupDirectory and restoreFiles are set together by the backup button and cleared
        // together by the refresh button.
        string? backupDirectory = null;
        var restoreFiles = false;
        using var dialog = new Form
        {
            Text = "ETC 이전 작업 · 로컬 복구 검토",
            Width = 790, Height = 610, StartPosition = FormStartPosition.CenterParent, Font = owner.Font,
            MinimizeBox = false, MaximizeBox = false
        };

        var note = new Label
        {
            Dock = DockStyle.Top, Height = 75, Padding = new Padding(14),
            Text = "현재 파일과 실제 실행 상태를 먼저 확인합니다. 준비 기록만으로 복원을 요구하지 않습니다.\n기록 보존 종료와 파일 복원은 구분하며, 새 설치는 별도 버튼으로 진행합니다."
        };
        var tabs = new TabControl { Dock = DockStyle.Fill };
        var review = new TabPage("1 복구 검토");
        var info = new TabPage("2 자세히 보기");
        tabs.TabPages.AddRange([review, info]);
        summary.Dock = DockStyle.Fill; summary.Multiline = true; summary.ReadOnly = true; summary.ScrollBars = ScrollBars.Vertical;
        review.Controls.Add(summary);
        details = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false };
        info.Controls.Add(details);
        var buttons = new Panel { Dock = DockStyle.Bottom, Height = 125 };
        consent.Left = 14; consent.Top = 10; consent.Width = 730; consent.Height = 30;
        consent.Text = "현재 파일 검증과 표시된 종료 대상을 확인했습니다. 실제 상태를 재검증하고 이력을 보존합니다.";
        refresh.Left = 14; refresh.Top = 50; refresh.Width = 110; refresh.Height = 35; refresh.Text = "현재 파일 검토";
        backup.Left = 134; backup.Top = 50; backup.Width = 135; backup.Height = 35; backup.Text = "파일 복원 검토"; backup.Enabled = false;
        recover.Left = 280; recover.Top = 50; recover.Width = 260; recover.Height = 35; recover.Text = "작업 종료 확인·이력 보존"; recover.Enabled = false; close.Left = 630; close.Top = 50; close.Width = 115; close.Height = 35; close.Text = "닫기";
        buttons.Controls.AddRange([consent, refresh, backup, recover, close]);
        dialog.Controls.Add(tabs); dialog.Controls.Add(note); dialog.Controls.Add(buttons);

        // Set only after Recover returns; it is the method's result and keeps the finally block
        // from re-enabling controls.
        var completed = false;
        // True only when the last review failed with a CoreCurrentFileVerificationException that
        // allows restoration; it gates the backup button.
        var canReviewRestoration = false;

        // The argument says whether controls are usable, so busy becomes its inverse. For example,
        // after a successful review with consent unchecked, SetBusy(true) enables refresh, close
        // and consent but leaves recover disabled.
        void SetBusy(bool value)
        {
            busy = !value;
            refresh.Enabled = close.Enabled = consent.Enabled = value;
            backup.Enabled = value && canReviewRestoration;
            recover.Enabled = value && reviewed is not null && consent.Checked;
        }
        async Task Review()
        {
            // Each review opens its own observation session, and the last emitted status is
            // appended to the summary in finally on both success and failure.
            var observation = new RecoveryObservationSession("recovery-review");
            var observationStatus = observation.Emit("started", "unchanged", "not-attempted");
            // Clearing the review and consent before the run means a stale review can never be
            // committed, and consent must be given again after every review.
            reviewed = null;
            consent.Checked = false;
            canReviewRestoration = false;
            SetBusy(false);
            summary.Text = "현재 기록·실행 주체·파일을 검토하고 있습니다…";
            try
            {
                // Task.Run keeps the UI responsive, and the await resumes on the UI thread, so the
                // control updates that follow are allowed.
                reviewed = await Task.Run(() => CoreLocalRecovery.Review(
                    pending, root, backupDirectory,
                    host: host, restoreFiles: restoreFiles));
                observationStatus = observation.Emit("finished", "unchanged", "not-attempted");
                // RequiresRestoration picks both the recover button label and the first summary
                // line.
                recover.Text = reviewed.RequiresRestoration
                    ? "검토한 파일 복원·이력 보존" : "작업 종료 확인·이력 보존";
                summary.Text = (reviewed.RequiresRestoration ? "별도 파일 복원 검토 완료" : "현재 파일 검증 완료 · 백업 복원 불필요")
                    + "\r\n" + (reviewed.UnconfirmedPreparationRecord
                        ? "이전 준비 기록입니다. 이 표시만으로 미실행을 단정하지 않으며 실제 종료·잠금을 다시 확인합니다.\r\n" : "")
                    + $"\r\n종료 대상: {reviewed.Processes.Length}개\r\n"
                    + string.Join("\r\n", reviewed.Processes.Select(p => $"• {Path.GetFileName(p.Path)}")) + "\r\n\r\n" +
                    string.Join("\r\n", reviewed.Files.Select(f => $"• {f.Name} · {(f.RestorePath is null ? "현재 파일 무결성 확인" : "검증된 백업으로 복원 필요")}"))
                    + "\r\n\r\n중앙 결과 ACK를 기다리지 않고 로컬 안전 상태를 판정합니다. 원래 결과·Reported 값은 바꾸지 않습니다.";
                details.Text = UserOperationDisplay.SafeDetail(JsonSerializer.Serialize(new
                {
                    pending.CommandId, pending.AttemptId, pending.DeviceId, pending.ClaimSha256, pending.ReceiptSha256,
                    reviewed.Processes, reviewed.Files
                }, new JsonSerializerOptions { WriteIndented = true }));
            }
            catch (Exception ex)
            {
                observationStatus = observation.Emit("failed", "unchanged", "not-attempted", ex);
                // The backup button is offered only for this exception type with
                // CanReviewRestoration set; any other failure hides it.
                canReviewRestoration = ex is CoreCurrentFileVerificationException cv && cv.CanReviewRestoration;
                summary.Text = "현재 검토 미완료 · " + UserOperationDisplay.ErrorMessage(ex)
                    + "\r\n\r\n검토 중 파일 설치·복원은 실행하지 않았습니다.";
                details.Text = UserOperationDisplay.SafeDetail(ex.ToString());
            }
            finally
            {
                summary.Text += $"\r\n\r\n{observationStatus}";
                // Controls are re-enabled whether the review succeeded or failed.
                SetBusy(true);
            }
        }
        // Repeats the recover condition from SetBusy, so ticking consent during a run does not
        // enable recovery.
        consent.CheckedChanged += (_, _) => recover.Enabled = !busy && reviewed is not null && consent.Checked;
        // A plain refresh drops any chosen backup folder, so only the current files are checked.
        refresh.Click += async (_, _) => { restoreFiles = false; backupDirectory = null; await Review(); };
        backup.Click += async (_, _) =>
        {
            using var picker = new FolderBrowserDialog { Description = "파일 복원이 필요한 경우에만 검증할 백업 폴더를 선택하세요. 미승인 파일은 복원하지 않습니다." };
            // Cancelling the folder picker keeps the previous state and skips the re-review.
            if (picker.ShowDialog(dialog) == DialogResult.OK)
            {
                backupDirectory = picker.SelectedPath;
                restoreFiles = true;
                await Review();
            }
        };
        recover.Click += async (_, _) =>
        {
            // Repeats the enablement condition in case the click arrives after the state has
            // changed.
            if (reviewed is null || !consent.Checked) return;
            // A second confirmation whose text depends on RequiresRestoration; any answer except
            // OK returns without changing anything.
            if (MessageBox.Show(dialog,
                    reviewed.RequiresRestoration
                        ? "검토한 기존 작업만 종료하고 선택한 파일을 복원한 뒤 원본·실패 이력을 보존합니다. 새 설치는 시작하지 않습니다. 진행할까요?"
                        : "현재 파일을 복원하거나 바꾸지 않습니다. 실제 작업 종료·파일 잠금을 재검증하고 이전 기록을 보존 종료합니다. 새 설치는 별도입니다. 진행할까요?",
                    "로컬 복구 실행", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK) return;
            SetBusy(false);
            summary.Text = "실제 작업 종료·파일 독점 접근과 이력 보존을 재확인하고 있습니다…";
            var observation = new RecoveryObservationSession("recovery-commit");
            var observationStatus = observation.Emit("started", "unknown", "unknown");
            try
            {
                // Commits the exact review object shown to the user, together with the shared
                // host.
                var report = await Task.Run(() => CoreLocalRecovery.Recover(
                    reviewed!, true, host));
                completed = true;
                observationStatus = observation.Emit("finished",
                    reviewed.RequiresRestoration ? "restored" : "unchanged", "verified");
                summary.Text = (reviewed.RequiresRestoration
                    ? "검토한 파일 복원과 이전 이력 보존을 확인했습니다."
                    : "이전 준비·실패 이력의 보존 종료를 확인했습니다. 현재 파일은 바꾸지 않았습니다.")
                    + "\r\n\r\n새 파일 설치는 아직 실행하지 않았습니다. 원래 결과·Reported 값은 변경하지 않았습니다.\r\n\r\n"
                    + "이 결과는 이 PC의 보존 기록 기준입니다. 관찰 기록의 중앙 수신 확인은 설치 결과·새 버전 확정과 구분합니다.\r\n\r\n"
                    + "‘설치 창으로’를 누른 뒤 ‘새 설치 진행’을 눌러 별도로 설치하세요. 보존 기록 위치는 ‘자세히 보기’에서 확인할 수 있습니다.";
                details.Text = report;
                // busy is cleared directly instead of through SetBusy, so only the relabelled
                // close button comes back; refresh, backup, consent and recover stay disabled.
                busy = false;
                close.Text = "설치 창으로"; close.Enabled = true;
            }
            catch (Exception ex)
            {
                observationStatus = observation.Emit("failed", "unknown", "unknown", ex);
                // A failed recovery discards the review, so recover stays disabled until a new
                // review succeeds.
                reviewed = null;
                summary.Text = "복구 실행 미완료 · " + UserOperationDisplay.ErrorMessage(ex)
                    + "\r\n" + (ex.InnerException is null ? "" : UserOperationDisplay.ErrorMessage(ex.InnerException))
                    + "\r\n\r\n새 설치는 실행하지 않았습니다. 작업 종료·복원 상태를 다시 검토하세요.";
                details.Text = UserOperationDisplay.SafeDetail(ex.ToString());
            }
            finally
            {
                // The controls are touched only while the form still exists, and re-enabled only
                // when recovery did not complete.
                if (!dialog.IsDisposed) { summary.Text += $"\r\n\r\n{observationStatus}"; if (!completed) SetBusy(true); }
            }
        };
        close.Click += (_, _) => dialog.Close();
        // Blocks every close path, including the title-bar button, while an operation is running.
        dialog.FormClosing += (_, args) => { if (busy) args.Cancel = true; };
        // The test hook receives the built form with canned summary text, without showing it or
        // running a review, and the method returns false.
        if (previewForTest is not null)
        {
            summary.Text = "현재 파일 검증 완료 · 백업 복원 불필요\r\n이전 준비 기록입니다. 이 표시만으로 미실행을 단정하지 않으며 실제 종료·잠금을 다시 확인합니다.\r\n\r\n종료 대상: 1개\r\n• ETCAgent.exe\r\n\r\n• EtcAgent.exe · 현재 파일 무결성 확인\r\n• EtcLauncher.exe · 현재 파일 무결성 확인\r\n• EtcAgentUpdater.exe · 현재 파일 무결성 확인\r\n• EtcLauncher 콘솔.lnk · 현재 파일 무결성 확인\r\n\r\n원래 결과·Reported 값은 바꾸지 않습니다. 새 설치는 별도입니다.";
            previewForTest(dialog);
            return false;
        }
        // The first review starts when the dialog is first shown, not when it is constructed.
        dialog.Shown += async (_, _) => await Review();
        dialog.ShowDialog(owner);
        // ShowDialog blocks until the dialog closes, so this reports whether a recovery finished
        // during the session.
        return completed;
    }
}
