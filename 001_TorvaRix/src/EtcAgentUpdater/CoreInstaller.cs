/*
 * Installs or updates the Core executables from a fixed HTTPS manifest, and wraps that in a small
 * Windows Forms window. The window, when not already elevated, copies itself as a helper and
 * starts that copy through "runas". The elevated helper records outcomes, calls InstallAsync, and
 * reports pending results. InstallAsync downloads every manifest file into a fresh stage folder,
 * checks size and SHA-256, runs the ownership check, and hands off to Replace. Replace takes
 * hash-witnessed backups and rechecks that no matching runtime has reappeared before each
 * exclusive write. On failure it rolls back only files that still hold exactly what this run
 * wrote.
 */
using System.Diagnostics;
using System.Linq;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TorvaRix.EtcAgentUpdater;

/// <summary>
/// Static entry points shared by the GUI helper, InstallAsync and Replace; the only mutable static
/// state is the settable local-candidate hook and the runtime-query flag used by
/// DemandNoReappearedRuntime.
/// </summary>
internal static class CoreInstaller
{
    /// <summary>
    /// Optional hook invoked by the local-candidate button with the owner window and the normalized
    /// root; when it is null the click does nothing.
    /// </summary>
    internal static Action<IWin32Window, string>? OpenLocalCandidate;

    // ETC Core uses its own feed. Do not reuse the utility-suite feed.
    internal const string Feed = "https://www.etc-updates.example/downloads/etc-core/latest.json";
    /// <summary>
    /// One manifest entry: the file name, an absolute download URL, a 64-hex-digit SHA-256 and the
    /// exact byte size, all enforced by Validate and Verify.
    /// </summary>
    internal record Item(string Name, string Url, string Sha256, long Size);
    /// <summary>
    /// Release manifest read as JSON from Feed; UpdaterVersion and LauncherVersion, when present,
    /// override Version only for the shared-transfer receive of those two executables.
    /// </summary>
    internal record Manifest(string Version, Item[] Files, string? UpdaterVersion = null, string? LauncherVersion = null);
    /// <summary>
    /// The exact four-name set a manifest must contain; Replace looks up the console shortcut entry
    /// by this same name when it regenerates it.
    /// </summary>
    internal static readonly string[] Names = ["EtcAgent.exe", "EtcLauncher.exe", "EtcAgentUpdater.exe", "EtcLauncher 콘솔.lnk"];

    /// <summary>
    /// Rejects a manifest before any file is fetched or compared; Replace and CurrentPayloadMatches
    /// call it again, so a manifest built in code is checked the same way.
    /// </summary>
    internal static void Validate(Manifest m)
    {
        // Sorting both name lists and comparing them requires the same multiset, so a duplicate
        // entry fails even with four items. For example, two EtcAgent.exe entries plus the two
        // others make four names, but they do not equal Names. Version.TryParse needs at least two
        // numeric parts, so "5" fails and "5.0" passes.
        if (!Version.TryParse(m.Version, out _)
            || m.Files.Length != 4
            || !m.Files.Select(static x => x.Name).Order().SequenceEqual(Names.Order()))
            throw new IOException("코어 4개 파일 목록이 올바르지 않습니다.");
        // Integrity is established by the mandatory SHA-256 of every exact file after TLS download.
        foreach (var item in m.Files)
        {
            // new Uri throws UriFormatException on a relative or malformed URL, so a bad entry
            // fails here instead of reaching the host checks.
            var uri = new Uri(item.Url);
            // Each URL must be HTTPS on the one feed host and under the Core download folder. Size
            // must be between 1 byte and 188,743,680 bytes (180 × 1024 × 1024). The hash must be
            // exactly 64 hex digits, in either letter case, since later comparisons ignore case.
            if (uri.Scheme != Uri.UriSchemeHttps || uri.Host != "www.etc-updates.example" ||
                !uri.AbsolutePath.StartsWith("/downloads/etc-core/", StringComparison.Ordinal) ||
                item.Size is < 1 or > 188_743_680 || item.Sha256.Length != 64 ||
                !item.Sha256.All(Uri.IsHexDigit)) throw new IOException("배포 정보 검증 실패");
        }
    }

    /// <summary>
    /// Every root passes through InstallPlanner.SafePath, so paths that method rejects stop here
    /// before any directory is created.
    /// </summary>
    internal static string Root(string value) => EtcAgentInstaller.InstallPlanner.SafePath(value, "설치 경로");
    /// <summary>
    /// Maps the window's short command line onto the silent-install parser, so the GUI and silent
    /// modes share one option grammar.
    /// </summary>
    internal static SilentInstallOptions GuiOptions(string[] args, string defaultRoot)
    {
        // With no arguments the window is non-helper, targets defaultRoot and requests an Agent
        // start.
        if (args.Length == 0) return new(defaultRoot, StartAgent: true, Helper: false, LogDirectory: null);
        // Otherwise a mode flag and a path are both required; anything else throws
        // ArgumentException, which Show turns into exit code 64.
        if (args.Length < 2 || (args[0] is not ("--show-core" or "--install-core"))) throw new ArgumentException("설치 창 옵션 오류");
        // Example: ["--install-core", "D:\\X", "--no-start-agent"] becomes ["--silent-helper",
        // "--etc-root", "D:\\X", "--no-start-agent"], while "--show-core" maps to "--silent".
        var resolved = new List<string> { args[0] == "--install-core" ? "--silent-helper" : "--silent", "--etc-root", args[1] };
        resolved.AddRange(args.Skip(2));
        return SilentCoreInstall.Parse([.. resolved]);
    }

    /// <summary>
    /// Runs the install window and returns its exit code: 64 for bad options, 10 once an elevated
    /// helper is started, 0 on success, 1 on failure, and 2 if the window closes before any run
    /// ends.
    /// </summary>
    internal static int Show(string[] args)
    {
        SilentInstallOptions options;
        try
        {
            // The defaultRoot argument only matters when args is empty, because GuiOptions ignores
            // it otherwise.
            options = GuiOptions(args, args.Length == 0 ? SilentCoreInstall.DefaultRoot(AppContext.BaseDirectory) : "G:\\ETC");
        }
        catch (Exception exception) when (exception is ArgumentException || exception is IOException)
        {
            // Option errors are still logged as a failed "review" observation before exiting, with
            // the outcome labels marking files unchanged.
            using var rejected = TorvaRix.EtcEngine.UpdateObservationOperation.Production("review");
            rejected.Fail(exception, "unchanged", "unknown");
            Console.Error.WriteLine("설치 창의 경로·옵션을 확인하세요: --show-core <ETC 경로> [--no-start-agent]");
            // 64 is returned without creating any window, so a caller can tell an option rejection
            // apart from an install failure.
            return 64;
        }

        // The GUI never creates Task/Run/Trust. --silent performs that explicit registration
        // through an already-installed canonical Agent and then follows the same Core update.
        options = options with { OperationId = options.OperationId ?? Guid.NewGuid().ToString("N") };
        // Initialization happens only after options parse, so a rejected command line never
        // touches the UI stack.
        ApplicationConfiguration.Initialize();
        var helper = options.Helper;
        // Stays 2 unless RunAsync reaches one of its terminal branches.
        var exitCode = 2;
        using var form = new Form();
        form.Text = $"ETC 코어 설치 / 업데이트 v{System.Reflection.Assembly.GetExecutingAssembly().GetName().Version}";
        form.Width = 580; form.Height = 360; form.StartPosition = FormStartPosition.CenterScreen; form.FormBorderStyle = FormBorderStyle.FixedDialog; form.MaximizeBox = false;
        form.Font = new Font("맑은 고딕", 10);
        // A missing or unreadable process icon is ignored; the form just keeps the default icon.
        try { form.Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath!); } catch { }
        var note = new Label { Left = 24, Top = 22, Width = 510, Height = 58, Text = "기존 Agent 실행파일 위치를 보존합니다.\nLauncher·Updater는 아래 ETC 폴더에서 교체합니다." };
        // In helper mode the root is read-only, so the elevated copy installs exactly the path its
        // parent passed on the command line.
        var input = new TextBox { Left = 24, Top = 90, Width = 510, Text = options.Root, ReadOnly = helper };
        var status = new Label { Left = 24, Top = 130, Width = 510, Height = 65, Text = "교체 위치를 확인하세요. 실행 중인 대상 프로그램은 직접 종료해 주세요. 시작 등록은 변경하지 않습니다." };
        var bar = new ProgressBar { Left = 24, Top = 198, Width = 510, Height = 16, Minimum = 0, Maximum = 100 };
        // The box is created unchecked and disabled, and nothing in this method changes it, so
        // startAgent.Checked is read as false everywhere below.
        var startAgent = new CheckBox { Left = 24, Top = 223, Width = 510, Height = 25, Text = "실행파일만 교체 · 기존 Agent 실행 상태와 시작 등록 유지", Checked = false, Enabled = false };
        var button = new Button { Left = 340, Top = 261, Width = 194, Height = 38, Text = "설치 / 업데이트" };
        form.Controls.AddRange([note, input, status, bar, startAgent, button]);
        // Shared by the click handlers and FormClosing; it blocks re-entry and window closing
        // while a run is in progress.
        bool busy = false;
        // Operator-reviewed local path. The helper still applies the selected canonical identity.
        var localCandidate = new Button { Left = 24, Top = 261, Width = 300, Height = 38, Text = "로컬 업데이트 후보 · 승인 / 원 ID 조회", Enabled = !helper };
        // The root is normalized through Root before the hook runs; any exception, including a
        // rejected path, is shown in a message box instead of ending the window.
        localCandidate.Click += (_, _) => { if (!busy) try { OpenLocalCandidate?.Invoke(form, Root(input.Text)); } catch (Exception exception) { MessageBox.Show(form, exception.Message, "로컬 후보 확인"); } };
        form.Controls.Add(localCandidate);
        // DPI scaling and the smaller font are applied after the fixed pixel layout above, so
        // positions scale together.
        form.AutoScaleMode = AutoScaleMode.Dpi;
        form.BackColor = Color.FromArgb(244, 247, 251); form.ForeColor = Color.FromArgb(23, 37, 60);
        form.Font = new Font("맑은 고딕", 9.5f);
        // Every control added so far moves down 40 pixels to make room for the 36-pixel header.
        // The header is added afterwards, so it is not shifted.
        foreach (Control control in form.Controls) control.Top += 40;
        form.Height += 40;
        // Docked to the top, so the header keeps its place regardless of the pixel offsets above.
        var header = new Panel { Dock = DockStyle.Top, Height = 36, BackColor = Color.FromArgb(16, 28, 48) };
        header.Controls.Add(new Label { Dock = DockStyle.Fill, Text = "ETC 코어 설치 / 업데이트", ForeColor = Color.White, Padding = new Padding(12, 0, 0, 0), TextAlign = ContentAlignment.MiddleLeft });
        header.Controls.Add(new Panel { Dock = DockStyle.Bottom, Height = 2, BackColor = Color.FromArgb(24, 199, 217) });
        form.Controls.Add(header);
        button.FlatStyle = FlatStyle.Flat; button.FlatAppearance.BorderSize = 0;
        button.BackColor = Color.FromArgb(23, 105, 210); button.ForeColor = Color.White;

