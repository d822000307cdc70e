/*
 * A modal dialog for choosing nested grouping levels, outer to inner, from the report's columns,
 * applied to data that is already loaded. The selected list box holds the current levels. After
 * each change the available list is rebuilt, so a column shown in the selected list is not offered
 * again. _useOriginal records whether the levels are still the report's own, and SelectedLevels
 * uses it to return null in that case. Every edit path ends in UpdateActions, which keeps the
 * buttons and the summary line in step with both lists.
 */
using ALVELIO.Informes.Lanzador.Controls;
using ALVELIO.Informes.Lanzador.Models;
using ALVELIO.Informes.Lanzador.Services;

namespace ALVELIO.Informes.Lanzador;

internal sealed class ReportGroupingForm : Form
{
    private readonly ReportDefinition _report;
    private readonly ListBox _available = CreateList("Columnas disponibles");
    private readonly ListBox _selected = CreateList("Niveles de agrupación, de fuera hacia dentro");
    private readonly Label _summary;
    private readonly Button _add;
    private readonly Button _remove;
    private readonly Button _up;
    private readonly Button _down;
    /// <summary>
    /// True only while the levels come straight from ReportGrouping.OriginalLevels; any add, remove
    /// or move sets it to false.
    /// </summary>
    private bool _useOriginal;
    /// <summary>
    /// Null means the original grouping was kept, which is distinct from an explicit list, even an
    /// identical one.
    /// </summary>
    internal List<List<string>>? SelectedLevels => _useOriginal ? null : Levels;
    /// <summary>
    /// Each level's fields are copied with ToList, so changing the returned lists does not alter
    /// the items in the list box.
    /// </summary>
    private List<List<string>> Levels => _selected.Items.Cast<Level>().Select(item => item.Fields.ToList()).ToList();
    /// <summary>
    /// When levels is null, the dialog starts from the report's original levels and marks them as
    /// original.
    /// </summary>
    internal ReportGroupingForm(ReportDefinition report, List<List<string>>? levels)
    {
        _report = report;
        Text = "Agrupar informe";
        StartPosition = FormStartPosition.CenterParent;
        MinimumSize = new Size(680, 490);
        Size = new Size(780, 540);
        ShowInTaskbar = false;
        MinimizeBox = MaximizeBox = false;
        Icon = Branding.CreateIcon();
        Font = new Font("Segoe UI", 10F);
        BackColor = StudioTheme.Canvas;
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5, Padding = new(22), Margin = Padding.Empty };
        layout.RowStyles.Add(new(SizeType.Absolute, 34));
        layout.RowStyles.Add(new(SizeType.Absolute, 52));
        layout.RowStyles.Add(new(SizeType.Percent, 100));
        layout.RowStyles.Add(new(SizeType.Absolute, 45));
        layout.RowStyles.Add(new(SizeType.Absolute, 48));
        layout.Controls.Add(new Label { Text = "Agrupar por", AutoSize = true, Font = new("Segoe UI Semibold", 17F), ForeColor = StudioTheme.Text }, 0, 0);
        layout.Controls.Add(new Label { Text = "Añade columnas y ordena los niveles. Se reorganizan los datos ya cargados, sin consultar SQL.\nSolo están disponibles las columnas del informe; no se recupera detalle que SQL ya haya sumado.", Dock = DockStyle.Fill, ForeColor = StudioTheme.Muted, Font = new("Segoe UI", 9F) }, 0, 1);
        var lists = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 2, Margin = Padding.Empty };
        lists.ColumnStyles.Add(new(SizeType.Percent, 50));
        lists.ColumnStyles.Add(new(SizeType.Absolute, 105));
        lists.ColumnStyles.Add(new(SizeType.Percent, 50));
        lists.ColumnStyles.Add(new(SizeType.Absolute, 76));
        lists.RowStyles.Add(new(SizeType.Absolute, 28));
        lists.RowStyles.Add(new(SizeType.Percent, 100));
        lists.Controls.Add(new Label { Text = "Columnas disponibles", Dock = DockStyle.Fill, ForeColor = StudioTheme.Muted }, 0, 0);
        lists.Controls.Add(new Label { Text = "Niveles (máximo 5)", Dock = DockStyle.Fill, ForeColor = StudioTheme.Muted }, 2, 0);
        lists.Controls.Add(_available, 0, 1);
        lists.Controls.Add(_selected, 2, 1);
        var center = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new(4, 8, 0, 0) };
        _add = Button("Añadir →", () => AddSelected(), 91);
        _remove = Button("← Quitar", () => RemoveSelected(), 91);
        center.Controls.AddRange([_add, _remove]);
        lists.Controls.Add(center, 1, 1);
        var order = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new(4, 8, 0, 0) };
        _up = Button("↑ Subir", () => MoveSelected(-1), 66);
        _down = Button("↓ Bajar", () => MoveSelected(1), 66);
        order.Controls.AddRange([_up, _down]);
        lists.Controls.Add(order, 3, 1);
        layout.Controls.Add(lists, 0, 2);
        _summary = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true, ForeColor = StudioTheme.Accent, Font = new("Segoe UI", 9F) };
        layout.Controls.Add(_summary, 0, 3);
        var buttons = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = Padding.Empty };
        buttons.ColumnStyles.Add(new(SizeType.Percent, 100));
        buttons.ColumnStyles.Add(new(SizeType.AutoSize));
        var presetButtons = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Margin = Padding.Empty };
        presetButtons.Controls.Add(Button("Sin agrupar", () => SetLevels([], false), 102));
        // Unlike "Sin agrupar", which sets an empty list with original false, this preset sets
        // original to true, so SelectedLevels returns null rather than a list.
        presetButtons.Controls.Add(Button("Restablecer original", () => SetLevels(ReportGrouping.OriginalLevels(_report), true), 154));
        var actions = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
        var cancel = Button("Cancelar", () => { DialogResult = DialogResult.Cancel; Close(); }, 90);
        // Setting the button's own DialogResult, together with CancelButton, makes Escape and the
        // click both close the dialog with Cancel.
        cancel.DialogResult = DialogResult.Cancel;
        var apply = Button("Aplicar", () => { DialogResult = DialogResult.OK; Close(); }, 90);
        ((StudioButton)apply).Primary = true; apply.BackColor = StudioTheme.Primary; apply.ForeColor = StudioTheme.PrimaryText;
        actions.Controls.AddRange([cancel, apply]);
        buttons.Controls.Add(presetButtons, 0, 0); buttons.Controls.Add(actions, 1, 0);
        layout.Controls.Add(buttons, 0, 4);
        Controls.Add(layout);
        AcceptButton = apply; CancelButton = cancel;
        _available.SelectedIndexChanged += (_, _) => UpdateActions();
        _selected.SelectedIndexChanged += (_, _) => UpdateActions();
        _available.DoubleClick += (_, _) => AddSelected();
        _selected.DoubleClick += (_, _) => RemoveSelected();
        // SetLevels must run after every button and _summary exist, because it ends in
        // UpdateActions, which reads all of them.
        SetLevels(levels ?? ReportGrouping.OriginalLevels(report), levels is null);
        StudioTheme.Track(this);
    }
    private void SetLevels(List<List<string>> levels, bool original)
    {
        _selected.Items.Clear();
        // Fields are copied so the dialog never shares list instances with the caller's levels
        // argument.
        foreach (var fields in levels) _selected.Items.Add(new Level(fields.ToList(), ReportGrouping.LevelTitle(_report, fields)));
        _useOriginal = original;
        RefreshAvailable();
    }
    private void RefreshAvailable()
    {
        // Items in the available list always hold exactly one field, so Fields[0] identifies the
        // column to keep highlighted after the rebuild.
        var previous = (_available.SelectedItem as Level)?.Fields[0];
        // The comparison ignores case, so a level field "campo" also hides a column named "Campo".
        var used = Levels.SelectMany(fields => fields).ToHashSet(StringComparer.OrdinalIgnoreCase);
        _available.Items.Clear();
        // Columns whose Campo starts with "__ALVELIO_" are never offered as grouping options.
        foreach (var column in _report.Columnas.Where(column => !used.Contains(column.Campo) && !column.Campo.StartsWith("__ALVELIO_", StringComparison.OrdinalIgnoreCase))) _available.Items.Add(new Level([column.Campo], column.Titulo));
        // If the previously highlighted column was just added, FindIndex returns -1 and Math.Max
        // falls back to the first item. For example, with A, B and C listed and B selected, adding
        // B leaves A and C, and A becomes selected.
        if (_available.Items.Count > 0) _available.SelectedIndex = Math.Max(0, _available.Items.Cast<Level>().ToList().FindIndex(item => item.Fields[0] == previous));
        UpdateActions();
    }
    private void AddSelected()
    {
        // Double-click also calls this method, so the limit is enforced here as well as by
        // disabling _add. A level added this way holds one field, while original levels may hold
        // several.
        if (_available.SelectedItem is not Level item || _selected.Items.Count >= ReportGrouping.MaximumLevels) return;
        _selected.Items.Add(item);
        _selected.SelectedIndex = _selected.Items.Count - 1;
        // Any manual edit drops the original flag, even if the result happens to match the
        // original levels.
        _useOriginal = false;
        RefreshAvailable();
    }
    private void RemoveSelected()
    {
        if (_selected.SelectedIndex < 0) return;
        var index = _selected.SelectedIndex;
        _selected.Items.RemoveAt(index);
        // The selection stays at the same position, or moves to the new last item. For example,
        // removing index 2 of 3 items selects min(2, 1) = 1.
        if (_selected.Items.Count > 0) _selected.SelectedIndex = Math.Min(index, _selected.Items.Count - 1);
        _useOriginal = false;
        RefreshAvailable();
    }
    private void MoveSelected(int direction)
    {
        var index = _selected.SelectedIndex;
        // direction is -1 or 1; a move that would go past either end of the list is ignored.
        if (index < 0 || index + direction < 0 || index + direction >= _selected.Items.Count) return;
        var item = _selected.Items[index];
        _selected.Items.RemoveAt(index);
        _selected.Items.Insert(index + direction, item);
        _selected.SelectedIndex = index + direction;
        _useOriginal = false;
        // Only UpdateActions is needed here, because reordering does not change which columns are
        // used.
        UpdateActions();
    }
    private void UpdateActions()
    {
        // Add stays disabled once the level limit is reached. Down is disabled on the last item
        // and Up on the first.
        _add.Enabled = _available.SelectedIndex >= 0 && _selected.Items.Count < ReportGrouping.MaximumLevels; _remove.Enabled = _selected.SelectedIndex >= 0;
        _up.Enabled = _selected.SelectedIndex > 0; _down.Enabled = _selected.SelectedIndex >= 0 && _selected.SelectedIndex < _selected.Items.Count - 1;
        // The summary joins the level titles in order, for example "Cliente → Mes".
        _summary.Text = _selected.Items.Count == 0 ? "Sin agrupar · se conservan los totales del informe" : string.Join(" → ", _selected.Items.Cast<Level>().Select(item => item.Title));
    }
    private static ListBox CreateList(string name) => new() { Dock = DockStyle.Fill, AccessibleName = name, IntegralHeight = false, HorizontalScrollbar = true, BorderStyle = BorderStyle.FixedSingle, BackColor = StudioTheme.Input, ForeColor = StudioTheme.Text, Font = new("Segoe UI", 10F), Margin = Padding.Empty };
    /// <summary>
    /// The helper is named Button and returns a StudioButton typed as Button, which is what the
    /// cast to StudioButton on the apply button relies on.
    /// </summary>
    private static Button Button(string text, Action click, int width) { var button = new StudioButton { Text = text, Width = width, Height = 36, Margin = new Padding(0, 3, 6, 3) }; button.Click += (_, _) => click(); return button; }
    /// <summary>
    /// ListBox displays each item through ToString, so the list shows Title while Fields carries
    /// the column names used for grouping.
    /// </summary>
    private sealed record Level(List<string> Fields, string Title) { public override string ToString() => Title; }
}
