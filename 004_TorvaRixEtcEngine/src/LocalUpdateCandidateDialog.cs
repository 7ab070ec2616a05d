/*
 * Opens a modal window where an operator picks a local update candidate file and sees it checked
 * and summarized. The operator can then register the candidate or query its earlier operation, or
 * ask for a new request. The pick handler and Submit share two locals: preview holds the checked
 * candidate or null, and busy marks a request in flight. Both action buttons stay disabled until a
 * preview passes, and all three buttons are locked while busy. Central calls run on a worker
 * thread, and their status is appended to the detail box.
 */
namespace TorvaRix.EtcEngine;

/// <summary>
/// Operator review of a local TEST candidate (UtilityUpdateCandidate.json) for the core or one
/// utility: the candidate is checked and shown, then registered as metadata with the central
/// service or its original operation id queried; a new request is made only after the original
/// command has provably ended.
/// </summary>
public static class LocalUpdateCandidateDialog
{
    public static void Open(IWin32Window owner, string root, string product)
    {
        var stateRoot = UtilityUpdateUserHandoff.AgentStateRoot;
        // The core gets a fixed label and any other product its own name, followed by the machine
        // name.
        using var form = new Form { Text = (product == "core" ? "ETC 코어" : product) + " 로컬 TEST 후보 · " + Environment.MachineName, Width = 720, Height = 460, StartPosition = FormStartPosition.CenterScreen };
        var path = new TextBox { Dock = DockStyle.Top, ReadOnly = true, Text = "후보 파일을 선택하세요: UtilityUpdateCandidate.json" };
        var pick = new Button { Dock = DockStyle.Top, Height = 34, Text = "후보 파일 선택" };
        var detail = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Text = "대상 위치: " + root };
        var register = new Button { Dock = DockStyle.Bottom, Height = 40, Text = "승인 · 메타데이터 등록 / 원 ID 조회", Enabled = false };
        var retry = new Button { Dock = DockStyle.Bottom, Height = 34, Text = "원 명령 종료 확인 후 새 요청", Enabled = false };
        // Fill first so it docks last and takes the space the others leave.
        form.Controls.Add(detail); form.Controls.Add(pick); form.Controls.Add(path); form.Controls.Add(register); form.Controls.Add(retry);
        ConsoleTheme.DialogStyle(form);
        ConsoleTheme.ButtonStyle(register, "save", primary: true);
        LocalCandidatePreview? preview = null;
        var busy = false;
        pick.Click += (_, _) =>
        {
            using var choose = new OpenFileDialog { Filter = "UtilityUpdateCandidate.json|UtilityUpdateCandidate.json", Title = "로컬 업데이트 후보" };
            if (busy || choose.ShowDialog(form) != DialogResult.OK) return;
            // Clearing the previous preview and disabling both action buttons first means a failed
            // check leaves nothing that can be submitted.
            preview = null; register.Enabled = retry.Enabled = false; path.Text = choose.FileName;
            try
            {
                var checkedCandidate = UtilityUpdateLocalCandidate.Preview(choose.FileName);
                // A candidate for another product is thrown as an IOException, so it lands in the
                // same catch and preview stays null.
                if (checkedCandidate.Candidate.Product != product) throw new IOException("다른 제품의 후보입니다: " + checkedCandidate.Candidate.Product);
                preview = checkedCandidate;
                var candidate = checkedCandidate.Candidate;
                // Core candidates list their CoreRelease files and others their Release files,
                // each shown as name, size with group separators, and hash.
                var files = candidate.Product == "core" ? candidate.CoreRelease.Files.Select(f => $"{f.Name} · {f.Size:N0} B · {f.Sha256}") : candidate.Release.Files.Select(f => $"{f.Name} · {f.Size:N0} B · {f.Sha256}");
                detail.Text = $"대상 위치: {root}\r\n제품: {candidate.Product} / 버전 {(candidate.Product == "core" ? candidate.CoreRelease.Version : candidate.Release.Version)} / TEST 채널\r\n후보 파일 SHA: {checkedCandidate.ManifestSha256}\r\n릴리스 SHA: {candidate.ReleaseSha256}\r\n소스 고정 SHA: {candidate.SourceFreezeSha256}\r\n\r\n" + string.Join("\r\n", files)
                    + "\r\n\r\n승인하면 후보의 메타데이터만 중앙에 등록합니다. 파일 교체는 중앙 명령으로만 진행합니다.";
                register.Enabled = retry.Enabled = true;
            }
            catch (Exception error) { detail.Text = "후보 확인 실패 · 파일을 보존했습니다: " + error.Message; }
        };
        async Task Submit(bool again)
        {
            if (busy || preview is null) return;
            // Only the new-request path asks for confirmation; declining returns before anything
            // is locked.
            if (again && MessageBox.Show(form, "원 명령이 종료된 경우에만 새 요청을 만듭니다. 진행할까요?", "새 요청 확인", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            busy = true; register.Enabled = retry.Enabled = pick.Enabled = false;
            try
            {
                // The worker lambda uses this copy, so the request works on the candidate that was
                // current when it started.
                var current = preview;
                // Task.Run keeps the blocking work off the UI thread; the await resumes on the UI
                // thread, so detail can be changed directly afterwards.
                var status = await Task.Run(() => again ? UtilityUpdateLocalCandidate.RetryAsNewRequestAsync(stateRoot, root, current) : UtilityUpdateLocalCandidate.RegisterOrQueryAsync(stateRoot, root, current));
                // A missing command status or outcome prints as "-", and the failure code and
                // message are added only when they are set.
                detail.AppendText($"\r\n\r\n원 ID: {status.OperationId}\r\n상태: {status.Status} / 명령: {status.CommandStatus ?? "-"} / 결과: {status.Outcome ?? "-"}" + (status.FailureCode is null ? "" : " / 실패 코드: " + status.FailureCode) + (status.Message is null ? "" : "\r\n" + status.Message));
            }
            catch (Exception error) { detail.AppendText("\r\n\r\n확인 필요 · 원 요청 보존: " + error.Message); }
            finally { busy = false; register.Enabled = retry.Enabled = pick.Enabled = true; }
        }
        register.Click += async (_, _) => await Submit(false);
        retry.Click += async (_, _) => await Submit(true);
        // Closing is refused while busy, so the form is not disposed while a request is still
        // running.
        form.FormClosing += (_, e) => { if (busy) e.Cancel = true; };
        form.ShowDialog(owner);
    }
}
