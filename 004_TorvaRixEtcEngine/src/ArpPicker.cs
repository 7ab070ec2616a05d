namespace TorvaRix.EtcEngine;

/// <summary>
/// Lists this PC's addresses and the ARP neighbours so the user can tick the servers to add.
/// Nothing is ticked in advance: every address is the user's choice.
/// </summary>
public sealed class ArpPicker : Form
{
    private readonly DataGridView grid = new()
    {
        Dock = DockStyle.Fill,
        AllowUserToAddRows = false,
        AllowUserToDeleteRows = false,
        AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
        SelectionMode = DataGridViewSelectionMode.FullRowSelect,
        RowHeadersVisible = false
    };

    public ArpPicker(List<ArpPeer> peers)
    {
        Text = "서버 주소 선택 · 현재 PC + ARP";
        Width = 760; Height = 460; MinimumSize = new Size(560, 360);
        StartPosition = FormStartPosition.CenterParent;
        Font = new Font("맑은 고딕", 9.5F);
        ConsoleTheme.GridStyle(grid);
        // Every row starts with this column false, so no address is ticked for the user.
        grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "pick", HeaderText = "추가", FillWeight = 40 });
        grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "address", HeaderText = "IP 주소", ReadOnly = true, FillWeight = 110 });
        grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "mac", HeaderText = "MAC", ReadOnly = true, FillWeight = 110 });
        grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "interface", HeaderText = "인터페이스", ReadOnly = true, FillWeight = 100 });
        grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "description", HeaderText = "설명", ReadOnly = true, FillWeight = 180 });
        foreach (var peer in peers)
        {
            var (address, mac, face, description) = peer;
            // The peer rides in the row's Tag, so SelectedPeers hands back the ArpPeer itself
            // rather than the cell text.
            grid.Rows[grid.Rows.Add(false, address, mac, face, description)].Tag = peer;
        }
        // A ticked checkbox stays a pending edit until the cell loses focus; committing on the
        // dirty change makes the tick count at once, so OK sees it.
        grid.CurrentCellDirtyStateChanged += (_, _) =>
        {
            if (grid.IsCurrentCellDirty) grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
        };
        var guide = new Label
        {
            Dock = DockStyle.Top, Height = 44, Padding = new Padding(10, 8, 10, 0),
            Text = peers.Count == 0 ? "찾은 주소가 없습니다. 서버 IP를 직접 입력하세요." : "매장 서버로 추가할 주소를 선택하세요. 손님 PC 주소는 선택하지 마세요."
        };
        // Right-to-left flow puts OK at the right edge and Cancel to its left.
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 52, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
        var ok = new Button { Text = "선택 주소 추가", AutoSize = true, DialogResult = DialogResult.OK };
        var cancel = new Button { Text = "취소", AutoSize = true, DialogResult = DialogResult.Cancel };
        buttons.Controls.AddRange([ok, cancel]);
        AcceptButton = ok; CancelButton = cancel;
        // The filled grid is added first so it docks last and takes the space the label and
        // buttons leave.
        Controls.Add(grid); Controls.Add(guide); Controls.Add(buttons);
        ConsoleTheme.DialogStyle(this);
        ConsoleTheme.ButtonStyle(ok, "server", true);
    }

    /// <summary>
    /// Convert.ToBoolean turns an unset cell value into false; ToList takes the choice at the
    /// moment of reading.
    /// </summary>
    public IEnumerable<ArpPeer> SelectedPeers => grid.Rows.Cast<DataGridViewRow>()
        .Where(row => Convert.ToBoolean(row.Cells["pick"].Value)).Select(row => (ArpPeer)row.Tag!).ToList();
}
