using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using TorvaRix.EtcAgentUpdater;
using TorvaRix.EtcEngine;
using Xunit;

namespace TorvaRix.Tests.Updater;
using Console = System.Console; // the sibling test namespace TorvaRix.Tests.Console would shadow it

[CollectionDefinition("updater console", DisableParallelization = true)]
public class UpdaterConsoleCollection { }

/// <summary>
/// Each job of ETCAgentUpdater.exe, started through the program's own Main.
/// </summary>
[Collection("updater console")]
public class ProgramDispatchTests
{
    static (int Code, string Output) Run(params string[] args)
    {
        var original = Console.Out; var output = new StringWriter();
        Console.SetOut(output);
        try { return ((int)typeof(CoreInstaller).Assembly.EntryPoint!.Invoke(null, [args])!, output.ToString()); }
        finally { Console.SetOut(original); }
    }

    static string Sha(byte[] bytes) => BitConverter.ToString(SHA256.Create().ComputeHash(bytes)).Replace("-", "");

    [Theory]
    [InlineData("--receipt-protocol", "{\"schemaVersion\":1}")]
    [InlineData("--core-receipt-protocol", "{\"schemaVersion\":1,\"protocol\":\"core-stage-receipt-v1\"}")]
    public void ProtocolProbesPrintTheirJson(string argument, string json)
    {
        var (code, output) = Run(argument);
        Assert.Equal(0, code);
        Assert.Equal(json, output.Trim());
    }

    [Theory]
    [InlineData("ETCAgent.exe", "agent image", 0)]
    [InlineData("ETCAgent.exe", "other image", 67)]
    [InlineData("ETCLauncher.exe", "agent image", 67)]
    public void VerifyAcceptsOnlyTheMatchingAgentImage(string targetName, string hashedText, int expected)
    {
        var directory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "hupdater-" + Guid.NewGuid().ToString("N"))).FullName;
        try
        {
            var staged = Path.Combine(directory, "ETCAgent.exe");
            File.WriteAllBytes(staged, Encoding.UTF8.GetBytes("agent image"));
            Assert.Equal(expected, Run("--verify", staged, Path.Combine(directory, targetName), Sha(Encoding.UTF8.GetBytes(hashedText))).Code);
        }
        finally { Directory.Delete(directory, true); }
    }

    [Fact]
    public void InspectUpdateRecordsPrintsTheReadOnlyListing()
    {
        var (code, output) = Run("--inspect-update-records");
        Assert.Equal(0, code);
        using var listing = JsonDocument.Parse(output);
        var root = listing.RootElement;
        Assert.Equal(1, root.GetProperty("schemaVersion").GetInt32());
        Assert.True(root.GetProperty("readOnly").GetBoolean());
        Assert.Equal(128, root.GetProperty("capacity").GetInt32());
        Assert.False(root.GetProperty("mutationStateChanged").GetBoolean());
        Assert.Equal(JsonValueKind.Array, root.GetProperty("records").ValueKind);
    }

    [Fact]
    public void UnknownArgumentExits64() => Assert.Equal(64, Run("--unknown").Code);

    [Fact]
    public void ShowCoreOpensTheCoreInstallWindow()
    {
        var (code, title, buttons) = TestDisplay.FirstWindow(() => Run("--show-core", Path.GetTempPath()).Code);
        // Closed before any run: exit code 2.
        Assert.Equal(2, code);
        Assert.StartsWith("ETC 코어 설치 / 업데이트 v", title);
        Assert.Contains("설치 / 업데이트", buttons);
    }
}

/// <summary>
/// Windows Forms under Mono needs an X display: without one, a private Xvfb is started for this
/// test process. -terminate ends it when its last client (this process) disconnects.
/// </summary>
static class TestDisplay
{
    static readonly object Gate = new();
    internal static void Ensure()
    {
        lock (Gate)
        {
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")))
            {
                var number = Enumerable.Range(90, 100).First(n => !File.Exists($"/tmp/.X{n}-lock") && !File.Exists($"/tmp/.X11-unix/X{n}"));
                var server = Process.Start(new ProcessStartInfo("Xvfb", $":{number} -screen 0 1280x800x24 -nolisten tcp -terminate") { UseShellExecute = false })!;
                AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { server.Kill(); } catch { } };
                for (var wait = 0; wait < 100 && !File.Exists($"/tmp/.X11-unix/X{number}"); wait++) Thread.Sleep(100);
                Environment.SetEnvironmentVariable("DISPLAY", ":" + number);
            }
            // This process connects before the programs it starts and stays connected. Xvfb resets (or, with -terminate,
            // ends) when its last client leaves, and refuses a connection made meanwhile: XplatUI's type initializer
            // would then fail for every later window of the run.
            _ = Screen.PrimaryScreen;
        }
    }

    /// <summary>Runs a program's window on an STA thread and closes its first window once shown.</summary>
    internal static (int Code, string? Title, string[] Buttons) FirstWindow(Func<int> run)
    {
        Ensure();
        string? title = null; string[] buttons = []; var code = -1;
        EventHandler? idle = null;
        idle = (_, _) =>
        {
            if (Application.OpenForms.Count == 0) return;
            Application.Idle -= idle;
            var form = Application.OpenForms[0];
            title = form.Text; buttons = form.Controls.OfType<Button>().Select(b => b.Text).ToArray();
            form.Close();
        };
        var thread = new Thread(() => { Application.Idle += idle; code = run(); });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        Assert.True(thread.Join(TimeSpan.FromMinutes(1)));
        return (code, title, buttons);
    }
}