        // Cancels user closing while busy; the handoff path clears busy before its own form.Close
        // so that close is not refused.
        form.FormClosing += (_, e) => { if (busy) e.Cancel = true; };
        // A single local function handles both modes. In non-helper mode it launches the elevated
        // helper and closes. In helper mode it performs the install and shows the result or
        // failure dialog.
        async Task RunAsync()
        {
            // A second click or Shown event during a run returns at once instead of starting an
            // overlapping install.
            if (busy) return;
            busy = true; button.Enabled = false;
            var installCompleted = false;
            var closeAfterResult = false;
            // The outer "review" observation spans the whole attempt and is finished or failed
            // exactly once by the branches below.
            using var observation = TorvaRix.EtcEngine.UpdateObservationOperation.Production("review");
            try
            {
                var root = Root(input.Text);
                SilentCoreInstall.Preflight(root);
                // Non-helper runs never install files themselves; they only preflight the root and
                // hand it to an elevated copy.
                if (!helper)
                {
                    using (var handoff = TorvaRix.EtcEngine.UpdateObservationOperation.Production("handoff"))
                    {
                        var source = Environment.ProcessPath ?? throw new IOException("실행 파일 경로 확인 실패");
                        // The helper runs from a copy of this executable, so the elevated process
                        // does not execute from the image that may later be replaced.
                        var helperPath = SilentCoreInstall.CopyHelper(source);
                        // ShellExecute with the "runas" verb is what requests elevation;
                        // ArgumentList keeps the root and ids intact even with spaces.
                        var process = new ProcessStartInfo(helperPath)
                        {
                            UseShellExecute = true, Verb = "runas", WorkingDirectory = Path.GetDirectoryName(helperPath)!
                        };
                        process.ArgumentList.Add("--install-core");
                        process.ArgumentList.Add(root);
                        // Passes the checkbox state on; with the checkbox as created, this is
                        // always --no-start-agent.
                        process.ArgumentList.Add(startAgent.Checked ? "--start-agent" : "--no-start-agent");
                        process.ArgumentList.Add("--log-directory");
                        process.ArgumentList.Add(Path.GetDirectoryName(source)!);
                        process.ArgumentList.Add("--operation-id");
                        process.ArgumentList.Add(options.OperationId!);
                        if (options.TransferCommandId is not null)
                        {
                            process.ArgumentList.Add("--transfer-command-id");
                            process.ArgumentList.Add(options.TransferCommandId);
                        }
                        // BindParent receives the start info plus the source and root before
                        // launch; the helper later waits on its parent through WaitForParentAsync.
                        SilentCoreInstall.BindParent(process, source, root);
                        using var child = Process.Start(process) ?? throw new IOException("설치 창 helper 실행 실패");
                        handoff.Finish();
                        observation.Finish();
                        // 10 tells the caller that work continued in the elevated helper, so this
                        // process's own exit is not the install result.
                        exitCode = 10;
                        busy = false;
                        form.Close();
                        return;
                    }
                }
                // Helper-only path from here: the bar resets and elevation is required before any
                // outbox or log write.
                bar.Value = 0;
                // Checked again inside the helper because a helper started without "runas" would
                // otherwise reach file replacement unelevated.
                if (!SilentCoreInstall.IsAdministrator()) throw new UnauthorizedAccessException("설치 helper는 관리자/SYSTEM 권한이 필요합니다.");
                // Log lines go to the parent's directory when --log-directory was passed,
                // otherwise beside the helper.
                var log = SilentCoreInstall.CreateLog(options.LogDirectory ?? AppContext.BaseDirectory, options.OperationId);
                log("GUI_HELPER_BEGIN");
                try
                {
                    // Waits for the parent before recording "started", so both processes are never
                    // working in the window at the same time.
                    await SilentCoreInstall.WaitForParentAsync(options);
                    // An outbox entry is saved before any download so that an interrupted install
                    // still leaves a durable "started" record for later reporting.
                    InstallerOutcomeOutbox.Save(new(
                        options.OperationId!, "started", root, startAgent.Checked, DateTimeOffset.UtcNow, null, false, false, null, "pending", false, false, null));
                    // Progress text goes to the log and, marshalled through BeginInvoke, to the
                    // status label; InstallAsync runs partly on other threads, so direct control
                    // access would be cross-thread.
                    await InstallAsync(root, text =>
                    {
                        log(text);
                        var recorded = DateTimeOffset.UtcNow;
                        form.BeginInvoke(() => status.Text = TorvaRix.EtcEngine.UserOperationDisplay.Entry(recorded, TorvaRix.EtcEngine.UserOperationState.진행, "설치 파일 준비와 검증을 진행합니다. 설치 완료는 별도로 확인합니다."));
                    }, value => form.BeginInvoke(() => bar.Value = value), null, startAgent.Checked, options.TransferCommandId, TorvaRix.EtcEngine.UpdateObservationOperation.Production);
                    // Set before the "installed" save so that a failure while saving or reporting
                    // is classified as a result-pending case, not as a failed install.
                    installCompleted = true;
                    InstallerOutcomeOutbox.Save(new(
                        options.OperationId!, "installed", root, startAgent.Checked, DateTimeOffset.UtcNow, DateTimeOffset.UtcNow,
                        true, startAgent.Checked, null, "pending", false, false, null));
                    log("COMPLETE exitCode=0 startAgent=" + startAgent.Checked + " centralApprovalConfirmed=false");
                    // Pending reports are attempted inline and then handed to a background worker,
                    // so a failed send here does not lose the outcome.
                    await SilentCoreInstall.ReportPendingAsync(log);
                    SilentCoreInstall.LaunchReportWorker(log, options.LogDirectory ?? AppContext.BaseDirectory);
                }
                catch (Exception exception)
                {
                    // Outcome storage and logging are each best-effort; a failure while recording
                    // must not replace the original exception, which is rethrown.
                    try { InstallerOutcomeOutbox.Save(InstallerOutcomeOutbox.Failure(options.OperationId!, root, startAgent.Checked, exception, installCompleted)); }
                    catch (Exception storageFailure) { try { log("OUTCOME_PENDING_STORAGE_FAILURE type=" + storageFailure.GetType().Name); } catch { } }
                    // The log tag distinguishes files already installed with an unconfirmed result
                    // from an install that failed before completion.
                    try { log((installCompleted ? "FILES_INSTALLED_RESULT_PENDING" : "FAILED") + " exitCode=1 type=" + exception.GetType().Name + " detail=" + exception); } catch { }
                    await SilentCoreInstall.ReportPendingAsync(log);
                    SilentCoreInstall.LaunchReportWorker(log, options.LogDirectory ?? AppContext.BaseDirectory);
                    throw;
                }
                // A normal return from the inner block always means the files were installed.
                installCompleted = true;
                observation.Finish("installed", "not-attempted");
                exitCode = 0;
                status.Text = TorvaRix.EtcEngine.UserOperationDisplay.Entry(
                    DateTimeOffset.UtcNow, TorvaRix.EtcEngine.UserOperationState.완료,
                    "코어 파일 설치를 확인했습니다. " + (startAgent.Checked
                        ? "Agent 로컬 준비 확인 완료 · 중앙 승인과 현장 동작은 별도 확인"
                        : "Agent 실행 생략 · 실제 동작 미확인"),
                    includeDate: true);
                // The second status line depends on whether central storage has acknowledged this
                // operation id.
                status.Text += Environment.NewLine + (TorvaRix.EtcEngine.InstallerOutcomeReporting.IsAcknowledged(options.OperationId!, null!) ? "이 설치 결과의 중앙 저장 ACK 확인 · 중앙 승인 별도" : "이 설치 결과의 중앙 저장 확인대기 · 기존 인증 채널에서 재보고 대기");
                bar.Value = 100;
                MessageBox.Show(form, status.Text + "\n\n콘솔: 설치 폴더의 ‘EtcLauncher 콘솔’ 바로가기\n확인을 누르면 설치 창이 자동으로 닫힙니다.", "ETC 코어 설치 / 업데이트 완료", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // Reached only after the user dismisses the summary; finally then closes the
                // window.
                closeAfterResult = true;
            }
            catch (Exception exception)
            {
                // Outcome labels follow installCompleted: "installed" when files were placed,
                // "unknown" otherwise.
                observation.Fail(exception, installCompleted ? "installed" : "unknown");
                exitCode = 1;
                status.Text = TorvaRix.EtcEngine.UserOperationDisplay.Entry(
                    DateTimeOffset.UtcNow,
                    installCompleted ? TorvaRix.EtcEngine.UserOperationState.결과확인필요 : TorvaRix.EtcEngine.UserOperationState.실패,
                    installCompleted
                        ? "파일 설치를 확인했지만 후속 결과 기록을 확인하지 못했습니다. 설치 기록과 보고 대기 상태를 확인하세요."
                        : "코어 설치를 완료하지 못했습니다. 권한·설치 위치·디스크 공간과 설치 기록의 원인을 확인하세요.",
                    includeDate: true);
                status.Text += Environment.NewLine + (TorvaRix.EtcEngine.InstallerOutcomeReporting.IsAcknowledged(options.OperationId!, null!)
                    ? "이 설치 결과의 중앙 저장 ACK 확인"
                    : "이 설치 결과의 중앙 저장 미확인 · 결과 원장 보존");
                status.Text += Environment.NewLine + "원인: " + TorvaRix.EtcEngine.UserOperationDisplay.ErrorMessage(exception);
                // The technical record is written before the dialog opens, so the dialog can show
                // whether saving succeeded.
                var failure = CaptureFailure(exception, options.OperationId!, options.LogDirectory ?? AppContext.BaseDirectory);
                // ShowFailure returns true only when the local recovery dialog reported success.
                if (ShowFailure(form, status.Text, failure, input.Text))
                {
                    // After a successful recovery the next attempt gets a fresh operation id and
                    // no transfer command, so the recovered attempt's records stay separate and
                    // the window stays open for a new install.
                    options = options with { OperationId = Guid.NewGuid().ToString("N"), TransferCommandId = null };
                    status.Text = "로컬 복구와 이전 이력 보존을 확인했습니다. ‘새 설치 진행’을 눌러 별도로 설치하세요.";
                    button.Text = "새 설치 진행";
                    closeAfterResult = false;
                    return;
                }
                closeAfterResult = true;
            }
            finally
            {
                // Runs on every path, including the early handoff return, so the button is
                // re-enabled and closing allowed before any requested close.
                busy = false; button.Enabled = true;
                if (closeAfterResult && !form.IsDisposed) form.Close();
            }
        }

        // Both triggers go through RunAsync, whose busy guard prevents overlap.
        button.Click += async (_, _) => await RunAsync();
        // The helper starts installing as soon as it is shown; a non-helper waits for a click.
        if (helper) form.Shown += async (_, _) => await RunAsync();
        Application.Run(form); return exitCode;
    }
    /// <summary>
    /// Builds the failure details shown to the user and tries to save a JSON record of them. A
    /// failure while saving is swallowed, so the caller always gets the details with Saved telling
    /// whether the file was written.
    /// </summary>
    internal static FailureDetails CaptureFailure(Exception error, string operationId, string directory)
    {
        var detail = TorvaRix.EtcEngine.UserOperationDisplay.SafeDetail(error.ToString());
        // Caps the detail at 60,000 characters plus a marker line, so the record file and the
        // dialog text stay bounded.
        if (detail.Length > 60_000) detail = detail[..60_000] + "\n[상세 기록 길이 제한]";
        var record = "";
        var saved = false;
        try
        {
            // The id must be 32 hex digits ("N" format); this keeps it safe to embed in the record
            // file name.
            if (!Guid.TryParseExact(operationId, "N", out _)) throw new InvalidDataException("failure-operation-invalid");
            directory = SilentCoreInstall.LogDirectory(directory);
            record = Path.Combine(directory, "ETCAgentUpdater-failure-" + operationId + ".json");
            // Taking 101 entries is enough to detect the 100-file limit without listing a large
            // directory.
            var existing = Directory.EnumerateFiles(directory, "ETCAgentUpdater-failure-*.json").Take(101).ToArray();
            // Retention limit: once 100 records exist, or existing records exceed 5 MiB, no new
            // record is written and Saved stays false.
            if (existing.Length >= 100 || existing.Sum(file => new FileInfo(file).Length) > 5L * 1024 * 1024)
                throw new IOException("failure-record-retention-hold");
            // Only CorePendingUpdateException carries evidence; for any other error the field
            // serializes as null.
            var evidence = error as CorePendingUpdateException;
            var bytes = JsonSerializer.SerializeToUtf8Bytes(new
            {
                SchemaVersion = 1,
                RecordedAt = DateTimeOffset.UtcNow,
                OperationId = operationId,
                ExceptionType = error.GetType().FullName,
                ErrorCode = error.HResult,
                Detail = detail,
                PendingUpdate = evidence?.Evidence,
            });
            // CreateNew refuses to overwrite, so a second failure for the same operation id keeps
            // the first record and reports Saved false.
            using var stream = new FileStream(record, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            stream.Write(bytes);
            stream.Flush(true);
            saved = true;
        }
        catch { }
        // Pending-update evidence and the verified release are returned even when saving failed,
        // so the dialog can still offer acknowledgement and recovery.
        return new(detail, record, saved)
        {
            PendingUpdate = (error as CorePendingUpdateException)?.Evidence,
            VerifiedRelease = (error as CorePendingUpdateException)?.VerifiedRelease,
        };
    }

    /// <summary>
    /// Modal failure dialog; returns whether the local recovery dialog succeeded, which Show uses
    /// to reset the operation for a new attempt.
    /// </summary>
    private static bool ShowFailure(Form owner, string summary, FailureDetails failure, string root)
    {
        var recovered = false;
        using var dialog = new Form { Text = "ETC 코어 설치 결과 · 오류 원인", Width = 700, Height = 330, StartPosition = FormStartPosition.CenterParent, MinimizeBox = false, MaximizeBox = false, Font = owner.Font };
        var label = new Label
        {
            Left = 20,
            Top = 16,
            Width = 640,
            Height = 185,
            Text = summary + "\n\n" + (failure.Saved ? "기술 기록을 파일에 보존했습니다." : "기술 기록 파일 저장 미확인 · 자세히 보기 내용을 보관하세요.")
        };
        var detail = new TextBox
        {
            Left = 20,
            Top = 210,
            Width = 640,
            Height = 260,
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Both,
            WordWrap = false,
            Visible = false,
            Text = failure.Detail + Environment.NewLine + "기록: " + failure.RecordPath
        };
        var toggle = new Button { Left = 20, Top = 220, Width = 135, Height = 34, Text = "자세히 보기" };
        var copy = new Button { Left = 525, Top = 220, Width = 135, Height = 34, Text = "확인", DialogResult = DialogResult.OK };
        var review = failure.PendingUpdate;
        // Re-confirming the original result is offered only for evidence that is
        // terminal-awaiting-ack in the finished phase, with the handoff registered but not yet
        // reported.
        if (review?.Classification == "terminal-awaiting-ack" && review.Phase == "finished"
            && review.Reported is false && review.HandoffRegistered is true)
        {
            var acknowledge = new Button { Left = 175, Top = 220, Width = 190, Height = 34, Text = "원래 결과 수신 재확인" };
            dialog.Controls.Add(acknowledge);
            acknowledge.Click += async (_, _) =>
            {
                // The action runs only after an explicit Yes; any other answer leaves everything
                // unchanged.
                if (MessageBox.Show(dialog, "새 설치나 새 명령을 시작하지 않습니다. 검토한 원래 결과만 기존 인증으로 재보고하고 같은 시도의 중앙 수신 ACK를 확인합니다. 확인할까요?", "이전 결과 확인", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                acknowledge.Enabled = false;
                try
                {
                    if (!SilentCoreInstall.IsAdministrator()) throw new UnauthorizedAccessException("관리자 권한으로 원래 결과를 확인하세요.");
                    // The transfer session is opened from the receipt's command id inside the
                    // callback, so confirmation reuses the original command instead of creating a
                    // new one.
                    await CoreInstallOwnership.ConfirmTerminalAcknowledgementAsync(review, async receipt =>
                    {
                        using var session = CoreTransferSession.Open(receipt.CommandId);
                        await session.ConfirmOriginalOutcomeAsync(receipt);
                    }, CoreInstallOwnership.SettledForAcknowledgement);
                    MessageBox.Show(dialog, "원래 결과의 중앙 수신을 확인했습니다. 원본 백업과 기존 결과를 보존했습니다. 설치는 창을 다시 열어 별도로 진행하세요.", "결과 수신 확인");
                }
                catch (Exception unresolved)
                {
                    MessageBox.Show(dialog, TorvaRix.EtcEngine.UserOperationDisplay.ErrorMessage(unresolved) + "\n기존 기록을 삭제하거나 초기화하지 않았습니다.", "결과 미확인", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    acknowledge.Enabled = true;
                }
            };
        }
        // Any pending-update evidence enables local recovery review, independent of the
        // acknowledgement conditions above.
        if (failure.PendingUpdate is { } pending)
        {
            var recover = new Button { Left = 375, Top = 220, Width = 140, Height = 34, Text = "로컬 복구 검토" };
            dialog.Controls.Add(recover);
            recover.Click += (_, _) =>
            {
                // The verified manifest, when set on the exception, is passed on so recovery can
                // compare against the release that was checked.
                if (CoreRecoveryDialog.Show(dialog, pending, root, null, failure.VerifiedRelease))
                {
                    recovered = true;
                    dialog.Close();
                }
            };
        }
        // Toggling moves every button, including the optional acknowledge and recover buttons,
        // between rows 220 and 480 as the detail box shows or hides.
        toggle.Click += (_, _) =>
        {
            detail.Visible = !detail.Visible;
            dialog.Height = detail.Visible ? 575 : 330;
            foreach (Control control in dialog.Controls)
                if (control is Button) control.Top = detail.Visible ? 480 : 220;
            toggle.Text = detail.Visible ? "상세 접기" : "자세히 보기";
        };
        // The label, detail box and toggle are added last; the optional buttons were added
        // earlier.
        dialog.Controls.AddRange([label, detail, toggle, copy]);
        dialog.AcceptButton = copy;
        // Enter and Escape both close through the OK button, so the dialog has no separate cancel
        // outcome.
        dialog.CancelButton = copy;
        dialog.ShowDialog(owner);
        return recovered;
    }

    /// <summary>
    /// Downloads and checks the whole release, then replaces only the executables. It returns early
    /// when the executables already match, and otherwise calls Replace in file-only mode. The
    /// optional observation factory wraps the review, receive, verify and replace phases.
    /// </summary>
    internal static async Task InstallAsync(string root, Action<string> progress, Action<int>? percent = null, string? agentRootOverride = null, bool startAgent = true,
        string? transferCommandId = null, Func<string, TorvaRix.EtcEngine.UpdateObservationOperation>? observations = null)
    {
        using var preparation = observations?.Invoke("review");
        // An Agent found elsewhere takes priority over the canonical location, so its executable
        // stays in place.
        root = Root(root); var agentRoot = ResolveFileOnlyAgentRoot(root, AgentRoot(agentRootOverride));
        var mode = SilentCoreInstall.Preflight(root, agentRoot);
        progress("사전 확인 완료 · " + mode + " · ETC 데이터 " + root + " · Agent " + agentRoot);
        Directory.CreateDirectory(root); Directory.CreateDirectory(agentRoot);
        Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TorvaRix", "ETCAgent"));
        // The Core gate is held until InstallAsync returns, covering the download, ownership check
        // and Replace.
        using var gate = TorvaRix.EtcEngine.AgentUpdateReceipts.AcquireCoreGate();
        // Redirects are off, so a response from the feed host cannot send the download to a host
        // that Validate never checked.
        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect=false }) { Timeout = TimeSpan.FromMinutes(10) };
        progress("최신 배포 정보 확인 중…");
        var m = await http.GetFromJsonAsync<Manifest>(Feed) ?? throw new IOException("배포 정보 없음");
        // A transfer command id opens a shared receive session; without one, files come directly
        // over HTTPS.
        Validate(m); using var shared = transferCommandId is null ? null : CoreTransferSession.Open(transferCommandId);
        preparation?.Finish("unchanged", "not-attempted");
        using var receiving = observations?.Invoke("receive");
        string stage;
        if (shared is null) progress("공통 전송 미연결: 기존 승인 명령이 없는 독립 설치 · 기존 HTTPS 수신 경로를 사용합니다.");
        // Each run gets its own GUID-named stage folder under the Agent root, so no earlier run's
        // files are reused.
        stage = Path.Combine(agentRoot, "Updates", Guid.NewGuid().ToString("N")); Directory.CreateDirectory(stage);
        // Shared receipts go to a folder named by the session's stage key, then are copied into
        // the private stage.
        var sharedRoot = shared is null ? null : Path.Combine(agentRoot, "Updates", shared.StageKey);
        if (sharedRoot is not null) Directory.CreateDirectory(sharedRoot);
        // Percent is computed over the combined manifest size. Example: sizes 100, 200, 300 and
        // 400 give 1,000 bytes; after the first two finish it is 30.
        long finishedBytes = 0; var totalBytes = m.Files.Sum(static f => f.Size); percent?.Invoke(0);
        var redraw = Stopwatch.StartNew();
        foreach (var item in m.Files)
        {
            progress(item.Name + " 다운로드 / 검증 중…");
            if (shared is not null)
            {
                // The per-file version passed to the shared session uses the optional updater and
                // launcher versions and falls back to the release version.
                var itemVersion = item.Name.Equals("EtcAgentUpdater.exe", StringComparison.Ordinal)
                    ? m.UpdaterVersion ?? m.Version
                    : item.Name.Equals("EtcLauncher.exe", StringComparison.Ordinal)
                        ? m.LauncherVersion ?? m.Version
                        : m.Version;
                var received = Path.Combine(sharedRoot!, item.Name);
                await shared.ReceiveAsync(item, received, itemVersion);
                // Every received file is hash-checked before it enters the stage; the observation
                // wrapper only records the outcome of the same Verify.
                using (var verification = observations?.Invoke("verify")) { if (verification is null) Verify(received, item); else verification.Run(() => Verify(received, item), "unchanged", "unchanged", "content-invalid"); }
                // overwrite:false makes a name already in this fresh stage an error instead of a
                // silent replacement.
                File.Copy(received, Path.Combine(stage, item.Name), overwrite: false);
                finishedBytes += item.Size;
                percent?.Invoke(DownloadPercent(finishedBytes, totalBytes));
                continue;
            }
            // ResponseHeadersRead streams the body, so a large executable is not buffered in
            // memory before the size checks.
            using var response = await http.GetAsync(item.Url, HttpCompletionOption.ResponseHeadersRead);
            response.EnsureSuccessStatusCode();
            using (var input = await response.Content.ReadAsStreamAsync())
            using (var output = File.Create(Path.Combine(stage, item.Name)))
            {
                var buffer = new byte[81_920]; long total = 0; int read;
                while ((read = await input.ReadAsync(buffer)) > 0)
                {
                    // The running total is checked before writing, so an oversize body stops as
                    // soon as it exceeds the manifest size.
                    total += read; if (total > item.Size) throw new IOException("다운로드 크기 초과");
                    await output.WriteAsync(buffer.AsMemory(0,read));
                    // Progress is sent at most every 250 ms, plus once when a file's final byte
                    // arrives.
                    if (redraw.ElapsedMilliseconds >= 250 || total == item.Size)
                    {
                        var value = DownloadPercent(finishedBytes + total, totalBytes);
                        progress($"CORE_DOWNLOAD file={item.Name} percent={value} receivedBytes={finishedBytes + total} totalBytes={totalBytes}");
                        percent?.Invoke(value);
                        redraw.Restart();
                    }
                }
                // A short body is rejected before the hash step, giving a distinct error for a
                // truncated download.
                if (total != item.Size) throw new IOException("다운로드 불완전");
            }
            progress("CORE_VERIFY file=" + item.Name);
            using (var verification = observations?.Invoke("verify")) { if (verification is null) Verify(Path.Combine(stage,item.Name), item); else verification.Run(() => Verify(Path.Combine(stage,item.Name), item), "unchanged", "unchanged", "content-invalid"); }
            finishedBytes += item.Size;
        }
        receiving?.Finish();
        using var admission = observations?.Invoke("review");
        // Known Agent images are copied into a case-insensitive map, and the new release's Agent
        // hash is added so the ownership check accepts the version being installed.
        var knownTransitions = new Dictionary<string,string>(EtcAgentInstaller.AgentTransitionPlanner.KnownImages.ToDictionary(x => x.Key, x => x.Value), StringComparer.OrdinalIgnoreCase);
        var coreVersionByHash = m.Files.Single(file => file.Name == "EtcAgent.exe").Sha256;
        // For example, an Agent hash with release version 3.1 adds hash → "3.1"; an entry for the
        // same hash is overwritten.
        knownTransitions[coreVersionByHash] = m.Version;
        // A pending-update failure gets the verified manifest attached before rethrowing, so
        // CaptureFailure can pass it to recovery.
        try { CoreInstallOwnership.Check(root, agentRoot, startAgent, m.Version, null, null, knownTransitions, null, null, true); }
        catch (CorePendingUpdateException ownershipPending) { ownershipPending.VerifiedRelease = m; throw; }
        admission?.Finish();
        // Only the executables are compared here; when all three match, nothing is replaced and
        // the stage files remain.
        if (CurrentPayloadMatches(root, agentRoot, m, executableOnly: true)) { progress("최신 파일 일치 · 파일 교체 없음"); return; }
        progress("CORE_REPLACE");
        // Replace runs on the thread pool because it blocks on process waits and file copies.
        await Task.Run(() => Replace(root, stage, m, agentRootOverride: agentRoot, startMigratedAgent: startAgent, observations: observations, explicitFileOnly: true));
    }
    /// <summary>
    /// Chooses the single Agent folder to update. It combines any existing installations with the
    /// canonical Agent path, when present, and refuses when they disagree.
    /// </summary>
    internal static string ResolveFileOnlyAgentRoot(string root, string canonical, IEnumerable<string>? previous = null)
    {
        var sources = TorvaRix.EtcEngine.AgentInstallation.ExistingSources(root, previous);
        var canonicalSource = File.Exists(Path.Combine(canonical, "EtcAgent.exe")) ? new[] { Path.Combine(canonical, "EtcAgent.exe") } : [];
        // Duplicates are removed case-insensitively, so one Agent reported through both sources
        // counts once.
        var unique = sources.Concat(canonicalSource).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        // Two distinct executables make the target ambiguous; the method throws without moving or
        // deleting either.
        if (unique.Length > 1) throw new IOException("기존 Agent 경로가 여러 개입니다. 파일을 이전/삭제하지 않고 보존합니다.");
        if (unique.Length == 1) return Root(Path.GetDirectoryName(unique[0])!);
        return canonical;
    }

    /// <summary>
    /// Reports whether the installed files already equal the manifest by existence, size and
    /// SHA-256; executableOnly skips the shortcut.
    /// </summary>
    internal static bool CurrentPayloadMatches(string root, string agentRoot, Manifest manifest, bool executableOnly = false)
    {
        Validate(manifest);
        // include the configured Agent location and confirm existence, size and digest
        return manifest.Files
            .Where(f => !executableOnly || f.Name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            .All(item =>
        {
            // The Agent is checked under agentRoot and every other file under root, matching where
            // Replace writes them.
            var path = item.Name.Equals("EtcAgent.exe", StringComparison.OrdinalIgnoreCase) ? Path.Combine(agentRoot, item.Name) : Path.Combine(root, item.Name);
            return File.Exists(path) && new FileInfo(path).Length == item.Size && HashCoreFile(path).Equals(item.Sha256, StringComparison.OrdinalIgnoreCase);
        });
    }

    /// <summary>
    /// Throws when an Updater or Launcher process is running from this root's updater executable.
    /// </summary>
    internal static void DemandUpdaterQuiescent(string root)
        => DemandNoReappearedRuntime([Path.Combine(root, "EtcAgentUpdater.exe")], launcherOnly: true);

    /// <summary>
    /// Blank or null falls back to the default Agent directory; both go through SafePath.
    /// </summary>
    internal static string AgentRoot(string? value = null) => Root(string.IsNullOrWhiteSpace(value) ? DefaultAgentDirectory : value);
    internal const string DefaultAgentDirectory = @"D:\ELVATRO\TorvaRix\ETCAgent";
    internal const string RootMarkerName = "etc-root.txt";
    /// <summary>
    /// Integer percent clamped to 0–100, and 0 when the total is zero. Example: 250 of 1,000 bytes
    /// gives 25.
    /// </summary>
    internal static int DownloadPercent(long received, long total) => total > 0 ? (int)Math.Clamp(received * 100 / total, 0, 100) : 0;

    /// <summary>
    /// Reads the file once to compare its length with the manifest size and its SHA-256 with the
    /// expected hex, ignoring case.
    /// </summary>
    internal static void Verify(string path, Item item)
    {
        using var stream = File.OpenRead(path);
        if (stream.Length != item.Size ||
            !Convert.ToHexString(SHA256.HashData(stream)).Equals(item.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new IOException("파일 무결성 불일치: " + item.Name);
    }

    /// <summary>
    /// Swaps staged files into place as one guarded transaction. Steps are backup with hash
    /// witnesses, runtime and ownership guards, exact writes, optional restart, commit, and cleanup
    /// of stale copies. Any failure rolls back only files still holding exactly what this call
    /// wrote. explicitFileOnly limits it to executables and skips process stops, the marker and
    /// legacy cleanup.
    /// </summary>
    internal static void Replace(
        string root, string stage, Manifest m, Action<int>? afterCopy = null,
        string? agentRootOverride = null, bool startMigratedAgent = true,
        IEnumerable<string>? previousDirectories = null, Action<string>? startAndVerifyForTest = null,
        bool preserveShortcutBytes = false, Func<string, TorvaRix.EtcEngine.UpdateObservationOperation>? observations = null,
        Action? beforeFileMutation = null, Action? commitOwnership = null, Action? rollbackOwnership = null,
        bool preserveStartupRegistration = false, string? recoveryOperationId = null, bool explicitFileOnly = false)
    {
        using var replacement = observations?.Invoke("replace");
        Validate(m);
        root=Root(root);
        var agentRoot = AgentRoot(agentRootOverride);
        Directory.CreateDirectory(agentRoot);
        // All four staged files are verified, even in file-only mode where only the executables
        // are copied.
        foreach (var item in m.Files)
            Verify(Path.Combine(stage, item.Name), item);

        var agentTarget = Path.Combine(agentRoot, "EtcAgent.exe");
        // Other Agent copies are collected for later removal, excluding the target itself;
        // file-only mode collects none.
        var legacyFiles = (explicitFileOnly
                ? []
                : TorvaRix.EtcEngine.AgentInstallation.ExistingSources(root, previousDirectories))
            .Where(path => !path.Equals(agentTarget, StringComparison.OrdinalIgnoreCase))
            .ToArray();
        // The configured canonical Agent root must not double as the old ETC data folder
        // (for example ETC -> ETC\Agent). Do not move or erase either tree in that ambiguous case.
        foreach (var path in legacyFiles)
            Root(Path.GetDirectoryName(path)!);
        // If the Agent folder already has a marker bound to another data root, the call stops
        // before any backup or write.
        var marker = Path.Combine(agentRoot, RootMarkerName);
        if (File.Exists(marker) && !TorvaRix.EtcEngine.AgentInstallation.DataRoot(agentRoot)
                .Equals(root, StringComparison.OrdinalIgnoreCase))
            throw new IOException("새 Agent 위치가 다른 ETC 데이터 폴더에 연결되어 있습니다. 기존 설치를 보존합니다.");
        // Replace exactly the manifest paths. Never enumerate/delete unrelated
        // *.exe, *.lnk, CDATA, logs or future external data in the ETC root.
        var files = m.Files.Where(f => !explicitFileOnly
            || f.Name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)).ToArray();
        // Targets map each manifest name to its final path: the Agent under agentRoot, everything
        // else under root.
        var targets = files.ToDictionary(
            item => item.Name,
            item => item.Name.Equals("EtcAgent.exe", StringComparison.OrdinalIgnoreCase) ? agentTarget : Path.Combine(root,item.Name),
            StringComparer.OrdinalIgnoreCase);
        // Backups live inside the stage folder, which is why the failure message reports this
        // path.
        var backup=Path.Combine(stage, "backup"); Directory.CreateDirectory(backup);
        var backupPaths=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
        var beforeHashes=new Dictionary<string,string?>(StringComparer.OrdinalIgnoreCase);
        // Expected post-write hashes per target; the shortcut entry is updated later once a
        // regenerated shortcut replaces the manifest bytes.
        var writtenHashes=files.ToDictionary(item=>targets[item.Name],item=>item.Sha256,StringComparer.OrdinalIgnoreCase);
        var changed=new List<string>();
        var oldMarkerExisted=File.Exists(marker);
        var markerBackup=Path.Combine(backup,"etc-root.previous.txt");
        // A null marker hash stands for "marker absent" in every later comparison.
        var oldMarkerHash = oldMarkerExisted ? HashCoreFile(marker) : null;
        // The marker content is the root string as UTF-8 without a BOM, so its expected hash is
        // known before writing.
        var newMarkerHash = Convert.ToHexString(SHA256.HashData(new UTF8Encoding(false).GetBytes(root)));
        var markerChanged = false;
        if(oldMarkerExisted)File.Copy(marker,markerBackup,true);
        var backupIndex = 0;
        // Existing files get numbered backups, so two sources with the same file name never
        // collide. Each backup is accepted only when it and the source still match the hash taken
        // just before copying.
        foreach (var path in targets.Values.Concat(legacyFiles).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            beforeHashes[path] = File.Exists(path) ? HashCoreFile(path) : null;
            if (beforeHashes[path] is null) continue;
            var backupPath=Path.Combine(backup, $"{backupIndex++}-{Path.GetFileName(path)}");
            File.Copy(path, backupPath, true);
            // A change during the copy means another writer is active, so the call stops before
            // any target is touched.
            if (HashCoreFile(backupPath)!=beforeHashes[path]||HashCoreFile(path)!=beforeHashes[path])
                throw new IOException("core-backup-source-changed");
            backupPaths[path]=backupPath;
        }
        bool restartOriginal=false;
        string? startedPath=null;
        var finished=false;
        int startedPid=0;
        long startedTicks=0;
        TorvaRix.EtcEngine.AgentRecoveryPause? recoveryPause=null;
        try
        {
            // Full mode only; tests that pass startAndVerifyForTest skip the live runtime guards.
            if(!explicitFileOnly&&startAndVerifyForTest is null)
            {
                // A force/fresh tombstone must gate every Agent mutation path, including the
                // verified running-Agent task replacement performed before its first step.
                if(!ManualStopAllowsRuntime())throw new IOException("manual-stop-preserved; Core runtime mutation not admitted");
                UtilitySuiteInstaller.AgentMaintenance.WindowsAgentMaintenanceRuntime.DemandOwnedStartup([agentTarget,..legacyFiles]);
                // A separate Core foreground/background updater or launcher may survive
                // Agent helper exit. In both replacement ordering cases, watch long enough
                // to prove it does not reappear before any exclusive file write.
                DemandNoReappearedRuntime([
                    Path.Combine(root,"EtcLauncher.exe"),
                    Path.Combine(root,"EtcAgentUpdater.exe"),
                ],launcherOnly:true);
            }
            if(!explicitFileOnly&&startAndVerifyForTest is null)
            {
                // The recovery pause uses the caller's id when one is given, otherwise a generated
                // "CORE-" id, and is released in finally.
                var operationId=recoveryOperationId??"CORE-"+Guid.NewGuid().ToString("N");
                // Acquire before tombstone materialization. A Silent GUI may still have a
                // transfer-owner pause; preserve it instead of deleting its sole marker.
                recoveryPause=TorvaRix.EtcEngine.AgentRecoveryPause.Begin(operationId,writtenHashes[agentTarget]);
            }
            // Close race: an exact file-only configure/recovery Updater in a foreign user
            // session may already be writing while this helper's transaction lock is merely
            // a second opener of the same immutable identity. Freshly rebind the original
            // image set after the durable gate before the first exclusive write.
            if(explicitFileOnly&&startAndVerifyForTest is null)
                DemandNoReappearedRuntime(targets.Values.ToArray());
            // Stop/wait for the Agent server (and an old foreground Launcher that it started)
            // before the server gets another restart source. Your management console remains open.
            if(!explicitFileOnly)
            foreach (var name in (string[])["EtcAgent", "EtcLauncher"])
                foreach (var process in Process.GetProcessesByName(name))
                {
                    using (process)
                    {
                        // A process whose image path cannot be read stops the update, and no
                        // process is killed.
                        var path = process.MainModule?.FileName;
                        if(path is null)throw new CoreServerOwnershipException("core-process-owner-unavailable; no process was terminated");
                        var full=Path.GetFullPath(path);
                        // Processes from other install paths are skipped; only the Agent target,
                        // collected legacy copies, or this root's Launcher count.
                        if(name=="EtcAgent"
                            ?!full.Equals(agentTarget,StringComparison.OrdinalIgnoreCase)&&!legacyFiles.Contains(full,StringComparer.OrdinalIgnoreCase)
                            :!full.Equals(Path.Combine(root,"EtcLauncher.exe"),StringComparison.OrdinalIgnoreCase)) continue;
                        // Freeze each image under its exact owner. A same-name foreign
                        // replacement must not authorize termination of this management tree.
                        if(HashCoreFile(full)!=beforeHashes.GetValueOrDefault(full))throw new CoreServerOwnershipException("core-process-image-changed; preserve foreign owner");
                        // A matching Launcher is never killed; the user must close it and retry.
                        if(name=="EtcLauncher")
                            throw new CoreServerOwnershipException(
                                "WaitingForQuiesce: 관리 창/편집기를 사용자가 닫은 뒤 명시적으로 다시 시도하세요. 강제 종료하지 않았습니다.");
                        if (name == "EtcAgent")
                        {
                            restartOriginal = true;
                            startedPath ??= full;
                        }
                        // The scheduled task is ended once, before the first matching Agent is
                        // killed, so it cannot relaunch the Agent while it is stopped.
                        if(name=="EtcAgent"&&startAndVerifyForTest is null&&!finished) { Program.RunTask("/End", true); finished = true; }
                        if (process.HasExited) continue;
                        process.Kill();
                        if (!process.WaitForExit(10_000)) throw new IOException("프로세스 종료 시간 초과: " + name);
                    }
                }
            // The server mutex must be released, proving the killed Agent no longer holds it.
            if(!explicitFileOnly&&startAndVerifyForTest is null)CoreInstallOwnership.RequireServerMutexReleased("Global\\TorvaRix.ETCAgent.Server");
            // Only after seeing each image close may the durable shortcut writer close the
            // original launcher. Normal fresh/stop flows remain blocked by the Agent gate above.
            beforeFileMutation?.Invoke();
            // In file-only mode the data marker is never written, but a change since backup still
            // stops the update.
            if(explicitFileOnly&&(File.Exists(marker)?HashCoreFile(marker):null)!=oldMarkerHash)
                throw new CoreServerOwnershipException("core-marker-binding-changed; original data binding preserved");
            // The stop tombstone is checked again, since it may have appeared while processes were
            // stopping.
            if(!explicitFileOnly&&startAndVerifyForTest is null&&!ManualStopAllowsRuntime())
                throw new IOException("manual-stop-preserved-after-fresh");
            if(startAndVerifyForTest is null)
            {
                if(!explicitFileOnly)CoreInstallOwnership.RequireServerMutexReleased("Global\\TorvaRix.ETCAgent.Server");
                // Final fail-closed freshness boundary immediately before exclusive fsync,
                // and after every non-stop GUI control (Close/Cancel/AutoClose) has finished.
                DemandNoReappearedRuntime([
                    .. targets.Values,
                    .. legacyFiles,
                ]);
            }
            // Writes happen in manifest order, and each target is added to changed before its
            // copy, so a partial copy is still rolled back.
            foreach (var item in files)
            {
                var target=targets[item.Name];
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                // A target that changed since backup is left as is, and the call stops.
                if((File.Exists(target)?HashCoreFile(target):null)!=beforeHashes.GetValueOrDefault(target))
                    throw new IOException("core-target-before-changed-preserved");
                changed.Add(target);
                // CopyExactFile is given the expected before and after hashes, and Verify rereads
                // the result.
                UtilitySuiteInstaller.Core.SuiteEngine.CopyExactFile(Path.Combine(stage, item.Name),target,beforeHashes.GetValueOrDefault(target),item.Sha256);
                Verify(target, item); afterCopy?.Invoke(changed.Count);
            }
            // Full mode rewrites the marker with the same before-hash check.
            if(!explicitFileOnly)
            {
                if((File.Exists(marker)?HashCoreFile(marker):null)!=oldMarkerHash)
                    throw new IOException("core-marker-before-changed-preserved");
                markerChanged=true;
                // markerChanged is set before the write, so a failed marker write is still
                // considered for rollback.
                UtilitySuiteInstaller.Core.SuiteEngine.WriteExactFile(marker,new UTF8Encoding(false).GetBytes(root),oldMarkerHash,newMarkerHash);
            }
            // start menu/desktop shortcuts are intentionally not maintained by this updater
            if(!explicitFileOnly&&!preserveShortcutBytes)
            {
                // The console shortcut is regenerated through the WScript.Shell COM object,
                // pointing at this root's Launcher with --console.
                var shellType=Type.GetTypeFromProgID("WScript.Shell")!;
                dynamic shell=Activator.CreateInstance(shellType)!;
                try
                {
                    // The shortcut is built in the stage first, so the target is replaced by an
                    // exact copy instead of being edited in place.
                    var generated=Path.Combine(stage,"generated-"+Guid.NewGuid().ToString("N")+".lnk");
                    dynamic shortcut=shell.CreateShortcut(generated);shortcut.TargetPath=Path.Combine(root,"EtcLauncher.exe");
                    shortcut.Arguments="--console";shortcut.WorkingDirectory=root;shortcut.IconLocation=Path.Combine(root,"EtcLauncher.exe")+",0";shortcut.Save();
                    var generatedHash=HashCoreFile(generated);
                    // The expected before-hash is the manifest bytes just written, and
                    // writtenHashes then records the generated hash so rollback recognizes the new
                    // shortcut.
                    UtilitySuiteInstaller.Core.SuiteEngine.CopyExactFile(generated,targets["EtcLauncher 콘솔.lnk"],writtenHashes[targets["EtcLauncher 콘솔.lnk"]],generatedHash);
                    // Without this update, rollback would treat the regenerated shortcut as
                    // foreign and keep it.
                    writtenHashes[targets["EtcLauncher 콘솔.lnk"]]=generatedHash;
                    Marshal.FinalReleaseComObject(shortcut);
                }
                finally{Marshal.FinalReleaseComObject(shell);}
            }
            var restartVerified = false;
            TorvaRix.EtcEngine.AgentStartupReadiness startedReadiness = TorvaRix.EtcEngine.AgentStartupReadiness.Unknown;
            // A restart happens only when a migrated Agent start is requested. It also needs a
            // killed Agent, legacy copies, the default Agent folder, or a test starter.
            if (!explicitFileOnly && startMigratedAgent)
            {
            // Start the already-installed final image as Agent-owned hidden runtime when
            // this update is responsible for Agent ownership/migration or targets the default Agent location.
            // WorkingDirectory makes the Agent's relative ../default/resource paths resolve at its final location.
            if (startAndVerifyForTest is not null || restartOriginal || legacyFiles.Length > 0 || agentRoot.Equals(DefaultAgentDirectory, StringComparison.OrdinalIgnoreCase))
            {
                // A stop request that appeared during the writes prevents starting the new Agent.
                if(!explicitFileOnly&&startAndVerifyForTest is null&&!ManualStopAllowsRuntime()) throw new IOException("manual-stop-preserved-before-restart");
                using (var restart = observations?.Invoke("restart"))
                {
                if (startAndVerifyForTest is not null) { startAndVerifyForTest(agentTarget); restartVerified = true; }
                else
                {
                    // Start time is captured before launching, so WaitForReady ignores readiness
                    // written before this start.
                    var startedUtc = DateTime.UtcNow;
                    var agentStart = new ProcessStartInfo(agentTarget)
                    {
                        UseShellExecute=false,CreateNoWindow=true,WorkingDirectory=agentRoot
                    };
                    // Migration: just establish the already-installed Core identity.
                    // Replacement through a configuration change must preserve its
                    // confirmed login start registration.
                    agentStart.ArgumentList.Add(preserveStartupRegistration?"--ensure-running":"--start-agent");
                    // The helper has 40 seconds to exit with code 0; a timeout or any other code
                    // fails the update and triggers rollback.
                    using var helper=Process.Start(agentStart)??throw new IOException("분리 설치한 Agent 실행에 실패했습니다.");
                    // Readiness is tied to the exact Agent hash and root, so a stale Agent cannot
                    // satisfy it.
                    if(!helper.WaitForExit(40_000)||helper.ExitCode!=0)throw new IOException("분리 설치한 Agent의 자동 시작 전환을 확인하지 못했습니다.");
                    // The helper process can legitimately exit after proving its Agent.
                    // Ready status is treated only as metadata; process owner identity decides.
                    startedReadiness = TorvaRix.EtcEngine.AgentInstallation.WaitForReady(agentTarget, startedUtc, files.Single(f=>f.Name=="EtcAgent.exe").Sha256, root);
                    // The PID is read from the ready file. PID plus start ticks identify the
                    // started Agent for the ownership check and for a later rollback stop.
                    restartVerified = startedReadiness.OperationalReady;
                    using var readyDocument=JsonDocument.Parse(File.ReadAllText(TorvaRix.EtcEngine.AgentInstallation.ReadyFile));
                    startedPid=readyDocument.RootElement.GetProperty("pid").GetInt32();using var ownedProcess=Process.GetProcessById(startedPid);
                    // Process.StartTime is PID-reuse-resistant identity. ExitTime is not:
                    // GetProcessById can return a different exited process after reuse.
                    startedTicks=ownedProcess.StartTime.ToUniversalTime().Ticks;
                    // A mismatch makes the call fail, since ownership of the running Agent cannot
                    // be proven.
                    if(!TorvaRix.EtcEngine.AgentUpdateReceipts.ProcessMatches(startedPid,startedTicks,agentTarget))
                        throw new IOException("core-started-agent-owner-unconfirmed");
                }
                restart?.Finish("installed", "not-attempted");
                }
            }
            }
            // The result file records "pending-post-commit" and finalized false; ownership is
            // committed only after this write.
            File.WriteAllText(Path.Combine(stage,"result.json"),JsonSerializer.Serialize(
                new{outcome="complete",startupVerified=startedReadiness.StartupVerified,operationalReady=startedReadiness.OperationalReady,readiness=startedReadiness.Readiness,
                    version=m.Version,executablePath=agentTarget,etcRoot=root,finalized=false,postCommit="pending-post-commit",
                    replaced=files.Select(f=>f.Name).ToArray(),explicitFileOnly=explicitFileOnly,
                    backupDirectory=backup}));
            replacement?.Finish("installed", "not-attempted");
            // Commit runs after all file writes; an exception from it still reaches the rollback
            // below.
            commitOwnership?.Invoke();
            var cleanupItems=new List<object>();
            foreach (var stale in legacyFiles)
            {
                try
                {
                    if(!File.Exists(stale)){cleanupItems.Add(new{path=stale,action="already-absent"});continue;}
                    // The installer does not own Startup identity cleanup. Remove the
                    // separate legacy Startup only here, after the safe manifest files above
                    // finished cutover. It is never a root-package uninstall.
                    if (beforeHashes.TryGetValue(stale, out var before) && before is not null && HashCoreFile(stale) == before)
                    {File.Delete(stale);cleanupItems.Add(new{path=stale,action="removed-exact-before"});}
                    else cleanupItems.Add(new{path=stale,action="preserved-changed"});
                }
                catch{cleanupItems.Add(new{path=stale,action="preserved-locked-or-unknown"});}
            }
            // Cleanup logs are best-effort, so failing to write them never fails a completed
            // replacement.
            try{File.WriteAllText(Path.Combine(stage,"legacy-agent-cleanup.json"),JsonSerializer.Serialize(cleanupItems));}catch{}
            string cleanup = "";
            try
            {
                // Legacy migration runs only in full mode, without preserved shortcut bytes, and
                // for the default Agent directory.
                cleanup = explicitFileOnly ? "CLEANUP_SKIPPED: executable-only update preserves startup, settings and prior installation paths"
                    : preserveShortcutBytes ? "CLEANUP_SKIPPED: reviewed Core4 update preserves legacy private trees"
                    : agentRoot.Equals(DefaultAgentDirectory, StringComparison.OrdinalIgnoreCase) ? LegacyCleanupMigration.Run(root, agentRoot, restartVerified) : "";
            }
            catch {}
            try { if (cleanup.Length > 0) File.WriteAllText(Path.Combine(stage,"legacy-cleanup.txt"),cleanup); } catch {}
        }
        catch(Exception ex)
        {
            replacement?.Fail(ex,changed.Count==0?"unchanged":"unknown");
            // In file-only mode, a failure before any write or marker change is reported without
            // rollback or restart.
            if(explicitFileOnly&&changed.Count==0&&!markerChanged)
                // No pre-commit exclusive write occurred. Running/watchdog/startup identity
                // remains the original binding; never roll back or restart in that case.
                throw new IOException("파일 교체 전 보류 · 실행파일/Task/Run/기존 설정을 변경하지 않았습니다. "+ex.Message,ex);
            // Rollback problems are collected instead of thrown, so every restore step is
            // attempted before one combined error.
            var rollbackErrors=new List<string>();
            // A target is foreign when its hash matches neither the backup nor this run's write;
            // an unreadable file also counts as foreign.
            var currentOwnershipForeign=changed.Any(target=>{try{var h=File.Exists(target)?HashCoreFile(target):null;return h!=beforeHashes.GetValueOrDefault(target)&&h!=writtenHashes[target];}catch{return true;}});
            // The marker is judged the same way, using the old and new marker hashes.
            try{var h=File.Exists(marker)?HashCoreFile(marker):null;if(h!=oldMarkerHash&&h!=newMarkerHash)currentOwnershipForeign=true;}catch{currentOwnershipForeign=true;}
            if(currentOwnershipForeign)rollbackErrors.Add("foreign-current-preserved; runtime recovery suppressed");
            // If this failure proves the already-started Agent is stale, stop it, then
            // restore and restart its original binary. Otherwise the watchdog could keep
            // launching a stale executable after the management console also reappears.
            // A non-owner/ownership-throw never suppresses already-applied file rollback.
            if(!currentOwnershipForeign&&startedPid>0&&ex is not CoreServerOwnershipException)
            {
                // The started Agent is stopped only while it still has the same PID and start time
                // and its image still equals this run's write.
                try
                {
                    // Respect concurrent foreground ownership: a newer Core Updater/Launcher
                    // that already reopened the Agent must not be replaced by this rollback.
                    if(TorvaRix.EtcEngine.AgentUpdateReceipts.ProcessMatches(startedPid,startedTicks,agentTarget)&&HashCoreFile(agentTarget)==writtenHashes[agentTarget])
                    {
                        // Five seconds are allowed for the exit before the stop is counted as a
                        // rollback error.
                        using var process=Process.GetProcessById(startedPid);
                        process.Kill();if(!process.WaitForExit(5000))throw new IOException("core-owned-started-agent-stop-timeout");
                    }
                }
                catch(Exception stopError){rollbackErrors.Add(stopError.Message);}
            }
            // Restores go newest-first; each call skips files already at their before hash and
            // keeps files changed by someone else.
            foreach (var target in ((IEnumerable<string>)changed).Reverse())
                try { RestoreWrittenCoreFile(target, beforeHashes.GetValueOrDefault(target), writtenHashes[target], backupPaths.GetValueOrDefault(target)!); }
                catch(Exception restoreError) { rollbackErrors.Add(restoreError.Message); }
            // Never restore over intervening legacy writes. Backup witnesses remain for forensics.
            foreach (var path in legacyFiles)
                try { if((File.Exists(path)?HashCoreFile(path):null)!=beforeHashes.GetValueOrDefault(path))rollbackErrors.Add("legacy-current-changed-preserved"); }
                catch(Exception restoreError) { rollbackErrors.Add(restoreError.Message); }
            // An absent old marker restores by deletion, because null is passed as the backup
            // path.
            if(markerChanged)
                try { RestoreWrittenCoreFile(marker,oldMarkerHash,newMarkerHash,oldMarkerExisted?markerBackup:null); }
                catch(Exception restoreError) { rollbackErrors.Add(restoreError.Message); }
            bool startedOriginal=false;
            // Ownership is rolled back only after every file restore succeeded.
            if(rollbackErrors.Count==0)
                try{rollbackOwnership?.Invoke();}
                catch(Exception recoveryOwnershipError){rollbackErrors.Add("ownership-recovery-required: "+recoveryOwnershipError.Message);}
            // The original Agent restarts only when rollback was clean and the failure was not an
            // ownership exception. It also needs a killed Agent whose file still exists and no
            // stop request.
            if(rollbackErrors.Count==0&&ex is not CoreServerOwnershipException&&restartOriginal&&startedPath is not null&&File.Exists(startedPath)&&(startAndVerifyForTest is not null||ManualStopAllowsRuntime()))
                try { recoveryPause?.PermitAgentSha256(HashCoreFile(startedPath)); Program.RestartAndVerifyAgent(startedPath,null,preserveStartupRegistration);startedOriginal=true; } catch(Exception recoveryError) { rollbackErrors.Add(recoveryError.Message); }
            // Any rollback error produces one IOException naming the backup folder and every
            // collected message.
            if(rollbackErrors.Count>0)
                throw new IOException("복구 실패. 백업 위치: "+backup+" · "+string.Join(" / ",rollbackErrors),ex);
            // A clean file-only rollback ends with a recovery exception flagged false, since no
            // runtime was stopped or restarted.
            if(explicitFileOnly)
                throw new CoreInstallRecoveryException(
                    "실행파일 교체 실패 · 변경한 파일의 원본 복원을 검증했습니다. Task/Run/기존 실행 상태는 변경하지 않았습니다. "+ex.Message, ex, false);
            throw new CoreInstallRecoveryException("교체 실패로 기존 파일을 복원했습니다. " +
                (startedOriginal?"기존 Agent 시작 증명 확인(운영 준비는 별도). ":"기존 Agent 실행 상태는 미확인입니다. ")+ex.Message,ex,startedOriginal);
        }
        finally
        {
            recoveryPause?.Dispose();
        }
    }

    /// <summary>
    /// Every Core hash comparison goes through this single helper, so all hashes share one format.
    /// </summary>
    internal static string HashCoreFile(string path) =>
        UtilitySuiteInstaller.AgentMaintenance.AgentMaintenanceService.Hash(path);

    // Restore only this update's exact post state. A server or watchdog that wrote
    // a new current file during the rollback race must be preserved, while its backup
    // remains available as evidence/recovery material.
    internal static void RestoreWrittenCoreFile(string target,string? before,string after,string? backup)
    {
        // Decision table. Current equals before: nothing to do. Current is neither before nor
        // after: someone else changed it, so throw. Current equals after with before null: delete.
        // Otherwise the backup must still hash to before, then it is copied back and reread.
        var current=File.Exists(target)?HashCoreFile(target):null;
        // This covers a file never written and a file already restored.
        if(current==before)return;
        if(current!=after)throw new IOException("core-rollback-current-changed-preserved");
        // A null before hash means the file did not exist before, so deleting it restores that
        // state.
        if(before is null){File.Delete(target);return;}
        // A changed or missing backup stops the restore.
        if(backup is null||HashCoreFile(backup)!=before)throw new IOException("core-rollback-backup-changed-preserved");
        UtilitySuiteInstaller.Core.SuiteEngine.CopyExactFile(backup,target,after,before);
        if(HashCoreFile(target)!=before)throw new IOException("core-rollback-readback-failed");
    }

    // A running Launcher must never lose its executable image. The update
    // stops rather than force-closing the web/config process.
    internal static void DemandLauncherQuiescent(string root) => DemandNoReappearedRuntime([Path.Combine(root,"ETCLauncher.exe")],launcherOnly:true);

    // This fail-closed guard also sees sessions for other users through process
    // enumeration. It never kills a process outside this installation transaction.
    private static int runtimeQueryInFlight;

    /// <summary>
    /// Throws when any matching process runs from a target path, or when its path or start time
    /// cannot be read. With launcherOnly, only Launcher and Updater processes are checked. The
    /// 3-second wait and the interlocked flag keep the check bounded and stop overlapping queries.
    /// </summary>
    private static void DemandNoReappearedRuntime(string[] targets,bool launcherOnly=false)
    {
        // Process enumeration can block indefinitely through a native/PInvoke wait in
        // the foreground CLI. Keep the guard bounded and never overlap blocked queriers.
        if(Interlocked.CompareExchange(ref runtimeQueryInFlight,1,0)!=0)
            throw new CoreServerOwnershipException("core-runtime-owner-query-inflight");
        // Its own thread, not Task.Run: from a pool thread that would queue the query on the
        // thread's local queue, which the pool serves only once its global queue is empty.
        var task=Task.Factory.StartNew(()=>
        {
            try
            {
                // launcherOnly narrows the names to Launcher and Updater; otherwise the Agent is
                // included.
                foreach(var name in launcherOnly?(string[])["EtcLauncher","EtcAgentUpdater"]:["EtcAgent","EtcLauncher","EtcAgentUpdater"])
                    foreach(var process in Process.GetProcessesByName(name))
                        using(process)
                        {
                            string? path;
                            // StartTime is read only to trigger the access failure on protected
                            // processes, which are treated as unknown owners.
                            try { path=process.MainModule?.FileName; _=process.StartTime; }
                            catch { throw new CoreServerOwnershipException("core-runtime-reappeared-or-owner-unknown-after-fresh"); }
                            // A null path also throws, so a process with an unreadable module is
                            // never assumed harmless.
                            if(path is null||targets.Contains(Path.GetFullPath(path),StringComparer.OrdinalIgnoreCase))
                                throw new CoreServerOwnershipException(launcherOnly
                                    ?"WaitingForQuiesce: 편집/관리 창을 직접 닫은 뒤 명시적으로 다시 시도하세요. 다른 사용자 세션은 종료하지 않습니다."
                                    :"core-runtime-reappeared-after-fresh; preserve current owner");
                        }
            }
            finally { Interlocked.Exchange(ref runtimeQueryInFlight,0); }
        },CancellationToken.None,TaskCreationOptions.LongRunning,TaskScheduler.Default);
        try
        {
            // After a timeout the query thread keeps running and holds the flag, so later calls
            // fail as in-flight until it ends. Any failure inside the query surfaces as a
            // CoreServerOwnershipException naming the inner exception type.
            if(!task.Wait(TimeSpan.FromSeconds(3)))throw new CoreServerOwnershipException("core-runtime-owner-query-timeout");
            task.GetAwaiter().GetResult();
        }
        catch(AggregateException e){throw new CoreServerOwnershipException("core-runtime-owner-query-blocked: "+e.InnerException?.GetType().Name);}
    }

    /// <summary>
    /// Returns true only when the stop-request file or its folder is known to be absent; stateRoot
    /// defaults to the shared ProgramData state folder.
    /// </summary>
    internal static bool ManualStopAllowsRuntime(string? stateRoot = null)
    {
        // Any successful attributes probe is an active hold. Missing path/file means
        // absence. ACL/lock/provider/path-length failures are indeterminate and denied.
        string tombstone=Path.Combine(stateRoot??Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "TorvaRix","ETCAgent"),"local-operations","stop-request.json");
        // Reading the attributes succeeds only if the path exists, which means a stop hold is
        // active; any other error also denies the runtime.
        try { File.GetAttributes(tombstone); return false; }
        catch(FileNotFoundException) { return true; }
        catch(DirectoryNotFoundException) { return true; }
        catch { return false; }
    }

    /// <summary>
    /// Failure details for the dialog: the capped detail text, the attempted record path (empty if
    /// none was built), whether it was saved, and optional pending-update evidence and verified
    /// release.
    /// </summary>
    internal sealed record FailureDetails(string Detail, string RecordPath, bool Saved)
    {
        internal PendingCoreUpdateEvidence? PendingUpdate { get; init; }
        internal Manifest? VerifiedRelease { get; init; }
    }
}
