/*
 * Builds the whole store console window in a private constructor. The window has a header with a
 * session menu, and tabs for the utilities and for server registration. It also has a collapsible
 * store-settings panel with an advanced draft editor, and a footer with status, results and save
 * progress. The constructor first sets the state the handlers in StoreConsole.cs share: root,
 * access, the settings store, the apply outbox and the loaded roster. It then creates and docks
 * the controls, runs the configure and initialize helpers and attaches handlers and styles. Last,
 * it picks the starting scope and tab. ReplaceCell swaps one grid cell in a way that works on both
 * .NET and Mono.
 */
using System.Diagnostics;

namespace TorvaRix.EtcEngine;

/// <summary>
/// The window of the store console: its controls and the wiring of the handlers in StoreConsole.cs.
/// </summary>
public sealed partial class StoreConsole
{
    private StoreConsole(string root,string? initialUtility,bool autoApply,ConsoleAccess? initialAccess,Action<ProcessStartInfo>? launchForTest,string? initialPage,bool isServer)
    {
        // These fields are shared with the handlers of the partial class; access starts null when
        // no login was handed in.
        this.root=root;this.isServer=isServer;this.launchForTest=launchForTest;access=initialAccess;
        // Receipts and the legacy outbox sit in sub-folders of Settings/Controller, which settings
        // reads never enumerate (only the folder's own files are settings).
        local=new SettingsStore(root,Path.Combine(root,"Settings","Controller","operations"));
        outbox=new ApplyOutbox(Path.Combine(root,"Settings","Controller","apply-outbox"));
        // The roster is read once here, and the same instance is later handed to the topology
        // editor.
        network=NetworkSettings.Load(root);
        contextBaseline=[];contextSource="이 자리 ETC Settings";
        // The window text and the header title both choose their wording from isServer.
        Name="StoreConsole";Text="ETC 매장 관리 · "+(isServer?"매장 서버":"이 자리");
        Font=new Font("맑은 고딕",9.5F);BackColor=ConsoleTheme.Canvas;
        Size=new(1280,800);MinimumSize=new(1024,640);StartPosition=FormStartPosition.CenterScreen;
        hints=new ToolTip();

        // Header: title and the session menu.
        var header=new Panel{Dock=DockStyle.Top,Height=52,BackColor=ConsoleTheme.Navy,Padding=new(16,0,12,0)};
        // AutoEllipsis shortens a long title with an ellipsis instead of wrapping it inside the
        // 52-pixel header.
        var title=new Label{Dock=DockStyle.Fill,Text="ETC 매장 관리 · "+(isServer?"매장 서버":"손님 PC"),TextAlign=ContentAlignment.MiddleLeft,AutoEllipsis=true};
        var sessionMenu=new ContextMenuStrip();
        sessionMenu.Items.Add("관리 비밀번호 변경",null,ChangePasswordMenuClicked);
        sessionMenu.Items.Add("로그아웃",null,LogoutClicked);
        sessionMenu.Items.Add("닫기",null,CloseClicked);
        var session=new Button{Text="관리 세션",AutoSize=true,Dock=DockStyle.Right};
        // The menu opens just under the button, at (0, button height) in the button's own
        // coordinates.
        session.Click+=(_,_)=>sessionMenu.Show(session,new Point(0,session.Height));
        header.Controls.Add(title);header.Controls.Add(session);
        // Added last, this 2-pixel strip is docked first, so it spans the full header width below
        // both the title and the session button.
        header.Controls.Add(new Panel{Dock=DockStyle.Bottom,Height=2,BackColor=ConsoleTheme.Accent});
        editingContext=new Label{Dock=DockStyle.Top,Height=30,Padding=new(16,7,16,0),AutoEllipsis=true,BackColor=Color.White};

        // OwnerDrawFixed hands the painting of every tab header to DrawTab, and fixed sizing makes
        // each header 190 by 36 pixels whatever its text.
        tabs=new TabControl{Dock=DockStyle.Fill,DrawMode=TabDrawMode.OwnerDrawFixed,SizeMode=TabSizeMode.Fixed,ItemSize=new(190,36)};
        tabs.DrawItem+=DrawTab;
        var utilitiesPage=new TabPage("유틸리티 · 실행 설정"){Name="utilities"};
        networkTab=new TabPage("매장 서버 등록"){Name="network"};
        tabs.TabPages.AddRange([utilitiesPage,networkTab]);

        // One grid shows the installed utilities and edits their execution settings.
        utilities=executionGrid=new DataGridView{Name="utilities",Dock=DockStyle.Fill,AllowUserToAddRows=false,AllowUserToDeleteRows=false,AllowUserToResizeRows=false,
            MultiSelect=false,SelectionMode=DataGridViewSelectionMode.FullRowSelect,RowHeadersVisible=false};
        ConsoleTheme.GridStyle(utilities);
        // NullValue is null, so a row without an icon shows an empty cell rather than the image
        // column's default missing-image picture; Zoom keeps the icon's proportions.
        utilities.Columns.Add(new DataGridViewImageColumn{Name="icon",HeaderText="",ImageLayout=DataGridViewImageCellLayout.Zoom,DefaultCellStyle={NullValue=null}});
        utilities.Columns.Add(new DataGridViewTextBoxColumn{Name="name",HeaderText="유틸리티",ReadOnly=true});
        utilities.Columns.Add(new DataGridViewTextBoxColumn{Name="installed",HeaderText="설치",ReadOnly=true});
        utilities.Columns.Add(new DataGridViewTextBoxColumn{Name="version",HeaderText="버전",ReadOnly=true});
        utilities.Columns.Add(new DataGridViewTextBoxColumn{Name="support",HeaderText="설정 지원",ReadOnly=true});
        var utilityMenu=new ContextMenuStrip();
        utilityMenu.Items.Add("실행",null,LaunchClicked);
        utilityMenu.Items.Add("설정 편집기 열기",null,EditClicked);
        utilityMenu.Items.Add("이 유틸리티 매장 설정",null,ManageSelectedUtility);
        // The manual update entry exists only in the server console; the other entries are the
        // same on every seat.
        if(isServer)utilityMenu.Items.Add("수동 업데이트 (관리자)",null,ManualUpdateClicked);
        utilityMenu.Items.Add("목록 새로 고침",null,RefreshInventoryClicked);
        utilities.ContextMenuStrip=utilityMenu;
        // A right click selects the row under the pointer first, so the menu acts on that utility.
        utilities.CellMouseDown+=(_,e)=>{if(e.Button==MouseButtons.Right&&e.RowIndex>=0&&utilities.Rows[e.RowIndex].Visible)utilities.CurrentCell=utilities.Rows[e.RowIndex].Cells["name"];};
        utilitySearch=new TextBox{Width=220};
        utilityFilter=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList,Width=140};
        utilityCount=new Label{AutoSize=true,Margin=new(12,6,12,0)};
        cancelUtilityInstall=new Button{Text="자리 작업 취소",AutoSize=true,Visible=false};

