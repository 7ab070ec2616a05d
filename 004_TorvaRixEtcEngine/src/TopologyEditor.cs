/*
 * A WinForms control that edits a roster of servers, with one grid row per connection address and
 * all rows of one server tagged with the same ServerNode. Edits flow one way: CaptureRows rebuilds
 * and validates config from the grid, a handler changes config, and Render rebuilds the grid and
 * the primary combo from config, so most handlers run capture, change, render in that order.
 * Verification goes through the LocalClient factory and merges confirmed results back into config.
 * Registration tries candidates one by one until one verifies, asks that representative to
 * register the roster, and saves the returned settings under root. A shared busy flag and setBusy
 * lock the inputs during async work, and the closing token cancels pending work on disposal.
 */
using System.Runtime.InteropServices;

namespace TorvaRix.EtcEngine;

public sealed class TopologyEditor : UserControl
{
    /// <summary>
    /// The working roster. CaptureRows, add, makeFirst, the ARP picker, verification and
    /// registration each replace it or its Nodes, and Render reads it, so it must hold the grid's
    /// state before any Render call.
    /// </summary>
    private NetworkSettings config;
    private readonly string root;
    private readonly Func<LocalClient> client;
    private readonly Action<NetworkSettings> saved;
    /// <summary>
    /// loading is true only while Render fills the grid, so CellValueChanged ignores values that
    /// Render writes. busy is true while async work runs; run, save and verifyFromUiAsync return
    /// early while it is set.
    /// </summary>
    private bool loading, busy;
    /// <summary>
    /// Reports unsaved changes to the host. In the shown code it is only ever called with true: on
    /// user cell edits, on every CaptureRows call and after a priority change.
    /// </summary>
    private readonly Action<bool> dirty;
    /// <summary>
    /// Holds one row per address. A row's Tag is the owning ServerNode, used to regroup rows into
    /// servers, and the address cell's Tag is the ConnectionAddress that Render drew it from, used
    /// to recover the port.
    /// </summary>
    private readonly DataGridView grid = new()
    {
        Dock = DockStyle.Fill,
        AllowUserToAddRows = false,
        AllowUserToDeleteRows = false,
        AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
        RowHeadersVisible = false
    };
    private readonly Label summary = new()
    {
        Dock = DockStyle.Top,
        Height = 28,
        ForeColor = ConsoleTheme.Blue
    };

