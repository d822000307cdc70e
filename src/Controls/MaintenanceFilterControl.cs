namespace ALVELIO.Informes.Lanzador.Controls;

/// <summary>
/// Filter over a maintenance table (customers, articles, ...): one option, or several when
/// multiple, from the options loaded for it. The hidden check list holds the options and the
/// choice; the drop-down list opened from the summary button is filled from it each time it
/// opens, so a long table scrolls instead of growing a menu past the screen.
/// </summary>
internal sealed class MaintenanceFilterControl : Control
{
    private readonly bool _multiple;
    private readonly CheckedListBox _choices = new() { Visible = false, TabStop = false };
    private readonly StudioButton _summary = new() { Dock = DockStyle.Fill, Margin = Padding.Empty, TextAlign = ContentAlignment.MiddleLeft, TrailingGlyph = StudioGlyph.Down, Text = "Todos", AccessibleRole = AccessibleRole.ComboBox };
    private readonly CheckedListBox _list = new() { BorderStyle = BorderStyle.None, CheckOnClick = true, IntegralHeight = false };
    private readonly ToolStripControlHost _listHost;
    private readonly ToolStripDropDown _dropDown = new() { Padding = Padding.Empty };
    private bool _mirroring;
    private bool _loadFailed;

    internal bool IsLoading { get; private set; }

    /// <summary>
    /// The text bound to the filter's parameter: empty when nothing is chosen, the value of the
    /// one chosen, or every chosen value framed with '|' on both sides ("|A|B|"), as
    /// ReportStockService.EncodeKeys frames keys.
    /// </summary>
    internal string SerializedValue
    {
        get
        {
            var values = _choices.CheckedItems.Cast<MaintenanceOption>().Select(option => option.Value).ToList();
            return values.Count switch
            {
                0 => string.Empty,
                1 => values[0],
                _ => "|" + string.Join("|", values) + "|"
            };
        }
    }

    internal MaintenanceFilterControl(bool multiple)
    {
        _multiple = multiple;
        // Focus goes to the summary button inside, never to this container.
        SetStyle(ControlStyles.Selectable, false);
        TabStop = false;
        BackColor = StudioTheme.Input;
        _summary.Click += (_, _) => OpenDropDown();
        _choices.ItemCheck += (_, e) =>
        {
            // A single-choice filter keeps at most one option checked.
            if (!_multiple && e.NewValue == CheckState.Checked)
                foreach (var index in _choices.CheckedIndices.Cast<int>().Where(index => index != e.Index).ToList())
                    _choices.SetItemChecked(index, false);
            // ItemCheck comes before the change, so the caption is worked out from the new state.
            UpdateCaption(index => index == e.Index ? e.NewValue == CheckState.Checked : _choices.GetItemChecked(index));
        };
        _list.ItemCheck += (_, e) =>
        {
            if (_mirroring) return;
            _choices.SetItemChecked(e.Index, e.NewValue == CheckState.Checked);
            // With one choice the pick is complete; with several the list stays open.
            if (!_multiple) _dropDown.Close();
        };
        _list.KeyDown += (_, e) =>
        {
            if (e.KeyCode is not (Keys.Enter or Keys.Escape)) return;
            e.Handled = e.SuppressKeyPress = true;
            _dropDown.Close();
            _summary.Focus();
        };
        _listHost = new ToolStripControlHost(_list) { AutoSize = false, Margin = Padding.Empty, Padding = Padding.Empty };
        _dropDown.Items.Add(_listHost);
        Controls.Add(_summary);
        Controls.Add(_choices);
    }

    /// <summary>
    /// Replaces the options. Chosen values that are still offered stay chosen.
    /// </summary>
    internal void SetOptions(IReadOnlyList<MaintenanceOption> options)
    {
        var chosen = new HashSet<string>(_choices.CheckedItems.Cast<MaintenanceOption>().Select(option => option.Value), StringComparer.Ordinal);
        IsLoading = false;
        _loadFailed = false;
        _dropDown.Close();
        _choices.Items.Clear();
        foreach (var option in options)
        {
            var index = _choices.Items.Add(option);
            if (chosen.Contains(option.Value)) _choices.SetItemChecked(index, true);
        }
        UpdateCaption();
    }

    internal void SetLoading()
    {
        IsLoading = true;
        _loadFailed = false;
        _dropDown.Close();
        UpdateCaption();
    }

    /// <summary>
    /// The options held before stay, with whatever was chosen among them.
    /// </summary>
    internal void SetLoadFailed()
    {
        IsLoading = false;
        _loadFailed = true;
        UpdateCaption();
    }

    internal void ClearSelection()
    {
        foreach (var index in _choices.CheckedIndices.Cast<int>().ToList()) _choices.SetItemChecked(index, false);
        UpdateCaption();
    }

    private void UpdateCaption() => UpdateCaption(_choices.GetItemChecked);

    private void UpdateCaption(Func<int, bool> isChecked)
    {
        var chosen = Enumerable.Range(0, _choices.Items.Count).Where(isChecked).Select(index => ((MaintenanceOption)_choices.Items[index]).Text).ToList();
        _summary.Text = IsLoading ? "Cargando opciones…"
            : chosen.Count > 0 ? string.Join(", ", chosen)
            : _loadFailed ? "No se han podido cargar"
            : "Todos";
        _summary.AccessibleDescription = _summary.Text;
    }

    private void OpenDropDown()
    {
        // Nothing to choose from until the options have loaded.
        if (IsLoading || _choices.Items.Count == 0) return;
        _mirroring = true;
        _list.BeginUpdate();
        try
        {
            _list.Items.Clear();
            for (var index = 0; index < _choices.Items.Count; index++) _list.Items.Add(_choices.Items[index], _choices.GetItemChecked(index));
        }
        finally
        {
            _list.EndUpdate();
            _mirroring = false;
        }
        _list.Font = Font;
        _list.BackColor = StudioTheme.Input;
        _list.ForeColor = StudioTheme.Text;
        _dropDown.BackColor = StudioTheme.Input;
        // At most 12 rows show at once; longer lists scroll.
        _listHost.Size = new Size(Width, Math.Min(_list.Items.Count, 12) * _list.ItemHeight + DeviceDpiCompat.LogicalToDeviceUnits(this, 4));
        _dropDown.Show(this, new Point(0, Height + DeviceDpiCompat.LogicalToDeviceUnits(this, 2)));
        // Mono's host leaves the list where an earlier layout put it, partly outside the drop-down.
        _list.Bounds = _listHost.Bounds;
        _list.Focus();
    }

    protected override void Dispose(bool disposing)
    {
        // The drop-down disposes its host, and the host the list.
        if (disposing) _dropDown.Dispose();
        base.Dispose(disposing);
    }
}
