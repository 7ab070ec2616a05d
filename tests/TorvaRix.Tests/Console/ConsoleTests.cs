/*
 * Tests the launcher program and the Windows Forms store console. LauncherTests checks the usage
 * exit code, runs an editor session as a mono child process fed through stdin, and checks how
 * UserOperationDisplay formats log lines. StoreConsoleTests builds console fixtures over a
 * temporary ETC root; Find and Descendants locate controls by name or type, and PumpUntil drives
 * the message loop until a condition holds or 15 seconds pass. Tests marked DisplayFact are
 * skipped on Unix when DISPLAY is unset.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using TorvaRix.EtcEngine;
using TorvaRix.Tests.Updater;
using Xunit;

namespace TorvaRix.Tests.Console;

/// <summary>Windows Forms needs an X display under Mono; without one (no xvfb-run) the test is skipped.</summary>
public sealed class DisplayFactAttribute : FactAttribute
{
    public DisplayFactAttribute()
    {
        // Skipping only on Unix with an empty DISPLAY leaves Windows runs and xvfb runs
        // unaffected.
        if (Environment.OSVersion.Platform == PlatformID.Unix && string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")))
            Skip = "Windows Forms needs an X display here: run the tests under xvfb-run.";
    }
}

public class LauncherTests
{
    [Fact]
    public void ArgumentsOtherThanConsoleExitWithUsageError()
        => Assert.Equal(64, EtcLauncherProgram.Main(["--console", "extra"]));

    [Fact]
    public void EditorSessionAnswersEachLineOfItsStdinUntilClose()
    {
        TestDisplay.Ensure();
        var root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "hsession-" + Guid.NewGuid().ToString("N"))).FullName;
        try
        {
            // EtcLauncher.exe as its editors start it: the ETC root as working directory, requests on stdin.
            var launcher = Path.Combine(AppContext.BaseDirectory.Replace(Path.Combine("tests", "TorvaRix.Tests"), Path.Combine("programs", "EtcLauncher")), "EtcLauncher.exe");
            // The ETC root is the working directory, and stdin and stdout are redirected so the
            // test talks to the session line by line.
            using var process = Process.Start(new ProcessStartInfo("mono", $"\"{launcher}\" --editor-session DeskTop")
            { UseShellExecute = false, WorkingDirectory = root, RedirectStandardInput = true, RedirectStandardOutput = true })!;
            byte[] image = [1, 2, 3, 4];
            // The setting file's hash and length come from the four image bytes, so the staged
            // chunk matches its declared file.
            var file = new SettingFile("DeskTop/Images/1920x1080/a.png", "", EngineJson.Hash(image), image.Length);
            process.StandardInput.WriteLine(JsonSerializer.Serialize(new EditorSubmission("stage-image", Image: new ImageChunk(file, 0, image)), EngineJson.OptionsCompact));
            // An unparsable line must produce a failed reply, not end the session.
            process.StandardInput.WriteLine("not json");
            process.StandardInput.WriteLine("{\"action\":\"close\"}");
            // Reading stdout to the end before waiting keeps the pipe drained; the stream ends
            // once close makes the session exit.
            var replies = process.StandardOutput.ReadToEnd().Split(['\n'], StringSplitOptions.RemoveEmptyEntries);
            Assert.True(process.WaitForExit(60000));
            Assert.Equal(0, process.ExitCode);
            // Three replies: ready on start, staged for the image, failed for the bad line; close
            // adds no reply.
            Assert.Equal(["ready", "staged", "failed"], replies.Select(line => JsonSerializer.Deserialize<EditorReply>(line, EngineJson.Options)!.Status));
            // A staged image is stored in ImageTransfers under its SHA-256 as the file name.
            Assert.True(File.Exists(Path.Combine(root, "Settings", "Controller", "ImageTransfers", file.Sha256)));
        }
        finally { Directory.Delete(root, true); }
    }

    [Fact]
    public void LogLinesShowTheirStateByItsKoreanName()
        => Assert.Contains(" | 거절 | ", UserOperationDisplay.Entry(DateTimeOffset.UtcNow, UserOperationDisplay.DiagnosticSummary("UPDATE_REJECTED path").State, "x"));

    [Fact]
    public void LoggedDetailHidesTheCredentialAfterAnAuthorizationScheme()
        => Assert.DoesNotContain("abc123", UserOperationDisplay.SafeDetail("request failed: Authorization: Basic abc123"));
}

public class StoreConsoleTests : IDisposable
{
    private readonly string root = Path.Combine(Path.GetTempPath(), "hconsole-" + Guid.NewGuid().ToString("N"));

    public StoreConsoleTests() => Directory.CreateDirectory(root);

    public void Dispose() => Directory.Delete(root, true);

    /// <summary>
    /// Searches the whole control tree; Single throws unless exactly one control of type T has that
    /// name.
    /// </summary>
    private static T Find<T>(Control parent, string name) where T : Control => parent.Controls.Find(name, true).OfType<T>().Single();

    private static void PumpUntil(Func<bool> done)
    {
        var watch = Stopwatch.StartNew();
        // Each pass handles pending window messages, then sleeps 20 ms; after 15 seconds the final
        // assertion fails the test.
        while (!done() && watch.Elapsed < TimeSpan.FromSeconds(15)) { Application.DoEvents(); Thread.Sleep(20); }
        Assert.True(done());
    }

    [DisplayFact]
    public void TheWindowBuildsTheControlsItsHandlersUse()
    {
        // A non-server console fixture with no start callback.
        using var console = StoreConsole.CreateRoleFixture(root, false, null);
        var grid = Find<DataGridView>(console, "utilities");
        foreach (var column in new[] { "icon", "name", "use", "login", "order", "detail", "operation", "quickRun", "quickEdit", "quickInstall" })
            Assert.NotNull(grid.Columns[column]);
        var content = Find<Panel>(console, "ManagementContent");
        console.Show();
        // The management panel is 260 high until the advanced toggle is checked, then 420.
        Assert.Equal(260, content.Height);
        // The advanced toggle shows the file editor and makes room for it.
        Find<CheckBox>(console, "AdvancedSettingsToggle").Checked = true;
        Assert.Equal(420, content.Height);
        // The network tab holds exactly one TopologyEditor.
        Assert.Single(Find<TabPage>(console, "network").Controls.OfType<TopologyEditor>());
        // Only a server offers the manual utility update.
        Assert.DoesNotContain(grid.ContextMenuStrip!.Items.Cast<ToolStripItem>(), item => item.Text.StartsWith("수동 업데이트"));
        using var server = StoreConsole.CreateRoleFixture(root, true, null);
        // Only a fixture created as a server offers the manual update menu item.
        Assert.Contains(Find<DataGridView>(server, "utilities").ContextMenuStrip!.Items.Cast<ToolStripItem>(), item => item.Text.StartsWith("수동 업데이트"));
    }

    [DisplayFact]
    public void ShownConsoleLoadsTheUtilitiesAndRunsTheSelectedOne()
    {
        var executable = Path.Combine(root, UtilityCatalog.Executables["PopUpV2"]);
        Directory.CreateDirectory(Path.GetDirectoryName(executable)!);
        // A two-byte file at the catalog path is enough for the console to list PopUpV2 as
        // installed.
        File.WriteAllBytes(executable, [0x4d, 0x5a]);
        var started = new List<ProcessStartInfo>();
        // Passing started.Add as the start callback records each launch instead of running it.
        using var console = StoreConsole.CreateRoleFixture(root, false, started.Add);
        var grid = Find<DataGridView>(console, "utilities");
        console.Show();
        // Loading has finished once there is one row per catalog name and the wait cursor is off.
        PumpUntil(() => grid.Rows.Count == UtilityCatalog.Names.Length && !console.UseWaitCursor);
        // With no settings saved yet, the draft holds the default execution settings.
        Assert.Contains("Controller/published-config.json", Find<DataGridView>(console, "settingsInventory").Rows.Cast<DataGridViewRow>().Select(row => row.Cells["file"].Value));
        // Each row's Tag holds the utility's catalog name.
        var popUp = grid.Rows.Cast<DataGridViewRow>().Single(row => (string)row.Tag! == "PopUpV2");
        Assert.Equal("설치됨", popUp.Cells["installed"].Value);
        grid.CurrentCell = popUp.Cells["name"];
        // Selecting the row and clicking the run menu item starts the selected utility.
        grid.ContextMenuStrip!.Items.Cast<ToolStripItem>().Single(item => item.Text == "실행").PerformClick();
        PumpUntil(() => started.Count == 1);
        Assert.Equal(executable, started[0].FileName);
        // The launch points POPUPV2_SERVER_SETTINGS_DIR at the utility's folder under Settings in
        // the ETC root.
        Assert.Equal(Path.Combine(root, "Settings", "PopUpV2"), started[0].Environment["POPUPV2_SERVER_SETTINGS_DIR"]);
    }

    [DisplayFact]
    public void RegisteringTheServerFromItsOwnConsoleKeepsTheRosterItSaved()
    {
        // On the server PC the console and the primary share one ETC root.
        using var server = Engine.LoopbackServer.StartAsync("srv-1", "secret").GetAwaiter().GetResult();
        NetworkSettings? saved = null; string? problem = null;
        // Clearing the server id and certificate pin leaves registration to learn and confirm
        // them.
        var unconfirmed = new NetworkSettings { Nodes = [server.Node with { ServerId = null, CertificateSha256 = null }] };
        // The client answers the management password with "secret" and approves any first
        // connection.
        using var editor = new TopologyEditor(server.Root, unconfirmed, () => new LocalClient(managementPassword: () => "secret", approveFirstConnection: (_, _) => true),
            network => saved = network, showProblem: message => problem = message);
        using var form = new Form();
        form.Controls.Add(editor);
        form.Show();
        Descendants(editor).OfType<Button>().First(b => b.Text == "매장 서버 등록").PerformClick();
        // Waits for either the save callback or the problem callback.
        PumpUntil(() => saved is not null || problem is not null);
        Assert.Null(problem);
        // The saved roster in the shared ETC root must name srv-1.
        Assert.Equal(["srv-1"], NetworkSettings.Load(server.Root).Targets.Select(n => n.ServerId));
    }

    [DisplayFact]
    public void FinalizationTasksOpenOnTheDefaultSettingsAndWriteTheirPlanIntoTheDraft()
    {
        using var console = StoreConsole.CreateRoleFixture(root, false, null);
        var grid = Find<DataGridView>(console, "utilities");
        console.Show();
        PumpUntil(() => grid.Rows.Count == UtilityCatalog.Names.Length && !console.UseWaitCursor);
        string[] pages = [];
        // The button opens its dialog modally, so this Idle handler runs from the dialog's message
        // loop; it closes any other owned window and fills the dialog once.
        EventHandler idle = (_, _) =>
        {
            if (Application.OpenForms.Cast<Form>().FirstOrDefault(form => form.Owner == console) is not { } dialog) return;
            if (dialog.Name != "SuSettingConfig") { dialog.Close(); return; }   // the console's error box
            if (pages.Length > 0) return;
            var tabs = Descendants(dialog).OfType<TabControl>().Single();
            pages = tabs.TabPages.Cast<TabPage>().Select(page => page.Text).ToArray();
            var taskGrid = tabs.TabPages[0].Controls.OfType<DataGridView>().Single();
            // Enables the fourth task before sorting, to show the change still reaches that task
            // after its row moves.
            taskGrid.Rows[3].Cells["enabled"].Value = true;
            // Sorting by a column header moves the rows; each still writes to its own task.
            taskGrid.Sort(taskGrid.Columns["id"], System.ComponentModel.ListSortDirection.Ascending);
            tabs.SelectedIndex = 1;
            Descendants(dialog).OfType<Button>().Single(b => b.Text == "규칙 추가").PerformClick();
            // Adding a rule and then applying writes the plan into the console's draft.
            Descendants(dialog).OfType<Button>().Single(b => b.Text == "설정에 반영").PerformClick();
        };
        Application.Idle += idle;
        Descendants(console).OfType<Button>().Single(b => b.Text == "후처리 작업 설정").PerformClick();
        // The click returns only after the dialog closes, so the handler is removed once the
        // dialog is gone.
        Application.Idle -= idle;
        Assert.Equal(["01 작업 선택", "02 바로가기 규칙", "03 적용 안내"], pages);
        // The draft shown in the file editor now holds the plan: the default tasks, the change and the added rule.
        var plan = JsonNode.Parse(Descendants(console).OfType<TextBox>().Single(t => t.Multiline && !t.ReadOnly).Text)!["suClientFinalization"]!["taskPlan"]!;
        var tasks = plan["tasks"]!.AsArray();
        Assert.Equal(8, tasks.Count);
        // Index 3 in the plan is still game.bncc.apply and is now enabled, even after the sort.
        Assert.Equal(("game.bncc.apply", true), (tasks[3]!["id"]!.GetValue<string>(), tasks[3]!["enabled"]!.GetValue<bool>()));
        Assert.Equal("new-shortcut", plan["shortcutRules"]![0]!["id"]!.GetValue<string>());
    }

    /// <summary>
    /// Walks the control tree depth-first, listing each control before its children.
    /// </summary>
    private static IEnumerable<Control> Descendants(Control parent) => parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Descendants(c)));

    [DisplayFact]
    public void ArpPickerReturnsOnlyTheTickedPeers()
    {
        var peers = new List<ArpPeer> { new("192.0.2.10", "00-11-22-33-44-55", "192.0.2.2", "현재 PC"), new("192.0.2.20", "00-11-22-33-44-66", "eth0", "ARP") };
        using var picker = new ArpPicker(peers);
        Assert.Empty(picker.SelectedPeers);
        // Ticking the pick cell of the second row selects only that peer.
        picker.Controls.OfType<DataGridView>().Single().Rows[1].Cells["pick"].Value = true;
        Assert.Equal([peers[1]], picker.SelectedPeers);
    }
}