    /// <summary>
    /// Holds one Choice per rendered node, in the same order as config.Targets, so an item index
    /// can be used as an index into the node list.
    /// </summary>
    private readonly ComboBox primary = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 250 };
    private readonly TextBox addressInput = new() { Width = 185, PlaceholderText = "서버 IP 또는 이름" };
    /// <summary>
    /// Its Tick handler stops it before verifying, so each start yields at most one verification;
    /// verifyAsync, registration and Dispose also stop it.
    /// </summary>
    private readonly System.Windows.Forms.Timer verifyTimer = new() { Interval = 350 };
    /// <summary>
    /// Cancelled in Dispose. Its token is passed to verification and linked into the registration
    /// token, and handlers swallow OperationCanceledException only when this source was the one
    /// cancelled.
    /// </summary>
    private readonly CancellationTokenSource closing = new();

    /// <summary>Create the server roster editor.</summary>
    public TopologyEditor(string root, NetworkSettings initialConfig, Func<LocalClient> client,
        Action<NetworkSettings> saved, Control? credentials = null, Action<NetworkSettings>? authorize = null,
        Action<string>? showProblem = null, Action<bool>? dirty = null)
    {
        this.root = root;
        config = initialConfig;
        this.client = client;
        this.saved = saved;
        this.dirty = dirty;
        Dock = DockStyle.Fill;
        BackColor = Color.White;
        // When the caller gives no problem reporter, problems are shown in a warning message box
        // owned by this control.
        showProblem ??= message => MessageBox.Show(this, message, "서버 확인 필요", MessageBoxButtons.OK, MessageBoxIcon.Warning);

        var guide = new Label
        {
            Dock = DockStyle.Top,
            Height = 66,
            Text =
                "서버 IP를 모두 추가하고 ‘매장 서버 등록’을 한 번만 누르세요.\n" +
                "현재 PC는 연결 가능한 대표 서버 1대만 인증하고, 대표 서버 Agent가 나머지 서버를 확인·등록합니다.\n" +
                "모든 서버가 확인된 경우에만 등록 완료로 표시하며, 이후 설정도 대표 서버가 자동 동기화합니다.",
            ForeColor = ConsoleTheme.Muted
        };
        var bar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 50, WrapContents = false };
        var append = new Button { Text = "주소 추가", AutoSize = true };
        var arp = new Button { Text = "현재 PC + ARP", AutoSize = true };
        var identify = new Button { Text = "인증·NIC 조회", AutoSize = true, Visible = true };
        var remove = new Button { Text = "선택 주소 제거", AutoSize = true };
        var makeFirst = new Button { Text = "선택 IP 우선 사용", AutoSize = true };
        // The toolbar holds the address box and action buttons in a single row that does not wrap;
        // the advanced-options checkbox is appended later.
        bar.Controls.AddRange([addressInput, append, arp, identify, remove, makeFirst]);

        var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 50, WrapContents = false };
        var save = new Button { Text = "접속 목록만 저장 (고급)", AutoSize = true, Visible = false };
        var trust = new Button { Text = "매장 서버 등록", AutoSize = true };
        bottom.Controls.AddRange([new Label
        {
            Text = "우선 대표 서버 (실패 시 자동 대체)",
            AutoSize = true,
            Margin = new Padding(0,12,8,0)
        }, primary, trust, save]);
        // Has zero height and is hidden; the only thing done with it afterwards is enabling and
        // disabling it in setBusy.
        var accounts = new Panel { Dock = DockStyle.Bottom, Height = 0, Visible = false };

        // WinForms docks controls from the last added to the first, so bottom and accounts take
        // the lower edge, then guide, bar and summary stack down from the top, and the Fill grid,
        // added first, gets the space that is left.
        Controls.Add(grid);
        Controls.Add(summary);
        Controls.Add(bar);
        Controls.Add(guide);
        Controls.Add(accounts);
        Controls.Add(bottom);
        ConsoleTheme.GridStyle(grid);
        grid.RowTemplate.Height = 38;
        grid.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells;
        grid.DefaultCellStyle.WrapMode = DataGridViewTriState.True;

        // Only the address column is editable; server and adapter text comes from Render.
        // FillWeight splits the width that remains after the fixed-width columns.
        foreach (var (name, text, width) in new[]
                 {
                     ("server", "서버 / ID", 165),
                     ("address", "접속 주소", 165),
                     ("adapter", "랜카드 / 서브넷", 165)
                 })
            grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = name, HeaderText = text, FillWeight = width, ReadOnly = name != "address"
            });
        // The checkbox columns have fixed widths and AutoSizeMode None, so they take no share of
        // the fill width.
        foreach (var (name, text) in new[] { ("use", "사용"), ("external", "외부용"), ("allow", "외부 허용") })
            grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = name, HeaderText = text, Width = 72, AutoSizeMode = DataGridViewAutoSizeColumnMode.None });
        grid.Columns["allow"]!.Width = 94;
        // Priority is a free-text column; CaptureRows parses it with int.Parse, so a non-numeric
        // value makes the capture throw.
        grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "priority", HeaderText = "우선순위", Width = 80, AutoSizeMode = DataGridViewAutoSizeColumnMode.None });
        grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "state", HeaderText = "확인 상태", ReadOnly = true, FillWeight = 110 });
        grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "registration", HeaderText = "등록 추천 / 중앙", ReadOnly = true, FillWeight = 160 });
        var advanced = new CheckBox { Text = "고급 연결 옵션", AutoSize = true };
        bar.Controls.Add(advanced);
        // The external, allow and priority columns start hidden; the advanced checkbox shows them
        // together with the advanced save button.
        foreach (var name in new[] { "external", "allow", "priority" })
            grid.Columns[name]!.Visible = false;
        advanced.CheckedChanged += (_, _) =>
        {
            foreach (var name in new[] { "external", "allow", "priority" })
                grid.Columns[name]!.Visible = advanced.Checked;
            save.Visible = advanced.Checked;
        };

        // A checkbox edit would otherwise stay pending until the cell loses focus. Committing as
        // soon as the cell turns dirty makes CellValueChanged fire on the click itself.
        grid.CurrentCellDirtyStateChanged += (_, _) =>
        {
            if (grid.IsCurrentCellDirty) grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
        };
        // Only user edits mark the roster dirty. loading filters out values that Render writes,
        // busy filters out state text written during verification, and RowIndex >= 0 skips the
        // header row.
        grid.CellValueChanged += (_, e) =>
        {
            if (!loading && !busy && e.RowIndex >= 0)
            {
                dirty?.Invoke(true);
                summary.Text = "변경 내용을 저장할 때 대표 서버가 다른 서버까지 확인합니다.";
            }
        };
        // A bad cell value is not raised as an exception; it only leaves a hint in the summary
        // line.
        grid.DataError += (_, e) =>
        {
            e.ThrowException = false;
            summary.Text = "주소/포트/우선순위 값을 확인하세요.";
        };
        // Double-clicking the server cell toggles the extra address rows of that server. If any
        // extra row is hidden, all are shown; otherwise all are hidden. The current cell moves to
        // the first row first, because DataGridView refuses to hide the row that holds the current
        // cell.
        grid.CellDoubleClick += (_, e) =>
        {
            if (e.RowIndex < 0 || e.ColumnIndex != 0) return;
            var node = (ServerNode)grid.Rows[e.RowIndex].Tag!;
            var rows = grid.Rows.Cast<DataGridViewRow>().Where(r => ((ServerNode)r.Tag!).Key == node.Key).ToList();
            var collapsed = rows.Skip(1).Any(r => !r.Visible);
            grid.CurrentCell = rows[0].Cells[0];
            foreach (var row in rows.Skip(1)) row.Visible = collapsed;
        };

        // Runs a synchronous action unless async work is in progress, and turns any exception into
        // summary text plus a problem report.
        void run(Action action)
        {
            if (busy)
                return;
            try
            {
                action();
            }
            catch (Exception error)
            {
                summary.Text = error.Message;
                showProblem(error.Message);
            }
        }

        // Adds the typed address as a new unverified server. The address is checked alone with a
        // throwaway one-node NetworkSettings before config is touched. CaptureRows then keeps
        // pending grid edits that the later Render would otherwise drop.
        void add()
        {
            run(() =>
            {
                if (string.IsNullOrWhiteSpace(addressInput.Text))
                {
                    summary.Text = "먼저 왼쪽에 서버 IP를 입력하세요. 예: 203.0.113.1 (입력 후 Enter 또는 주소 추가)";
                    addressInput.Focus();
                    return;
                }
                var endpoint = Parse(addressInput.Text) with { Enabled = true };
                new NetworkSettings
                {
                    Nodes = [
                        new ServerNode(null, "확인 필요", [endpoint], null)]
                }.Validate();
                CaptureRows();
                // The duplicate test compares full host:port Keys, ignoring case, across every
                // address of every target. The same host on a different port is therefore
                // accepted.
                if (config.Targets.SelectMany(n => n.Addresses).Any(a =>
                        a.Key.Equals(endpoint.Key, StringComparison.OrdinalIgnoreCase)))
                {
                    summary.Text = $"이미 등록된 주소입니다: {endpoint.Key}";
                    return;
                }
                // The new node has no ServerId, so Render shows it as an unconfirmed address until
                // verification merges it.
                config.Nodes = config.Targets.Append(
                    new ServerNode(null, "확인 필요", [endpoint], null)).ToList();
                Render();
                addressInput.Clear();
                summary.Text = $"주소 추가 완료: {endpoint.Host} · 매장 서버 등록 시 대표 서버를 통해 확인합니다.";
            });
        }

        append.Click += (_, _) => add();
        addressInput.KeyDown += (_, e) =>
        {
            if (e.KeyCode != Keys.Enter)
                return;
            // Marks the Enter key as handled so the text box does not process it further, then
            // runs the same add as the button.
            e.SuppressKeyPress = true;
            add();
        };
        // Only the current row is removed. CaptureRows then rebuilds config from the rows that
        // remain, so removing a server's only row drops the whole server.
        remove.Click += (_, _) => run(() =>
        {
            if (grid.CurrentRow is null)
                return;
            grid.Rows.Remove(grid.CurrentRow);
            CaptureRows();
            Render();
        });
        // Makes the selected host the server's preferred address. The server must have a
        // successful endpoint check for that host in the last minute, with a matching server id
        // and certificate hash; otherwise run reports the IOException. Single throws unless
        // exactly one node has the row's Key.
        makeFirst.Click += (_, _) => run(() =>
        {
            if (grid.CurrentRow is null)
                return;
            CaptureRows();
            var row = grid.CurrentRow;
            var original = (ServerNode)row.Tag!;
            var host = Parse((row.Cells["address"].Value?.ToString() ?? "")).Host;
            var node = config.Nodes.Single(n => n.Key == original.Key);
            var recommendation = ServerNetworkInventory.Recommend(node);
            var verified = node.EndpointChecks?.FirstOrDefault(c =>
                c.Host == host && c.Success &&
                c.ServerIdentityId == node.ServerId && c.CertificateSha256 == node.CertificateSha256 &&
                DateTimeOffset.UtcNow - c.VerifiedAt < TimeSpan.FromMinutes(1));
            if (verified is null)
                throw new IOException("선택 IP의 연결·신원을 먼저 인증·NIC 조회로 확인하세요.");
            // The recommendation's own reason is shown when it names this host and is eligible;
            // any other choice is labelled as a manual override.
            var reason = recommendation.Address == host && recommendation.Eligible
                ? recommendation.Reason
                : $"수동 override · {recommendation.Reason}";
            if (MessageBox.Show(
                    this,
                    $"{host}를 우선 접속/등록 표시 주소로 사용할까요?\n{reason}\n중앙 매장 승인은 API 관측 IP 기준이며 별도로 확인합니다.",
                    "주소 선택 확인", MessageBoxButtons.YesNo) != DialogResult.Yes)
                return;
            // The chosen host gets priority 0 and every other address of that node gets at least
            // 100. For example, priorities 0 and 50 with the second host chosen become 100 and 0.
            config.Nodes = config.Nodes.Select(n => n.Key != node.Key ? n : n with
            {
                PreferredRegistrationAddress = host,
                Addresses = n.Addresses.Select(a => a with
                {
                    Priority = a.Host == host ? 0 : Math.Max(100, a.Priority)
                }).ToList()
            }).ToList();
            dirty?.Invoke(true);
            Render();
            summary.Text = $"우선 주소 선택 · 아직 미저장 · 중앙 등록 승인과 별도";
        });

        // Collects candidate addresses from this PC's adapters, the ARP table and the roster, then
        // lets the user pick which to add. Link-local 169.254.x.x addresses are dropped.
        arp.Click += async (_, _) =>
        {
            setBusy(true);
            try
            {
                CaptureRows();
                var local = ServerTopology.LocalAddresses();
                var discovered = await ArpDiscovery.ReadAsync(CancellationToken.None);
                // DistinctBy keeps the first entry per address, so this PC's own adapter entries
                // win over ARP and roster entries for the same IP.
                var candidates = local
                    .Where(n => !n.Address.StartsWith("169.254.", StringComparison.Ordinal))
                    .Select(n => new ArpPeer(n.Address, n.Mac, n.Address, $"현재 PC · {n.Adapter} /{n.PrefixLength}"))
                    .Concat(discovered)
                    .Concat(config.Targets.SelectMany(n => n.Addresses).Select(a =>
                        new ArpPeer(a.Host, "-", "-", "기존 등록 주소")))
                    .Where(p => !p.Address.StartsWith("169.254.", StringComparison.Ordinal))
                    .DistinctBy(p => p.Address, StringComparer.OrdinalIgnoreCase)
                    .ToList();
                using var picker = new ArpPicker(candidates);
                if (picker.ShowDialog(this) != DialogResult.OK)
                    return;
                var nodes = config.Targets.ToList();
                // Each picked peer whose host is not already in the roster becomes a new enabled
                // node on port 47831 with priority 100. This PC's matching adapter entries are
                // attached when the peer is one of its own addresses.
                foreach (var peer in picker.SelectedPeers)
                    if (!nodes.SelectMany(n => n.Addresses).Any(a =>
                            a.Host.Equals(peer.Address, StringComparison.OrdinalIgnoreCase)))
                        nodes.Add(new ServerNode(null, "확인 필요",
                        [new ConnectionAddress(peer.Address, 47831, true, false, false, 100)],
                        local.Where(n => n.Address == peer.Address).ToList()));
                config.Nodes = nodes;
                Render();
                summary.Text = "주소 선택 완료 · 매장 서버 등록 시 대표 서버가 전체 서버를 확인합니다.";
            }
            catch (Exception error)
            {
                summary.Text = error.Message;
                showProblem.Invoke(error.Message);
            }
            finally
            {
                setBusy(false);
            }
        };

        verifyTimer.Tick += async (_, _) =>
        {
            // Stopping the timer first makes each tick a single verification, even if the
            // verification takes longer than the interval.
            verifyTimer.Stop();
            await verifyFromUiAsync();
        };
        identify.Click += async (_, _) => await verifyFromUiAsync();

        // Wraps verifyAsync for the UI. Each await may outlive the control, so the IsDisposed
        // checks keep a disposed control from being touched, and a cancel caused by closing ends
        // silently.
        async Task verifyFromUiAsync()
        {
            if (busy || IsDisposed)
                return;
            setBusy(true);
            try
            {
                await verifyAsync();
            }
            catch (OperationCanceledException) when (closing.IsCancellationRequested) { }
            catch (Exception error)
            {
                if (!IsDisposed)
                {
                    summary.Text = error.Message;
                    identify.Visible = true;
                    showProblem(error.Message);
                }
            }
            finally
            {
                if (!IsDisposed)
                    setBusy(false);
            }
        }

        // Verify every address in use, then merge the confirmed servers into the roster.
        async Task<bool> verifyAsync()
        {
            verifyTimer.Stop();
            CaptureRows();
            authorize?.Invoke(config);
            summary.Text = "연결 → 보안 키·서버 ID 확인 → 관리 인증 → 같은 서버 자동 묶기…";
            // The verify call is awaited with the closing token; the IsDisposed check below covers
            // disposal during the await.
            var results = await client().VerifySelectedAsync(config, closing.Token);
            if (IsDisposed || closing.IsCancellationRequested)
                return false;
            // Failures count only results whose node has at least one allowed address; a failed
            // result with no allowed address is shown as skipped, not as an error.
            var failures = results.Where(r => !r.Success && r.Node.Addresses.Any(a => a.Allowed)).ToList();
            // The merged nodes replace config, and Render redraws from them before each row's
            // state is filled in.
            config.Nodes = ServerTopology.MergeConfirmed(results);
            Render();
            foreach (DataGridViewRow row in grid.Rows)
            {
                // Each row is matched to a result through the address Key kept in the address
                // cell's Tag. The state shows success, failure, or skipped when no result has an
                // allowed address.
                var address = ((ConnectionAddress)row.Cells["address"].Tag!).Key;
                var result = results.FirstOrDefault(r => r.Node.Addresses.Any(a => a.Key == address));
                row.Cells["state"].Value = result?.Success == true ? "연결·인증 완료"
                    : result?.Node.Addresses.Any(a => a.Allowed) == true ? "확인 실패" : "미사용 · 확인 생략";
                row.Cells["state"].Style.ForeColor = result?.Success == true ? Color.SeaGreen
                    : result?.Node.Addresses.Any(a => a.Allowed) == true ? Color.Firebrick : ConsoleTheme.Muted;
                row.Cells["state"].ToolTipText = result?.Message ?? "보조 주소는 사용 선택 시 확인합니다.";
            }
            identify.Visible = true;
            // Set after the loop so it replaces the summary that Render just wrote.
            summary.Text = $"자동 확인 완료 · 성공 {results.Count(r => r.Success)}주소 / 오류 {failures.Count}주소 · 서버 목록 저장은 아래 버튼을 사용하세요.";
            if (failures.Count > 0)
                showProblem($"{string.Join("\n",
                    failures.Select(r => $"{string.Join(", ", r.Node.Addresses.Select(a => a.Host))} · {r.Message}"))}" +
                    "\n실패한 주소는 수정하거나 ‘사용’을 해제하세요. 다른 서버로 자동 대체하지 않습니다.");
            // Reports success only when there are no failures; the advanced save stops on false.
            return failures.Count == 0;
        }

        // Saves this PC's copy of the roster without registration, and only after a verification
        // with no failures.
        save.Click += async (_, _) =>
        {
            if (busy)
                return;
            setBusy(true);
            try
            {
                if (!await verifyAsync())
                    return;
                var selected = primary.SelectedItem as Choice;
                // OrderBy is stable, so only the selected node moves. For example, nodes A, B, C
                // with C selected become C, A, B.
                if (selected is not null)
                    config.Nodes = config.Nodes
                        .OrderBy(n => n.Key == selected.Key ? 0 : 1).ToList();
                config.LocalSettingsEnabled = true;
                config.Save(root);
                saved(config);
                Render();
                summary.Text += " · 이 PC 목록만 저장 완료 (다른 서버 공유 안 함)";
            }
            catch (OperationCanceledException) when (closing.IsCancellationRequested) { }
            catch (Exception error)
            {
                if (!IsDisposed)
                {
                    summary.Text = error.Message;
                    showProblem(error.Message);
                }
            }
            finally
            {
                if (!IsDisposed)
                    setBusy(false);
            }
        };

        // Besides the flag, this disables the toolbar, bottom bar, grid and accounts panel; the
        // summary and guide labels stay live to show progress.
        void setBusy(bool value)
        {
            busy = value;
            bar.Enabled = !value;
            bottom.Enabled = !value;
            grid.Enabled = !value;
            accounts.Enabled = !value;
        }

        // Registers the roster through one representative server. The linked source is cancelled
        // by disposal or after 90 seconds. Only cancellation caused by closing is swallowed, so a
        // timeout reaches the general catch and is reported as an error.
        trust.Click += async (_, _) =>
        {
            setBusy(true);
            using var cancel = CancellationTokenSource.CreateLinkedTokenSource(closing.Token);
            try
            {
                verifyTimer.Stop();
                CaptureRows();
                authorize?.Invoke(config);
                cancel.CancelAfter(TimeSpan.FromSeconds(90));
                // Only servers with at least one allowed address are registered; with none, the
                // InvalidOperationException is reported and nothing is sent.
                var candidates = config.Targets
                    .Where(n => n.Addresses.Any(a => a.Allowed))
                    .ToList();
                if (candidates.Count == 0)
                    throw new InvalidOperationException("등록할 서버의 접속 주소를 하나 이상 사용으로 선택하세요.");
                var selected = primary.SelectedItem as Choice;
                // OrderByDescending on a bool puts true first. The server picked in the combo,
                // matched by key or by any address, comes first, then servers that already have a
                // ServerId; ties keep roster order.
                var ordered = candidates
                    .OrderByDescending(n => n.Key == selected?.Key || n.Addresses.Any(a => a.Key == selected?.Address))
                    .ThenByDescending(n => n.ServerId is not null)
                    .ToList();
                ServerResult? source = null;
                ServerNode? representativeSource = null;
                var errors = new List<string>();
                // Servers are tried one at a time, and the loop stops at the first successful
                // verification; each failure message is kept for the error shown if none succeeds.
                foreach (var node in ordered)
                {
                    summary.Text = $"{node.Name} · 대표 서버 연결 확인 중…";
                    var result = await client().VerifyNodeAsync(node, cancel.Token);
                    if (result.Success)
                    {
                        source = result;
                        representativeSource = node;
                        break;
                    }
                    errors.Add($"{node.Name} · {result.Message}");
                }
                if (source?.Node is null || representativeSource is null)
                    throw new IOException($"대표 서버에 연결하지 못했습니다.\n{string.Join("\n", errors)}");
                var representative = source.Node;
                // The representative is swapped for its verified node from the result, and nodes
                // sharing its ServerId are moved to the front.
                candidates = candidates
                    .Select(n => n.Key == representativeSource.Key ? representative : n)
                    .OrderByDescending(n => n.ServerId == representative.ServerId)
                    .ToList();
                // The roster sent holds only the candidates, so servers with no allowed address
                // are left out of the registration.
                var roster = new NetworkSettings
                {
                    SchemaVersion = 2,
                    Nodes = candidates,
                    LocalSettingsEnabled = true
                };
                summary.Text = $"{representative.Name}에 연결 완료 · 대표 서버가 다른 서버를 확인·등록 중…";
                var outcome = await client().RegisterRosterViaPrimaryAsync(representative, roster, cancel.Token);
                var registered = outcome.Servers ?? [];
                // Without a returned network, the per-server failures are reported and the handler
                // returns without saving; config keeps the captured grid state.
                if (outcome.Network is null)
                {
                    summary.Text = $"대표 서버 연결 완료 · 서버 등록 {registered.Count(r => r.Success)}/{registered.Count}대";
                    showProblem(string.Join(Environment.NewLine,
                        registered.Where(r => !r.Success).Select(r => r.Message)) +
                        "\n\n손님 PC에서 서버별 인증을 반복할 필요는 없습니다. 실패 서버의 Agent/47831 상태를 복구한 뒤 ‘매장 서버 등록’을 한 번만 다시 누르세요.");
                    return;
                }
                // The returned network takes over the local SourceHash before it replaces config
                // and is saved.
                // On the server PC the primary has already saved this roster into the same root: its save is taken over.
                outcome.Network.SourceHash = NetworkSettings.Load(root) is var current && ServerSync.RosterHash(current) == ServerSync.RosterHash(outcome.Network) ? current.SourceHash : config.SourceHash;
                // The returned network becomes the roster, is written under root and passed to
                // saved before the grid is redrawn.
                config = outcome.Network;
                config.Save(root);
                saved(config);
                Render();
                summary.Text = $"LAN 서버 등록 {registered.Count(r => r.Success)}/{registered.Count}대 저장 완료 · 중앙 매장 승인은 별도 확인";
            }
            catch (OperationCanceledException) when (closing.IsCancellationRequested) { }
            catch (Exception error)
            {
                if (!IsDisposed)
                {
                    // On failure the grid is redrawn from config, which by then holds at least the
                    // captured grid state, before the message is shown.
                    Render();
                    summary.Text = error.Message;
                    showProblem(error.Message);
                }
            }
            finally
            {
                if (!IsDisposed)
                    setBusy(false);
            }
        };

        // Wrapping is set again after ControlsStyle and on each text column so multi-line cells,
        // such as the server name and shape, wrap. Render then draws the initial roster.
        ConsoleTheme.ControlsStyle(this);
        grid.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells;
        grid.DefaultCellStyle.WrapMode = DataGridViewTriState.True;
        foreach (DataGridViewColumn column in grid.Columns)
            if (column is DataGridViewTextBoxColumn)
                column.DefaultCellStyle.WrapMode = DataGridViewTriState.True;
        ConsoleTheme.ButtonStyle(save, "save", true);
        Render();
    }

    /// <summary>
    /// Stops the timer and cancels closing, so any pending verification or registration ends with a
    /// cancellation that the handlers ignore.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            verifyTimer.Stop();
            verifyTimer.Dispose();
            closing.Cancel();
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// Splits on ':' into host and optional port. "host" uses port 47831, and "host:9000" uses
    /// 9000. Three or more parts, for example an IPv6 address, are rejected. A non-numeric port
    /// makes int.Parse throw.
    /// </summary>
    private static ConnectionAddress Parse(string text)
    {
        var parts = text.Trim().Split(':');
        if (parts.Length is < 1 or > 2 || string.IsNullOrWhiteSpace(parts[0]))
            throw new InvalidOperationException("IP/이름:포트 형식으로 입력하세요.");
        return new ConnectionAddress(
            parts[0], parts.Length == 2 ? int.Parse(parts[1]) : 47831, true, false, false, 100);
    }

    /// <summary>
    /// Rebuilds config from the grid. Rows are grouped by their node's Key in grid order, and the
    /// first row of each group supplies the node. An edit that cannot be committed throws before
    /// anything changes, and config is replaced only after the new roster passes Validate.
    /// </summary>
    private void CaptureRows()
    {
        dirty?.Invoke(true);
        if (grid.IsCurrentCellInEditMode && !grid.EndEdit())
            throw new InvalidOperationException("편집 값을 확인하세요.");
        var servers = new List<ServerNode>();
        foreach (var group in grid.Rows.Cast<DataGridViewRow>().GroupBy(r => ((ServerNode)r.Tag!).Key))
        {
            var node = (ServerNode)group.First().Tag!;
            var addresses = group.Select(r =>
            {
                var text = Convert.ToString(r.Cells["address"].Value) ?? "";
                var endpoint = Parse(text);
                if (!text.Contains(':') && r.Cells["address"].Tag is ConnectionAddress original)
                    endpoint = endpoint with { Port = original.Port };
                return endpoint with
                {
                    Enabled = Convert.ToBoolean(r.Cells["use"].Value),
                    External = Convert.ToBoolean(r.Cells["external"].Value),
                    AllowExternal = Convert.ToBoolean(r.Cells["allow"].Value),
                    Priority = int.Parse(Convert.ToString(r.Cells["priority"].Value) ?? "100")
                };
            }).ToList();
            servers.Add(node with { Addresses = addresses });
        }

        // The new roster copies ListenPort, LocalSettingsEnabled and SourceHash from the current
        // config and sets SchemaVersion to 2.
        var nextConfig = new NetworkSettings
        {
            SchemaVersion = 2,
            Nodes = servers,
            ListenPort = config.ListenPort,
            LocalSettingsEnabled = config.LocalSettingsEnabled,
            SourceHash = config.SourceHash
        };
        nextConfig.Validate();
        config = nextConfig;
    }

    /// <summary>
    /// Redraws the grid and the primary combo from config.Targets. The previous combo choice is
    /// read before the items are cleared so it can be selected again. The loading flag stays set
    /// throughout so cell events are not treated as edits.
    /// </summary>
    private void Render()
    {
        loading = true;
        var chosen = primary.SelectedItem as Choice;
        try
        {
            grid.Rows.Clear();
            primary.Items.Clear();
            var nodes = config.Targets;
            var serverNumber = 0;
            foreach (var node in nodes)
            {
                serverNumber++;
                // Nodes without a ServerId are listed as unconfirmed addresses. The combo item
                // stores the node Key and its first address Key, which is used to find the server
                // again after a merge.
                var displayName = node.ServerId is null ? "미확인 주소" : node.Name;
                primary.Items.Add(new Choice(node.Key, $"{displayName} · {node.Addresses[0].Host}", node.Addresses[0].Key));
                var number = 0;
                foreach (var address in node.Addresses)
                {
                    var report = node.ReportedAddresses?.FirstOrDefault(n => n.Address == address.Host);
                    var nic = node.NetworkInventory?.Interfaces
                        .FirstOrDefault(n => n.Addresses.Any(a => a.Address == address.Host));
                    var recommendation = ServerNetworkInventory.Recommend(node);
                    var check = node.EndpointChecks?.FirstOrDefault(c => c.Host == address.Host);
                    var adapter = nic is not null
                        ? $"{nic.Name}\ngateway {(nic.Gateways.Count == 0 ? "없음" : string.Join(",", nic.Gateways))}{(nic.Addresses.Count > 1 ? " · alias" : "")}"
                        : report is not null
                        ? $"{report.Adapter} /{report.PrefixLength}"
                        : "서버 NIC 정보 미조회";
                    // The first row of a node shows the name and network shape; later rows are
                    // marked as extra IPs of the same server. The identity text requires a
                    // successful check less than a minute old; otherwise it says the address is
                    // reported or registered but unconnected.
                    var index = grid.Rows.Add(
                        number == 0 ? $"{displayName}\n{ServerNetworkInventory.Shape(node)}" : "↳ 같은 서버 추가 IP",
                        address.Key, adapter,
                        address.Enabled, address.External, address.AllowExternal, address.Priority,
                        node.ServerId is null
                            ? "미인증 후보"
                            : check?.Success == true && DateTimeOffset.UtcNow - check.VerifiedAt < TimeSpan.FromMinutes(1)
                                ? "endpoint 신원 확인"
                                : "서버 보고/등록 주소 · 연결 미확인",
                        $"{(node.PreferredRegistrationAddress == address.Host ? "선택됨 · " : "")}" +
                        $"{(recommendation.Address == address.Host ? recommendation.Reason : recommendation.Address is null ? recommendation.Reason : "연결 보조 · 등록 추천과 별도")}" +
                        $"{(number == 0 ? $"\n중앙: {node.NetworkInventory?.Central?.State ?? "매장 승인 미확인"}" : "")}");
                    grid.Rows[index].Tag = node;
                    grid.Rows[index].Cells["server"].ToolTipText =
                        node.ServerId ?? "매장 서버 등록을 누르면 대표 서버가 확인합니다.";
                    grid.Rows[index].Cells["registration"].ToolTipText =
                        $"중앙: {node.NetworkInventory?.Central?.State ?? "미확인"} · 매장 {node.NetworkInventory?.Central?.OrganizationId ?? "미확인"}" +
                        $" · API 관측 IP {node.NetworkInventory?.Central?.ObservedRemoteIp ?? "API 응답 계약 미지원"}\n{recommendation.Reason}";
                    // The address cell is first filled with the full Key and then replaced with
                    // the bare host, and its Tag keeps the full address so CaptureRows can restore
                    // the port.
                    grid.Rows[index].Cells["address"].Value = address.Host;
                    grid.Rows[index].Cells["address"].Tag = address;
                    number++;
                }
            }

            // The previous choice is selected again if a node has its key or its address.
            // Otherwise the first verified node is chosen, then the first item, and -1 when the
            // list is empty.
            var selected = nodes.FindIndex(n => n.ServerId is not null);
            primary.SelectedIndex = primary.Items.Cast<Choice>()
                .Select((x, i) => (x, i))
                .Where(x => x.x.Key == chosen?.Key ||
                    nodes[x.i].Addresses.Any(a => a.Key == chosen?.Address))
                .Select(x => x.i)
                .DefaultIfEmpty(selected >= 0 ? selected : primary.Items.Count > 0 ? 0 : -1)
                .First();
            // Counts verified servers, unverified ones and total addresses; verification and
            // registration overwrite this text afterwards.
            summary.Text = $"확인된 서버 {nodes.Count(n => n.ServerId is not null)}대 · " +
                $"접속 주소 {nodes.Sum(n => n.Addresses.Count)}개 · " +
                $"미확인 {nodes.Count(n => n.ServerId is null)}개 (낮은 우선순위 숫자 → 같은 서브넷 우선)";
        }
        finally
        {
            loading = false;
        }
    }

    /// <summary>
    /// ToString returns Label so the ComboBox shows it; Key and Address restore the selection and
    /// order the registration candidates.
    /// </summary>
    private sealed record Choice(string Key, string Label, string Address)
    {
        public override string ToString() => Label;
    }
}
