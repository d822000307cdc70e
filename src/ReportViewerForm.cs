/*
 * Hosts one report in a window: a tabbed tools panel (filters, column choices, grouping), a search
 * bar, an optional bar chart and a read-only grid, with a status footer. ExecuteReportAsync opens
 * a query session, fills the maintenance filters, runs the query and stores the raw table in
 * _currentData. Every later view change (header sort, grouping, column layout) works from that
 * stored table: SortedData sorts it, the static Agrupar helper groups it for _viewReport, and
 * BindData rebuilds the grid from the result. Column order and visibility live in _columnLayout
 * and are saved per report and database settings, as are the grouping levels. In the constructor,
 * the filters area must be built before the search area, because the search area docks the export
 * button that the filters area creates.
 */
using System.Data;
using System.Diagnostics;
using ALVELIO.Informes.Lanzador.Controls;
using ALVELIO.Informes.Lanzador.Models;
using ALVELIO.Informes.Lanzador.Services;
using Microsoft.Data.SqlClient;
using SortOrder = System.Windows.Forms.SortOrder;

namespace ALVELIO.Informes.Lanzador;

public sealed class ReportViewerForm : Form
{
    /// <summary>
    /// Height of the rounded host around each filter input; it is also reused as the row height for
    /// subtotal, total and stock rows.
    /// </summary>
    private const int FilterInputHeight = 34;
    /// <summary>
    /// Height of the inner filter controls; it is also the grid row template height and the minimum
    /// size of the collapse button.
    /// </summary>
    private const int FilterContentHeight = 32;

    private readonly ExcelExportService _excelService = new();
    private readonly MaintenanceOptionsCache _maintenanceCache = new();
    /// <summary>
    /// _report is the definition as loaded. _viewReport is that definition after
    /// ReportGrouping.Apply with the chosen levels, and it is what grouping and export receive.
    /// </summary>
    private readonly ReportDefinition _report;
    private ReportDefinition _viewReport;
    /// <summary>
    /// Null means the report's own grouping. A list replaces it, one inner list of fields per
    /// level, and it is saved through _groupingPreferences.
    /// </summary>
    private List<List<string>>? _groupingLevels;
    private readonly DatabaseSettings _databaseSettings;
    private readonly Func<bool> _authorize;
    private readonly IReportQuerySessionFactory _dataService;
    private readonly ReportLoadDiagnostics? _loadDiagnostics;
    private readonly DataGridView _grid;
    private readonly BarChartControl _chart;
    private readonly Label _statusLabel;
    /// <summary>
    /// Maps each filter's Parametro to its input control, ignoring case. GetFilterValues and
    /// ClearFilters read it to learn each control's kind.
    /// </summary>
    private readonly Dictionary<string, Control> _filterControls = new(StringComparer.OrdinalIgnoreCase);
    private readonly Font _groupFont = new("Segoe UI Semibold", 9.5f, FontStyle.Bold);
    private readonly Font _totalFont = new("Segoe UI Semibold", 9f, FontStyle.Bold);
    /// <summary>
    /// The list keeps matches in the order Previous/Next step through them. The set holds the same
    /// cells so the formatting handler can test a cell without scanning the list.
    /// </summary>
    private readonly List<SearchCell> _searchMatches = [];
    private readonly HashSet<SearchCell> _searchMatchSet = [];
    private readonly ToolTip _groupingToolTip = new();
    private readonly ReportGroupingPreferencesService? _groupingPreferences;
    private readonly ReportColumnPreferencesService? _columnPreferences;
    private readonly Dictionary<string, StudioCheckBox> _columnChecks = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<StudioButton> _toolTabs = [];
    /// <summary>
    /// The user's column order and visibility, in display order. It is replaced through
    /// ApplyColumnLayout or CaptureColumnOrder, and Reconcile keeps it against the report's
    /// columns.
    /// </summary>
    private List<ReportColumnPreference> _columnLayout;
    /// <summary>
    /// Debounces column drags: each DisplayIndex change restarts the 300 ms timer, so one drag that
    /// moves several columns is captured and saved once.
    /// </summary>
    private readonly System.Windows.Forms.Timer _columnSaveTimer = new() { Interval = 300 };
    private readonly ContextMenuStrip _exportMenu = StudioTheme.Menu(false);
    private Button _executeButton = null!;
    private Button _cancelButton = null!;
    private Button _exportButton = null!;
    private Button _clearFiltersButton = null!;
    private Button _refreshFiltersButton = null!;
    private Button _groupingButton = null!;
    private Button _resetGroupingButton = null!;
    private Label _groupingSummary = null!;
    private TextBox _searchTextBox = null!;
    private Label _searchStatusLabel = null!;
    private Button _previousSearchButton = null!;
    private Button _nextSearchButton = null!;
    private System.Windows.Forms.Timer _searchTimer = null!;
    private Panel _filtersArea = null!;
    private FlowLayoutPanel _filtersPanel = null!;
    private FlowLayoutPanel _filterActions = null!;
    /// <summary>
    /// _adjustingFilterLayout blocks re-entry into UpdateFiltersAreaHeight while it changes row
    /// heights. _filterLayoutQueued stops QueueFiltersAreaLayout from posting a second pending
    /// layout.
    /// </summary>
    private bool _adjustingFilterLayout;
    private bool _filterLayoutQueued;
    private readonly TableLayoutPanel _rootLayout;
    private Panel _toolsArea = null!;
    private Panel _toolsContent = null!;
    private Control _columnsArea = null!;
    private Control _groupingArea = null!;
    private FlowLayoutPanel _columnChoices = null!;
    private Label _columnsSummary = null!;
    private Button _collapseToolsButton = null!;
    private Button _resetColumnsButton = null!;
    /// <summary>
    /// 0 is Filters, 1 is Columns and 2 is Grouping, in the order the tab buttons are created in
    /// CreateToolsArea.
    /// </summary>
    private int _selectedToolTab;
    private bool _toolsCollapsed;
    /// <summary>
    /// Accepts only 0 to 2, matching the three tab buttons. Selecting a tab always expands the
    /// panel, and SetToolsCollapsed then shows the matching area.
    /// </summary>
    internal void SelectToolTab(int index)
    {
        if (index is < 0 or > 2) throw new ArgumentOutOfRangeException(nameof(index));
        _selectedToolTab = index;
        SetToolsCollapsed(false);
    }
    /// <summary>
    /// Exactly one of the three content areas is visible, chosen by _selectedToolTab. AutoScroll
    /// stays on only for the shown area and only while expanded, so a hidden panel keeps no scroll
    /// bar. The collapse glyph and accessible texts are flipped, and a height recalculation is
    /// queued because the tools row changes size.
    /// </summary>
    internal void SetToolsCollapsed(bool collapsed)
    {
        _toolsCollapsed = collapsed;
        _toolsContent.Visible = !collapsed;
        _filtersArea.Visible = _selectedToolTab == 0;
        _columnsArea.Visible = _selectedToolTab == 1;
        _groupingArea.Visible = _selectedToolTab == 2;
        _columnChoices.AutoScroll = !collapsed && _selectedToolTab == 1;
        _filtersPanel.AutoScroll = !collapsed && _selectedToolTab == 0;
        ((StudioButton)_collapseToolsButton).Glyph = collapsed ? StudioGlyph.Down : StudioGlyph.Up;
        _collapseToolsButton.AccessibleName = collapsed ? "Mostrar panel de opciones" : "Plegar panel de opciones";
        _collapseToolsButton.AccessibleDescription = collapsed ? "Mostrar las opciones de la pestaña seleccionada" : "Plegar las opciones para ampliar los resultados";
        _groupingToolTip.SetToolTip(_collapseToolsButton, _collapseToolsButton.AccessibleName);
        _collapseToolsButton.Invalidate();
        UpdateToolTabAppearance();
        QueueFiltersAreaLayout();
    }
    /// <summary>
    /// Colours the selected tab as the primary button and every other tab as an input. It runs
    /// again when the theme changes, through the StudioTheme.Track callback.
    /// </summary>
    private void UpdateToolTabAppearance()
    {
        for (var index = 0; index < _toolTabs.Count; index++)
        {
            var tab = _toolTabs[index];
            tab.Primary = index == _selectedToolTab;
            tab.BackColor = tab.Primary ? StudioTheme.Primary : StudioTheme.Input;
            tab.ForeColor = tab.Primary ? StudioTheme.PrimaryText : StudioTheme.Text;
            tab.AccessibleDescription = tab.Primary ? "Pestaña seleccionada" : "Mostrar pestaña";
            tab.Invalidate();
        }
    }
    /// <summary>
    /// _applyingColumns is set while code moves or hides grid columns, so the DisplayIndex handler
    /// and CaptureColumnOrder ignore those changes. _updatingColumnChecks stops check boxes from
    /// calling back into SetColumnVisible while UpdateColumnChoices sets them. _columnsDirty marks
    /// a layout that is not saved yet.
    /// </summary>
    private bool _applyingColumns;
    private bool _updatingColumnChecks;
    private bool _columnsDirty;
    private bool _busy;
    private CancellationTokenSource? _cancellationSource;
    /// <summary>
    /// The ungrouped, unsorted result of the last successful query, or null before one. Sorting and
    /// grouping always start again from this table.
    /// </summary>
    private DataTable? _currentData;
    private string? _sortColumn;
    private SortOrder _sortOrder;
    /// <summary>
    /// -1 means no match is current, so the next move starts at the first or the last match.
    /// </summary>
    private int _currentSearchMatch = -1;