        // Store settings: scope, common start flow, Su-client policy, save and sync.
        scope=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList,Width=170};
        // Index 0 is the store-wide "all" scope, and the catalogue names follow it.
        scope.Items.Add("all");scope.Items.AddRange(UtilityCatalog.Names);
        flow=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList,Width=190};
        // The first entry is a placeholder label, so ExecutionSchema.Modes[i] sits at index i + 1,
        // and index 0 means no mode was chosen.
        flow.Items.Add("선택 필요 · 기존 동작 유지");flow.Items.AddRange(ExecutionSchema.Modes);
        observeSuClient=new CheckBox{Text="Su-client 완료 감지",AutoSize=true,Margin=new(12,8,4,0)};
        executeSuClientFinalizer=new CheckBox{Text="후처리 실행",AutoSize=true,Margin=new(4,8,4,0)};
        finalizationTasks=new Button{Text="후처리 작업 설정",AutoSize=true};
        var advancedToggle=new CheckBox{Name="AdvancedSettingsToggle",Text="고급 · 설정 파일 직접 편집",AutoSize=true,Margin=new(12,8,4,0)};
        var reload=new Button{Text="이 자리 설정 다시 읽기",AutoSize=true};
        query=new Button{Text="서버 조회",AutoSize=true};
        var representative=new Button{Text="대표 서버 설정 가져오기",AutoSize=true};
        apply=new Button{Name="apply",Text="변경 내용 매장 전체 적용",AutoSize=true};
        var pollSync=new Button{Text="동기화 상태 조회",AutoSize=true};
        var cancelSync=new Button{Text="동기화 중단",AutoSize=true};
        // Both bars scroll sideways instead of wrapping, so a narrow window keeps each bar at its
        // fixed height.
        var policyBar=new FlowLayoutPanel{Dock=DockStyle.Top,Height=42,WrapContents=false,AutoScroll=true};
        policyBar.Controls.AddRange([new Label{Text="설정 범위",AutoSize=true,Margin=new(0,8,6,0)},scope,new Label{Text="전체 시작 방식",AutoSize=true,Margin=new(14,8,6,0)},flow,observeSuClient,executeSuClientFinalizer,finalizationTasks,advancedToggle]);
        var actionBar=new FlowLayoutPanel{Dock=DockStyle.Top,Height=46,WrapContents=false,AutoScroll=true};
        actionBar.Controls.AddRange([reload,query,representative,apply,pollSync,cancelSync]);
        settingsInventoryGrid=new DataGridView{Name="settingsInventory",Dock=DockStyle.Fill,ReadOnly=true,AllowUserToAddRows=false,AllowUserToDeleteRows=false,
            AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill,SelectionMode=DataGridViewSelectionMode.FullRowSelect,MultiSelect=false,RowHeadersVisible=false};
        ConsoleTheme.GridStyle(settingsInventoryGrid);

        // Advanced: the draft files themselves, and the legacy outbox of unfinished saves.
        files=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList,Width=380};
        editor=new TextBox{Dock=DockStyle.Fill,Multiline=true,ScrollBars=ScrollBars.Both,WordWrap=false,AcceptsTab=true,Font=new(FontFamily.GenericMonospace,9.5F)};
        var retryOutbox=new Button{Text="미완료 서버 저장 재시도",AutoSize=true};
        var cancelOutbox=new Button{Text="미완료 저장 취소",AutoSize=true};
        var fileBar=new FlowLayoutPanel{Dock=DockStyle.Top,Height=42,WrapContents=false,AutoScroll=true};
        fileBar.Controls.AddRange([new Label{Text="설정 파일",AutoSize=true,Margin=new(0,8,6,0)},files,retryOutbox,cancelOutbox]);
        // The advanced panel is hidden until the advanced toggle is checked. Its 220 pixels at the
        // bottom of the content panel hold the file bar with the draft editor below it.
        advancedPanel=new Panel{Dock=DockStyle.Bottom,Height=220,Visible=false};
        // The editor (Fill) goes in first, so the file bar docks to the top above it.
        advancedPanel.Controls.Add(editor);advancedPanel.Controls.Add(fileBar);
        var content=new Panel{Name="ManagementContent",Dock=DockStyle.Top,Height=260};
        // Docking starts from the last control added. The policy bar takes the top and the action
        // bar the next band. The advanced panel takes the bottom when it is visible, and the grid
        // fills what remains of the 260 pixels.
        content.Controls.Add(settingsInventoryGrid);content.Controls.Add(advancedPanel);content.Controls.Add(actionBar);content.Controls.Add(policyBar);
        managementPanel=new Panel{Dock=DockStyle.Bottom,Height=260,AutoScroll=true,BackColor=Color.White};
        managementPanel.Controls.Add(content);
        // The grid fills the page above the management panel, which holds the bottom 260 pixels.
        utilitiesPage.Controls.Add(utilities);utilitiesPage.Controls.Add(managementPanel);

        // Network tab: the server roster editor, plus the store password change.
        var changePassword=new Button{Text="매장 관리 비밀번호 변경",AutoSize=true};
        var networkBar=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=48,WrapContents=false};
        networkBar.Controls.Add(changePassword);networkTab.Controls.Add(networkBar);

        // Footer: status line, results log, save progress.
        status=new Label{Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleLeft,AutoEllipsis=true,Padding=new(16,0,0,0)};
        // The button starts with the collapse wording, matching the panel that
        // ShowManagementPanel(true) shows at the end of the constructor.
        managementToggle=new Button{Text="매장 설정 접기",AutoSize=true};
        var details=new Button{Text="처리 결과 자세히",AutoSize=true};
        var close=new Button{Text="닫기",AutoSize=true};
        var footerButtons=new FlowLayoutPanel{Dock=DockStyle.Right,AutoSize=true,WrapContents=false,Padding=new(0,3,8,0)};
        footerButtons.Controls.AddRange([managementToggle,details,close]);
        var footer=new Panel{Dock=DockStyle.Bottom,Height=46,BackColor=Color.White};
        footer.Controls.Add(status);footer.Controls.Add(footerButtons);
        // The results log starts hidden and docks above the footer; the details button is wired to
        // ToggleResults.
        results=new TextBox{Dock=DockStyle.Bottom,Height=140,Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Vertical,Visible=false};
        servers=new TextBox{ReadOnly=true};
        saveProgressText=new Label{Dock=DockStyle.Fill,Padding=new(16,4,16,0),AutoEllipsis=true};
        // The bar's range is 0 to 100, a percentage.
        saveProgress=new ProgressBar{Dock=DockStyle.Bottom,Height=12,Minimum=0,Maximum=100};
        // This panel holds the save text above the 12-pixel bar and starts hidden.
        saveProgressPanel=new Panel{Dock=DockStyle.Bottom,Height=62,Visible=false,BackColor=Color.White,Padding=new(0,0,0,6)};
        // WinForms timers are created stopped. Once started, this one ticks every second on the UI
        // thread, and the sync timer below ticks every 3 seconds.
        saveProgressTimer=new System.Windows.Forms.Timer{Interval=1000};
        syncTimer=new System.Windows.Forms.Timer{Interval=3000};

        // The loading overlay covers the tabs while local settings are read.
        localLoadingOverlay=new Panel{Dock=DockStyle.Fill,Visible=false,BackColor=Color.FromArgb(250,252,255)};
        localLoadingSpinner=new LoadingSpinner();
        localLoadingText=new Label{AutoSize=true,Font=new(Font.FontFamily,11F)};
        localLoadingOverlay.Controls.Add(localLoadingSpinner);localLoadingOverlay.Controls.Add(localLoadingText);

        // The filled tab control stays first, so the docked bars are laid out around it.
        Controls.Add(tabs);Controls.Add(results);Controls.Add(footer);Controls.Add(editingContext);Controls.Add(header);Controls.Add(localLoadingOverlay);
        // These helpers run only after every control has been created and placed in the form.
        ConfigureExecutionGrid();ConfigureSettingsInventoryGrid();InitializeUtilityBrowser(utilitiesPage);InitializeSyncUI();

        // This handler is attached before the initial scope is set below, so that first selection
        // also runs SwitchScopeAsync.
        scope.SelectedIndexChanged+=async (_,_)=>await SwitchScopeAsync();
        files.SelectedIndexChanged+=FileSelected;
        editor.TextChanged+=RefreshEditingContext;
        flow.SelectedIndexChanged+=FlowChanged;
        observeSuClient.CheckedChanged+=ObserveSuClientChanged;
        executeSuClientFinalizer.CheckedChanged+=ExecuteSuClientFinalizerChanged;
        finalizationTasks.Click+=FinalizationTasksClicked;
        // Shows or hides the advanced editor. It then calls ShowManagementPanel with the panel's
        // current visibility, leaving the panel open or closed as it was.
        advancedToggle.CheckedChanged+=(_,_)=>{advancedPanel.Visible=advancedToggle.Checked;ShowManagementPanel(managementPanel.Visible);};
        reload.Click+=ReloadLocalClicked;query.Click+=QueryClicked;representative.Click+=LoadRepresentativeClicked;apply.Click+=ApplyClicked;
        pollSync.Click+=PollSyncClicked;cancelSync.Click+=CancelSyncClicked;
        retryOutbox.Click+=RetryOutboxClicked;cancelOutbox.Click+=CancelOutboxClicked;
        settingsInventoryGrid.CellDoubleClick+=SettingsInventoryActivated;
        changePassword.Click+=ChangePasswordClicked;
        managementToggle.Click+=ToggleManagementPanel;details.Click+=ToggleResults;close.Click+=CloseClicked;
        localLoadingOverlay.Resize+=LoadingOverlayResized;
        hints.SetToolTip(apply,"대표 서버에 변경 파일만 저장하고 등록된 서버 전체에 동기화합니다.");
        hints.SetToolTip(query,"대표 서버의 현재 설정을 충돌 검사 기준으로 조회합니다.");
        hints.SetToolTip(advancedToggle,"전용 설정창이 없는 범위의 설정 파일을 직접 편집합니다.");

        // Styling runs in order: the whole form first, then apply as the primary save button, then
        // the header title's own white bold font.
        ConsoleTheme.ControlsStyle(this);
        ConsoleTheme.ButtonStyle(apply,"save",true);
        title.ForeColor=Color.White;title.Font=new(Font.FontFamily,12F,FontStyle.Bold);
        editingContext.ForeColor=ConsoleTheme.Ink;
        // The roster editor styles itself, so it joins after the console's own styling.
        var topology=new TopologyEditor(root,network,Client,NetworkRegistered,null,AuthorizeNetworkChange,null,TopologyDirtyChanged);
        // BringToFront moves the editor to the front of the z-order, which docking handles last,
        // so any docking it has is applied after the bottom button bar's.
        networkTab.Controls.Add(topology);topology.BringToFront();

        // A caller's utility is used only when it is one of the scope items; a null or unknown
        // name falls back to index 0, the "all" scope.
        if(initialUtility is not null&&scope.Items.Contains(initialUtility))scope.SelectedItem=initialUtility;else scope.SelectedIndex=0;
        // The page is matched by TabPage.Name ("utilities" or "network"); any other name, or null,
        // opens the utilities page.
        tabs.SelectedTab=tabs.TabPages.Cast<TabPage>().FirstOrDefault(page=>page.Name==initialPage)??utilitiesPage;
        UpdateEditingContext();
        ShowManagementPanel(true);
        // Shown handlers run in the order they were added, so ConsoleShown is invoked before the
        // autoApply submission handler added next.
        Shown+=ConsoleShown;
        // An editor submission opened with autoApply is sent as soon as the window shows.
        if(autoApply)Shown+=SubmitEditorChanges;
        FormClosing+=ConsoleClosing;
        Resize+=ConsoleResized;
    }

    /// <summary>
    /// Puts <paramref name="cell"/> in place of the row's cell in <paramref name="column"/>. On .NET this is the
    /// cell indexer; Mono's indexer setter appends the cell instead of replacing it (the row keeps growing and
    /// paints cells under the wrong columns), so there the old cell is removed and the new one inserted.
    /// </summary>
    private static void ReplaceCell(DataGridViewRow row,string column,DataGridViewCell cell)
    {
        // Mono.Runtime is a type that only the Mono runtime defines, so a null lookup selects the
        // plain indexer.
        if(Type.GetType("Mono.Runtime") is null){row.Cells[column]=cell;return;}
        // The row must belong to a grid that has this column. Removing and then inserting at the
        // same index keeps the row's cell count equal to its column count.
        var index=row.DataGridView!.Columns[column]!.Index;row.Cells.RemoveAt(index);row.Cells.Insert(index,cell);
    }
}
