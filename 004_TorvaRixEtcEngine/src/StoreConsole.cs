/*
 * Runs the store management console, a WinForms window that edits ETC settings and publishes them
 * to the store's servers. The draft lives in `working` as Base64 files with SHA-256 hashes and is
 * compared against `contextBaseline` to detect unsaved changes. Every execution-policy control
 * rewrites the same `Controller/published-config.json` entry in that draft, and also refreshes the
 * editor text when that file is open. Publishing builds a delta against the representative
 * server's snapshot and submits it. A timer-driven PollSyncAsync/DisplaySync loop then reports
 * each server's result and promotes exactly what was sent to the baseline. Drafts for other scopes
 * are parked in `scopeDrafts`, and an editor-submission mode accepts files from a utility editor
 * and answers it with a single EditorReply.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace TorvaRix.EtcEngine;

public sealed partial class StoreConsole : Form
{
    /// <summary>
    /// Shows where the draft came from, the scope, and whether it differs from the baseline;
    /// UpdateEditingContext rewrites it and mirrors the text into a tooltip.
    /// </summary>
    private readonly Label editingContext;
    /// <summary>
    /// File list the draft is compared against to decide whether there are unsaved changes. It is
    /// replaced on load, on confirmed save and on scope switch.
    /// </summary>
    private List<SettingFile> contextBaseline;
    private string contextSource;
    /// <summary>
    /// Application-defined window message in the WM_APP range (0x8000 upward). WndProc answers it
    /// by bringing the network registration tab forward.
    /// </summary>
    private const int ShowServerRegistrationMessage = 0x8000 + 81;
    /// <summary>
    /// Data root directory handed to the store, catalog, launch and install helpers, and used as
    /// the client's asset root.
    /// </summary>
    private readonly string root;
    private readonly SettingsStore local;
    /// <summary>
    /// Older pending-apply store. Any entry in it blocks both apply paths until the entries are
    /// retried or cancelled.
    /// </summary>
    private readonly ApplyOutbox outbox;
    private NetworkSettings network;
    private readonly DataGridView utilities;
    private readonly TextBox servers;
    private readonly ComboBox scope;
    private readonly ComboBox files;
    private readonly TextBox editor;
    private readonly TextBox results;
    private readonly Label status;
    private readonly Button apply;
    private readonly Button query;
    private readonly TabControl tabs;
    private readonly TabPage networkTab;
    private readonly ComboBox flow;
    private readonly CheckBox observeSuClient;
    private readonly CheckBox executeSuClientFinalizer;
    private readonly Button finalizationTasks;
    private readonly Panel localLoadingOverlay;
    private readonly LoadingSpinner localLoadingSpinner;
    private readonly Label localLoadingText;
    private readonly ToolTip hints;
    private readonly DataGridView executionGrid;
    private readonly DataGridView settingsInventoryGrid;
    private readonly Panel managementPanel;
    private readonly Button managementToggle;
    private readonly Panel advancedPanel;
    /// <summary>
    /// Set while grids are filled in code, so value-changed handlers ignore programmatic writes
    /// instead of treating them as user edits.
    /// </summary>
    private bool gridLoading;
    private readonly bool isServer;
    /// <summary>
    /// Snapshot last read from this machine's store. SaveLocalAsync builds its delta against it and
    /// re-reads it after every save.
    /// </summary>
    private Snapshot localBaseline;
    private readonly Dictionary<string,Bitmap> utilityIcons = new(StringComparer.OrdinalIgnoreCase);
    private List<UtilityInfo> loadedUtilityInventory = [];
    /// <summary>
    /// Cancelled only in ConsoleClosing. Async calls pass its token, and the catch filters test it,
    /// so cancellations caused by closing are swallowed silently.
    /// </summary>
    private readonly CancellationTokenSource closing = new();
    /// <summary>
    /// Server snapshots from the last query. ApplyRepresentativeAsync compares the primary's entry
    /// with a fresh read to detect edits made elsewhere in the meantime.
    /// </summary>
    private List<ServerResult> baselines = [];
    /// <summary>
    /// The editable draft. Edits replace whole SettingFile entries with new Base64 content and a
    /// recomputed hash rather than changing them in place.
    /// </summary>
    private List<SettingFile> working = [];
    private bool loading, busy, consoleReady;
    /// <summary>
    /// Incremented by each LoadLocalAsync call; a load that finishes after a newer one has started
    /// discards its result.
    /// </summary>
    private int localLoadGeneration;
    private bool localFullLoaded;
    /// <summary>
    /// Path currently shown in the text editor, or null. CaptureEditor writes editor text back only
    /// to this path.
    /// </summary>
    private string? editingPath;
    private Stopwatch timer = new();
    private ConsoleAccess? access;
    /// <summary>
    /// Set when EnsureManagementAccess obtained the current access itself; only then is that access
    /// disposed before the next authentication.
    /// </summary>
    private bool ownsAccess;
    private readonly Action<ProcessStartInfo>? launchForTest;
    /// <summary>
    /// Editor-submission mode: reloads are refused, the scope combo is locked, and the form closes
    /// once all servers report success.
    /// </summary>
    private bool editorSubmission;
    private Snapshot? editorBaseline;
    private string? editorRequestedId;
    private string? editorBaselineServerKey;
    private Action<EditorReply>? editorCompletion;
    /// <summary>
    /// Ensures editorCompletion is invoked at most once, whatever path ends the attempt.
    /// </summary>
    private bool editorReplySent;
    /// <summary>
    /// Normalized paths to delete on the next save. Only confirmed saves, scope switches and
    /// reloads trim or replace this list.
    /// </summary>
    private List<string> deletedPaths = [];
    private bool mirrorDeskTopImages;
    /// <summary>
    /// Text last put into the editor by code; CaptureEditor compares against it to tell whether the
    /// user typed anything.
    /// </summary>
    private string editorLoadedText = "";
    private readonly ProgressBar saveProgress;
    private readonly Label saveProgressText;
    private readonly Panel saveProgressPanel;
    private readonly System.Windows.Forms.Timer saveProgressTimer;
    private readonly Stopwatch saveElapsed = new();
    private readonly Stopwatch saveUpdated = new();
    private DateTimeOffset saveRecorded;
    private string savePhase = "";
    private UserOperationState saveDisplayState;
    private Exception? lastDisplayedError;
    private readonly System.Windows.Forms.Timer syncTimer;
    private bool syncPolling;
    private SyncReport? activeSync;
    /// <summary>
    /// Request built and possibly sent, but not yet confirmed as accepted. While it is set, Apply
    /// resends this same request id instead of building a new delta, and polling asks about this
    /// id.
    /// </summary>
    private ApplyRequest? uncertainPublish;
    private string? displayedSync;
    /// <summary>
    /// Server list edited but not yet registered. This blocks publishing and triggers the
    /// unsaved-draft prompt on close.
    /// </summary>
    private bool topologyDirty;
    /// <summary>
    /// Request id of the publish started here; a SyncReport whose Revision equals it is treated as
    /// this console's own result.
    /// </summary>
    private string? editorSubmissionRevision;
    private string? submittedScope;
    private List<SettingFile>? submittedSnapshot;
    private List<string>? submittedDeletedPaths;
    /// <summary>
    /// Parsed execution settings that drive the utility grid's use/login/order cells; null when the
    /// file is missing or unreadable.
    /// </summary>
    private JsonObject? executionView;
    /// <summary>
    /// When true, PopulateUtilityBrowser overwrites the execution cells of existing rows; otherwise
    /// only newly added rows get values, so user edits are left alone.
    /// </summary>
    private bool renderExecutionValues;
    private string? loadedScope;
    /// <summary>
    /// One-shot permission from ConfirmDraftReplacement; LoadLocalAsync reads it and resets it to
    /// false.
    /// </summary>
    private bool allowDraftReplacement;
    private readonly Dictionary<string,ScopeDraft> scopeDrafts = new(StringComparer.OrdinalIgnoreCase);
    private readonly TextBox utilitySearch;
    private readonly ComboBox utilityFilter;
    private readonly Label utilityCount;
    /// <summary>
    /// Last install status text per utility; when present it overrides the default text in the
    /// operation column.
    /// </summary>
    private readonly Dictionary<string,string> utilityOperationStates = new(StringComparer.OrdinalIgnoreCase);
    private readonly Button cancelUtilityInstall;
    private CancellationTokenSource? utilityInstallCancellation;
    /// <summary>
    /// Everything SwitchScopeAsync needs to restore a scope exactly: draft, both baselines, context
    /// source, full-load flag and pending deletions.
    /// </summary>
    private sealed record ScopeDraft(List<SettingFile> Files, Snapshot? Local, List<ServerResult> Servers, List<SettingFile> Context, string Source, bool Full, List<string> Deleted);
    /// <summary>
    /// ToList gives the baseline its own list, so later edits to the snapshot's list do not affect
    /// the comparison.
    /// </summary>
    private void SetContextBaseline(Snapshot snapshot,string source){contextBaseline=snapshot.Files.ToList();contextSource=source;UpdateEditingContext();}
    /// <summary>
    /// Marks the draft changed when any working file is missing from the baseline or has a
    /// different hash, when deletions are pending, or when the open editor holds uncaptured typing.
    /// A file present only in the baseline does not count here, unlike DraftFilesChanged, which
    /// also compares counts.
    /// </summary>
    private void UpdateEditingContext()
    {
        if(IsDisposed)return;
        // Baseline paths must be unique ignoring case, because ToDictionary throws on duplicate
        // keys.
        var baseline=contextBaseline.ToDictionary(f=>f.Path,f=>f.Sha256,StringComparer.OrdinalIgnoreCase);
        var changed=working.Any(f=>!baseline.TryGetValue(f.Path,out var hash)||hash!=f.Sha256)||deletedPaths.Count>0;
        if(editingPath is not null)
        {
            var current=working.FirstOrDefault(f=>f.Path==editingPath);
            // Uncaptured editor text counts as a change only while the open path is still in the
            // draft.
            changed|=current is not null&&editor.Text!=editorLoadedText;
        }
        editingContext.Text=$"ETC 관리 · 출처: {contextSource} · 범위: {ScopeValue} / 매장 공용 · {(changed?"미저장 변경 있음":"기준값과 동일")} · 자리 적용 확인은 별도";
        hints.SetToolTip(editingContext,editingContext.Text);
    }
    /// <summary>
    /// Falls back to "all" when nothing is selected, so callers never see null.
    /// </summary>
    private string ScopeValue => scope.SelectedItem as string ?? "all";
    /// <summary>
    /// Returns true at once for a valid session. Otherwise it re-prompts; if the user cancels, the
    /// form closes and false is returned. With no proposed network, the saved network settings are
    /// reloaded after login. With a proposed one, called from AuthorizeNetworkChange, the current
    /// settings are kept.
    /// </summary>
    private bool EnsureManagementAccess(NetworkSettings? proposed = null)
    {
        if(access?.IsValid==true)return true;
        // Only an access this form owns is disposed; the authentication prompt runs either way.
        if(ownsAccess)access?.Dispose();access=ManagementDialogs.Authenticate(root,proposed,"all");
        ownsAccess=access is not null;
        if(access is null)
        {
            status.Text="관리 인증 취소 · 관리 화면을 종료합니다.";Close();return false;
        }
        if(proposed is null)network=NetworkSettings.Load(root);return true;
    }
    public List<ServerResult> SubmissionResults { get; private set; } = [];
    /// <summary>
    /// Validates the submission first, so invalid input throws before any state changes. The
    /// utility becomes the only scope item, which makes ScopeValue equal the utility name, and the
    /// submitted files become the draft.
    /// </summary>
    public void SetEditorSubmission(string utility,List<SettingFile> files,List<string>? deletions=null,bool mirrorImages=false,Snapshot? baseline=null,string? requestId=null,Action<EditorReply>? completed=null,string? baselineServerKey=null)
    {
        EditorSession.ValidateSubmission(utility,files,deletions);
        // Deletions are normalized with SettingsStore.Normalize so they match the normalized paths
        // added later by AddDeskTopMirrorDeletions. Mirroring applies only to the DeskTop utility.
        editorSubmission=true;editorBaseline=baseline;editorRequestedId=requestId;editorCompletion=completed;editorBaselineServerKey=baselineServerKey;deletedPaths=(deletions??[]).Select(SettingsStore.Normalize).ToList();mirrorDeskTopImages=mirrorImages&&utility.Equals("DeskTop",StringComparison.OrdinalIgnoreCase);
        scope.Items.Clear();scope.Items.Add(utility);scope.SelectedIndex=0;
        working=files.ToList();PopulateFiles();status.Text=mirrorDeskTopImages?"DeskTop 이미지 미러 동기화 · 화면에서 제외한 이미지와 서버에만 남은 이미지는 저장할 때 제거됩니다.":deletedPaths.Count>0?"좌석별 설정 삭제안 · 저장하면 해당 자리는 매장 공용 설정을 사용합니다.":"편집기 변경안 · 기존 설정은 아직 변경하지 않았습니다. 매장 서버에 적용하거나 취소하세요.";ShowManagementPanel(true);scope.Enabled=false;
    }
    /// <summary>
    /// Mirrors image removals: every image path in the baseline that is absent from the draft is
    /// queued for deletion. Example: baseline a.png and b.png, draft a.png, so b.png is added.
    /// Distinct keeps repeated calls from both save paths from duplicating entries.
    /// </summary>
    private void AddDeskTopMirrorDeletions(Snapshot baseline)
    {
        if(!mirrorDeskTopImages)return;
        var submitted=working.Where(f=>ImageAssets.IsImage(f.Path)).Select(f=>SettingsStore.Normalize(f.Path)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var removedImages=baseline.Files.Where(f=>ImageAssets.IsImage(f.Path)).Select(f=>SettingsStore.Normalize(f.Path)).Where(path=>!submitted.Contains(path));
        deletedPaths=deletedPaths.Concat(removedImages).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Public construction decides the machine role from ConsoleHost.IsServer.
    /// </summary>
    public StoreConsole(string root,string? initialUtility=null,bool autoApply=false,ConsoleAccess? initialAccess=null,Action<ProcessStartInfo>? launchForTest=null,string? initialPage=null)
        :this(root,initialUtility,autoApply,initialAccess,launchForTest,initialPage,ConsoleHost.IsServer())
    {
    }

    /// <summary>
    /// Lets callers choose the server or seat role directly instead of detecting it from the host.
    /// </summary>
    internal static StoreConsole CreateRoleFixture(string root,bool serverRole,Action<ProcessStartInfo>? launchForTest)
        => new(root,null,false,null,launchForTest,null,serverRole);

    protected override void WndProc(ref Message message)
    {
        // Handles the registration message without passing it on to the base handler.
        if(message.Msg==ShowServerRegistrationMessage)
        {
            tabs.SelectedTab=networkTab;Activate();return;
        }
        base.WndProc(ref message);
    }
    /// <summary>
    /// Utility name stored in the Tag of the first selected row, or an empty string when nothing is
    /// selected or the Tag is not a string.
    /// </summary>
    private string SelectedUtility() => utilities.SelectedRows.Count>0?utilities.SelectedRows[0].Tag as string ?? "" : "";
    /// <summary>
    /// Both checks add one condition for DeskTop: its executable must be installed under
    /// root/DeskTop.
    /// </summary>
    private bool ManualUpdateEligible(string name)=>ManualUtilityUpdate.Supported(name)&&(name!="DeskTop"||UtilityCatalog.IsInstalled(name,Path.Combine(root,"DeskTop","DeskTop.exe")));
    private bool HasAvailableEditor(string name)=>UtilityCatalog.HasEditor(name)&&(name!="DeskTop"||UtilityCatalog.IsInstalled(name,Path.Combine(root,"DeskTop","DeskTop.exe")));
    /// <summary>
    /// Without an argument, re-renders the cached inventory; the search box and filter use this.
    /// </summary>
    private void Inventory(IEnumerable<UtilityInfo>? source = null) => PopulateUtilityBrowser(source ?? loadedUtilityInventory);
    /// <summary>
    /// Builds the inventory and icons off the UI thread. If the form was disposed meanwhile, the
    /// new bitmaps are disposed, because nothing else will own them.
    /// </summary>
    private async Task LoadUtilityInventoryAsync()
    {
        status.Text = "설치 유틸리티와 버전을 확인하는 중입니다…";
        try
        {
            var loaded = await Task.Run(() =>
            {
                var items = UtilityCatalog.Inventory(root);
                var icons = new Dictionary<string,Bitmap>(StringComparer.OrdinalIgnoreCase);
                foreach (var item in items) icons[item.Name] = ConsoleTheme.UtilityIcon(item);
                return (items, icons);
            }, closing.Token);
            if (IsDisposed)
            {
                foreach (var icon in loaded.icons.Values) icon.Dispose();
                return;
            }
            // Hands ownership of the bitmaps to the form before the rows are rendered with them.
            ApplyUtilityMetadata(loaded.items, loaded.icons);
            Inventory(loaded.items);
            status.Text = "설치 유틸리티 확인 완료.";
        }
        catch (OperationCanceledException) when (closing.IsCancellationRequested) { }
        catch (Exception error) { status.Text = "설치 유틸리티 확인 지연: " + OperationError(error); }
    }

    /// <summary>
    /// Disposes the previously owned icons and takes over the new ones; callers follow with
    /// Inventory so the rows pick up the new images.
    /// </summary>
    private void ApplyUtilityMetadata(List<UtilityInfo> inventory, Dictionary<string,Bitmap> icons)
    {
        foreach (var icon in utilityIcons.Values) icon.Dispose();
        utilityIcons.Clear();
        foreach (var pair in icons) utilityIcons[pair.Key] = pair.Value;
        loadedUtilityInventory = inventory;
    }
    /// <summary>
    /// Running a utility returns once the process starts, except FireChanger, whose exit is
    /// awaited. Opening an editor waits for its window and shows save-progress in the meantime.
    /// Busy is set only for editing and released in finally.
    /// </summary>
    private async Task LaunchAsync(bool editing,string? utilityName=null)
    {
        Process? process=null;
        try
        {
            var name=utilityName??SelectedUtility();
            var start=UtilityLaunch.Create(root,name,editing);
            // A test hook receives the ProcessStartInfo instead of a real process being started.
            if(launchForTest is not null){launchForTest(start);status.Text=editing?"로컬 설정 편집기 실행 요청 완료":"유틸리티 실행 요청 완료";return;}
            // Brings an editor that is already open to the front instead of starting a second
            // instance.
            if(editing&&UtilityLaunch.TryActivateExisting(name,start.FileName)){status.Text=name+" 설정 편집기가 이미 열려 있어 기존 창을 앞으로 가져왔습니다.";return;}
            if(editing){Busy(true);SavePhase(name+" 설정창 여는 중… · 이 단계는 로컬 설정을 읽으며 서버 동기화는 하지 않습니다.");}
            process=Process.Start(start)??throw new IOException("프로세스 시작 결과가 없습니다.");
            if(!editing)
            {
                // Waits for the FireChanger process to exit and logs its exit code. The status
                // shows "awaiting confirmation" rather than success, because exiting does not
                // prove the change was applied.
                if(name.Equals("FireChanger",StringComparison.OrdinalIgnoreCase))
                {
                    status.Text="배경 적용 작업 실행 중 · 실행 요청은 적용 완료가 아닙니다.";await process.WaitForExitAsync(closing.Token);status.Text=UserOperationDisplay.Entry(DateTimeOffset.UtcNow,UserOperationState.확인대기,"배경 작업 프로세스 종료를 감지했습니다. 실제 적용 결과는 FireChanger 로그를 확인하세요.",false);results.AppendText(Environment.NewLine+"자세히 보기 | 종료 코드 "+process.ExitCode);
                }
                else status.Text="유틸리티 실행 요청 완료";
                return;
            }
            // Polls every 100 ms for up to 30 seconds for the editor's main window. Example: if
            // the process exits after 2 seconds without a window, an IOException carries its exit
            // code.
            var deadline=DateTime.UtcNow.AddSeconds(30);
            while(DateTime.UtcNow<deadline)
            {
                process.Refresh();
                if(process.HasExited)throw new IOException($"설정 편집기가 창을 열기 전에 종료됐습니다. 종료 코드 {process.ExitCode}");
                if(process.MainWindowHandle!=IntPtr.Zero){EndSaveProgress(name+" 설정창 열기 완료",true);status.Text="로컬 설정 편집기를 열었습니다. 서버 연결은 [서버 저장]을 누를 때만 시작합니다.";return;}
                await Task.Delay(100,closing.Token);
            }
            // Timing out does not stop the process; it only reports that the window is slow to
            // appear.
            EndSaveProgress(name+" 설정창은 실행 중이지만 화면 준비가 지연되고 있습니다.",false);
            status.Text="설정 편집기 프로세스는 실행 중입니다. 창 표시를 기다리는 중이며 서버 동기화 단계는 아닙니다.";
        }
        catch(OperationCanceledException) when(closing.IsCancellationRequested){}
        catch(Exception error)
        {
            if(editing)EndSaveProgress("설정창 열기 실패 · "+OperationError(error),false);
            MessageBox.Show(this,OperationError(error));
        }
        finally
        {
            // Only the Process handle is released here; the launched program keeps running.
            process?.Dispose();
            if(editing && !IsDisposed)Busy(false);
        }
    }
    /// <summary>
    /// Replaces the draft with this machine's settings. It refuses in editor mode, and keeps a
    /// dirty draft of the same scope unless ConfirmDraftReplacement granted permission just before.
    /// </summary>
    private async Task LoadLocalAsync(bool full=false)
    {
        if(editorSubmission){status.Text="편집기 제출 초안 보존 · 다시 읽기로 교체하지 않습니다.";return;}
        var forceReplacement=allowDraftReplacement;
        allowDraftReplacement=false;
        if(!forceReplacement&&loadedScope==ScopeValue&&HasDraftChanges())
        {
            status.Text="미저장 초안을 유지합니다. 다시 불러오기는 확인 후 진행하세요.";return;
        }
        // This call's generation number; the checks below compare it with the field to ignore
        // stale completions.
        var generation=++localLoadGeneration;ShowLocalLoading(true,full?"전체 설정 파일을 읽는 중입니다…":"실행 설정을 읽는 중입니다…");
        try
        {
            // Ten-second limit linked to closing. A timeout is not a closing cancellation, so it
            // reaches the general catch and appears as an error in the status.
            using var loadTimeout=CancellationTokenSource.CreateLinkedTokenSource(closing.Token);loadTimeout.CancelAfter(TimeSpan.FromSeconds(10));
            // A quick (not full) load of "all" reads only the Controller scope; full loads and
            // specific scopes read the selected scope.
            var selectedScope=!full&&ScopeValue=="all"?"Controller":ScopeValue;
            var loaded=await Task.Run(async ()=>
            {
                // The server role reads asynchronously; seats use the synchronous read inside the
                // same background task.
                var snapshot=isServer?await local.ReadAsync(selectedScope,loadTimeout.Token):local.Read(selectedScope,loadTimeout.Token);
                var items=UtilityCatalog.Inventory(root);
                var icons=new Dictionary<string,Bitmap>(StringComparer.OrdinalIgnoreCase);
                foreach(var item in items)icons[item.Name]=ConsoleTheme.UtilityIcon(item);
                return (snapshot,items,icons);
            },loadTimeout.Token);
            // A newer load or a closed form makes this result stale; its freshly made icons are
            // disposed because no one else owns them.
            if(generation!=localLoadGeneration||IsDisposed)
            {
                foreach(var icon in loaded.icons.Values)icon.Dispose();return;
            }
            ApplyUtilityMetadata(loaded.items,loaded.icons);Inventory(loaded.items);localBaseline=loaded.snapshot;working=loaded.snapshot.Files.ToList();
            bool hasExecutionSettings=working.Any(f=>f.Path=="Controller/published-config.json");
            // Guarantees the execution settings file exists in the draft so the grid and the
            // policy editors find it. The added default is absent from the baseline, so it shows
            // as a change.
            if(!hasExecutionSettings)working.Add(UtilityCatalog.DefaultExecutionSettings(ScopeValue));
            // A full load, or any specific scope, counts as fully loaded; the baseline is set from
            // the snapshot, not from the augmented draft.
            localFullLoaded=full||ScopeValue!="all";loadedScope=ScopeValue;PopulateFiles();SetContextBaseline(loaded.snapshot,"이 자리 ETC Settings");
        }
        catch(OperationCanceledException) when(closing.IsCancellationRequested){}
        catch(Exception error){if(generation==localLoadGeneration)status.Text=OperationError(error);}
        finally
        {
            // Only the newest load hides the overlay, so an earlier load that finishes late cannot
            // hide the spinner of a load still running.
            if(generation==localLoadGeneration&&!IsDisposed)ShowLocalLoading(false);
        }
    }
    private void ShowLocalLoading(bool visible,string? text=null)
    {
        if(text is not null)localLoadingText.Text=text;
        localLoadingOverlay.Visible=visible;UseWaitCursor=visible;
        // Recenters on show because the overlay may have been resized while hidden.
        if(visible){PositionLocalLoading();localLoadingOverlay.BringToFront();localLoadingSpinner.Start();}
        else localLoadingSpinner.Stop();
    }
    private void PositionLocalLoading()
    {
        // Centers a stack of spinner, 10 px gap and text. Example: client height 300, spinner 48,
        // text 20 gives a stack of 78, so the spinner top is (300-78)/2 = 111 and the text top is
        // 111+48+10 = 169. The spinner top never goes above 20.
        var stackHeight=localLoadingSpinner.Height+10+localLoadingText.Height;
        localLoadingSpinner.Location=new((localLoadingOverlay.ClientSize.Width-localLoadingSpinner.Width)/2,Math.Max(20,(localLoadingOverlay.ClientSize.Height-stackHeight)/2));
        localLoadingText.Location=new((localLoadingOverlay.ClientSize.Width-localLoadingText.Width)/2,localLoadingSpinner.Bottom+10);
    }
    private void PopulateFiles()
    {
        // Clearing editingPath without capturing discards uncaptured editor text, so callers
        // capture first when it matters. The loading flag stops SelectFile from running while the
        // items are rebuilt.
        loading=true;editingPath=null;files.Items.Clear();
        // Lists only .json and .ini files in the editor; other entries, such as images, stay in
        // the draft but cannot be edited as text.
        files.Items.AddRange(working.Where(x=>x.Path.EndsWith(".json",StringComparison.OrdinalIgnoreCase)||x.Path.EndsWith(".ini",StringComparison.OrdinalIgnoreCase)).Select(x=>(object)x.Path).ToArray());
        // Selecting index 0 after loading is cleared runs SelectFile, which loads that file's
        // text.
        loading=false;if(files.Items.Count>0)files.SelectedIndex=0;else SetEditorText("공통 설정 파일이 없습니다. 유틸리티 편집기에서 설정을 저장한 뒤 불러오세요.");
        PopulateExecutionGrid();PopulateSettingsInventory();
    }
    private void ConfigureSettingsInventoryGrid()
    {
        settingsInventoryGrid.ColumnHeadersHeight=40;settingsInventoryGrid.RowTemplate.Height=42;
        settingsInventoryGrid.Columns.Add(new DataGridViewTextBoxColumn{Name="utility",HeaderText="유틸리티",FillWeight=125});
        settingsInventoryGrid.Columns.Add(new DataGridViewTextBoxColumn{Name="scope",HeaderText="설정 범위",FillWeight=90});
        settingsInventoryGrid.Columns.Add(new DataGridViewTextBoxColumn{Name="target",HeaderText="적용 대상",FillWeight=150});
        settingsInventoryGrid.Columns.Add(new DataGridViewTextBoxColumn{Name="file",HeaderText="설정 파일",FillWeight=220});
        settingsInventoryGrid.Columns.Add(new DataGridViewTextBoxColumn{Name="size",HeaderText="크기",FillWeight=55});
    }
    private void PopulateSettingsInventory()
    {
        settingsInventoryGrid.Rows.Clear();
        foreach(var item in SettingsInventory.Describe(working))
        {
            // Sizes under 1024 are shown in bytes; larger ones in KB with one decimal. Example:
            // 1536 gives "1.5 KB", 1023 gives "1023 B".
            int row=settingsInventoryGrid.Rows.Add(item.UtilityLabel,item.Scope,item.Target,item.Path,item.Size<1024?$"{item.Size} B":$"{item.Size/1024.0:F1} KB");
            settingsInventoryGrid.Rows[row].Tag=item;
            settingsInventoryGrid.Rows[row].Cells["file"].ToolTipText="설정 파일: "+item.Path;
        }
        // The placeholder row has no SettingsInventoryRow Tag, so activating it launches nothing.
        if(settingsInventoryGrid.Rows.Count==0)settingsInventoryGrid.Rows.Add("-","저장된 설정 없음","유틸리티 설정을 먼저 저장하세요","-","-");
    }
    /// <summary>
    /// Records the text as loaded so CaptureEditor does not treat programmatic text as a user edit.
    /// </summary>
    private void SetEditorText(string text){editor.Text=text;editorLoadedText=editor.Text;}
    private void CaptureEditor()
    {
        // Stores the edited text as UTF-8 with a recomputed hash, and only when the text differs
        // from what was loaded.
        if(editingPath is null || editor.Text==editorLoadedText)return;var bytes=Encoding.UTF8.GetBytes(editor.Text);var index=working.FindIndex(x=>x.Path==editingPath);
        if(index>=0){working[index]=new(editingPath,Convert.ToBase64String(bytes),EngineJson.Hash(bytes),0);editorLoadedText=editor.Text;}
    }
    private void SelectFile()
    {
        // Captures the current editor text before switching paths, so moving between files keeps
        // each file's edits.
        if(loading)return;CaptureEditor();editingPath=files.SelectedItem as string;SetEditorText(editingPath is null?"":Encoding.UTF8.GetString(Convert.FromBase64String(working.First(x=>x.Path==editingPath).ContentBase64)));
    }
    private void ConfigureExecutionGrid()
    {
        executionGrid.ColumnHeadersHeight=42;executionGrid.RowTemplate.Height=48;
        executionGrid.Columns.Add(new DataGridViewTextBoxColumn{Name="label",HeaderText="유틸리티",ReadOnly=true,Visible=false});
        executionGrid.Columns.Add(new DataGridViewCheckBoxColumn{Name="use",HeaderText="사용",FillWeight=55});
        executionGrid.Columns.Add(new DataGridViewCheckBoxColumn{Name="login",HeaderText="로그인 시 실행",FillWeight=100});
        executionGrid.Columns.Add(new DataGridViewTextBoxColumn{Name="order",HeaderText="실행 순서",FillWeight=70});
        executionGrid.Columns.Add(new DataGridViewComboBoxColumn{Name="flow",HeaderText="실행 방식",FillWeight=140,DataSource=new[]{new{Value="Sequential",Label="순서대로 실행"},new{Value="Parallel",Label="동시에 실행"},new{Value="Random",Label="무작위 순서로 실행"}},DisplayMember="Label",ValueMember="Value"});
        executionGrid.Columns["flow"].Visible=false;
        executionGrid.Columns.Add(new DataGridViewButtonColumn{Name="detail",HeaderText="상세 설정",UseColumnTextForButtonValue=false,FillWeight=90,Visible=false});
        executionGrid.Columns["icon"].DisplayIndex=0;executionGrid.Columns["icon"].DefaultCellStyle.Padding=new(10,12,8,12);
        ((DataGridViewComboBoxColumn)executionGrid.Columns["flow"]).FlatStyle=FlatStyle.Flat;
        ((DataGridViewButtonColumn)executionGrid.Columns["detail"]).FlatStyle=FlatStyle.Flat;executionGrid.Columns["detail"].DefaultCellStyle.ForeColor=ConsoleTheme.Blue;executionGrid.Columns["detail"].DefaultCellStyle.Padding=new(8,13,8,13);
        // Commits checkbox clicks immediately so CellValueChanged fires on the click rather than
        // when the cell loses focus.
        executionGrid.CurrentCellDirtyStateChanged+=(_,_)=>{if(executionGrid.IsCurrentCellDirty&&executionGrid.CurrentCell is DataGridViewCheckBoxCell)executionGrid.CommitEdit(DataGridViewDataErrorContexts.Commit);};
        executionGrid.CellValidating+=(_,e)=>
        {
            if(e.RowIndex<0||executionGrid.Columns[e.ColumnIndex].Name!="order")return;
            // Rejects order values outside 0–999 or non-numeric text and keeps focus in the cell.
            if(!int.TryParse(Convert.ToString(e.FormattedValue),out var value)||value<0||value>999){e.Cancel=true;executionGrid.Rows[e.RowIndex].ErrorText="실행 순서는 0~999 사이 숫자를 입력하세요.";}
        };
        executionGrid.CellValueChanged+=(_,e)=>
        {
            // Only use, login and order edits made by the user are written back; programmatic
            // loads and editor mode are ignored.
            if(gridLoading||editorSubmission||e.RowIndex<0||e.ColumnIndex<0||executionGrid.Columns[e.ColumnIndex].Name is not ("use"or"login"or"order"))return;SaveExecutionRow(executionGrid.Rows[e.RowIndex]);
        };
        executionGrid.DataError+=(_,e)=>
        {
            // Stops the grid from throwing on bad cell data; a status hint is shown instead.
            e.ThrowException=false;status.Text="실행 설정 값을 확인하세요.";
        };
        executionGrid.CellContentClick+=async (_,e)=>
        {
            if(e.RowIndex<0||e.ColumnIndex<0||executionGrid.Columns[e.ColumnIndex].Name!="detail")return;
            // The row Tag holds the utility name; the editor launches only if one is available for
            // it.
            var name=(string)executionGrid.Rows[e.RowIndex].Tag!;if(HasAvailableEditor(name))await LaunchAsync(true,name);
        };
    }
    /// <summary>
    /// Rebuilds the execution controls from the draft's execution file. For a single-utility scope
    /// with a parked "all" draft, the view uses the all-draft's config with this utility's entry
    /// swapped in. Example: the all-draft changed another utility's order while this scope edits
    /// its own entry; the grid shows both.
    /// </summary>
    private void PopulateExecutionGrid()
    {
        gridLoading=true;
        try
        {
            var file=working.FirstOrDefault(x=>x.Path=="Controller/published-config.json");
            executionView=file is null ? null : ExecutionSchema.Parse(Convert.FromBase64String(file.ContentBase64));
            if(!editorSubmission&&ScopeValue is not ("all" or "Controller")&&scopeDrafts.TryGetValue("all",out var commonDraft))
            {
                var draftFile=commonDraft.Files.FirstOrDefault(f=>f.Path=="Controller/published-config.json");
                if(draftFile is not null)
                {
                    var draftView=ExecutionSchema.Parse(Convert.FromBase64String(draftFile.ContentBase64));
                    var selected=executionView?["utilities"]?.AsArray().FirstOrDefault(x=>x?["name"]?.GetValue<string>()==ScopeValue);
                    if(selected is not null&&draftView["utilities"] is JsonArray draftUtilities)
                    {
                        var draftSelection=draftUtilities.FirstOrDefault(x=>x?["name"]?.GetValue<string>()==ScopeValue);
                        if(draftSelection is not null)draftUtilities[draftUtilities.IndexOf(draftSelection)]=selected.DeepClone();
                    }
                    executionView=draftView;
                }
            }
            var common=executionView is null ? null : ExecutionSchema.CommonMode(executionView);
            // With no single common mode, a placeholder item is shown; ChangeCommonFlow ignores it
            // because it is not one of ExecutionSchema.Modes.
            flow.SelectedItem=common??"선택 필요 · 기존 동작 유지";
            flow.Enabled=!busy&&!editorSubmission&&ScopeValue is "all" or "Controller";
            // Flow and Su-client controls apply only to the store-wide scopes "all" and
            // Controller, and never in editor mode.
            bool globalPolicy=!editorSubmission&&ScopeValue is "all" or "Controller";
            observeSuClient.Visible=globalPolicy;executeSuClientFinalizer.Visible=globalPolicy;finalizationTasks.Visible=globalPolicy;
            observeSuClient.Checked=executionView?["suClientFinalization"]?["enabled"]?.GetValue<bool>()??false;
            // Shown as checked only when observation is also on; the stored executeFinalizer value
            // alone is not enough.
            executeSuClientFinalizer.Checked=globalPolicy&&observeSuClient.Checked&&(executionView?["suClientFinalization"]?["executeFinalizer"]?.GetValue<bool>()??false);
            executeSuClientFinalizer.Enabled=globalPolicy&&observeSuClient.Checked&&!busy;
            renderExecutionValues=true;
            // Uses the cached inventory when loaded; otherwise it reads the catalog synchronously.
            PopulateUtilityBrowser(loadedUtilityInventory.Count>0 ? loadedUtilityInventory : UtilityCatalog.Inventory(root));
            apply.Text=ScopeValue is "all" or "Controller"?"변경 내용 매장 전체 적용":"선택 유틸리티 매장 적용";
        }
        catch(Exception error)
        {
            // On parse failure the view is cleared and the execution cells are locked, so no edits
            // are built on unreadable settings.
            executionView=null;
            foreach(DataGridViewRow row in utilities.Rows)foreach(var column in new[]{"use","login","order"})row.Cells[column].ReadOnly=true;
            status.Text="실행 설정을 읽지 못했습니다: "+OperationError(error);
        }
        finally { renderExecutionValues=false;gridLoading=false; }
    }
    /// <summary>
    /// Writes one grid row back into the execution file. The utility entry is found by name or
    /// created from the catalog defaults. Schema version 2 files are re-serialized through
    /// SetCommon with the file's own startupFlow, and other versions as plain JSON.
    /// </summary>
    private void SaveExecutionRow(DataGridViewRow row)
    {
        try
        {
            // Captures pending editor text first so a manual edit of the same file is not lost
            // when the file is rewritten below.
            if(row.Tag is not string name)return;CaptureEditor();
            // First throws when the execution file is absent; the catch turns that into a row
            // error.
            var file=working.First(x=>x.Path=="Controller/published-config.json");
            var root=JsonNode.Parse(Convert.FromBase64String(file.ContentBase64))!.AsObject();
            var array=root["utilities"]?.AsArray()??new JsonArray();
            if(root["utilities"] is null)root["utilities"]=array;
            var item=array.FirstOrDefault(x=>x?["name"]?.GetValue<string>()==name);
            if(item is null)
            {
                // A missing entry starts from the catalog's default settings for this utility,
                // taken as its first utilities element.
                item=JsonNode.Parse(Convert.FromBase64String(UtilityCatalog.DefaultExecutionSettings(name).ContentBase64))!["utilities"]![0]!.DeepClone();
                array.Add(item);
            }
            // Re-checks the range here because values can reach this point without going through
            // cell validation.
            if(!int.TryParse(Convert.ToString(row.Cells["order"].Value),out int order)||order<0||order>999)throw new InvalidDataException("실행 순서는 0~999 사이 숫자를 입력하세요.");
            item["enabled"]=Convert.ToBoolean(row.Cells["use"].Value);
            item["launchOnLogin"]=Convert.ToBoolean(row.Cells["login"].Value);
            item["startupOrder"]=order;
            byte[] bytes=root["schemaVersion"]?.GetValue<int>()==2?ExecutionSchema.SetCommon(root,root["startupFlow"]!.GetValue<string>()):Encoding.UTF8.GetBytes(root.ToJsonString(EngineJson.Options));
            working[working.IndexOf(file)]=new(file.Path,Convert.ToBase64String(bytes),EngineJson.Hash(bytes));
            // Keeps the open editor in step when it shows the rewritten file.
            if(editingPath==file.Path)SetEditorText(Encoding.UTF8.GetString(bytes));
            row.ErrorText="";status.Text="변경 내용이 있습니다. 서버 저장 버튼을 눌러 적용하세요.";
        }
        catch(Exception error)
        {
            row.ErrorText=OperationError(error);status.Text=OperationError(error);
        }
    }
    private LocalClient Client()
    {
        // Every server call needs a valid session; the client's asset root is set to this
        // console's root.
        if(access?.IsValid!=true)throw new UnauthorizedAccessException("서버 관리 인증이 필요합니다. 서버 조회/저장 버튼에서 로그인하세요.");
        var client=access.Client();client.AssetRoot=root;return client;
    }
    private void ChangeCommonFlow()
    {
        // Runs only for user-driven, store-wide changes with a recognized mode; placeholder items
        // and grid refreshes are ignored.
        if(gridLoading||busy||ScopeValue is not ("all"or"Controller")||flow.SelectedItem is not string mode||!ExecutionSchema.Modes.Contains(mode))return;
        try
        {
            CaptureEditor();var file=working.First(x=>x.Path=="Controller/published-config.json");
            var bytes=ExecutionSchema.SetCommon(ExecutionSchema.Parse(Convert.FromBase64String(file.ContentBase64)),mode);
            working[working.IndexOf(file)]=new(file.Path,Convert.ToBase64String(bytes),EngineJson.Hash(bytes));
            if(editingPath==file.Path)SetEditorText(Encoding.UTF8.GetString(bytes));
            // Re-rendering applies the new mode, for example order cells become read-only unless
            // the mode is Sequential.
            PopulateExecutionGrid();status.Text="전체 시작 방식 변경됨 · 서버 저장을 눌러 적용하세요.";
        }
        catch(Exception error){status.Text=OperationError(error);}
    }
    /// <summary>
    /// Turns Su-client completion observation on or off in the execution file, creating the policy
    /// with defaults when absent. Turning observation off also clears executeFinalizer, so the
    /// finalizer can never stay enabled without observation.
    /// </summary>
    private void ChangeSuClientObservation()
    {
        if(gridLoading||busy||ScopeValue is not ("all"or"Controller"))return;
        try
        {
            CaptureEditor();
            var file=working.First(x=>x.Path=="Controller/published-config.json");
            var root=ExecutionSchema.Parse(Convert.FromBase64String(file.ContentBase64));
            var policy=root["suClientFinalization"] as JsonObject;
            if(policy is null){policy=new(){["enabled"]=false,["logPath"]=@"C:\Windows\Temp\_SuClient.txt",["pollSeconds"]=2,["allowedExecutablePaths"]=new JsonArray()};root["suClientFinalization"]=policy;}
            policy["enabled"]=observeSuClient.Checked;
            if(!observeSuClient.Checked)policy["executeFinalizer"]=false;
            // Re-serialized with the file's current common mode so only the policy block changes.
            var bytes=ExecutionSchema.SetCommon(root,ExecutionSchema.CommonMode(root)!);
            working[working.IndexOf(file)]=new(file.Path,Convert.ToBase64String(bytes),EngineJson.Hash(bytes));
            if(editingPath==file.Path)SetEditorText(Encoding.UTF8.GetString(bytes));
            status.Text=observeSuClient.Checked?"Su-client 완료 감지 관찰 사용 · 로그만 기록하며 Starter.bat와 후처리는 변경하지 않습니다. 서버 저장을 눌러 적용하세요.":"Su-client 완료 감지 관찰 사용 안 함 · 서버 저장을 눌러 적용하세요.";
            executeSuClientFinalizer.Checked=policy["executeFinalizer"]?.GetValue<bool>()??false;
            executeSuClientFinalizer.Enabled=observeSuClient.Checked;
        }
        catch(Exception error){status.Text=OperationError(error);}
    }
    /// <summary>
    /// Sets whether the finalizer runs after detection. It requires an existing policy and
    /// observation turned on; otherwise the box is unchecked again and the error goes to the status
    /// line.
    /// </summary>
    private void ChangeSuClientFinalizerExecution()
    {
        if(gridLoading||busy||ScopeValue is not ("all"or"Controller"))return;
        try
        {
            CaptureEditor();
            var file=working.First(x=>x.Path=="Controller/published-config.json");
            var root=ExecutionSchema.Parse(Convert.FromBase64String(file.ContentBase64));
            var policy=root["suClientFinalization"] as JsonObject??throw new InvalidDataException("먼저 Su-client 감지 관찰을 켜세요.");
            if(executeSuClientFinalizer.Checked&&!observeSuClient.Checked){executeSuClientFinalizer.Checked=false;throw new InvalidOperationException("먼저 Su-client 감지 관찰을 켜세요.");}
            policy["executeFinalizer"]=executeSuClientFinalizer.Checked;
            var bytes=ExecutionSchema.SetCommon(root,ExecutionSchema.CommonMode(root)!);
            working[working.IndexOf(file)]=new(file.Path,Convert.ToBase64String(bytes),EngineJson.Hash(bytes));
            if(editingPath==file.Path)SetEditorText(Encoding.UTF8.GetString(bytes));
            status.Text=executeSuClientFinalizer.Checked?"후처리 시험 사용 · EA/EAC·게임 보정·바로가기·OTT를 설정 순서대로 실행합니다. 서버 저장을 눌러 적용하세요.":"후처리 실행 안 함 · 감지 로그만 유지합니다. 서버 저장을 눌러 적용하세요.";
        }
        catch(Exception error){status.Text=OperationError(error);}
    }
    /// <summary>
    /// Edits the finalization task plan in a modal dialog. Before showing it, the plan is created
    /// from defaults when absent, missing default tasks are added by id, and version 1 plans are
    /// migrated. Results are validated and written back only on OK.
    /// </summary>
    private void EditFinalizationTaskPlan()
    {
        if(gridLoading||busy||ScopeValue is not ("all"or"Controller"))return;
        try
        {
            CaptureEditor();
            var file=working.First(x=>x.Path=="Controller/published-config.json");
            var root=ExecutionSchema.Parse(Convert.FromBase64String(file.ContentBase64));
            var policy=root["suClientFinalization"] as JsonObject;
            if(policy is null){policy=new JsonObject{["enabled"]=false,["executeFinalizer"]=false,["logPath"]=@"C:\Windows\Temp\_SuClient.txt",["pollSeconds"]=2,["allowedExecutablePaths"]=new JsonArray()};root["suClientFinalization"]=policy;}
            var plan=policy["taskPlan"] as JsonObject;
            if(plan is null)
            {
                plan=JsonNode.Parse(Convert.FromBase64String(UtilityCatalog.DefaultExecutionSettings("Controller").ContentBase64))!
                        .AsObject()["suClientFinalization"]!["taskPlan"]!.DeepClone().AsObject();
                policy["taskPlan"]=plan;
            }
            var tasks=plan["tasks"]?.AsArray()??throw new InvalidDataException("후처리 작업 목록이 없습니다.");
            var defaultTasks=JsonNode.Parse(Convert.FromBase64String(UtilityCatalog.DefaultExecutionSettings("Controller").ContentBase64))!.AsObject()["suClientFinalization"]!["taskPlan"]!["tasks"]!.AsArray();
            // Tasks without an id count as id "", so a default task without an id would be skipped
            // as if it were already known.
            var knownTaskIds=tasks.OfType<JsonObject>().Select(x=>x["id"]?.GetValue<string>()??"").ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach(var defaultTask in defaultTasks.OfType<JsonObject>().Where(x=>!knownTaskIds.Contains(x["id"]?.GetValue<string>()??"")))
                tasks.Add(defaultTask.DeepClone());
            // Migration to version 2 forces three listed tasks to enabled, required and Stop, then
            // rebuilds the list in a fixed eight-id order. Tasks with other ids are dropped, and
            // duplicate ids make ToDictionary throw. Example: a plan with tasks ott.apply then
            // service.ea.ensure comes out with service.ea.ensure first.
            if((plan["schemaVersion"]?.GetValue<int>()??1)==1)
            {
                foreach(var task in tasks.OfType<JsonObject>().Where(x=>(x["id"]?.GetValue<string>()??"") is "service.ea.ensure" or "service.eac.ensure" or "ott.apply"))
                {
                    task["enabled"]=true;task["required"]=true;task["failurePolicy"]="Stop";
                }
                var existing=tasks.OfType<JsonObject>().ToDictionary(x=>x["id"]?.GetValue<string>()??"",x=>x.DeepClone(),StringComparer.OrdinalIgnoreCase);tasks.Clear();
                foreach(var id in new[]{"service.ea.ensure","service.eac.ensure","game.install-adjustments.apply","game.bncc.apply","game.overwatch.apply","shortcuts.apply","ott.apply","finalization.commit"})
                    if(existing.TryGetValue(id,out var migrated))tasks.Add(migrated);
                plan["schemaVersion"]=2;
            }
            // The dialog is built entirely in code and disposed when this method ends.
            using var form=new Form{Name="SuSettingConfig",Text="SuSettingConfig · 매장 후처리 설정",Width=980,Height=640,MinimumSize=new(900,560),StartPosition=FormStartPosition.CenterParent,Font=Font,BackColor=ConsoleTheme.Canvas};
            var heading=new Label{Dock=DockStyle.Top,Height=64,Padding=new(16,12,0,0),Text="SuSettingConfig\r\nSu-client 완료 뒤 실행할 매장 공통 작업과 DAT/IDX 조건형 바로가기를 관리합니다.",Font=new(Font.FontFamily,11,FontStyle.Bold),ForeColor=ConsoleTheme.Ink};
            var tabs=new TabControl{Dock=DockStyle.Fill};
            var tasksPage=new TabPage("01 작업 선택"){BackColor=ConsoleTheme.Canvas};
            var shortcutsPage=new TabPage("02 바로가기 규칙"){BackColor=ConsoleTheme.Canvas};
            var guidePage=new TabPage("03 적용 안내"){BackColor=ConsoleTheme.Canvas};
            tabs.TabPages.AddRange([tasksPage,shortcutsPage,guidePage]);
            var grid=new DataGridView{Dock=DockStyle.Fill,AllowUserToAddRows=false,AllowUserToDeleteRows=false,RowHeadersVisible=false,AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill,SelectionMode=DataGridViewSelectionMode.FullRowSelect,MultiSelect=false};
            grid.Columns.Add(new DataGridViewCheckBoxColumn{Name="enabled",HeaderText="사용",FillWeight=45});
            grid.Columns.Add(new DataGridViewTextBoxColumn{Name="label",HeaderText="작업",ReadOnly=true,FillWeight=190});
            grid.Columns.Add(new DataGridViewTextBoxColumn{Name="id",HeaderText="작업 ID",ReadOnly=true,FillWeight=160});
            grid.Columns.Add(new DataGridViewCheckBoxColumn{Name="required",HeaderText="필수",FillWeight=45});
            grid.Columns.Add(new DataGridViewTextBoxColumn{Name="timeout",HeaderText="제한(초)",FillWeight=60});
            grid.Columns.Add(new DataGridViewComboBoxColumn{Name="failure",HeaderText="실패 처리",DataSource=new[]{new{Value="Stop",Label="중단"},new{Value="Continue",Label="계속"}},DisplayMember="Label",ValueMember="Value",FillWeight=75,FlatStyle=FlatStyle.Flat});
            // Maps task ids to readable labels; ids not in the map are shown as they are.
            var labels=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase){["game.install-adjustments.apply"]="설치 후 게임 보정 묶음 · GF2 / RacingMaster / NLChanger",["game.bncc.apply"]="Battle.net 설정 · 선택 실행",["game.overwatch.apply"]="오버워치 설정 · 선택 실행",["service.ea.ensure"]="EA 서비스 · 10714.dat 조건",["service.eac.ensure"]="Easy Anti-Cheat · 기존 설치 방식",["shortcuts.apply"]="DAT/IDX 조건형 바탕화면 바로가기",["ott.apply"]="OTT 6종 실행 · HyperOTT / 광고형 / 무광고형 / vollehTV / NETPLAY / LetsOTT",["finalization.commit"]="완료 원장 저장"};
            foreach(var task in tasks.OfType<JsonObject>())
            {
                var id=task["id"]?.GetValue<string>()??"";
                // Missing task values default to enabled, required, 60 seconds and Stop; the
                // JsonObject goes into the row Tag for the write-back.
                grid.Rows[grid.Rows.Add(task["enabled"]?.GetValue<bool>()??true,labels.GetValueOrDefault(id,id),id,task["required"]?.GetValue<bool>()??true,task["timeoutSeconds"]?.GetValue<int>()??60,task["failurePolicy"]?.GetValue<string>()??"Stop")].Tag=task;
            }
            tasksPage.Controls.Add(grid);
            var shortcuts=new DataGridView{Dock=DockStyle.Fill,AllowUserToAddRows=false,RowHeadersVisible=false,AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill,SelectionMode=DataGridViewSelectionMode.FullRowSelect};
            shortcuts.Columns.Add(new DataGridViewCheckBoxColumn{Name="enabled",HeaderText="사용",FillWeight=35});shortcuts.Columns.Add("id","규칙 이름");shortcuts.Columns.Add("markers","조건 (DAT:10912.dat; IDX:123.idx)");shortcuts.Columns.Add("source","드라이브 기준 원본 경로");shortcuts.Columns.Add("target","바탕화면 파일명");
            // Attaches an empty rules array when absent so the write-back below always has a
            // target.
            var rules=plan["shortcutRules"] as JsonArray??new JsonArray(); plan["shortcutRules"]=rules;
            foreach(var rule in rules.OfType<JsonObject>())
            {
                // Shows each marker as "IDX:" for SuPatchIdx and "DAT:" for any other source,
                // joined with "; ".
                var markers=(rule["installationMarkers"] as JsonArray??new JsonArray()).OfType<JsonObject>().Select(x=>(x["source"]?.GetValue<string>()=="SuPatchIdx"?"IDX:":"DAT:")+x["file"]?.GetValue<string>());
                shortcuts.Rows.Add(rule["enabled"]?.GetValue<bool>()??true,rule["id"]?.GetValue<string>()??"",string.Join("; ",markers),rule["sourceRelativePath"]?.GetValue<string>()??"",rule["targetFileName"]?.GetValue<string>()??"");
            }
            var shortcutButtons=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=46};
            var add=new Button{Text="규칙 추가",AutoSize=true};var remove=new Button{Text="선택 삭제",AutoSize=true};
            // Adds an editable template rule; the user must replace its placeholder values.
            add.Click+=(_,_)=>shortcuts.Rows.Add(true,"new-shortcut","DAT:00000.dat","SU-Client/Link/온라인/","새 바로가기.lnk");
            remove.Click+=(_,_)=>{foreach(DataGridViewRow row in shortcuts.SelectedRows)if(!row.IsNewRow)shortcuts.Rows.Remove(row);};
            shortcutButtons.Controls.AddRange([add,remove]);shortcutsPage.Controls.Add(shortcuts);shortcutsPage.Controls.Add(shortcutButtons);
            // Initial state comes from legacyFallbackOnPreflightFailure, defaulting to off.
            var legacy=new CheckBox{Dock=DockStyle.Bottom,Height=42,Padding=new(24,0,0,0),Text="사전 점검 실패 시 SU-Setting\\_Starter.bat 1회 대체 실행 (임시 이관)",Checked=policy["legacyFallbackOnPreflightFailure"]?.GetValue<bool>()??false};
            guidePage.Controls.Add(new Label{Dock=DockStyle.Fill,Padding=new(24),Text="적용 범위: 매장 전체\r\n저장 위치: 대표 서버 Controller/published-config.json\r\n\r\n제외 유지: 런타임, CraftBox, BrowserManager, DeskTop/IconArrange 등 앞서 제외한 항목\r\n선택 실행: Battle.net, 오버워치\r\n기본 실행: EA(10714.dat 조건), Easy Anti-Cheat, GF2/RacingMaster/NLChanger, 조건형 바로가기, 설치된 OTT 6종\r\nOTT 공통 차단 조건: ETC/NoRunOtt 존재 시 전부 실행하지 않음\r\nEAC 설치 원본이 없으면 기존 설치를 보존하고 확인 필요로 중단\r\n\r\n레거시 대체 실행은 새 후처리가 아무 변경도 시작하기 전 사전 점검 실패에만 동작합니다.\r\n임의 명령은 등록할 수 없습니다. 바로가기는 드라이브 내부 상대 경로와 DAT/IDX 번호만 허용합니다."});
            guidePage.Controls.Add(legacy);
            var bottom=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=58,FlowDirection=FlowDirection.RightToLeft,Padding=new(10)};
            var save=new Button{Text="설정에 반영",AutoSize=true,DialogResult=DialogResult.OK};var cancel=new Button{Text="취소",AutoSize=true,DialogResult=DialogResult.Cancel};
            bottom.Controls.AddRange([save,cancel]);form.AcceptButton=save;form.CancelButton=cancel;form.Controls.Add(tabs);form.Controls.Add(bottom);form.Controls.Add(heading);
            ConsoleTheme.GridStyle(grid);ConsoleTheme.GridStyle(shortcuts);ConsoleTheme.ButtonStyle(save,"save",true);heading.Height=40;heading.Font=new(Font.FontFamily,10F);
            ConsoleTheme.ControlsStyle(form);ConsoleTheme.DialogStyle(form);
            // Cancelling leaves the draft untouched: the merged defaults and migration above exist
            // only in the parsed copy.
            if(form.ShowDialog(this)!=DialogResult.OK)return;
            // Timeouts must be whole seconds from 1 to 3600. A bad row throws before anything
            // reaches the draft, even though earlier rows were already written into the parsed
            // copy.
            for(int i=0;i<grid.Rows.Count;i++)
            {
                if(!int.TryParse(Convert.ToString(grid.Rows[i].Cells["timeout"].Value),out int timeout)||timeout<1||timeout>3600)throw new InvalidDataException($"{grid.Rows[i].Cells["label"].Value} 제한시간은 1~3600초여야 합니다.");
                // Each grid row carries its task in Tag, so sorting the grid does not change which
                // task a row writes to.
                var task=(JsonObject)grid.Rows[i].Tag!;
                task["enabled"]=Convert.ToBoolean(grid.Rows[i].Cells["enabled"].Value);
                task["required"]=Convert.ToBoolean(grid.Rows[i].Cells["required"].Value);
                task["timeoutSeconds"]=timeout;task["failurePolicy"]=Convert.ToString(grid.Rows[i].Cells["failure"].Value)??"Stop";
            }
            // Rules are rebuilt entirely from the grid, so deleted rows disappear and edits
            // replace the old objects.
            rules.Clear();
            foreach(DataGridViewRow row in shortcuts.Rows)
            {
                if(row.IsNewRow)continue;
                // Id, source and target are trimmed and all three are required; markers may be
                // empty, which yields an empty marker list.
                var identifier=(Convert.ToString(row.Cells["id"].Value)??"").Trim();var source=(Convert.ToString(row.Cells["source"].Value)??"").Trim();var target=(Convert.ToString(row.Cells["target"].Value)??"").Trim();
                if(identifier.Length==0||source.Length==0||target.Length==0)throw new InvalidDataException("바로가기 규칙 이름, 원본 경로, 대상 파일명을 모두 입력하세요.");
                var markers=new JsonArray();
                // Example: "DAT:10912.dat; IDX:123.idx" gives two markers, SuPatchDat/10912.dat
                // and SuPatchIdx/123.idx. The prefix must be upper-case DAT or IDX, while the file
                // name pattern ignores case.
                foreach(var item in (Convert.ToString(row.Cells["markers"].Value)??"").Split(';',StringSplitOptions.RemoveEmptyEntries|StringSplitOptions.TrimEntries))
                {
                    var parts=item.Split(':',2,StringSplitOptions.TrimEntries);
                    if(parts.Length!=2||parts[0] is not ("DAT"or"IDX")||!Regex.IsMatch(parts[1],@"^\d+\.(dat|idx)$",RegexOptions.IgnoreCase))throw new InvalidDataException("조건은 DAT:10912.dat 또는 IDX:123.idx 형식으로 입력하세요.");
                    markers.Add(new JsonObject{["source"]=parts[0]=="DAT"?"SuPatchDat":"SuPatchIdx",["file"]=parts[1]});
                }
                // Backslashes become forward slashes, and every rule requires all its markers
                // (conditionMode All).
                rules.Add(new JsonObject{["id"]=identifier,["sourceRelativePath"]=source.Replace('\\','/'),["targetFileName"]=target,["enabled"]=Convert.ToBoolean(row.Cells["enabled"].Value),["conditionMode"]="All",["installationMarkers"]=markers});
            }
            policy["legacyFallbackOnPreflightFailure"]=legacy.Checked;
            var bytes=ExecutionSchema.SetCommon(root,ExecutionSchema.CommonMode(root)!);
            working[working.IndexOf(file)]=new(file.Path,Convert.ToBase64String(bytes),EngineJson.Hash(bytes));
            if(editingPath==file.Path)SetEditorText(Encoding.UTF8.GetString(bytes));
            status.Text="매장 전체 후처리 작업 정책 변경됨 · 변경 내용 매장 적용을 눌러 서버에 저장하세요.";
        }
        catch(Exception error){status.Text=OperationError(error);MessageBox.Show(this,OperationError(error),"후처리 작업 설정 확인 필요");}
    }
    /// <summary>
    /// Saves the draft straight into this server machine's own store, without contacting other
    /// servers. It is allowed only on the server role and only after local verification of the
    /// session.
    /// </summary>
    private async Task SaveLocalAsync()
    {
        if(busy)return;
        SubmissionResults=[];
        try
        {
            if(!isServer)throw new InvalidOperationException("서버로 등록된 PC에서만 이 서버 저장을 사용할 수 있습니다.");
            if(!EnsureManagementAccess())return;
            access!.VerifyLocal();
            // Ends any in-progress cell edit and refuses to save while any row still shows a
            // validation error.
            if((executionGrid.IsCurrentCellInEditMode&&!executionGrid.EndEdit())||executionGrid.Rows.Cast<DataGridViewRow>().Any(x=>x.ErrorText.Length>0))throw new InvalidOperationException("잘못된 입력을 먼저 수정하세요.");
            CaptureEditor();if(localBaseline is null)throw new InvalidOperationException("이 서버 설정을 다시 불러오세요.");
            AddDeskTopMirrorDeletions(localBaseline);
            // Builds a delta of changed files plus deletions against the local baseline; null
            // means nothing differs.
            var scopeName=ScopeValue;var deltaRequest=SettingsDelta.Create(Guid.NewGuid().ToString("N"),scopeName,working,localBaseline,deletedPaths,mirrorDeskTopImages);
            if(deltaRequest is null)
            {
                // Even with no changes, the draft is accepted as confirmed so the context label
                // shows it as matching the baseline.
                AcceptConfirmedDraft(scopeName,working.ToList(),deletedPaths.ToList(),"이 서버 저장 확인");
                status.Text="변경된 설정이 없습니다 · 이 서버에 저장하지 않았습니다.";return;
            }
            var request=deltaRequest;
            SettingsStore.ValidateFiles(request);Busy(true);results.Clear();status.Text="이 서버 설정 저장 · 파일 검증 및 임시파일 정리 중…";
            // Copies are taken before the await so the baseline is promoted with exactly what was
            // sent, even if the draft changes meanwhile.
            var submittedFiles=working.ToList();var submittedDeletes=deletedPaths.ToList();
            // Only a "saved" status promotes the draft; any other status leaves it marked as
            // unsaved.
            var result=await local.ApplyAsync(request,closing.Token);if(result.Status=="saved")AcceptConfirmedDraft(scopeName,submittedFiles,submittedDeletes,"이 서버 저장 확인");SubmissionResults=[new(Environment.MachineName,result.Status=="saved",result.Message,null,null,null)];results.AppendText($"{Environment.MachineName} · {result.Status} · {result.Message}{Environment.NewLine}");
            status.Text=result.Status=="saved"?$"이 서버 저장 완료 · {timer.Elapsed.TotalSeconds:F1}초 · 다른 서버 전송 안 함":"이 서버 저장 확인 필요: "+result.Message;
            // The local baseline is re-read after every attempt, so the next delta starts from
            // what the store actually holds.
            localBaseline=await local.ReadAsync(ScopeValue,closing.Token);if(result.Status!="saved")UpdateEditingContext();
        }
        catch(Exception error)
        {
            status.Text="이 서버 저장 확인 필요: "+OperationError(error);
            // A failure after Busy was set, with no recorded result, is reported as this machine's
            // failed result so editor callers see an outcome.
            if(busy&&SubmissionResults.Count==0)SubmissionResults=[new(Environment.MachineName,false,status.Text,null,null,null)];
            results.AppendText(status.Text+Environment.NewLine);
        }
        finally
        {
            Busy(false);
            // In editor mode the form closes only after every result succeeds.
            if(editorSubmission&&SubmissionResults.Count>0&&SubmissionResults.All(r=>r.Success))Close();
        }
    }
    private void Busy(bool value)
    {
        // The stopwatch restarts only when becoming busy, so elapsed times measure the current
        // operation.
        busy=value;SetEditingEnabled(this,!value);if(value)timer=Stopwatch.StartNew();flow.Enabled=!value&&ScopeValue is "all"or"Controller";
        if(!value)
        {
            // The advanced toggle is found by name; it is enabled only for scopes without a
            // dedicated editor.
            scope.Enabled=!editorSubmission;var expert=base.Controls.Find("AdvancedSettingsToggle",true).OfType<CheckBox>().FirstOrDefault();
            if(expert is not null)expert.Enabled=!UtilityCatalog.HasEditor(ScopeValue);
            executeSuClientFinalizer.Enabled=!editorSubmission&&observeSuClient.Checked&&ScopeValue is "all"or"Controller";
        }
        // A pending sync keeps Apply disabled even after the local operation ends.
        if(!value&&activeSync is {State:"pending"})apply.Enabled=false;
    }
    private static void SetEditingEnabled(Control parent, bool enabled)
    {
        foreach(Control child in parent.Controls)
        {
            // Read-only text boxes keep their state, so the results log stays usable while busy.
            if(child is Button or ComboBox or CheckBox or DataGridView || child is TextBox { ReadOnly: false })child.Enabled=enabled;
            SetEditingEnabled(child,enabled);
        }
    }
    private void ShowResult(ServerResult result)
    {
        // Numbers servers from 1 in registration order; an unknown key is shown as a generic
        // registered server.
        var position=network.Targets.FindIndex(n=>n.Key==result.Server);
        string server=position>=0?$"서버 {position+1} · {network.Targets[position].Name}":"등록 서버";
        results.AppendText(UserOperationDisplay.Entry(DateTimeOffset.UtcNow,UserOperationState.확인대기,server+" 응답을 조회했습니다. 상세 결과를 확인하세요.",true)+Environment.NewLine+"자세히 보기 | "+UserOperationDisplay.SafeDetail(result.Message)+Environment.NewLine);
    }
    /// <summary>
    /// Reads only the primary server's snapshot and stores it as the sole baseline; later applies
    /// use it as their starting point.
    /// </summary>
    private async Task QueryAsync()
    {
        if(busy||!EnsureManagementAccess())return;
        Busy(true);results.Clear();
        try
        {
            if(network.Targets.Count==0)throw new InvalidOperationException("기본 서버 설정에서 서버 주소를 추가하고 ID를 확인하세요.");
            status.Text="대표 서버 설정 조회 중…";
            var primary=PublishClient.Primary(network);var response=await Client().SendNodeAsync(primary,new("snapshot",ScopeValue),closing.Token);
            baselines=[new(primary.Key,true,"대표 서버 조회 완료",response.Item1.Snapshot!,primary,response.Item3)];
            foreach(var result in baselines)ShowResult(result);
            bool different=baselines.Where(x=>x.Success).Select(x=>x.Snapshot.Hash).Distinct().Count()>1;
            status.Text=different?"서버별 설정이 다릅니다. 가져올 서버를 선택하거나 이 자리 설정으로 저장하세요.":"서버 조회 완료. 수정 후 저장하면 각 서버의 변경 충돌도 검사합니다.";
        }
        catch(Exception error){status.Text=OperationError(error);}
        finally{Busy(false);}
    }
    /// <summary>
    /// Applies the draft to every registered target through ApplyAllAsync, using the outbox for
    /// requests that cannot be confirmed. A missing baseline is queried first, and leftover outbox
    /// entries block the call.
    /// </summary>
    private async Task ApplyAsync()
    {
        if(busy)return;SubmissionResults=[];
        try
        {
            if(!EnsureManagementAccess())return;
            if((executionGrid.IsCurrentCellInEditMode&&!executionGrid.EndEdit())||executionGrid.Rows.Cast<DataGridViewRow>().Any(x=>x.ErrorText.Length>0))throw new InvalidOperationException("표의 잘못된 입력을 먼저 수정하세요.");
            // When the query still yields no baseline, the apply stops quietly because QueryAsync
            // already reported why.
            CaptureEditor();if(baselines.Count==0){await QueryAsync();if(baselines.Count==0)return;}
            if(outbox.Read().Count>0)throw new InvalidOperationException("이전 서버 저장이 끝나지 않았습니다. ‘미완료 서버 저장 재시도’로 기존 작업부터 확인하세요.");
            // Validates the whole draft as a request before anything is sent; the empty dictionary
            // is only used for this check.
            SettingsStore.ValidateFiles(new(Guid.NewGuid().ToString("N"),ScopeValue,working,new Dictionary<string,string>(),deletedPaths));
        }
        catch(Exception error){MessageBox.Show(this,OperationError(error));return;}
        Busy(true);results.Clear();
        try
        {
            var operation=Client().ApplyAllAsync(network,ScopeValue,working.ToList(),baselines,new Progress<ServerResult>(ShowResult),closing.Token,outbox);
            // Counts files under AudioModeSwitcher/MachineOverrides/ for the summary text.
            var imageFileCount=working.Count(f=>f.Path.StartsWith("AudioModeSwitcher/MachineOverrides/",StringComparison.OrdinalIgnoreCase));
            while(!operation.IsCompleted)
            {
                // Refreshes the status every 250 ms; after 10 seconds it adds a note about slow
                // servers.
                status.Text=$"서버 저장 확인 중 · {timer.Elapsed.TotalSeconds:F1}초"+(timer.Elapsed.TotalSeconds>=10?" · 응답 지연 서버 확인 중":"");await Task.WhenAny(operation,Task.Delay(250,closing.Token));
            }
            var responses=await operation;var accepted=responses.Count(x=>x.Success);SubmissionResults=responses;
            var imagePlacementText=imageFileCount>0?$" · 좌석별 오디오 설정 {imageFileCount}개 포함":"";status.Text=$"서버 저장 {accepted}/{responses.Count}대 완료 · {timer.Elapsed.TotalSeconds:F1}초{imagePlacementText} · 좌석은 변경 수신 시 반영 (좌석별 응답 수집 없음)";
            var final=await Client().ReadAllAsync(network,ScopeValue,closing.Token);
            // Servers that accepted take their freshly read snapshot; the others keep their
            // previous baseline. First throws if a read server was not in the old baselines.
            baselines=final.Select(x=>responses.Any(r=>r.Server==x.Server&&r.Success)?x:baselines.First(b=>b.Server==x.Server)).ToList();
        }
        catch(Exception error)
        {
            status.Text="저장 결과 확인 실패: "+OperationError(error);
            // When no result was collected, every target is recorded as unconfirmed so editor
            // callers do not read silence as success.
            if(SubmissionResults.Count==0)SubmissionResults=network.Targets.Select(n=>new ServerResult(n.Key,false,"저장 결과 미확인 · 재시도로 접수 결과를 확인하세요: "+OperationError(error),null,null,null)).ToList();
        }
        finally
        {
            Busy(false);
            if(editorSubmission&&SubmissionResults.Count>0&&SubmissionResults.All(r=>r.Success))Close();
        }
    }
    /// <summary>
    /// Static entry point: authenticates, runs the console with Application.Run, and reports each
    /// stage through the optional audit callback. Failures appear in a message box instead of
    /// propagating.
    /// </summary>
    public static void Open(string root,string? utility=null,bool autoApply=false,Action<string>? audit=null,string? initialPage=null)
    {
        Application.EnableVisualStyles();
        audit?.Invoke("CONSOLE_AUTH_PROMPT_OPEN");
        try{if(!OpenAuthenticated(root,utility,autoApply,path=>ManagementDialogs.Authenticate(path,null,"all"),form=>Application.Run(form),audit,initialPage))audit?.Invoke("CONSOLE_AUTH_CANCELLED");}
        catch(Exception error){audit?.Invoke("CONSOLE_AUTH_FAILED error="+error.GetType().Name);MessageBox.Show(UserOperationDisplay.ErrorMessage(error),"매장 관리 인증/열기 실패",MessageBoxButtons.OK,MessageBoxIcon.Error);}
    }
    /// <summary>
    /// Returns false without creating a form when authentication is cancelled or invalid. The
    /// access and the form are both disposed after run returns, and authentication and running are
    /// passed in so they can be replaced.
    /// </summary>
    internal static bool OpenAuthenticated(string root,string? utility,bool autoApply,Func<string,ConsoleAccess?> authenticate,Action<StoreConsole> run,Action<string>? audit=null,string? initialPage=null)
    {
        using var authenticated=authenticate(root);
        if(authenticated?.IsValid!=true)return false;
        audit?.Invoke("CONSOLE_AUTH_SUCCEEDED");
        using var form=new StoreConsole(root,utility,autoApply,authenticated,initialPage:initialPage);
        run(form);audit?.Invoke("CONSOLE_CLOSED");return true;
    }
    private string OperationError(Exception error)
    {
        // Logs the full exception detail once per exception instance, so reusing the same error
        // for a row error and the status line writes one entry.
        if(!ReferenceEquals(lastDisplayedError,error))
        {
            lastDisplayedError=error;
            results.AppendText(Environment.NewLine+"자세히 보기 | 기록 시각 "+UserOperationDisplay.TechnicalTime(DateTimeOffset.UtcNow)+" | "+UserOperationDisplay.SafeDetail(error.ToString())+Environment.NewLine);
        }
        return UserOperationDisplay.ErrorMessage(error);
    }
    private void InitializeSaveProgress()
    {
        saveProgressPanel.Controls.Add(saveProgressText);
        saveProgressPanel.Controls.Add(saveProgress);
        // Puts the progress panel at child index 1 in the form's z-order.
        Controls.Add(saveProgressPanel);Controls.SetChildIndex(saveProgressPanel,1);
        saveProgressTimer.Tick+=(_,_)=>RefreshSaveProgressText();
        // Stops and disposes the timer when the form closes, so no tick runs against disposed
        // controls.
        FormClosed+=(_,_)=>{saveProgressTimer.Stop();saveProgressTimer.Dispose();};
    }
    private void SavePhase(string text,int? percent = null)
    {
        if(IsDisposed)return;
        // The elapsed clock starts only when the timer is not already running, so consecutive
        // phases share one elapsed total.
        if(!saveProgressTimer.Enabled){saveElapsed.Restart();saveProgressTimer.Start();}
        saveUpdated.Restart();saveRecorded=DateTimeOffset.UtcNow;savePhase=text;saveProgressPanel.Visible=true;saveDisplayState=UserOperationState.진행;
        // A null percent shows an indeterminate marquee; a given percent is clamped to 0–100.
        saveProgress.Style=percent is null?ProgressBarStyle.Marquee:ProgressBarStyle.Continuous;
        if(percent is not null)saveProgress.Value=Math.Clamp(percent.Value,0,100);
        RefreshSaveProgressText();
    }
    private void RefreshSaveProgressText()
    {
        if(IsDisposed)return;
        // When no new phase has arrived for 10 seconds, the text adds how long ago the last update
        // was.
        saveProgressText.Text=UserOperationDisplay.Entry(saveRecorded,saveDisplayState,savePhase,false)+Environment.NewLine+"경과 "+UserOperationDisplay.Duration(saveElapsed.Elapsed)+(saveUpdated.Elapsed.TotalSeconds>=10?" · 마지막 진행 기록 "+UserOperationDisplay.Duration(saveUpdated.Elapsed)+" 전 · 저장 결과 확인대기":"");
    }
    private void ShowTransferProgress(TransferProgress progress)
    {
        status.Text=progress.Phase+" · 전체 서버 저장 완료는 별도 확인합니다.";
        // Phases that contain the "response wait" marker switch to a marquee, because no
        // byte-based percent applies while waiting.
        SavePhase($"{progress.Phase} · {progress.FileNumber}/{progress.FileCount}개 · {progress.Percent}%",progress.Phase.Contains("응답 대기")?null:progress.Percent);
        if(progress.Phase.Contains("응답 대기")){saveDisplayState=UserOperationState.확인대기;RefreshSaveProgressText();}
    }
    private void EndSaveProgress(string message,bool complete=false)
    {
        // Ends the timers. Success hides the panel and logs the message; failure keeps the panel
        // visible with an empty bar so the message stays readable.
        SavePhase(message,complete?100:null);saveDisplayState=complete?UserOperationState.완료:UserOperationState.실패;RefreshSaveProgressText();
        saveProgressTimer.Stop();saveElapsed.Stop();saveUpdated.Stop();
        saveProgress.Style=ProgressBarStyle.Continuous;
        if(!complete){saveProgress.Value=0;return;}
        saveProgressPanel.Visible=false;
        status.Text=message;
        results.AppendText(Environment.NewLine+UserOperationDisplay.Entry(DateTimeOffset.UtcNow,UserOperationState.완료,message,true));
    }

    /// <summary>
    /// The uncertain publish's id takes precedence over the last submitted revision.
    /// </summary>
    public string? PendingRequestId => uncertainPublish?.RequestId ?? editorSubmissionRevision;

    private void InitializeSyncUI()
    {
        InitializeSaveProgress();
        // Each tick runs PollSyncAsync, which returns early while busy or while a poll is already
        // in flight.
        syncTimer.Tick+=async (_,_)=>await PollSyncAsync();
        FormClosed+=(_,_)=>{syncTimer.Stop();syncTimer.Dispose();};
    }
    /// <summary>
    /// Replaces the draft with the representative server's snapshot and makes that snapshot both
    /// the baseline and the only server baseline. Pending deletions and the local baseline are left
    /// unchanged.
    /// </summary>
    private async Task LoadRepresentativeSettingsAsync()
    {
        allowDraftReplacement=false;
        if(busy||IsDisposed||editorSubmission)return;
        if(!EnsureManagementAccess()||network.Targets.Count==0)return;
        Busy(true);
        try
        {
            var primary=PublishClient.Primary(network);
            var response=await Client().SendNodeAsync(primary,new("snapshot",ScopeValue),closing.Token);
            var snapshot=response.Item1.Snapshot??throw new IOException("대표 서버 설정 응답 없음");
            baselines=[new ServerResult(primary.Key,true,"대표 서버 조회 완료",snapshot,primary,response.Item3)];
            working=snapshot.Files.ToList();PopulateFiles();
            SetContextBaseline(snapshot,"대표 서버 · "+primary.Name);
            status.Text="대표 서버 설정을 불러왔습니다. 수정 후 ‘매장 전체에 적용’을 누르세요.";
        }
        catch(OperationCanceledException) when(closing.IsCancellationRequested){}
        catch(Exception error){if(!IsDisposed)status.Text="대표 서버 설정 불러오기 실패 · "+OperationError(error);}
        finally
        {
            if(!IsDisposed){Busy(false);if(activeSync is {State:"pending"})DisplaySync(activeSync);}
        }
    }
    /// <summary>
    /// Promotes confirmed content to the baseline. For the current scope, or in editor mode, server
    /// baselines are cleared, the sent snapshot becomes the context baseline and confirmed
    /// deletions are removed. For another scope, only its parked draft is updated. Example: if
    /// deletions held x and y and x was confirmed, y stays pending.
    /// </summary>
    internal void AcceptConfirmedDraft(string scope,IReadOnlyList<SettingFile> snapshot,IReadOnlyList<string> deletions,string source="대표/등록 서버 저장 확인")
    {
        if(scope==ScopeValue||editorSubmission)
        {
            baselines.Clear();
            contextBaseline=snapshot.ToList();
            foreach(var path in deletions)deletedPaths.Remove(path);
            contextSource=source;return;
        }
        if(scopeDrafts.TryGetValue(scope,out var draft))
        {
            scopeDrafts[scope]=draft with
            {
                Context=snapshot.ToList(),Source=source,Servers=[],
                Deleted=draft.Deleted.Except(deletions,StringComparer.OrdinalIgnoreCase).ToList()
            };
        }
    }
    private void AcceptConfirmedSync(SyncReport report,bool ownsReport)
    {
        // Only a saved report for this console's own request is promoted, and only when a snapshot
        // copy was taken at submit time.
        if(!ownsReport||submittedSnapshot is null)return;
        if(EditorSession.SyncReply(report).Status!="saved")return;
        AcceptConfirmedDraft(submittedScope??ScopeValue,submittedSnapshot,submittedDeletedPaths??[]);
    }
    /// <summary>
    /// Shows a sync report. Ownership is decided by matching the revision, and unchanged reports
    /// are not redrawn, because each is compared with the last one as serialized JSON. The timer
    /// keeps polling until the report is complete or cancelled.
    /// </summary>
    private void DisplaySync(SyncReport report)
    {
        var ownsReport=report.Revision==editorSubmissionRevision;
        activeSync=report;SubmissionResults=ownsReport?report.Servers:[];AcceptConfirmedSync(report,ownsReport);
        // Cancelled maps to stopped, complete to done, any success to partial success, and
        // otherwise failed. Example: 3 servers with 1 saved and not complete gives partial
        // success.
        var state=report.State=="cancelled"?UserOperationState.중단:report.Complete?UserOperationState.완료:report.Servers.Any(r=>r.Success)?UserOperationState.부분성공:UserOperationState.실패;status.Text=UserOperationDisplay.Entry(DateTimeOffset.UtcNow,state,(ownsReport?"":"이전 작업 조회 · 이번 변경은 아직 저장 안 됨 · ")+$"서버 {report.Servers.Count}대 중 {report.Servers.Count(r=>r.Success)}대 저장 확인 · 손님자리 적용은 별도 확인",false);
        var signature=JsonSerializer.Serialize(report,EngineJson.Options);
        if(ownsReport&&displayedSync!=signature)
        {
            var progressText=$"서버 저장 확인 {report.Servers.Count(r=>r.Success)}/{report.Servers.Count}대 · "+report.Message;
            // A finished or cancelled report ends the progress; otherwise the progress shows the
            // report's state.
            if(report.Complete||report.State=="cancelled")EndSaveProgress(progressText,report.Complete);
            else{SavePhase(progressText+" · 서버별 상세 결과는 아래 참조");saveDisplayState=state;RefreshSaveProgressText();}
        }
        if(displayedSync!=signature)
        {
            var resultRecorded=DateTimeOffset.UtcNow;results.Clear();results.AppendText(UserOperationDisplay.DateHeader(resultRecorded)+Environment.NewLine);
            foreach(var server in report.Servers)
                results.AppendText(UserOperationDisplay.Entry(resultRecorded,server.Success?UserOperationState.완료:report.State=="cancelled"?UserOperationState.중단:UserOperationState.실패,(server.Node?.Name??"등록 서버")+" · "+(server.Success?"서버 저장 확인":"서버 저장 미확인")+" · 조회 시각 기준; 손님자리 적용은 별도 확인",false)+Environment.NewLine+"자세히 보기 | "+UserOperationDisplay.SafeDetail(server.Message)+Environment.NewLine);
            displayedSync=signature;
        }
        // Apply stays disabled while the report is pending or the console is busy.
        apply.Enabled=!busy&&report.State!="pending";
        // A cancelled sync also drops the server baselines, since servers may now disagree.
        if(report.State=="cancelled"){syncTimer.Stop();baselines.Clear();return;}
        // In editor mode without a completion callback, the form closes itself here; with a
        // callback, FinishEditorAttempt closes it instead.
        if(report.Complete){syncTimer.Stop();UpdateEditingContext();if(editorSubmission&&ownsReport&&!busy&&editorCompletion is null)Close();}else syncTimer.Start();
    }
    /// <summary>
    /// One poll of publish status. It skips while busy, while another poll runs, or with no
    /// targets, and stops the timer when the session is invalid. On failure, progress and the timer
    /// stay active only while a sync is incomplete or a publish is unconfirmed.
    /// </summary>
    private async Task PollSyncAsync()
    {
        if(busy||syncPolling||network.Targets.Count==0||IsDisposed)return;
        if(access?.IsValid!=true){syncTimer.Stop();return;}
        syncPolling=true;
        try
        {
            var responseId=uncertainPublish?.RequestId??editorSubmissionRevision;
            // Asks about the specific pending request when one is known; otherwise it asks for the
            // latest status.
            var report=responseId is null?await PublishClient.StatusAsync(Client(),network,closing.Token):await PublishClient.StatusAsync(Client(),network,responseId,submittedScope??ScopeValue,closing.Token);if(IsDisposed)return;
            if(uncertainPublish is not null)
            {
                // A report carrying the uncertain request's id confirms it was accepted, so the id
                // is no longer held for resending.
                if(report?.Revision==uncertainPublish.RequestId)uncertainPublish=null;
                else
                {
                    // Never blindly send the next upload.  Status can be transiently unavailable,
                    // or the original request may still have become pending; the user can always
                    // press Apply again and the same request id will confirm that exact outcome.
                    status.Text="저장 요청 접수 여부 미확인 · 다시 적용하면 같은 요청번호로 확인합니다.";SavePhase(status.Text);return;
                }
            }
            // A null report leaves the current display unchanged.
            if(report is not null)DisplaySync(report);
        }
        catch(OperationCanceledException) when(closing.IsCancellationRequested){}
        catch(Exception error){if(!IsDisposed){status.Text="대표 서버 상태 확인 필요 · "+OperationError(error);if(activeSync is not {Complete:false}&& uncertainPublish is null){saveProgressTimer.Stop();saveProgressPanel.Visible=false;}else{SavePhase(status.Text);syncTimer.Start();}}}
        finally{syncPolling=false;}
    }
    /// <summary>
    /// Publishes the draft through the representative server. Each attempt ends with exactly one
    /// FinishEditorAttempt call. A pending sync is only polled, and an unconfirmed earlier request
    /// is resent with its original id instead of building a new delta.
    /// </summary>
    private async Task ApplyRepresentativeAsync()
    {
        if(busy||syncPolling)return;
        // A cancelled login still reports to the editor, including whether an earlier request may
        // already have been accepted.
        if(!EnsureManagementAccess()){FinishEditorAttempt(EditorSession.AuthenticationCancelled(new("apply",null,null,null,false,editorRequestedId,null,null),PendingRequestId,uncertainPublish is not null||(activeSync is not null&&activeSync.Revision==editorRequestedId)));return;}
        // While a sync is pending, nothing new is sent; the editor gets the current state of that
        // sync.
        if(activeSync is {State:"pending"})
        {
            await PollSyncAsync();
            FinishEditorAttempt(activeSync is not null ? EditorSession.SyncReply(activeSync) : new(
                "unknown","원래 저장 요청 결과 확인 필요",null,RequestId:PendingRequestId??editorRequestedId));
            return;
        }
        activeSync=null;
        Busy(true);results.Clear();SubmissionResults=[];EditorReply? editorResult=null;
        // True when an earlier attempt may already have reached the server; PublishFailure uses it
        // to decide whether acceptance is unknown.
        bool mayHaveSubmitted=uncertainPublish!=null;
        SavePhase("서버 연결 및 진행 중인 저장 작업 확인 중…");
        try
        {
            if(access is null)throw new UnauthorizedAccessException("매장 관리자 로그인이 필요합니다.");
            // Refuses to publish while the server list on screen differs from the registered one.
            if(topologyDirty)throw new InvalidOperationException("서버 목록을 변경했습니다. ‘매장 서버 등록’을 완료한 후 적용하세요. 화면과 다른 대상에 저장하지 않습니다.");
            if(outbox.Read().Count>0)throw new InvalidOperationException("구버전 미완료 저장 요청이 있습니다. 추가 작업에서 확인 후 진행하세요.");
            if((executionGrid.IsCurrentCellInEditMode&&!executionGrid.EndEdit())||executionGrid.Rows.Cast<DataGridViewRow>().Any(r=>r.ErrorText.Length>0))throw new InvalidOperationException("설정 입력을 확인하세요.");
            CaptureEditor();
            var primary=PublishClient.Primary(network);
            // An editor draft must go to the same primary server its baseline came from.
            if(editorSubmission&&editorBaselineServerKey is not null&&primary.Key!=editorBaselineServerKey)throw new InvalidOperationException("대표 서버가 편집 기준과 다릅니다. 초안을 보존하고 원래 서버를 확인하세요.");
            // Another console's pending sync blocks this publish; it is displayed instead.
            var remote=await PublishClient.StatusAsync(Client(),network,closing.Token);
            if(remote is {State:"pending"}){DisplaySync(remote);editorResult=new("failed","다른 서버 저장이 진행 중입니다. 이번 변경은 저장하지 않았습니다.",null,RequestId:editorRequestedId);return;}
            // A new request is built only when no earlier one is unconfirmed; a resend skips the
            // snapshot read and the delta.
            if(uncertainPublish is null)
            {
                SavePhase("대표 서버 기존 설정 조회 · 이미지 확인 중…");
                var representative=(await Client().SendNodeAsync(primary,new("snapshot",ScopeValue),closing.Token)).Item1.Snapshot??throw new IOException("대표 서버 조회 응답 없음");
                // If the primary's hash differs from the baseline loaded earlier, someone changed
                // it in the meantime, and publishing stops.
                var loadedBaseline=baselines.FirstOrDefault(b=>b.Server==primary.Key&&b.Success)?.Snapshot;if(loadedBaseline is not null&&loadedBaseline.Hash!=representative.Hash)throw new InvalidOperationException("편집 중 대표 서버 설정이 변경됐습니다. 대표 서버에서 가져온 후 변경 내용을 확인하세요.");
                AddDeskTopMirrorDeletions(representative);
                if(editorSubmission)EditorSession.ValidateBaseline(editorBaseline,representative,working,deletedPaths);
                // Uses the editor's request id when given, so repeated attempts for one editor
                // request share a single id.
                var request=SettingsDelta.Create(editorRequestedId??Guid.NewGuid().ToString("N"),ScopeValue,working,representative,deletedPaths,mirrorDeskTopImages);
                if(request is null)
                {
                    // With nothing changed, the draft becomes the baseline and pending deletions
                    // are cleared without any network call.
                    contextBaseline=working.ToList();deletedPaths.Clear();editorResult=EditorSession.PresentReply(new("nochange","변경된 설정이 없습니다 · 서버로 전송하지 않았습니다.",null,RequestId:editorRequestedId),()=>{status.Text="변경된 설정이 없습니다 · 서버로 전송하지 않았습니다.";EndSaveProgress(status.Text,true);});return;
                }
                // The request is held as uncertain before sending, so a failure during submit
                // resends the same id next time.
                SettingsStore.ValidateFiles(request);uncertainPublish=request;
                var imageFiles=request.Files.Where(file=>ImageAssets.IsImage(file.Path)).ToList();
                SavePhase($"변경 파일 {request.Files.Count}개 · 삭제 {request.DeletedPaths?.Count??0}개 · 이미지 {imageFiles.Count}개만 전송 준비 중…");
            }
            status.Text="대표 서버에 저장 요청 접수 중…";
            SavePhase("대표 서버로 변경 파일 전송 준비 중…");
            // These copies are taken before the await when a new request is built; a resend keeps
            // the copies of the request it resends. AcceptConfirmedSync can then promote
            // exactly what was sent to the baseline later, even if the user edits the draft or
            // switches scope while the sync is pending.
            if(!mayHaveSubmitted||submittedSnapshot is null){editorSubmissionRevision=uncertainPublish.RequestId;submittedScope=ScopeValue;submittedSnapshot=working.ToList();submittedDeletedPaths=deletedPaths.ToList();}
            mayHaveSubmitted=true;
            // Once a report comes back, the request counts as accepted and is no longer held.
            var report=await PublishClient.SubmitAsync(Client(),network,uncertainPublish,closing.Token,ShowTransferProgress);uncertainPublish=null;
            editorResult=EditorSession.PresentReply(EditorSession.SyncReply(report),()=>DisplaySync(report));
        }
        catch(Exception error)
        {
            // PublishFailure classifies the error; only "not-accepted" drops the held request, and
            // otherwise polling starts to learn the outcome.
            editorResult=EditorSession.PublishFailure(error,"저장 완료 아님 · "+OperationError(error),PendingRequestId??editorRequestedId,mayHaveSubmitted);
            if(editorResult.Acceptance=="not-accepted")uncertainPublish=null;
            status.Text=editorResult.Message;EndSaveProgress(status.Text,false);results.AppendText(status.Text);if(uncertainPublish is not null)syncTimer.Start();
        }
        finally
        {
            // Falls back to an "unknown" reply when no result was set, and defers Busy(false) and
            // redisplay through PresentReply.
            editorResult=EditorSession.PresentReply(editorResult??new("unknown","저장 결과 확인 필요 · 원래 요청번호로 확인하세요.",null,RequestId:PendingRequestId??editorRequestedId),()=>{Busy(false);if(activeSync is not null)DisplaySync(activeSync);});
            FinishEditorAttempt(editorResult);
        }
    }

    internal void FinishEditorAttempt(EditorReply result)
    {
        // Runs only in editor mode with a callback, and only once per console.
        if(!editorSubmission||editorCompletion is null||editorReplySent)return;
        editorReplySent=true;
        result=EditorSession.PresentReply(result,()=>EndSaveProgress(result.Message,result.Status is "saved" or "nochange"));
        // The form closes even if the callback throws.
        try{editorCompletion(result);}finally{EditorSession.PresentReply(result,Close);}
    }
    /// <summary>
    /// Cancels a pending sync after re-reading its status and asking for confirmation. The cancel
    /// is sent with the pending revision, and servers that already saved are not rolled back. A
    /// non-pending status is only displayed.
    /// </summary>
    private async Task CancelSyncAsync()
    {
        if(busy||syncPolling)return;
        if(!EnsureManagementAccess())return;
        var report=await PublishClient.StatusAsync(Client(),network,closing.Token);
        if(report is not {State:"pending"}){if(report is not null)DisplaySync(report);return;}
        if(MessageBox.Show(this,"대기 중인 동기화를 중단할까요? 이미 저장된 서버는 되돌리지 않습니다. 서버별 설정이 다를 수 있습니다.","동기화 중단",MessageBoxButtons.YesNo,MessageBoxIcon.Warning)!=DialogResult.Yes)return;
        Busy(true);
        try
        {
            var response=await Client().SendNodeAsync(PublishClient.Primary(network),new("publish-cancel",Hash:report.Revision),closing.Token);
            // A returned sync report also resolves any held uncertain request.
            if(response.Item1.Sync is not null){uncertainPublish=null;DisplaySync(response.Item1.Sync);}
        }
        finally
        {
            Busy(false);if(activeSync is not null)DisplaySync(activeSync);
        }
    }

    private bool HasDraftChanges()
    {
        // Captures the editor first so typing that has not been written to the draft still counts.
        CaptureEditor();
        return deletedPaths.Count>0 || DraftFilesChanged(working,contextBaseline);
    }
    /// <summary>
    /// True when the counts differ or any file is new or has a different hash. Example: baseline
    /// {a:h1, b:h2} and files {a:h1} differ by count; files {a:h1, c:h3} differ because c is absent
    /// from the baseline.
    /// </summary>
    internal static bool DraftFilesChanged(IReadOnlyList<SettingFile> files,IReadOnlyList<SettingFile> baseline)
    {
        var old=baseline.ToDictionary(x=>x.Path,x=>x.Sha256,StringComparer.OrdinalIgnoreCase);
        return files.Count!=old.Count||files.Any(x=>!old.TryGetValue(x.Path,out var hash)||x.Sha256!=hash);
    }
    private bool ConfirmConsoleClose()
    {
        // Checks the current draft plus every parked draft except the one for loadedScope, whose
        // content is already the live draft.
        return !(topologyDirty || HasDraftChanges() ||
            scopeDrafts.Where(x=>!string.Equals(x.Key,loadedScope,StringComparison.OrdinalIgnoreCase))
               .Any(x=>x.Value.Deleted.Count>0 || DraftFilesChanged(x.Value.Files,x.Value.Context))) ||
               MessageBox.Show(this,"저장하지 않은 설정/서버 구성 초안이 있습니다. 이 관리창의 초안을 버리고 닫을까요?",
                "미저장 초안 확인",MessageBoxButtons.YesNo,MessageBoxIcon.Warning)==DialogResult.Yes;
    }
    private void ShowManagementPanel(bool show)
    {
        // Example: advanced panel hidden gives a nominal 260; with client height 700, max(130,
        // 230) = 230, so the panel is 230 high while its content keeps 260.
        managementPanel.Visible=show;int panelHeight=advancedPanel.Visible?420:260;
        managementPanel.Height=Math.Min(panelHeight,Math.Max(130,ClientSize.Height-470));
        managementPanel.Controls["ManagementContent"]!.Height=panelHeight;
        advancedPanel.Height=220;settingsInventoryGrid.Visible=true;
        managementToggle.Text=show?"매장 설정 접기":"매장 설정 펼치기";
        PerformLayout();
    }
    /// <summary>
    /// Parks the current scope's full state, then restores the new scope's parked draft or loads it
    /// fresh. It is ignored in editor mode, while busy, or before the form is shown.
    /// </summary>
    private async Task SwitchScopeAsync()
    {
        if(editorSubmission||busy||!consoleReady)return;
        if(loadedScope==ScopeValue)return;
        if(loadedScope!=null)
        {
            CaptureEditor();
            // Copies are parked so later edits to the live lists cannot change the saved draft.
            scopeDrafts[loadedScope]=new(working.ToList(),localBaseline,baselines.ToList(),contextBaseline.ToList(),contextSource,localFullLoaded,deletedPaths.ToList());
        }
        if(scopeDrafts.TryGetValue(ScopeValue,out var loaded))
        {
            working=loaded.Files.ToList();localBaseline=loaded.Local;
            baselines=loaded.Servers.ToList();contextBaseline=loaded.Context.ToList();
            contextSource=loaded.Source;localFullLoaded=loaded.Full;loadedScope=ScopeValue;deletedPaths=loaded.Deleted.ToList();
            PopulateFiles();UpdateEditingContext();
            status.Text="선택 범위의 초안과 조회 기준을 복원했습니다. 저장은 별도입니다.";
        }
        else
        {
            // No parked draft exists, so server state and deletions are reset and the scope is
            // read from this machine.
            baselines.Clear();deletedPaths.Clear();localFullLoaded=false;await LoadLocalAsync();
        }
    }
    /// <summary>
    /// Asks before discarding a dirty draft of the current scope; granting sets the one-shot flag
    /// LoadLocalAsync consumes. Editor drafts are never replaced.
    /// </summary>
    private bool ConfirmDraftReplacement()
    {
        if(editorSubmission)
        {
            status.Text="편집기 제출 초안은 이 화면에서 교체하지 않습니다.";return false;
        }
        if(HasDraftChanges()&&MessageBox.Show(this,
            "현재 범위의 미저장 초안을 버리고 다시 불러올까요? 다른 범위의 초안은 보존됩니다.",
            "설정 다시 불러오기",MessageBoxButtons.YesNo,MessageBoxIcon.Warning)!=DialogResult.Yes)return false;
        allowDraftReplacement=true;return true;
    }
    private void InitializeUtilityBrowser(TabPage page)
    {
        var toolbar=new FlowLayoutPanel{Name="UtilitySearchBar",Dock=DockStyle.Top,Height=42,WrapContents=false,AutoScroll=true,
            Padding=new(0,4,0,0)};
        // Filter indexes are fixed: 0 all, 1 installed only, 2 not installed;
        // PopulateUtilityBrowser depends on this order.
        utilityFilter.Items.AddRange(new object[]{"전체 설치 상태","설치됨","미설치"});utilityFilter.SelectedIndex=0;
        toolbar.Controls.AddRange(new Control[]{new Label{Text="검색",AutoSize=true,Margin=new(0,6,8,0)},
            utilitySearch,utilityFilter,utilityCount,cancelUtilityInstall});
        page.Controls.Add(toolbar);utilitySearch.AccessibleName="유틸리티 이름 검색";
        // Cancels only the install's linked token source; the status texts show server-side
        // preparation as continuing.
        cancelUtilityInstall.Click+=(_,_)=>utilityInstallCancellation?.Cancel();
        hints.SetToolTip(cancelUtilityInstall,"현재 자리의 수신/설치를 취소합니다. 서버 다운로드·설치 준비는 계속됩니다.");
        utilitySearch.TextChanged+=(_,_)=>Inventory();utilityFilter.SelectedIndexChanged+=(_,_)=>Inventory();
        utilities.Columns["support"].Visible=false;
        utilities.Columns["name"].FillWeight=200;utilities.Columns["name"].MinimumWidth=150;
        utilities.Columns["installed"].FillWeight=85;utilities.Columns["version"].FillWeight=95;
        utilities.Columns.Add(new DataGridViewTextBoxColumn{Name="operation",HeaderText="작업 상태",FillWeight=155,MinimumWidth=150,ReadOnly=true});
        // Quick-action columns have fixed widths and cannot be sorted.
        foreach(var (name,header,width) in new[] { ("quickRun","실행",72),("quickEdit","설정",78),("quickInstall","설치",114) })
            utilities.Columns.Add(new DataGridViewButtonColumn{Name=name,HeaderText=header,Width=width,AutoSizeMode=DataGridViewAutoSizeColumnMode.None,FlatStyle=FlatStyle.Flat,SortMode=DataGridViewColumnSortMode.NotSortable});
        var order=0;
        // Sets display order and fixed minimum widths in one place; every named column must
        // already exist.
        foreach(var (name,width) in new[]{("icon",36),("name",174),("use",48),("login",106),("order",76),("installed",76),("version",88),("operation",154),("quickRun",62),("quickEdit",82),("quickInstall",90)})
        { var column=utilities.Columns[name];column.DisplayIndex=order++;column.AutoSizeMode=DataGridViewAutoSizeColumnMode.None;column.MinimumWidth=width;column.Width=width; }
        utilities.Columns["use"].HeaderText="사용";utilities.Columns["login"].HeaderText="로그인 실행";utilities.Columns["order"].HeaderText="순서";
        // Icon and name stay frozen on the left when the grid scrolls horizontally.
        utilities.Columns["icon"].Frozen=true;utilities.Columns["name"].Frozen=true;
        utilities.Columns["installed"].HeaderText="설치";utilities.Columns["version"].HeaderText="버전";
        utilities.ColumnHeadersDefaultCellStyle.WrapMode=DataGridViewTriState.True;
        utilities.ColumnHeadersHeight=44;
        utilities.RowTemplate.Height=44;
        utilities.CellContentClick+=async (_,e)=>
        {
            // Quick actions are ignored while busy, in editor mode, or for utilities missing from
            // the cached inventory.
            if(busy||editorSubmission||e.RowIndex<0||e.ColumnIndex<0)return;
            var name=(string)utilities.Rows[e.RowIndex].Tag!;
            var info=loadedUtilityInventory.FirstOrDefault(x=>x.Name==name);if(info is null)return;
            switch(utilities.Columns[e.ColumnIndex].Name)
            {
                case "quickRun": if(info.Installed) await LaunchAsync(false,name); break;
                case "quickEdit": if(info.Installed&&HasAvailableEditor(name)) await LaunchAsync(true,name); break;
                case "quickInstall": if(!info.Installed&&FreshInstallEligible(name)) await InstallUtilityAsync(name); break;
            }
        };
    }
    /// <summary>
    /// Any exception from the fresh-target check means the utility is not offered for installation.
    /// </summary>
    private bool FreshInstallEligible(string name)
    {
        try { UtilityInstallService.RequireFreshTarget(root,name); return true; }
        catch { return false; }
    }
    /// <summary>
    /// Updates rows in place, matched by the utility name in Tag, and adds rows for new names.
    /// Execution cells are overwritten only for new rows or when renderExecutionValues is set, and
    /// never on the cell currently being edited.
    /// </summary>
    private void PopulateUtilityBrowser(IEnumerable<UtilityInfo> source)
    {
        var items=source.ToList();gridLoading=true;
        try
        {
        foreach(var info in items)
        {
            var row=utilities.Rows.Cast<DataGridViewRow>().FirstOrDefault(r=>Equals(r.Tag,info.Name));
            var added=row is null;
            if(row is null)
            {
                row=utilities.Rows[utilities.Rows.Add()];row.Tag=info.Name;
            }
            row.Cells["name"].Value=info.Label;row.Cells["label"].Value=info.Label;
            row.Cells["installed"].Value=info.Installed?"설치됨":"미설치";
            row.Cells["version"].Value=info.Version??"—";row.Cells["support"].Value=info.SettingsSupport;
            row.Cells["name"].ToolTipText=info.Executable+Environment.NewLine+info.SettingsSupport;
            if(utilityIcons.TryGetValue(info.Name,out var icon))row.Cells["icon"].Value=icon;
            var freshInstall=!info.Installed&&FreshInstallEligible(info.Name);
            // A recorded install status wins; otherwise the text reflects installed, installable,
            // or blocked by existing files.
            row.Cells["operation"].Value=utilityOperationStates.GetValueOrDefault(info.Name)??(info.Installed?"대기":freshInstall?"다운로드 후 설치 가능":"기존 파일 보호 · 확인 필요");
            SetUtilityAction(row,"quickRun",!editorSubmission&&info.Installed,"실행","—");
            SetUtilityAction(row,"quickEdit",!editorSubmission&&info.Installed&&HasAvailableEditor(info.Name),"자리 설정",UtilityCatalog.HasEditor(info.Name)?"미설치":"없음");
            SetUtilityAction(row,"quickInstall",!editorSubmission&&freshInstall,isServer?"서버 설치":"자리 설치",info.Installed?"설치됨":"확인 필요");
            SetUtilityAction(row,"detail",!editorSubmission&&HasAvailableEditor(info.Name),"설정 열기",info.Name=="DeskTop"&&!info.Installed?"우리 제품 미설치":"설정창 없음");
            var settings=executionView?["utilities"]?.AsArray().FirstOrDefault(x=>x?["name"]?.GetValue<string>()==info.Name);
            var mode=executionView is null?null:ExecutionSchema.CommonMode(executionView);
            // Execution cells are editable only for store-wide scopes, outside editor mode, when
            // not busy and with parsed settings.
            bool editable=!editorSubmission&&!busy&&ScopeValue is "all"or"Controller"&&executionView is not null;
            if(added||renderExecutionValues)
            {
                foreach(var (column,value) in new (string Column,object? Value)[]{
                    ("use",settings?["enabled"]?.GetValue<bool>()??false),
                    ("login",settings?["launchOnLogin"]?.GetValue<bool>()??false),
                    ("order",settings?["startupOrder"]?.GetValue<int>()??1),
                    ("flow",settings?["startupFlow"]?.GetValue<string>()??"Sequential")})
                {
                    if(!utilities.IsCurrentCellInEditMode||!ReferenceEquals(utilities.CurrentCell,row.Cells[column]))
                        row.Cells[column].Value=value;
                }
            }
            row.Cells["use"].ReadOnly=row.Cells["login"].ReadOnly=!editable;
            // Order is editable only in Sequential mode and is greyed out whenever it is
            // read-only.
            row.Cells["order"].ReadOnly=!editable||mode!="Sequential";row.Cells["order"].Style.ForeColor=row.Cells["order"].ReadOnly?ConsoleTheme.Muted:ConsoleTheme.Ink;
            // A row is shown when it passes the install filter, its name or label contains the
            // trimmed search text, and, in editor mode, it is the submitted utility.
            bool visible=(utilityFilter.SelectedIndex!=1||info.Installed)&&(utilityFilter.SelectedIndex!=2||!info.Installed)&&
                (info.Name.Contains(utilitySearch.Text.Trim(),StringComparison.OrdinalIgnoreCase)||info.Label.Contains(utilitySearch.Text.Trim(),StringComparison.OrdinalIgnoreCase))&&
                (!editorSubmission||info.Name==ScopeValue);
            if(row.Visible!=visible)
            {
                // DataGridView does not allow hiding the row holding the current cell, so that
                // cell is cleared first; while it is being edited, the row stays visible for now.
                if(!visible&&ReferenceEquals(utilities.CurrentRow,row))
                {
                    if(utilities.IsCurrentCellInEditMode)continue;utilities.CurrentCell=null;
                }
                row.Visible=visible;
            }
        }
        // Example: 5 visible of 12 listed with 8 installed reads "5 / 12개 · 설치 8".
        utilityCount.Text=$"{utilities.Rows.Cast<DataGridViewRow>().Count(r=>r.Visible)} / {items.Count}개 · 설치 {items.Count(i=>i.Installed)}";
        }finally{gridLoading=false;}
    }
    private static void SetUtilityAction(DataGridViewRow row,string column,bool enabled,string text,string unavailable)
    {
        // Switches the cell between a clickable button and a muted read-only text cell, replacing
        // the cell type only when it differs.
        if(enabled)
        {
            if(row.Cells[column] is not DataGridViewButtonCell)ReplaceCell(row,column,new DataGridViewButtonCell{FlatStyle=FlatStyle.Flat});
            row.Cells[column].Value=text;
        }
        else
        {
            if(row.Cells[column] is not DataGridViewTextBoxCell)ReplaceCell(row,column,new DataGridViewTextBoxCell{Style={ForeColor=ConsoleTheme.Muted,Alignment=DataGridViewContentAlignment.MiddleCenter}});
            row.Cells[column].Value=unavailable;row.Cells[column].ReadOnly=true;
        }
        row.Cells[column].ToolTipText=enabled?text:unavailable;
    }
    /// <summary>
    /// Installs a utility after confirmation, within 20 minutes, a limit linked to closing. The
    /// visible cancel button cancels this same token source, and the per-utility status text is
    /// kept for the grid.
    /// </summary>
    private async Task InstallUtilityAsync(string name)
    {
        if(busy||!EnsureManagementAccess())return;
        if(network.Targets.Count==0){status.Text="설치할 매장 서버가 없습니다. 매장 서버 등록을 먼저 완료하세요.";return;}
        if(MessageBox.Show(this,isServer?
            $"{name}을 이 매장 서버에 다운로드/설치할까요?\n기존 파일이 있는 제품 폴더는 보호하며 실행은 별도입니다.":
            $"매장 서버를 통해 {name}을 현재 자리에 다운로드/설치할까요?\n설치 후 실행 버튼을 별도로 사용하세요.","유틸리티 설치",
            MessageBoxButtons.YesNo,MessageBoxIcon.Question)!=DialogResult.Yes)return;
        Busy(true);
        try
        {
            using var timeout=CancellationTokenSource.CreateLinkedTokenSource(closing.Token);timeout.CancelAfter(TimeSpan.FromMinutes(20));utilityInstallCancellation=timeout;cancelUtilityInstall.Text=isServer?"상태 확인 취소":"자리 작업 취소";cancelUtilityInstall.Visible=true;cancelUtilityInstall.Enabled=true;
            var client=Client();var primary=PublishClient.Primary(network);
            // On the server role, an install job is started on the registered node, polled every
            // second while it is "preparing", and must end "ready" with the utility found
            // installed locally. Seats install through the server with phase callbacks.
            if(isServer)
            {
                primary=ConsoleHost.RegisteredNode(network);
                UtilityInstallService.RequireFreshTarget(root,name);
                void Display(string phase)
                {
                    utilityOperationStates[name]=phase;status.Text=name+" · "+phase;Inventory();SavePhase(status.Text);
                }
                Display("서버 다운로드·검증 준비 중");
                var started=await client.SendNodeAsync(primary,new("utility-prepare",name),timeout.Token);
                var state=started.Item1.UtilityInstall??throw new IOException("매장 Agent 코어 업그레이드가 필요합니다.");
                while(state.State=="preparing")
                {
                    await Task.Delay(1000,timeout.Token);
                    // Follows up on the node returned by the previous reply.
                    started=await client.SendNodeAsync(started.Item2,new("utility-install-status",name){InstallJobId=state.JobId},timeout.Token);
                    state=started.Item1.UtilityInstall??throw new IOException("설치 상태 응답 없음");
                }
                if(state.State!="ready")throw new IOException(state.Message);
                await LoadUtilityInventoryAsync();
                if(!loadedUtilityInventory.Single(x=>x.Name==name).Installed)
                    throw new IOException("대표 서버 준비 완료 · 현재 서버 설치는 확인되지 않았습니다. 이 서버 등록과 경로를 확인하세요.");
            }
            else await UtilityInstallService.InstallFromServerAsync(root,name,client,primary,phase=>{utilityOperationStates[name]=phase;status.Text=name+" · "+phase;Inventory();SavePhase(status.Text);},timeout.Token);
            // Re-reads the inventory so the row shows the new installed state and version.
            utilityOperationStates[name]="설치 완료 · 실행은 별도";await LoadUtilityInventoryAsync();Inventory();EndSaveProgress(name+" 설치 완료 · 실행 버튼으로 별도 요청",true);
        }
        catch(OperationCanceledException)
        {
            utilityOperationStates[name]="자리 작업/상태 확인 취소 · 서버 준비는 계속";Inventory();EndSaveProgress(utilityOperationStates[name],false);status.Text=utilityOperationStates[name];
        }
        catch(Exception error){utilityOperationStates[name]="실패/오프라인 · "+OperationError(error);Inventory();EndSaveProgress(name+" 설치 실패 · 기존 파일 보존",false);status.Text=utilityOperationStates[name];results.AppendText(Environment.NewLine+name+" · "+OperationError(error));}
        finally{utilityInstallCancellation=null;cancelUtilityInstall.Visible=false;Busy(false);}
    }
    private void DrawTab(object? sender,DrawItemEventArgs e)
    {
        // Owner-draws tabs: the selected one has a blue background and a 2 px accent underline
        // inset 12 px each side.
        bool selected=e.Index==tabs.SelectedIndex;using var back=new SolidBrush(selected ? ConsoleTheme.Blue : ConsoleTheme.Navy);e.Graphics.FillRectangle(back,e.Bounds);TextRenderer.DrawText(e.Graphics,tabs.TabPages[e.Index].Text,Font,e.Bounds,selected ? Color.White : Color.FromArgb(175,195,221),TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter);if(selected){using var pen=new Pen(ConsoleTheme.Accent,2F);e.Graphics.DrawLine(pen,e.Bounds.Left+12,e.Bounds.Bottom-2,e.Bounds.Right-12,e.Bounds.Bottom-2);}
    }
    private void RefreshEditingContext(object? sender,EventArgs e)
    {
        UpdateEditingContext();
    }
    private void ToggleResults(object? sender,EventArgs e)
    {
        results.Visible=!results.Visible;
    }
    /// <summary>
    /// After a successful password change the session is disposed and the form closes. Busy is
    /// cleared first because ConsoleClosing cancels closing while busy.
    /// </summary>
    private async Task ChangePasswordAsync()
    {
        if(busy)return;
        if(!EnsureManagementAccess())return;
        Busy(true);
        try
        {
            if(await ManagementDialogs.ChangePassword(this,access!,network,isServer))
            {
                access!.Dispose();Busy(false);Close();
            }
        }
        catch(Exception error)
        {
            MessageBox.Show(this,OperationError(error),"비밀번호 변경 확인 필요");
        }
        finally{Busy(false);}
    }
    private async void ChangePasswordClicked(object? sender,EventArgs e)
    {
        await ChangePasswordAsync();
    }
    private async void LaunchClicked(object? sender,EventArgs e)
    {
        await LaunchAsync(false);
    }
    private async void EditClicked(object? sender,EventArgs e)
    {
        await LaunchAsync(true);
    }
    private void RefreshInventoryClicked(object? sender,EventArgs e)
    {
        Inventory();
    }
    private void ManageSelectedUtility(object? sender,EventArgs e)
    {
        // Opens the management panel scoped to the selected utility; ignored in editor mode.
        if(editorSubmission)return;scope.SelectedItem=SelectedUtility();ShowManagementPanel(true);
    }
    private void ToggleManagementPanel(object? sender,EventArgs e)
    {
        ShowManagementPanel(!managementPanel.Visible);
    }
    private void ManualUpdateClicked(object? sender,EventArgs e)
    {
        // Only the server role can open a manual update, and only for an eligible utility.
        if(!isServer||!ManualUpdateEligible(SelectedUtility()))return;
        try
        {
            var program=Path.Combine(@"D:\ELVATRO\TorvaRix\ETCAgent","ETCAgent.exe");string executable;
            // Uses the fixed agent program when it exists and its data root matches root.
            // Otherwise it takes the first existing source under root, or root/ETCAgent.exe. The
            // chosen program starts elevated with "--update-utility" and the utility name.
            if(!File.Exists(program)||
               !AgentInstallation.DataRoot(@"D:\ELVATRO\TorvaRix\ETCAgent").Equals(root,StringComparison.OrdinalIgnoreCase))
                executable=AgentInstallation.ExistingSources(root).FirstOrDefault() ?? Path.Combine(root,"ETCAgent.exe");
            else executable=program;if(!File.Exists(executable))throw new FileNotFoundException("서버 Agent를 먼저 설치/업데이트하세요.");var start=new ProcessStartInfo(executable){UseShellExecute=true,Verb="runas",WorkingDirectory=root};start.ArgumentList.Add("--update-utility");start.ArgumentList.Add(SelectedUtility());Process.Start(start);
        }
        catch(Exception error){MessageBox.Show(this,OperationError(error),"수동 업데이트 열기 실패");}
    }
    private void CancelOutbox()
    {
        // Cancels all stored requests after confirmation; server baselines are dropped because
        // servers may already hold some of them.
        if(busy)return;if(MessageBox.Show(this,"보관된 미완료 요청을 취소할까요? 이미 저장된 서버 설정은 되돌리지 않습니다. 취소 후 서버 설정을 다시 조회하세요.","미완료 저장 취소",MessageBoxButtons.YesNo)==DialogResult.Yes){outbox.CancelAll();baselines.Clear();status.Text="미완료 요청 취소 완료. 서버 설정을 다시 조회하세요.";}
    }
    private async Task RetryOutboxAsync()
    {
        if(busy)return;
        if(!EnsureManagementAccess())return;
        Busy(true);results.Clear();
        try
        {
            // Retries stored requests, reporting each server through ShowResult; conflicting
            // requests stay stored, as the status text says.
            var outcomes=await outbox.RetryAsync(Client(),network,new Progress<ServerResult>(ShowResult),closing.Token);
            status.Text=$"대기 작업 재시도: 저장 {outcomes.Count(x=>x.Success)}/{outcomes.Count}대. 충돌한 요청은 덮어쓰지 않고 보관됩니다.";
        }
        catch(Exception error){status.Text=OperationError(error);}
        finally{Busy(false);}
    }
    private void FlowChanged(object? sender,EventArgs e)
    {
        ChangeCommonFlow();
    }
    private void ObserveSuClientChanged(object? sender,EventArgs e)
    {
        ChangeSuClientObservation();
    }
    private void ExecuteSuClientFinalizerChanged(object? sender,EventArgs e)
    {
        ChangeSuClientFinalizerExecution();
    }
    private void FinalizationTasksClicked(object? sender,EventArgs e)
    {
        EditFinalizationTaskPlan();
    }
    private async void RetryOutboxClicked(object? sender,EventArgs e)
    {
        await RetryOutboxAsync();
    }
    private void CancelOutboxClicked(object? sender,EventArgs e)
    {
        CancelOutbox();
    }
    private void CloseClicked(object? sender,EventArgs e)
    {
        Close();
    }
    private async void PollSyncClicked(object? sender,EventArgs e)
    {
        // A manual poll first ensures a valid session; timer polls stop instead when the session
        // is invalid.
        if(EnsureManagementAccess())await PollSyncAsync();
    }
    private void LogoutClicked(object? sender,EventArgs e)
    {
        // Ends the session but keeps drafts and registration; the next server action prompts for
        // login again.
        if(busy)return;access?.Logout();access=null;
        status.Text="관리 세션을 로그아웃했습니다. 열린 초안과 서버 장치 등록은 유지됩니다.";
    }
    private async void CancelSyncClicked(object? sender,EventArgs e)
    {
        // CancelSyncAsync has no catch of its own, so errors are shown here instead of escaping an
        // async void handler.
        try{ await CancelSyncAsync(); }catch(Exception error){MessageBox.Show(this,OperationError(error),"동기화 중단 확인 필요");}
    }
    private async void ChangePasswordMenuClicked(object? sender,EventArgs e)
    {
        await ChangePasswordAsync();
    }
    private async void SettingsInventoryActivated(object? sender,DataGridViewCellEventArgs e)
    {
        // Only real inventory rows, with a SettingsInventoryRow Tag and an available editor,
        // launch one.
        if(e.RowIndex>=0&&settingsInventoryGrid.Rows[e.RowIndex].Tag is SettingsInventoryRow row&&HasAvailableEditor(row.Utility))
            await LaunchAsync(true,row.Utility);
    }
    private void ConsoleResized(object? sender,EventArgs e)
    {
        ShowManagementPanel(managementPanel.Visible);
    }
    private void LoadingOverlayResized(object? sender,EventArgs e)
    {
        PositionLocalLoading();
    }
    private void FileSelected(object? sender,EventArgs e)
    {
        SelectFile();
    }
    private async void ReloadLocalClicked(object? sender,EventArgs e)
    {
        // A reload after confirmation is always a full load, never the Controller-only quick read.
        if(ConfirmDraftReplacement())await LoadLocalAsync(true);
    }
    private async void QueryClicked(object? sender,EventArgs e)
    {
        await QueryAsync();
    }
    private async void ApplyClicked(object? sender,EventArgs e)
    {
        // Confirms the scope and target count before publishing through the representative server.
        if(MessageBox.Show(this,$"{ScopeValue}에서 변경된 파일만 대표 서버에 저장하고 등록된 서버 {network.Targets.Count}대에 동기화할까요?\n현재 자리 설정창 열기와 다른 매장 공통 저장 작업입니다.","변경 내용 매장 적용",MessageBoxButtons.YesNo)==DialogResult.Yes)await ApplyRepresentativeAsync();
    }
    private async void LoadRepresentativeClicked(object? sender,EventArgs e)
    {
        if(ConfirmDraftReplacement())await LoadRepresentativeSettingsAsync();
    }
    private void NetworkRegistered(NetworkSettings updated)
    {
        // Server-derived state belongs to the old server list, so baselines, the sync display and
        // polling are reset.
        network=updated;topologyDirty=false;baselines.Clear();results.Clear();displayedSync=null;activeSync=null;syncTimer.Stop();
        status.Text="매장 서버 등록 결과를 확인하세요. 설정 저장은 매장 전체에 적용을 사용합니다.";
    }
    private void AuthorizeNetworkChange(NetworkSettings proposed)
    {
        // Throwing cancellation aborts the pending network change when login is declined; servers
        // must also pass local verification.
        if(!EnsureManagementAccess(proposed))throw new OperationCanceledException("서버 관리 인증을 취소했습니다.");
        if(isServer)access!.VerifyLocal();
    }
    private void TopologyDirtyChanged(bool value)
    {
        topologyDirty=value;
    }
    private void ConsoleClosing(object? sender,FormClosingEventArgs e)
    {
        // Closing is refused while busy, so server outcomes are not abandoned mid-operation.
        if(busy){e.Cancel=true;status.Text="서버 작업 결과를 확인 중입니다. 완료 또는 실패 결과를 받은 뒤 닫을 수 있습니다.";return;}
        if(!ConfirmConsoleClose()){e.Cancel=true;return;}
        // Cancelling here stops every pending await that uses the closing token.
        closing.Cancel();
    }
    private async void ConsoleShown(object? sender,EventArgs e)
    {
        // Marks the form ready for scope switching, then loads local settings unless a draft is
        // already present; otherwise it only fills the inventory.
        consoleReady=true;if(!editorSubmission&&working.Count==0)await LoadLocalAsync();
        else if(loadedUtilityInventory.Count==0)await LoadUtilityInventoryAsync();
    }
    private async void SubmitEditorChanges(object? sender,EventArgs e)
    {
        if(!editorSubmission)return;
        // Editor submissions use the same representative publish path as the Apply button.
        status.Text="유틸리티 변경안을 대표 서버에 접수하고 등록 서버 전체에 동기화합니다.";await ApplyRepresentativeAsync();
    }
}