    /// <summary>
    /// The viewer MainForm opens: preferences and the load log live in the data directory, and the
    /// report runs once the window is shown.
    /// </summary>
    public ReportViewerForm(ReportDefinition report, DatabaseSettings databaseSettings, Func<bool> authorize, string dataDirectory)
        : this(report, databaseSettings, authorize, true, new ReportGroupingPreferencesService(dataDirectory), columnPreferences: new ReportColumnPreferencesService(dataDirectory)) =>
        _loadDiagnostics = new ReportLoadDiagnostics(dataDirectory);

    /// <summary>
    /// When authorize is null the check always fails, so EnsureAuthorized throws before any query
    /// runs. When no factory is given, ReportDataService is used. The saved column layout falls
    /// back to ReportColumnPreferencesService.Defaults when there is no preferences service or Load
    /// returns null, and the saved grouping levels are applied to the report at once.
    /// </summary>
    internal ReportViewerForm(ReportDefinition report, DatabaseSettings databaseSettings, Func<bool>? authorize, bool autoExecute, ReportGroupingPreferencesService? groupingPreferences = null, IReportQuerySessionFactory? queryFactory = null, ReportColumnPreferencesService? columnPreferences = null)
    {
        _report = report;
        _databaseSettings = databaseSettings;
        _authorize = authorize ?? (() => false);
        _dataService = queryFactory ?? new ReportDataService();
        _groupingPreferences = groupingPreferences;
        _columnPreferences = columnPreferences;
        _columnLayout = columnPreferences?.Load(report, databaseSettings) ?? ReportColumnPreferencesService.Defaults(report);
        _groupingLevels = groupingPreferences?.Load(report, databaseSettings);
        _viewReport = ReportGrouping.Apply(report, _groupingLevels);
        Text = "ALVELIO · " + report.Nombre;
        StartPosition = FormStartPosition.CenterScreen;
        MinimumSize = new Size(960, 640);
        Size = new Size(1240, 790);
        BackColor = StudioTheme.Canvas;
        Font = new Font("Segoe UI", 10f);
        Icon = Branding.CreateIcon();
        KeyPreview = true;

        // Five rows: header, tools panel, search bar, results and footer. The tools row (index 1)
        // starts at 144 and is resized later by UpdateFiltersAreaHeight; the results row takes the
        // remaining height.
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 5,
            Margin = Padding.Empty,
            Padding = Padding.Empty
        };
        _rootLayout = layout;
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 78f));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 144f));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 62f));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 38f));

        var header = CreateHeader();
        var filters = CreateFiltersArea();
        // Assigned after CreateFiltersArea has created the execute button, so Enter in a filter
        // input runs the query.
        AcceptButton = _executeButton;

        _grid = new DataGridView
        {
            Dock = DockStyle.Fill,
            BorderStyle = BorderStyle.None,
            BackgroundColor = StudioTheme.Surface,
            ReadOnly = true,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            AllowUserToOrderColumns = true,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            AutoGenerateColumns = false,
            SelectionMode = DataGridViewSelectionMode.CellSelect,
            MultiSelect = false,
            RowHeadersVisible = false,
            ShowCellToolTips = true,
            EnableHeadersVisualStyles = false,
            ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.EnableResizing,
            ColumnHeadersHeight = 42,
            RowTemplate = { Height = FilterContentHeight },
            GridColor = StudioTheme.Line,
            ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
            {
                BackColor = StudioTheme.GridHeader,
                ForeColor = StudioTheme.HeaderText,
                Font = new Font("Segoe UI Semibold", 9f, FontStyle.Bold),
                SelectionBackColor = StudioTheme.GridHeader,
                Alignment = DataGridViewContentAlignment.MiddleLeft,
                WrapMode = DataGridViewTriState.False
            },
            DefaultCellStyle = new DataGridViewCellStyle
            {
                BackColor = StudioTheme.Surface,
                ForeColor = StudioTheme.Text,
                SelectionBackColor = StudioTheme.Selection,
                SelectionForeColor = StudioTheme.Text,
                Padding = new Padding(4, 0, 4, 0)
            },
            AlternatingRowsDefaultCellStyle = new DataGridViewCellStyle { BackColor = StudioTheme.Alternate }
        };
        _grid.CellFormatting += FormatGridCell;
        _grid.RowPostPaint += PaintNestedGroupLabels;
        _grid.CellToolTipTextNeeded += ShowFullCellText;
        _grid.ColumnHeaderMouseClick += SortGridColumn;
        // Ignores changes made by ApplyColumnsToGrid and BindData while _applyingColumns is set;
        // only a drag by the user marks the layout dirty and restarts the save timer.
        _grid.ColumnDisplayIndexChanged += (_, _) => { if (_applyingColumns) return; _columnsDirty = true; _columnSaveTimer.Stop(); _columnSaveTimer.Start(); };
        // The timer stops itself, so each burst of drags produces one capture and save.
        _columnSaveTimer.Tick += (_, _) => { _columnSaveTimer.Stop(); CaptureColumnOrder(); SaveColumns(); };
        // The chart row is 260 pixels only when the presentation's display mode is "barras"
        // (ignoring case); otherwise the row has zero height and the grid fills the results area.
        var visualization = report.Presentacion.Visualizacion.Equals("barras", StringComparison.OrdinalIgnoreCase);
        _chart = new BarChartControl
        {
            Dock = DockStyle.Fill,
            Visible = visualization,
            Margin = new Padding(0, 0, 0, 6)
        };
        var resultsArea = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2,
            Margin = Padding.Empty,
            Padding = Padding.Empty,
            BackColor = StudioTheme.Surface
        };
        resultsArea.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        resultsArea.RowStyles.Add(new RowStyle(SizeType.Absolute, visualization ? 260 : 0));
        resultsArea.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        resultsArea.Controls.Add(_chart, 0, 0);
        resultsArea.Controls.Add(_grid, 0, 1);
        var searchArea = CreateSearchArea();

        var toolsArea = CreateToolsArea(filters);
        var footer = new Panel { Dock = DockStyle.Fill, BackColor = StudioTheme.Surface };
        _statusLabel = new Label
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(28, 0, 0, 0),
            TextAlign = ContentAlignment.MiddleLeft,
            ForeColor = StudioTheme.Muted,
            Text = "Preparando consulta..."
        };
        footer.Controls.Add(_statusLabel);

        layout.Controls.Add(header, 0, 0);
        layout.Controls.Add(toolsArea, 0, 1);
        layout.Controls.Add(searchArea, 0, 2);
        layout.Controls.Add(resultsArea, 0, 3);
        layout.Controls.Add(footer, 0, 4);
        Controls.Add(layout);
        // Resizing the window, and first showing it, can change how many filter inputs fit in a
        // row, so the tools row height is recalculated.
        Resize += (_, _) => QueueFiltersAreaLayout();
        Shown += (_, _) => QueueFiltersAreaLayout();
        UpdateFiltersAreaHeight();
        // When the theme changes, the tab colours are reapplied and the grid and chart are
        // repainted, since their colours are read from StudioTheme while painting.
        StudioTheme.Track(this, () => { UpdateToolTabAppearance(); _grid.Invalidate(); _chart.Invalidate(); });
        // Captures any drag order not yet saved by the 300 ms timer, so a reorder made just before
        // closing is still stored.
        FormClosing += (_, _) => { CaptureColumnOrder(); SaveColumns(); };
        // KeyPreview lets the form see Ctrl+F from any child control; the key press is suppressed
        // so the focused control does not also handle it.
        KeyDown += (_, eventArgs) =>
        {
            if (eventArgs.Control && eventArgs.KeyCode == Keys.F)
            {
                _searchTextBox.Focus();
                _searchTextBox.SelectAll();
                eventArgs.SuppressKeyPress = true;
            }
        };

        // With autoExecute the report runs as soon as the window is first shown, using the default
        // filter values.
        if (autoExecute) Shown += async (_, _) => await ExecuteReportAsync();
        // Cancels any running query and releases the timers, the menu, the tooltip and the two
        // fonts the form created for grouped rows.
        Disposed += (_, _) =>
        {
            _cancellationSource?.Cancel();
            _searchTimer.Dispose();
            _columnSaveTimer.Dispose();
            _exportMenu.Dispose();
            _groupingToolTip.Dispose();
            _groupFont.Dispose();
            _totalFont.Dispose();
        };
    }

    /// <summary>
    /// A title band with the report name on top and its description below, split 58/42 of the
    /// height. Both labels cut long text with an ellipsis.
    /// </summary>
    private Panel CreateHeader()
    {
        var header = new StudioHeaderPanel
        {
            Dock = DockStyle.Fill,
            BackColor = StudioTheme.Header
        };
        var headerLayout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2,
            Margin = Padding.Empty,
            Padding = new Padding(27, 7, 24, 7),
            BackColor = header.BackColor
        };
        headerLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        headerLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 58f));
        headerLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 42f));

        headerLayout.Controls.Add(new Label
        {
            Text = _report.Nombre,
            Dock = DockStyle.Fill,
            ForeColor = StudioTheme.HeaderText,
            Font = new Font("Segoe UI Semibold", 17f),
            Margin = Padding.Empty,
            TextAlign = ContentAlignment.MiddleLeft,
            AutoEllipsis = true
        }, 0, 0);
        headerLayout.Controls.Add(new Label
        {
            Text = _report.Descripcion,
            Dock = DockStyle.Fill,
            ForeColor = StudioTheme.HeaderMuted,
            Font = new Font("Segoe UI", 9.25f),
            Margin = Padding.Empty,
            TextAlign = ContentAlignment.TopLeft,
            AutoEllipsis = true
        }, 0, 1);

        header.Controls.Add(headerLayout);
        return header;
    }

    /// <summary>
    /// Builds one labelled input per filter definition in a wrapping flow panel, with the action
    /// buttons docked below it.
    /// </summary>
    private Panel CreateFiltersArea()
    {
        var area = _filtersArea = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = StudioTheme.Surface,
            Padding = new Padding(24, 12, 18, 10)
        };

        // With right-to-left flow the first control added sits on the right. The order shown is
        // therefore Refresh filters, Query, Clear and Cancel, from left to right.
        var actions = _filterActions = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = 40,
            AutoSize = false,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false,
            Padding = new Padding(0, 4, 0, 0),
            BackColor = StudioTheme.Surface
        };
        _executeButton = CreateActionButton("Consultar", true, 102);
        _executeButton.Click += async (_, _) => await ExecuteReportAsync();
        _cancelButton = CreateActionButton("Cancelar", false, 84);
        _cancelButton.Enabled = false;
        _cancelButton.Click += (_, _) => _cancellationSource?.Cancel();
        var clearButton = _clearFiltersButton = CreateActionButton("Limpiar", false, 76);
        clearButton.Click += (_, _) => ClearFilters();
        _exportButton = CreateActionButton("Exportar a Excel", false, 124);
        _exportButton.Enabled = false;
        // The two menu items call the same export, either for the visible columns in the user's
        // order or for all report columns.
        _exportMenu.Items.Add("Columnas visibles", null, (_, _) => ExportToExcel(false));
        _exportMenu.Items.Add("Todas las columnas", null, (_, _) => ExportToExcel(true));
        // Colours are set again each time the menu opens, so a theme change made while the form is
        // open shows in the menu.
        _exportMenu.Opening += (_, _) =>
        {
            _exportMenu.BackColor = StudioTheme.Surface;
            _exportMenu.ForeColor = StudioTheme.Text;
            foreach (ToolStripItem item in _exportMenu.Items) item.ForeColor = StudioTheme.Text;
        };
        _exportButton.Click += (_, _) => _exportMenu.Show(_exportButton, new Point(0, _exportButton.Height));
        actions.Controls.AddRange(new Control[] { _cancelButton, clearButton, _executeButton });

        _refreshFiltersButton = CreateActionButton("Recargar filtros", false, 132);
        // The refresh button appears only when at least one filter has type "mantenimiento". Its
        // handler empties the option cache and reruns the whole report, so options are fetched
        // again instead of taken from the cache.
        _refreshFiltersButton.Visible = _report.Filtros.Any(filter => filter.Tipo.Equals("mantenimiento", StringComparison.OrdinalIgnoreCase));
        _refreshFiltersButton.Click += async (_, _) =>
        {
            _maintenanceCache.Clear();
            await ExecuteReportAsync();
        };
        actions.Controls.Add(_refreshFiltersButton);
        var panel = _filtersPanel = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = true,
            AutoScroll = true,
            BackColor = StudioTheme.Surface
        };

        foreach (var definition in _report.Filtros)
        {
            // Each wrapper's width is the definition's Ancho clamped to 130–260; for example Ancho
            // 400 gives 260, and the input is then 256 wide.
            var wrapper = new Panel
            {
                Width = Math.Clamp(definition.Ancho, 130, 260),
                Height = 70,
                Margin = new Padding(0, 0, 14, 0),
                BackColor = StudioTheme.Surface
            };
            wrapper.Controls.Add(new Label
            {
                Text = definition.Etiqueta,
                ForeColor = StudioTheme.Muted,
                Font = new Font("Segoe UI Semibold", 8.5f, FontStyle.Bold),
                Location = new Point(2, 5),
                AutoSize = true
            });
            var input = CreateFilterInput(definition, wrapper.Width - 4);
            // DatePicker draws its own chrome and imposes a minimum height; hosting it
            // inside the surface panel made it look disabled with doubled edges.
            if (input is StudioDatePicker)
            {
                input.Location = new Point(2, FilterInputHeight - 4);
                wrapper.Controls.Add(input);
            }
            else
            {
                var inputHost = CreateFilterInputHost(input, wrapper.Width - 4);
                inputHost.Location = new Point(2, FilterInputHeight - 4);
                wrapper.Controls.Add(inputHost);
            }
            panel.Controls.Add(wrapper);
            // The dictionary holds the inner input, not the wrapper or host, so the value readers
            // can switch on the control's type.
            _filterControls[definition.Parametro] = input;
        }
        area.Controls.Add(panel);
        area.Controls.Add(actions);
        // A size change of the filters area can change how the inputs wrap, so the height is
        // recalculated.
        area.SizeChanged += (_, _) => QueueFiltersAreaLayout();
        return area;
    }

    /// <summary>
    /// Builds the tab strip with its collapse button over a content panel that holds the filters,
    /// columns and grouping areas. The panel's height is set from outside through row 1 of the root
    /// layout.
    /// </summary>
    private Panel CreateToolsArea(Panel filters)
    {
        var area = _toolsArea = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty, BackColor = StudioTheme.Surface };
        var tabs = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 46,
            ColumnCount = 2,
            RowCount = 1,
            Padding = new Padding(24, 5, 18, 3),
            Margin = Padding.Empty,
            BackColor = StudioTheme.Canvas
        };
        tabs.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        tabs.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 38f));
        tabs.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Margin = Padding.Empty, AccessibleRole = AccessibleRole.Pane, AccessibleName = "Herramientas del informe" };
        foreach (var title in new[] { "Filtros", "Columnas", "Agrupación" })
        {
            // The tab index is captured before the tab is added, so each click handler selects its
            // own position 0, 1 or 2.
            var index = _toolTabs.Count;
            var tab = new StudioButton { Text = title, Width = 114, Height = 36, Margin = new Padding(0, 0, 6, 0), AccessibleRole = AccessibleRole.PageTab, AccessibleName = title };
            tab.Click += (_, _) => SelectToolTab(index);
            _toolTabs.Add(tab);
            buttons.Controls.Add(tab);
        }
        _collapseToolsButton = new StudioButton { Text = string.Empty, Glyph = StudioGlyph.Up, Dock = DockStyle.Fill, MinimumSize = new Size(FilterContentHeight, FilterContentHeight), Margin = new Padding(2), BackColor = StudioTheme.Canvas, ForeColor = StudioTheme.Muted, DrawBorder = false, AccessibleName = "Plegar panel de opciones" };
        _collapseToolsButton.Click += (_, _) => SetToolsCollapsed(!_toolsCollapsed);
        tabs.Controls.Add(buttons, 0, 0);
        tabs.Controls.Add(_collapseToolsButton, 1, 0);
        _toolsContent = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty, BackColor = StudioTheme.Surface };
        _columnsArea = CreateColumnsArea();
        _groupingArea = CreateGroupingArea();
        _groupingArea.Padding = new Padding(24, 18, 18, 18);
        _toolsContent.Controls.AddRange([filters, _columnsArea, _groupingArea]);
        area.Controls.Add(_toolsContent);
        area.Controls.Add(tabs);
        // Needs _filtersArea, _columnsArea, _groupingArea, _columnChoices and _collapseToolsButton
        // to exist already, since SetToolsCollapsed touches all of them.
        SelectToolTab(0);
        return area;
    }

    /// <summary>
    /// One check box per column, in the saved layout's order. Ticking one changes visibility
    /// through SetColumnVisible, and the summary above counts the visible columns.
    /// </summary>
    private Control CreateColumnsArea()
    {
        var area = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2, Padding = new Padding(24, 8, 18, 8), Margin = Padding.Empty, BackColor = StudioTheme.Surface };
        area.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        area.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 164f));
        area.RowStyles.Add(new RowStyle(SizeType.Absolute, 36f));
        area.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        _columnsSummary = new Label { Dock = DockStyle.Fill, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft, ForeColor = StudioTheme.Muted, Font = new Font("Segoe UI", 9f) };
        _resetColumnsButton = CreateActionButton("Restablecer columnas", false, 156);
        _resetColumnsButton.Dock = DockStyle.Fill;
        _resetColumnsButton.AutoSize = false;
        _resetColumnsButton.Margin = new Padding(4, 0, 0, 2);
        _resetColumnsButton.Click += (_, _) => ApplyColumnLayout(ReportColumnPreferencesService.Defaults(_report));
        var choices = _columnChoices = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, WrapContents = true, Margin = new Padding(0, 6, 0, 0), BackColor = StudioTheme.Surface };
        foreach (var column in _columnLayout)
        {
            // First throws when a layout field has no matching report column; Load or Defaults are
            // expected to return only fields of the report.
            var definition = _report.Columnas.First(item => item.Campo == column.Field);
            var check = new StudioCheckBox { Text = definition.Titulo, AccessibleName = "Mostrar " + definition.Titulo, Checked = column.Visible, Width = 218, Height = 27, Margin = new Padding(0, 0, 12, 2), Font = new Font("Segoe UI", 9f), BackColor = StudioTheme.Surface };
            // Skipped while UpdateColumnChoices sets Checked, so syncing the boxes does not
            // rewrite the layout.
            check.CheckedChanged += (_, _) => { if (!_updatingColumnChecks) SetColumnVisible(column.Field, check.Checked); };
            _columnChecks.Add(column.Field, check);
            choices.Controls.Add(check);
        }
        area.Controls.Add(_columnsSummary, 0, 0);
        area.Controls.Add(_resetColumnsButton, 1, 0);
        area.Controls.Add(choices, 0, 1);
        area.SetColumnSpan(choices, 2);
        UpdateColumnChoices();
        return area;
    }
    /// <summary>
    /// Captures the current drag order first so that toggling visibility does not undo a reorder
    /// the timer has not saved yet. An unknown field throws InvalidDataException. Otherwise the
    /// layout is copied with only the matching column's Visible changed.
    /// </summary>
    internal void SetColumnVisible(string field, bool visible)
    {
        CaptureColumnOrder();
        if (!_columnLayout.Any(column => column.Field.Equals(field, StringComparison.OrdinalIgnoreCase))) throw new InvalidDataException("Columna no disponible en el informe.");
        ApplyColumnLayout(_columnLayout.Select(column => column.Field.Equals(field, StringComparison.OrdinalIgnoreCase) ? column with { Visible = visible } : column).ToList());
    }
    /// <summary>
    /// The common path for every layout change. After reconciling with the report, the grid, the
    /// check boxes and the search matches are refreshed (search skips hidden columns), and the
    /// layout is saved at once.
    /// </summary>
    internal void ApplyColumnLayout(IReadOnlyList<ReportColumnPreference> columns)
    {
        _columnLayout = ReportColumnPreferencesService.Reconcile(_report, columns);
        ApplyColumnsToGrid();
        UpdateColumnChoices();
        UpdateSearchMatches(false);
        _columnsDirty = true;
        SaveColumns();
        _grid.Invalidate();
    }
    private void ApplyColumnsToGrid()
    {
        _applyingColumns = true;
        try
        {
            // Before the first query the grid has no columns, so the layout is only kept in
            // _columnLayout and applied by the next BindData.
            if (_grid.Columns.Count != _columnLayout.Count) return;
            _grid.CurrentCell = null;
            foreach (var column in _columnLayout.Where(column => column.Visible)) _grid.Columns[column.Field].Visible = true;
            // Each column's DisplayIndex is set to its position in the layout; for example a
            // layout of C, A, B gives C index 0, A index 1 and B index 2.
            for (var index = 0; index < _columnLayout.Count; index++)
            {
                var column = _columnLayout[index];
                _grid.Columns[column.Field].DisplayIndex = index;
                _grid.Columns[column.Field].Visible = column.Visible;
            }
        }
        finally { _applyingColumns = false; }
    }
    /// <summary>
    /// Reads the user's current order back from the grid, sorting columns by DisplayIndex. It does
    /// nothing while code is moving columns or when the grid and the layout have different counts.
    /// The layout changes, and is marked dirty, only when the result differs element by element.
    /// </summary>
    private void CaptureColumnOrder()
    {
        if (_applyingColumns || _grid.Columns.Count != _columnLayout.Count) return;
        var layout = _grid.Columns.Cast<DataGridViewColumn>()
            .OrderBy(column => column.DisplayIndex)
            .Select(column => new ReportColumnPreference(column.DataPropertyName, column.Visible))
            .ToList();
        if (!_columnLayout.SequenceEqual(layout)) { _columnLayout = layout; _columnsDirty = true; }
    }
    /// <summary>
    /// Syncs the check boxes with _columnLayout without firing their handlers. The last visible
    /// column's box is disabled so the user cannot hide every column; for example with 1 of 8
    /// visible, only that one box is greyed. All boxes are disabled while a query runs.
    /// </summary>
    private void UpdateColumnChoices()
    {
        _updatingColumnChecks = true;
        try
        {
            var visible = _columnLayout.Count(column => column.Visible);
            _columnsSummary.Text = $"{visible} de {_columnLayout.Count} columnas · Arrastra las cabeceras para ordenar. Se recuerda para este usuario e informe.";
            for (var index = 0; index < _columnLayout.Count; index++)
            {
                var column = _columnLayout[index];
                var check = _columnChecks[column.Field];
                check.Checked = column.Visible;
                check.Enabled = !_busy && (!column.Visible || visible > 1);
                // Reorders the boxes to follow the layout, so dragging a grid header also moves
                // its check box.
                _columnChoices.Controls.SetChildIndex(check, index);
            }
        }
        finally { _updatingColumnChecks = false; }
    }
    /// <summary>
    /// Saves only when dirty. On success the flag is cleared and the summary is rewritten, which
    /// replaces an earlier save-failure message. On an IO or access error the flag stays set, so a
    /// later change or closing the form tries again.
    /// </summary>
    private void SaveColumns()
    {
        if (!_columnsDirty) return;
        try { _columnPreferences?.Save(_report, _databaseSettings, _columnLayout); _columnsDirty = false; UpdateColumnChoices(); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { _columnsSummary.Text = "Columnas aplicadas · no se han podido guardar para la próxima apertura."; }
    }

    /// <summary>
    /// Coalesces many resize and change events into one posted UpdateFiltersAreaHeight. Before the
    /// window handle exists BeginInvoke cannot be used, so the update runs at once instead.
    /// </summary>
    private void QueueFiltersAreaLayout()
    {
        if (_filterLayoutQueued || IsDisposed || Disposing) return;
        if (!IsHandleCreated) { UpdateFiltersAreaHeight(); return; }
        _filterLayoutQueued = true;
        BeginInvoke(new Action(() =>
        {
            _filterLayoutQueued = false;
            if (!IsDisposed && !Disposing) UpdateFiltersAreaHeight();
        }));
    }

    /// <summary>
    /// Hides the base method so every logical size in this form, such as 46 or 230, is scaled
    /// through DeviceDpiCompat.
    /// </summary>
    private new int LogicalToDeviceUnits(int value) => DeviceDpiCompat.LogicalToDeviceUnits(this, value);

    /// <summary>
    /// Sets row 1 of the root layout to the tab strip height plus the height the selected tab
    /// needs. It returns early until the tools area exists, and the guard stops re-entry when
    /// changing the row height causes another layout.
    /// </summary>
    private void UpdateFiltersAreaHeight()
    {
        if (_adjustingFilterLayout || _toolsArea is null) return;
        _adjustingFilterLayout = true;
        try
        {
            var layout = _rootLayout;
            var tabsHeight = LogicalToDeviceUnits(46);
            // A collapsed panel keeps only the tab strip, 46 logical pixels.
            if (_toolsCollapsed) { layout.RowStyles[1].Height = tabsHeight; return; }
            if (_selectedToolTab != 0)
            {
                // Columns tab: about 230 pixels per check box, after 60 pixels of padding. With a
                // 1000-pixel-wide area at 100% scale that gives (1000-60)/230 = 4 per row, so 10
                // columns need 3 rows and a height of 58+3*29 = 145. At most 4 rows are sized for
                // and the rest scroll. The Grouping tab uses a fixed 80.
                var columnsPerRow = Math.Max(1, (_toolsArea.ClientSize.Width - LogicalToDeviceUnits(60)) / LogicalToDeviceUnits(230));
                var visibleColumnRows = (int)Math.Ceiling(_columnLayout.Count / (double)columnsPerRow);
                var columnHeight = _selectedToolTab == 1 ? LogicalToDeviceUnits(58 + Math.Clamp(visibleColumnRows, 1, 4) * 29) : LogicalToDeviceUnits(80);
                layout.RowStyles[1].Height = tabsHeight + columnHeight;
                return;
            }
            // Filters tab: the width the inputs can wrap into, which is never below 1.
            var availableWidth = Math.Max(1, _toolsArea.ClientSize.Width - _filtersArea.Padding.Horizontal);
            // The vertical space that does not depend on how many filters there are: the area's
            // padding, the action button row and the area's margin.
            var actionsHeight = _filtersArea.Padding.Vertical + _filterActions.Height + _filtersArea.Margin.Vertical;
            // The tallest single filter wrapper with its margin, or 0 when the report has no
            // filters.
            var visibleInputHeight = _filtersPanel.Controls.Cast<Control>().Select(control => control.Height + control.Margin.Vertical).DefaultIfEmpty(0).Max();
            // Adds the heights of the other fixed rows (header, search bar and footer), so the
            // filters are not allowed to squeeze the results out of the window.
            var otherRowsHeight = layout.RowStyles.Cast<RowStyle>().Where((style, index) => index != 1 && style.SizeType == SizeType.Absolute).Sum(style => style.Height);
            // The cap is the smaller of half the window and what remains after the other rows, the
            // tab strip and 120 pixels kept for results. It is never less than one row of inputs
            // plus the actions, so at least one row of filters stays visible.
            var maximumFiltersHeight = Math.Max(actionsHeight + visibleInputHeight, Math.Min(ClientSize.Height / 2 - tabsHeight, ClientSize.Height - (int)otherRowsHeight - tabsHeight - LogicalToDeviceUnits(120)));
            var desiredContentHeight = ContentHeight(availableWidth);
            // When the inputs will not fit under the cap, the panel will show a vertical scroll
            // bar, so the wrapping is worked out again for a width narrower by the scroll bar.
            if (desiredContentHeight + actionsHeight > maximumFiltersHeight) desiredContentHeight = ContentHeight(Math.Max(1, availableWidth - SystemInformation.VerticalScrollBarWidth));
            var newHeight = tabsHeight + Math.Min(desiredContentHeight + actionsHeight, maximumFiltersHeight);
            // The row height is written only when it changes by more than one pixel, which avoids
            // layout passes that would not change anything.
            if (Math.Abs(layout.RowStyles[1].Height - newHeight) > 1f) layout.RowStyles[1].Height = newHeight;
        }
        finally { _adjustingFilterLayout = false; }

        // Simulates the flow panel's wrapping. For example, with 900 pixels of width and five
        // wrappers each 214 wide with margin and 70 tall, four fit in the first row (856) and the
        // fifth wraps, giving 70 + 70 = 140.
        int ContentHeight(int availableWidth)
        {
            var rowWidth = 0;
            var contentHeight = 0;
            var rowHeight = 0;
            foreach (Control control in _filtersPanel.Controls)
            {
                var controlWidth = control.Width + control.Margin.Horizontal;
                if (rowWidth > 0 && rowWidth + controlWidth > availableWidth) { contentHeight += rowHeight; rowWidth = 0; rowHeight = 0; }
                rowWidth += controlWidth;
                rowHeight = Math.Max(rowHeight, control.Height + control.Margin.Vertical);
            }
            return contentHeight + rowHeight;
        }
    }
    /// <summary>
    /// A six-column bar: the search box fills the remaining width, followed by Clear, Previous,
    /// Next, the match count and the export button, each sized to its content.
    /// </summary>
    private Panel CreateSearchArea()
    {
        var area = new Panel { Dock = DockStyle.Fill, BackColor = StudioTheme.Canvas, Padding = new Padding(24, 8, 18, 7) };
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 6,
            RowCount = 1,
            Margin = Padding.Empty,
            Padding = Padding.Empty
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

        var search = new StudioSearchBox { Dock = DockStyle.Fill, Margin = new Padding(0, 2, 10, 1), Placeholder = "Escribe un código, cliente, artículo, descripción..." };
        _searchTextBox = search.Input;
        // Each keystroke restarts the 250 ms search timer, so the grid is scanned only after
        // typing pauses.
        _searchTextBox.TextChanged += (_, _) => { _searchTimer.Stop(); _searchTimer.Start(); };
        // Enter moves to the next match and Shift+Enter to the previous one; Escape empties the
        // box, which clears the matches through the timer.
        _searchTextBox.KeyDown += (_, eventArgs) =>
        {
            if (eventArgs.KeyCode == Keys.Enter)
            {
                MoveToSearchMatch(eventArgs.Shift ? -1 : 1);
                eventArgs.SuppressKeyPress = true;
            }
            else if (eventArgs.KeyCode == Keys.Escape)
            {
                _searchTextBox.Clear();
                eventArgs.SuppressKeyPress = true;
            }
        };
        layout.Controls.Add(search, 0, 0);

        var clearButton = CreateActionButton("Borrar", false, 76);
        clearButton.Dock = DockStyle.Fill;
        clearButton.Height = FilterContentHeight;
        clearButton.Margin = new Padding(2, 1, 6, 1);
        clearButton.Click += (_, _) => _searchTextBox.Clear();
        layout.Controls.Add(clearButton, 1, 0);

        _previousSearchButton = CreateActionButton("← Anterior", false, 84);
        _previousSearchButton.Dock = DockStyle.Fill;
        _previousSearchButton.Height = FilterContentHeight;
        _previousSearchButton.Margin = new Padding(2, 1, 4, 1);
        _previousSearchButton.Enabled = false;
        _previousSearchButton.Click += (_, _) => MoveToSearchMatch(-1);
        layout.Controls.Add(_previousSearchButton, 2, 0);

        _nextSearchButton = CreateActionButton("Siguiente →", false, 84);
        _nextSearchButton.Dock = DockStyle.Fill;
        _nextSearchButton.Height = FilterContentHeight;
        _nextSearchButton.Margin = new Padding(2, 1, 8, 1);
        _nextSearchButton.Enabled = false;
        _nextSearchButton.Click += (_, _) => MoveToSearchMatch(1);
        layout.Controls.Add(_nextSearchButton, 3, 0);

        _searchStatusLabel = new Label
        {
            Text = "Sin búsqueda",
            Dock = DockStyle.Fill,
            AutoSize = true,
            MinimumSize = new Size(106, 0),
            TextAlign = ContentAlignment.MiddleLeft,
            ForeColor = StudioTheme.Muted,
            Font = new Font("Segoe UI", 9f)
        };
        layout.Controls.Add(_searchStatusLabel, 4, 0);

        _exportButton.Dock = DockStyle.Fill;
        _exportButton.Margin = new Padding(6, 1, 0, 1);
        layout.Controls.Add(_exportButton, 5, 0);

        _searchTimer = new System.Windows.Forms.Timer { Interval = 250 };
        // The debounced search jumps to the first match, unlike the rescans made after rebinding
        // or column changes.
        _searchTimer.Tick += (_, _) => { _searchTimer.Stop(); UpdateSearchMatches(true); };
        area.Controls.Add(layout);
        return area;
    }

    /// <summary>
    /// Shared factory for the form's buttons. The minimum width keeps short captions from
    /// shrinking, and the primary flag picks the accent colours.
    /// </summary>
    private static Button CreateActionButton(string text, bool primary, int width)
        => new StudioButton
        {
            Primary = primary,
            Text = text,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            MinimumSize = new Size(width, 36),
            Padding = new Padding(10, 0, 10, 0),
            Margin = new Padding(4, 0, 4, 0),
            FlatStyle = FlatStyle.Flat,
            BackColor = primary ? StudioTheme.Primary : StudioTheme.Input,
            ForeColor = primary ? StudioTheme.PrimaryText : StudioTheme.Text,
            Font = new Font("Segoe UI Semibold", 9f, FontStyle.Bold),
            Cursor = Cursors.Hand
        };

    /// <summary>
    /// The grouping tab: a button that opens the level chooser, a clickable summary of the current
    /// levels, and a button that restores the report's original grouping.
    /// </summary>
    private Control CreateGroupingArea()
    {
        var area = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 3,
            RowCount = 1,
            Padding = new Padding(24, 0, 18, 8),
            Margin = Padding.Empty,
            BackColor = StudioTheme.Canvas
        };
        area.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        area.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        area.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        _groupingButton = new StudioButton
        {
            Text = "Agrupar por",
            TrailingGlyph = StudioGlyph.Down,
            Width = 140,
            Height = 36,
            Dock = DockStyle.Fill,
            Margin = new Padding(0, 0, 12, 0),
            AccessibleName = "Elegir agrupación del informe"
        };
        _groupingButton.Click += (_, _) => ChooseGrouping();
        _groupingSummary = new Label
        {
            Dock = DockStyle.Fill,
            AutoEllipsis = true,
            ForeColor = StudioTheme.Muted,
            TextAlign = ContentAlignment.MiddleLeft,
            Font = new Font("Segoe UI", 9f),
            Cursor = Cursors.Hand,
            AccessibleName = "Agrupación actual"
        };
        // Clicking the summary opens the chooser only when the button is enabled, so it follows
        // the same busy and no-columns rules as the button.
        _groupingSummary.Click += (_, _) => { if (_groupingButton.Enabled) ChooseGrouping(); };
        _resetGroupingButton = CreateActionButton("Restablecer original", false, 150);
        _resetGroupingButton.Dock = DockStyle.Fill;
        _resetGroupingButton.Margin = new Padding(10, 0, 0, 0);
        // Passing null returns to the report's own grouping and clears the saved choice.
        _resetGroupingButton.Click += (_, _) => TryApplyGrouping(null);
        area.Controls.Add(_groupingButton, 0, 0);
        area.Controls.Add(_groupingSummary, 1, 0);
        area.Controls.Add(_resetGroupingButton, 2, 0);
        UpdateGroupingSummary();
        return area;
    }
    /// <summary>
    /// Starts the dialog from the current levels; the grouping changes only when the dialog returns
    /// OK.
    /// </summary>
    private void ChooseGrouping()
    {
        using var dialog = new ReportGroupingForm(_report, _groupingLevels);
        if (dialog.ShowDialog(this) == DialogResult.OK) TryApplyGrouping(dialog.SelectedLevels);
    }
    /// <summary>
    /// Any error from grouping is shown to the user instead of escaping the click handler.
    /// </summary>
    private void TryApplyGrouping(List<List<string>>? levels)
    {
        try { ApplyGrouping(levels); }
        catch (Exception error) { MessageBox.Show(this, error.Message, "No se ha podido agrupar", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    }
    /// <summary>
    /// The new view report and regrouped data are computed before any field changes. If
    /// ApplyGrouping or Agrupar throws, the previous grouping and grid stay as they were. Without
    /// loaded data only the choice is stored and shown. Saving the levels comes last; a save
    /// failure leaves the grouping applied and only changes the status text.
    /// </summary>
    internal void ApplyGrouping(List<List<string>>? levels)
    {
        var viewReport = ReportGrouping.Apply(_report, levels);
        var data = _currentData is null ? null : MetodosALVELIO.Agrupar(SortedData(), viewReport);
        // The levels are copied, so later edits to the dialog's list do not reach the stored
        // grouping.
        _groupingLevels = levels is null ? null : ReportGrouping.Copy(levels);
        _viewReport = viewReport;
        if (data is not null) BindData(data);
        UpdateGroupingSummary();
        UpdateResultStatus();
        try { _groupingPreferences?.Save(_report, _databaseSettings, _groupingLevels); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        { _statusLabel.Text = "Agrupación aplicada · no se ha podido recordar para la próxima apertura"; }
    }
    /// <summary>
    /// Shows the levels joined by arrows, for example "Cliente → Artículo · original" when no
    /// custom grouping is set, or "Sin agrupar" when there are no levels. Reset is enabled only for
    /// a custom grouping.
    /// </summary>
    private void UpdateGroupingSummary()
    {
        var levels = _groupingLevels ?? ReportGrouping.OriginalLevels(_report);
        _groupingSummary.Text = (levels.Count == 0 ? "Sin agrupar" : string.Join(" → ", levels.Select(fields => ReportGrouping.LevelTitle(_report, fields))))
            + (_groupingLevels is null ? " · original" : string.Empty);
        _groupingToolTip.SetToolTip(_groupingSummary, _groupingSummary.Text + "\nSolo reorganiza los datos cargados; no modifica filtros ni consultas.");
        _resetGroupingButton.Enabled = _groupingLevels is not null;
    }

    /// <summary>
    /// Picks the input by the filter's type, ignoring case: "mantenimiento", "fecha" and "booleano"
    /// get their own controls, and any other type gets a borderless text box. Each control starts
    /// in the state GetFilterValues reads as no restriction.
    /// </summary>
    private static Control CreateFilterInput(ReportFilterDefinition definition, int width)
    {
        if (definition.Tipo.Equals("mantenimiento", StringComparison.OrdinalIgnoreCase))
        {
            return new MaintenanceFilterControl(definition.Multiple)
            {
                Width = width,
                Height = FilterContentHeight
            };
        }

        if (definition.Tipo.Equals("fecha", StringComparison.OrdinalIgnoreCase))
        {
            return new StudioDatePicker
            {
                AccessibleName = definition.Etiqueta,
                Width = width,
                Height = FilterContentHeight,
                Checked = false,
                Font = new Font("Segoe UI", 9.5f)
            };
        }

        if (definition.Tipo.Equals("booleano", StringComparison.OrdinalIgnoreCase))
        {
            var combo = new StudioProfilePicker
            {
                AccessibleName = definition.Etiqueta,
                Width = width,
                Height = FilterContentHeight,
                HeaderStyle = false,
                Font = new Font("Segoe UI", 10f)
            };
            // The options map to null (all rows), false and true. The picker shows each option's
            // Text through the record's ToString.
            combo.Items.AddRange(new object?[] { new BooleanFilterOption("Todos", null), new BooleanFilterOption("Activos", false), new BooleanFilterOption("De baja", true) });
            combo.SelectedIndex = 0;
            return combo;
        }

        return new TextBox
        {
            Width = width,
            Height = FilterContentHeight,
            AutoSize = true,
            BorderStyle = BorderStyle.None,
            Font = new Font("Segoe UI", 10f),
            PlaceholderText = "Todos"
        };
    }

    /// <summary>
    /// The input is placed flat inside a rounded host and re-centred on every layout pass of the
    /// host.
    /// </summary>
    private static Panel CreateFilterInputHost(Control input, int width)
    {
        // The rounded rectangle is painted once (StudioSurfacePanel); the input
        // inside it is flat, so its font metrics and the corners stay untouched.
        var host = new StudioSurfacePanel { Width = width, Height = FilterInputHeight, BackColor = StudioTheme.Input };
        input.Dock = DockStyle.None;
        input.Margin = Padding.Empty;
        // Text boxes get an 8-pixel inset on each side; other inputs fill the width. For example,
        // a 200-pixel host gives a text box 184 wide at x = 8, centred vertically by (host height
        // − input height) / 2, never above the top.
        void Place()
        {
            var inset = input is TextBox ? 8 : 0;
            input.SetBounds(inset, Math.Max(0, (host.ClientSize.Height - input.Height) / 2), Math.Max(1, host.ClientSize.Width - inset * 2), input.Height);
        }
        host.Layout += (_, _) => Place();
        host.Controls.Add(input);
        host.PerformLayout();
        return host;
    }

    /// <summary>
    /// Runs one full load and logs each stage under a new execution id: authorize, read filters,
    /// open session, load maintenance options, authorize again, query, then chart, sort reset and
    /// grid binding. Cancellation and errors end in the catch blocks with the current stage in the
    /// status. The finally always marks half-loaded maintenance filters as failed and leaves the
    /// busy state.
    /// </summary>
    private async Task ExecuteReportAsync()
    {
        // Any earlier token source is disposed before a new one is made for this run; the Cancel
        // button and Dispose cancel through the field.
        _cancellationSource?.Dispose();
        _cancellationSource = new CancellationTokenSource();
        SetBusy(true);
        var stage = "Validando filtros y licencia";
        var execution = Guid.NewGuid();
        var stopwatch = Stopwatch.StartNew();
        // Each log entry carries the run id, the report id, the stage name, its elapsed
        // milliseconds, the outcome and, for SQL errors, the server error number.
        void Write(string outcome, int? sqlNumber = null) => _loadDiagnostics?.Write(execution, _report.Id, stage, stopwatch.ElapsedMilliseconds, outcome, sqlNumber);
        // Each call logs the stage just ended as "ok" with its own elapsed time, then restarts the
        // stopwatch for the next stage.
        void StartStage(string text) { Write("ok"); stopwatch.Restart(); stage = text; _statusLabel.Text = text + "..."; }
        try
        {
            EnsureAuthorized();
            var values = GetFilterValues();
            // StartStage is passed as the progress callback, so stages inside the session opening
            // are logged and shown in the status line. The session is disposed asynchronously when
            // the method leaves the try block.
            await using var session = await _dataService.OpenSessionAsync(_databaseSettings, _cancellationSource.Token, StartStage);
            if (_report.Filtros.Any(filter => filter.Tipo.Equals("mantenimiento", StringComparison.OrdinalIgnoreCase)))
            {
                await LoadMaintenanceFiltersAsync(session, StartStage, _cancellationSource.Token);
                // Filter values are read again after the options are loaded, so the query sees the
                // maintenance controls as they stand after SetOptions.
                values = GetFilterValues();
            }
            StartStage("Ejecutando la consulta del informe");
            // Authorization is checked again right before the query, after the possibly long
            // session and filter stages.
            EnsureAuthorized();
            _currentData = await session.ExecuteAsync(_report, values, _cancellationSource.Token);
            StartStage("Preparando resultados");
            _chart.SetData(_currentData, _report.Presentacion.CampoCategoria, _report.Presentacion.CampoValor);
            // A new result starts unsorted, so an earlier header sort is not carried over to new
            // data.
            _sortColumn = null;
            _sortOrder = SortOrder.None;
            BindCurrentData();
            UpdateResultStatus();
            // Export is enabled only on this success path and only for a non-empty result;
            // SetBusy(false) does not re-enable it.
            _exportButton.Enabled = _currentData.Rows.Count > 0;
            Write("ok");
        }
        catch (OperationCanceledException) { Write("cancelado"); _statusLabel.Text = "Consulta cancelada"; }
        catch (Exception exception)
        {
            Write("error", (exception as SqlException)?.Number);
            _statusLabel.Text = "No se ha completado: " + stage;
            MessageBox.Show($"Paso: {stage}.\n\n{exception.Message}", "Error al consultar Sage", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally
        {
            // A cancel or error during option loading can leave controls in their loading state;
            // they are switched to the failed state so they do not wait forever.
            foreach (var control in _filterControls.Values.OfType<MaintenanceFilterControl>().Where(control => control.IsLoading)) control.SetLoadFailed();
            SetBusy(false);
        }
    }

    /// <summary>
    /// Fills maintenance filters one by one in report order. Filter values are read again before
    /// each one, so later filters are loaded with the selections the earlier ones already have, and
    /// those values are part of the cache key. On a cache hit no progress stage is started and the
    /// control is not put into its loading state.
    /// </summary>
    private async Task LoadMaintenanceFiltersAsync(IReportQuerySession session, Action<string> progress, CancellationToken cancellationToken)
    {
        foreach (var definition in _report.Filtros.Where(filter => filter.Tipo.Equals("mantenimiento", StringComparison.OrdinalIgnoreCase)))
        {
            EnsureAuthorized();
            // A filter whose control is not a maintenance control is skipped.
            if (_filterControls[definition.Parametro] is not MaintenanceFilterControl control) continue;
            var values = GetFilterValues();
            IReadOnlyList<MaintenanceOption> options;
            if (!_maintenanceCache.TryGet(_report, definition, values, out options))
            {
                progress("Cargando filtro «" + definition.Etiqueta + "»");
                control.SetLoading();
                options = await session.LoadMaintenanceOptionsAsync(_report, definition, values, cancellationToken);
                _maintenanceCache.Set(_report, definition, values, options);
            }
            control.SetOptions(options);
        }
    }

    /// <summary>
    /// Throws InvalidOperationException, which ExecuteReportAsync shows as an error of the current
    /// stage.
    /// </summary>
    private void EnsureAuthorized()
    {
        if (!_authorize()) throw new InvalidOperationException("La licencia actual no autoriza este informe para el equipo y usuario Windows.");
    }

    /// <summary>
    /// Builds the query parameters, keyed by Parametro and ignoring case. Text boxes give their
    /// trimmed text (an empty string when blank), the boolean picker gives null, true or false, and
    /// a checked date gives only its date part. Maintenance controls give SerializedValue, and an
    /// unchecked date or a picker with no selection gives null.
    /// </summary>
    private Dictionary<string, object?> GetFilterValues()
    {
        var values = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        foreach (var definition in _report.Filtros)
        {
            var control = _filterControls[definition.Parametro];
            values[definition.Parametro] = control switch
            {
                TextBox textBox => textBox.Text.Trim(),
                StudioProfilePicker { SelectedItem: BooleanFilterOption option } => option.Value,
                StudioDatePicker picker when picker.Checked => picker.Value.Date,
                MaintenanceFilterControl maintenance => maintenance.SerializedValue,
                _ => null
            };
        }
        return values;
    }

    private void ClearFilters()
    {
        foreach (var control in _filterControls.Values)
        {
            if (control is TextBox textBox) textBox.Clear();
            else if (control is StudioProfilePicker combo) combo.SelectedIndex = 0;
            else if (control is StudioDatePicker picker) picker.Checked = false;
            else if (control is MaintenanceFilterControl maintenance) maintenance.ClearSelection();
        }
    }

    /// <summary>
    /// Rebuilds every column from the report definition on each bind. Before clearing, the user's
    /// current order is captured, and afterwards it is applied again, along with the sort glyph and
    /// the search matches, since the row indexes change.
    /// </summary>
    private void BindData(DataTable data)
    {
        CaptureColumnOrder();
        _applyingColumns = true;
        try
        {
            // The data source is detached before the columns are cleared and the new columns are
            // added.
            _grid.DataSource = null;
            _grid.Columns.Clear();
            foreach (var definition in _report.Columnas)
            {
                // FillWeight is Ancho clamped to 70–420 and MinimumWidth is half of Ancho clamped
                // to 70–150; Ancho 500 gives 420 and 150, and Ancho 100 gives 100 and 70.
                // Programmatic sort mode leaves header clicks to SortGridColumn.
                _grid.Columns.Add(new DataGridViewTextBoxColumn
                {
                    DataPropertyName = definition.Campo,
                    HeaderText = definition.Titulo,
                    Name = definition.Campo,
                    AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill,
                    FillWeight = Math.Clamp(definition.Ancho, 70, 420),
                    MinimumWidth = Math.Clamp(definition.Ancho / 2, 70, 150),
                    SortMode = DataGridViewColumnSortMode.Programmatic,
                    ToolTipText = "Ordenar por " + definition.Titulo,
                    DefaultCellStyle = new DataGridViewCellStyle { Format = definition.Formato, NullValue = string.Empty }
                });
            }
            _grid.DataSource = data;
        }
        finally { _applyingColumns = false; }
        ApplyColumnsToGrid();
        ApplySortGlyph();
        UpdateSearchMatches(false);
    }

    /// <summary>
    /// A click on the active sort column flips between ascending and descending; a click on any
    /// other column starts ascending. It never returns to unsorted. If re-sorting or regrouping
    /// throws, the previous column, order and glyph are restored.
    /// </summary>
    private void SortGridColumn(object? sender, DataGridViewCellMouseEventArgs eventArgs)
    {
        if (_currentData is null || eventArgs.ColumnIndex < 0 || eventArgs.ColumnIndex >= _grid.Columns.Count) return;
        var column = _grid.Columns[eventArgs.ColumnIndex];
        var previousColumn = _sortColumn;
        var previousOrder = _sortOrder;
        _sortOrder = string.Equals(_sortColumn, column.DataPropertyName, StringComparison.OrdinalIgnoreCase)
            ? _sortOrder == SortOrder.Ascending ? SortOrder.Descending : SortOrder.Ascending
            : SortOrder.Ascending;
        _sortColumn = column.DataPropertyName;
        try
        {
            BindCurrentData();
            UpdateResultStatus();
        }
        catch (Exception error)
        {
            _sortColumn = previousColumn;
            _sortOrder = previousOrder;
            ApplySortGlyph();
            MessageBox.Show(error.Message, "No se ha podido ordenar", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Sorting comes before grouping, so the groups are built from rows already in the chosen
    /// order.
    /// </summary>
    private void BindCurrentData()
    {
        if (_currentData is null) return;
        BindData(MetodosALVELIO.Agrupar(SortedData(), _viewReport));
    }

    /// <summary>
    /// Returns the stored table itself when no sort is active. Callers must ensure _currentData is
    /// not null.
    /// </summary>
    private DataTable SortedData()
    {
        if (_sortColumn is null || _sortOrder == SortOrder.None) return _currentData!;
        return MetodosALVELIO.Ordenar(_currentData!, _sortColumn, _sortOrder == SortOrder.Descending);
    }

    /// <summary>
    /// Only the header of the sort column shows a glyph; every other header is cleared.
    /// </summary>
    private void ApplySortGlyph()
    {
        foreach (DataGridViewColumn column in _grid.Columns)
            column.HeaderCell.SortGlyphDirection = _sortColumn is not null && column.DataPropertyName.Equals(_sortColumn, StringComparison.OrdinalIgnoreCase) ? _sortOrder : SortOrder.None;
    }

    /// <summary>
    /// For example "1 registro" or "1,234 registros · Ordenado por Cliente ↑", with the number
    /// grouped by the current culture. The column title falls back to the field name when no column
    /// matches.
    /// </summary>
    private void UpdateResultStatus()
    {
        if (_currentData is null) return;
        var status = $"{_currentData.Rows.Count:N0} registro{(_currentData.Rows.Count == 1 ? string.Empty : "s")}";
        if (_sortColumn is not null && _sortOrder != SortOrder.None)
        {
            var title = _report.Columnas.FirstOrDefault(column => column.Campo.Equals(_sortColumn, StringComparison.OrdinalIgnoreCase))?.Titulo ?? _sortColumn;
            status += " · Ordenado por " + title + " " + (_sortOrder == SortOrder.Ascending ? "↑" : "↓");
        }
        _statusLabel.Text = status;
    }

    /// <summary>
    /// Styles every cell on each paint. Grouped tables' group rows show their label only in the
    /// label column and blank the other cells. Subtotal, total and stock rows show their label
    /// there too and blank numeric zeros. Plain rows alternate their background by index, show
    /// booleans as Sí or No and blank zeros. The search highlight is applied last so it overrides
    /// these colours.
    /// </summary>
    private void FormatGridCell(object? sender, DataGridViewCellFormattingEventArgs e)
    {
        if (e.CellStyle is not { } style) return;
        style.SelectionBackColor = StudioTheme.Selection;
        style.SelectionForeColor = StudioTheme.Text;
        // Grouped tables carry the __ALVELIO_ROW_TYPE and __ALVELIO_ROW_LABEL marker columns.
        // Tables without them are formatted as plain data rows.
        if (e.RowIndex >= 0 && _grid.Rows[e.RowIndex].DataBoundItem is DataRowView row && row.DataView?.Table is { } table && table.Columns.Contains(MetodosALVELIO.RowTypeColumn))
        {
            var rowType = Convert.ToString(row[MetodosALVELIO.RowTypeColumn]) ?? string.Empty;
            var rowLabel = Convert.ToString(row[MetodosALVELIO.RowLabelColumn]) ?? string.Empty;
            var labelColumnIndex = GetPresentationLabelColumnIndex();
            // FormattingApplied is set, so the column's format string is not applied to these
            // cells.
            if (rowType == MetodosALVELIO.GroupRow)
            {
                // A real label, not the tinted title row: the label belongs to its own
                // column, where the user can sort, search and see the whole text.
                style.BackColor = StudioTheme.Group;
                style.ForeColor = StudioTheme.Text;
                style.Font = _groupFont;
                e.Value = e.ColumnIndex == labelColumnIndex ? rowLabel : string.Empty;
                _grid.Rows[e.RowIndex].Height = 35;
                ApplySearchHighlight(e.RowIndex, e.ColumnIndex, style);
                e.FormattingApplied = true;
                return;
            }
            if (rowType is MetodosALVELIO.SubtotalRow or MetodosALVELIO.GeneralTotalRow or MetodosALVELIO.StockRow)
            {
                style.BackColor = rowType == MetodosALVELIO.GeneralTotalRow ? StudioTheme.Total : StudioTheme.Subtotal;
                style.ForeColor = StudioTheme.Text;
                style.Font = _totalFont;
                if (e.ColumnIndex == labelColumnIndex) e.Value = rowLabel;
                else if (MetodosALVELIO.EsCeroNumerico(e.Value)) { e.Value = string.Empty; e.FormattingApplied = true; }
                _grid.Rows[e.RowIndex].Height = FilterInputHeight;
                ApplySearchHighlight(e.RowIndex, e.ColumnIndex, style);
                return;
            }
        }

        // The striping is computed from the row index here, so every row not styled as a grouped
        // row is striped the same way whatever the table.
        style.BackColor = e.RowIndex % 2 == 0 ? StudioTheme.Surface : StudioTheme.Alternate;
        style.ForeColor = StudioTheme.Text;
        style.SelectionBackColor = StudioTheme.Selection;
        style.SelectionForeColor = StudioTheme.Text;
        if (e.Value is bool boolean)
        {
            e.Value = boolean ? "Sí" : "No";
            e.FormattingApplied = true;
        }
        else if (MetodosALVELIO.EsCeroNumerico(e.Value)) { e.Value = string.Empty; e.FormattingApplied = true; }
        ApplySearchHighlight(e.RowIndex, e.ColumnIndex, style);
    }


    /// <summary>
    /// After a grouped row is painted, a band with the row's label is drawn over it. Group rows get
    /// a band across the whole visible width. Subtotal, total and stock rows get a band that stops
    /// at the leftmost visible total column, so their figures stay visible.
    /// </summary>
    private void PaintNestedGroupLabels(object? sender, DataGridViewRowPostPaintEventArgs e)
    {
        if (_grid.Rows[e.RowIndex].DataBoundItem is not DataRowView row || row.DataView?.Table is not { } table || !table.Columns.Contains(MetodosALVELIO.RowTypeColumn)) return;
        var rowType = Convert.ToString(row[MetodosALVELIO.RowTypeColumn]);
        if (rowType is not MetodosALVELIO.GroupRow and not MetodosALVELIO.SubtotalRow and not MetodosALVELIO.GeneralTotalRow and not MetodosALVELIO.StockRow) return;
        var availableWidth = _grid.ClientSize.Width - 2;
        if (rowType is MetodosALVELIO.SubtotalRow or MetodosALVELIO.GeneralTotalRow or MetodosALVELIO.StockRow)
        {
            // Stock rows stop at the stock fields; subtotal and total rows stop at the
            // presentation's total fields.
            var totals = (rowType == MetodosALVELIO.StockRow ? ReportStockService.Fields : _report.Presentacion.Totales.Select(total => total.Campo)).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var totalColumnLefts = (from DataGridViewColumn column in _grid.Columns
                                    where column.Visible && totals.Contains(column.DataPropertyName)
                                    let bounds = _grid.GetColumnDisplayRectangle(column.Index, false)
                                    where bounds.Width > 0
                                    select bounds.Left).ToArray();
            // For example, if the first visible total column starts at x = 600, the band covers x
            // = 1 to 600.
            if (totalColumnLefts.Length > 0) availableWidth = Math.Min(availableWidth, totalColumnLefts.Min());
        }
        // There is no room for a label when 16 pixels or fewer are free, for instance when a total
        // column is the first column shown.
        if (availableWidth <= 16) return;
        var rectangle = new Rectangle(1, e.RowBounds.Top + 1, availableWidth - 1, e.RowBounds.Height - 2);
        // A selected row keeps the selection colour under its label, so the band does not hide the
        // selection.
        using var brush = new SolidBrush(_grid.Rows[e.RowIndex].Selected ? StudioTheme.Selection : rowType == MetodosALVELIO.GroupRow ? StudioTheme.Group : rowType == MetodosALVELIO.GeneralTotalRow ? StudioTheme.Total : StudioTheme.Subtotal);
        e.Graphics.FillRectangle(brush, rectangle);
        // Shrinks the rectangle by 8 pixels on each side so the text does not touch the band
        // edges.
        rectangle.Inflate(-8, 0);
        var value = Convert.ToString(row[MetodosALVELIO.RowLabelColumn]) ?? string.Empty;
        TextRenderer.DrawText(e.Graphics, value, rowType == MetodosALVELIO.GroupRow ? _groupFont : _totalFont, rectangle, StudioTheme.Text, TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
    }

    /// <summary>
    /// Rescans the whole grid for the trimmed term, ignoring case by current culture, and resets
    /// the current match. Matches are gathered row by row and, inside a row, by column index,
    /// skipping hidden columns. The button states and the count label follow the result, and the
    /// grid is repainted so highlights change.
    /// </summary>
    private void UpdateSearchMatches(bool moveToFirst)
    {
        _searchMatches.Clear();
        _searchMatchSet.Clear();
        _currentSearchMatch = -1;
        var term = _searchTextBox.Text.Trim();
        if (term.Length > 0)
        {
            foreach (DataGridViewRow row in _grid.Rows)
            {
                if (row.IsNewRow) continue;
                foreach (DataGridViewCell cell in row.Cells)
                {
                    if (!_grid.Columns[cell.ColumnIndex].Visible) continue;
                    // FormattedValue goes through the CellFormatting handler, so the search sees
                    // the displayed text, such as group labels, "Sí" or blanked zeros.
                    var text = Convert.ToString(cell.FormattedValue) ?? string.Empty;
                    if (!text.Contains(term, StringComparison.CurrentCultureIgnoreCase)) continue;
                    var match = new SearchCell(row.Index, cell.ColumnIndex);
                    _searchMatches.Add(match);
                    _searchMatchSet.Add(match);
                }
            }
        }

        var hasMatches = _searchMatches.Count > 0;
        _previousSearchButton.Enabled = hasMatches;
        _nextSearchButton.Enabled = hasMatches;
        _searchStatusLabel.Text = term.Length == 0 ? "Sin búsqueda" : hasMatches ? $"{_searchMatches.Count:N0} coincidencia{(_searchMatches.Count == 1 ? string.Empty : "s")}" : "Sin coincidencias";
        _grid.Invalidate();
        // Only the debounced typing path jumps to the first match; rescans after rebinding or
        // layout changes leave the selection where it is.
        if (moveToFirst && hasMatches) MoveToSearchMatch(1);
    }

    /// <summary>
    /// Rescans once when there are no matches, then moves with wrap-around. The first move goes to
    /// the last match when moving back and to the first when moving forward. With 5 matches, from
    /// index 4 forward gives (4+1+5)%5 = 0, and from 0 back gives (0−1+5)%5 = 4.
    /// </summary>
    private void MoveToSearchMatch(int direction)
    {
        if (_searchMatches.Count == 0) UpdateSearchMatches(false);
        if (_searchMatches.Count == 0) return;
        _currentSearchMatch = _currentSearchMatch < 0
            ? direction < 0 ? _searchMatches.Count - 1 : 0
            : (_currentSearchMatch + direction + _searchMatches.Count) % _searchMatches.Count;
        var match = _searchMatches[_currentSearchMatch];
        _grid.ClearSelection();
        _grid.CurrentCell = _grid.Rows[match.RowIndex].Cells[match.ColumnIndex];
        _grid.Rows[match.RowIndex].Selected = true;
        // Scrolls so the match appears two rows below the top of the grid, or at the very top near
        // the start.
        if (match.RowIndex >= 0) _grid.FirstDisplayedScrollingRowIndex = Math.Max(0, match.RowIndex - 2);
        _searchStatusLabel.Text = $"{_currentSearchMatch + 1:N0} de {_searchMatches.Count:N0}";
    }

    /// <summary>
    /// Called from FormatGridCell; the match colours replace the background and foreground set
    /// there, both selected and not.
    /// </summary>
    private void ApplySearchHighlight(int rowIndex, int columnIndex, DataGridViewCellStyle style)
    {
        if (!_searchMatchSet.Contains(new SearchCell(rowIndex, columnIndex))) return;
        style.BackColor = StudioTheme.Match;
        style.ForeColor = StudioTheme.MatchText;
        style.SelectionBackColor = StudioTheme.CurrentMatch;
        style.SelectionForeColor = StudioTheme.MatchText;
    }

    /// <summary>
    /// Shows a tooltip only when the displayed text is wider than the cell less 12 pixels of
    /// padding, so text that fits shows no tooltip.
    /// </summary>
    private void ShowFullCellText(object? sender, DataGridViewCellToolTipTextNeededEventArgs e)
    {
        if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
        var cell = _grid.Rows[e.RowIndex].Cells[e.ColumnIndex];
        var text = Convert.ToString(cell.FormattedValue) ?? string.Empty;
        if (text.Length == 0) return;
        if (TextRenderer.MeasureText(text, cell.InheritedStyle.Font ?? Font).Width > cell.Size.Width - 12)
            e.ToolTipText = text;
    }

    /// <summary>
    /// The first visible column, in display order, that is neither a total field nor a stock field;
    /// grouped rows put their label there. It returns the grid's column Index, or -1 when there is
    /// none, in which case no cell receives the label.
    /// </summary>
    private int GetPresentationLabelColumnIndex()
    {
        var reservedColumns = _report.Presentacion.Totales.Select(total => total.Campo).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (DataGridViewColumn column in _grid.Columns.Cast<DataGridViewColumn>().Where(column => column.Visible).OrderBy(column => column.DisplayIndex))
        {
            if (!reservedColumns.Contains(column.DataPropertyName) && !ReportStockService.Fields.Contains(column.DataPropertyName)) return column.Index;
        }
        return -1;
    }
    /// <summary>
    /// Locks column dragging, column choices, filters and the action buttons during a query and
    /// enables only Cancel. Grouping needs at least one report column, and Reset needs a custom
    /// grouping.
    /// </summary>
    private void SetBusy(bool busy)
    {
        _busy = busy;
        _grid.AllowUserToOrderColumns = !busy;
        _resetColumnsButton.Enabled = !busy;
        UpdateColumnChoices();
        UseWaitCursor = busy;
        _executeButton.Enabled = !busy;
        _clearFiltersButton.Enabled = !busy;
        _refreshFiltersButton.Enabled = !busy;
        _filtersPanel.Enabled = !busy;
        _cancelButton.Enabled = busy;
        _groupingButton.Enabled = !busy && _report.Columnas.Count > 0;
        _resetGroupingButton.Enabled = !busy && _groupingLevels is not null;
        // Export is only ever disabled here; the query's success path decides when it is enabled
        // again.
        if (busy) _exportButton.Enabled = false;
    }

    /// <summary>
    /// Does nothing without rows. The suggested name is the report name with file-name-invalid
    /// characters turned into underscores plus a timestamp. Errors from export or from opening the
    /// file are shown, not thrown.
    /// </summary>
    private void ExportToExcel(bool allColumns)
    {
        if (_currentData is null || _currentData.Rows.Count == 0) return;
        using var dialog = new SaveFileDialog { Filter = "Libro de Excel (*.xlsx)|*.xlsx", DefaultExt = "xlsx", AddExtension = true, FileName = $"{SafeFileName(_report.Nombre)}_{DateTime.Now:yyyyMMdd_HHmm}.xlsx", Title = "Exportar informe a Excel" };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            ExportCurrentData(dialog.FileName, allColumns);
            if (MessageBox.Show("El archivo Excel se ha creado correctamente. ¿Quieres abrirlo?", "Exportación completada", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                Process.Start(new ProcessStartInfo(dialog.FileName) { UseShellExecute = true });
        }
        catch (Exception exception)
        {
            MessageBox.Show(exception.Message, "No se ha podido exportar", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }


    /// <summary>
    /// Throws InvalidOperationException when there are no rows. It exports the sorted data with the
    /// current view report; the selected columns are the visible ones in the user's order, or null
    /// for all of them. The drag order is captured first so the export matches the grid.
    /// </summary>
    internal void ExportCurrentData(string path, bool allColumns = false)
    {
        if (_currentData is null || _currentData.Rows.Count == 0) throw new InvalidOperationException("No hay datos que exportar.");
        CaptureColumnOrder();
        _excelService.Export(path, _viewReport, SortedData(), allColumns ? null : _columnLayout.Where(column => column.Visible).Select(column => column.Field).ToArray());
    }

    /// <summary>
    /// Replaces each character not allowed in file names with an underscore; for example
    /// "Ventas/Mes" becomes "Ventas_Mes".
    /// </summary>
    private static string SafeFileName(string value)
    {
        var invalid = Path.GetInvalidFileNameChars();
        return new string(value.Select(character => invalid.Contains(character) ? '_' : character).ToArray());
    }

    private sealed record BooleanFilterOption(string Text, bool? Value)
    {
        /// <summary>
        /// The picker displays items through ToString, so only the caption shows.
        /// </summary>
        public override string ToString() => Text;
    }

    /// <summary>
    /// A record struct compares by row and column, so equal cells hash the same in _searchMatchSet.
    /// </summary>
    private readonly record struct SearchCell(int RowIndex, int ColumnIndex);
}
