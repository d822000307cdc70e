/*
 * Exercises the report viewer form against the scenario's sample data: grouping with subtotals,
 * header sorting, search navigation, hiding and reordering columns, the bar chart and the Excel
 * export, plus the remembered choices that make each of these survive reopening. Open shows a
 * viewer and waits for its status to report the expected row count, so each test starts with the
 * query finished. Shape, Row and Rows read the grid back through its bound DataRowViews, using the
 * type and label columns MetodosALVELIO adds to grouped data. The non-UI tests call the totals,
 * grouping validation, column reconciliation, maintenance filter and chart directly.
 */
using System.Data;
using System.IO;
using ALVELIO.Informes.Lanzador.Controls;
using ALVELIO.Informes.Lanzador.Models;
using ALVELIO.Informes.Lanzador.Services;
using ALVELIO.Informes.Lanzador.Tests.Support;
using ClosedXML.Excel;

namespace ALVELIO.Informes.Lanzador.Tests;

public class ViewerTests
{
    /// <summary>
    /// The report's own grouping by client: each client has a group row, two details and a
    /// subtotal, and one grand total closes the list.
    /// </summary>
    private const string OwnGrouping = "grupo:Cliente: Ferretería Sol|detalle:|detalle:|subtotal:Subtotal · Cliente: Ferretería Sol|grupo:Cliente: Obras Norte|detalle:|detalle:|subtotal:Subtotal · Cliente: Obras Norte|total:TOTAL GENERAL";

    [Fact]
    public void GroupedReportShowsItsGroupingAndRemembersTheChosenOne() => Ui.Run(() =>
    {
        using var scenario = new Scenario();
        using var dialogs = new Dialogs();
        var viewer = Open(scenario, "ventas-cliente", 4);
        var grid = Ui.Field<DataGridView>(viewer, "_grid");
        Assert.Equal(OwnGrouping, Shape(grid));
        // Obras Norte adds up to 27.75 and the grand total is 60.75, so Ferretería Sol's subtotal
        // is 33, the same amounts the chart test expects.
        Assert.Equal(27.75, Convert.ToDouble(Row(grid, "Subtotal · Cliente: Obras Norte")["Importe"]));
        Assert.Equal(60.75, Convert.ToDouble(Row(grid, "TOTAL GENERAL")["Importe"]));
        Assert.Equal(135.0, Convert.ToDouble(Row(grid, "TOTAL GENERAL")["Unidades"]));
        // A table report must hide the chart.
        Assert.False(Ui.Field<BarChartControl>(viewer, "_chart").Visible);

        // Registers what to do when the grouping dialog opens: add the first available field as a
        // second level and apply.
        dialogs.On<ReportGroupingForm>(form =>
        {
            Ui.Field<ListBox>(form, "_available").SelectedIndex = 0;
            Ui.Button<StudioButton>(form, "Añadir →").PerformClick();
            Ui.Button<StudioButton>(form, "Aplicar").PerformClick();
        });
        Ui.Button<StudioButton>(viewer, "Agrupación").PerformClick();
        Ui.Button<StudioButton>(viewer, "Agrupar por").PerformClick();
        // With Artículo nested under Cliente each article gets its own group and subtotal,
        // indented four spaces; Ferretería Sol has A1 and B2, Obras Norte A1 and C3.
        const string nested = "grupo:Cliente: Ferretería Sol|grupo:    Artículo: A1|detalle:|subtotal:    Subtotal · Artículo: A1|grupo:    Artículo: B2|detalle:|subtotal:    Subtotal · Artículo: B2|subtotal:Subtotal · Cliente: Ferretería Sol|"
            + "grupo:Cliente: Obras Norte|grupo:    Artículo: A1|detalle:|subtotal:    Subtotal · Artículo: A1|grupo:    Artículo: C3|detalle:|subtotal:    Subtotal · Artículo: C3|subtotal:Subtotal · Cliente: Obras Norte|total:TOTAL GENERAL";
        Assert.Equal(nested, Shape(grid));
        Assert.Equal("Cliente → Artículo", Ui.Field<Label>(viewer, "_groupingSummary").Text);
        Assert.Empty(dialogs.Messages);

        viewer.Close();
        // Reopening must restore the chosen grouping, so it is stored between viewers.
        viewer = Open(scenario, "ventas-cliente", 4);
        Assert.Equal(nested, Shape(Ui.Field<DataGridView>(viewer, "_grid")));
        var preferences = new ReportGroupingPreferencesService(scenario.Config.DataDirectory);
        var settings = scenario.Database.Settings();
        // Stored groupings are found despite a leading space and different case in the server
        // name, but not for another database or another report.
        Assert.NotNull(preferences.Load(scenario.Report("ventas-cliente"), new DatabaseSettings { Servidor = " " + settings.Servidor.ToUpperInvariant(), BaseDatos = "sage" }));
        Assert.Null(preferences.Load(scenario.Report("ventas-cliente"), new DatabaseSettings { Servidor = settings.Servidor, BaseDatos = "OTRA" }));
        Assert.Null(preferences.Load(scenario.Report("ventas-grafico"), settings));

        Ui.Button<StudioButton>(viewer, "Agrupación").PerformClick();
        // Resetting returns to the report's own grouping and, as the reopen below shows, the reset
        // is what is remembered.
        Ui.Button<StudioButton>(viewer, "Restablecer original").PerformClick();
        Assert.Equal(OwnGrouping, Shape(Ui.Field<DataGridView>(viewer, "_grid")));
        Assert.Equal("Cliente · original", Ui.Field<Label>(viewer, "_groupingSummary").Text);
        viewer.Close();
        viewer = Open(scenario, "ventas-cliente", 4);
        Assert.Equal(OwnGrouping, Shape(Ui.Field<DataGridView>(viewer, "_grid")));
    });

    [Fact]
    public void HeaderClickSortsAndTheSecondClickReverses() => Ui.Run(() =>
    {
        using var scenario = new Scenario();
        var viewer = Open(scenario, "articulos", 5);
        var grid = Ui.Field<DataGridView>(viewer, "_grid");
        var status = Ui.Field<Label>(viewer, "_statusLabel");
        // Simulates a left click on the column's header cell; row index -1 denotes the header row.
        void ClickHeader(string field) => Ui.Call(grid, "OnColumnHeaderMouseClick",
            new DataGridViewCellMouseEventArgs(grid.Columns[field].Index, -1, 5, 5, new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0)));
        string Codes() => string.Join(",", grid.Rows.Cast<DataGridViewRow>().Select(row => row.Cells["CodigoArticulo"].Value));

        Assert.Equal("A1,B2,C3,D4,E5", Codes());
        // Boolean values are displayed as Sí/No.
        Assert.Equal(["No", "No", "Sí", "No", "Sí"], grid.Rows.Cast<DataGridViewRow>().Select(row => row.Cells["Baja"].FormattedValue));
        ClickHeader("Precio");
        Assert.Equal("5 registros · Ordenado por Precio ↑", status.Text);
        // Ascending by price gives C3,B2,A1,E5,D4, and the second click gives exactly the reverse
        // order.
        Assert.Equal("C3,B2,A1,E5,D4", Codes());
        Assert.Equal(SortOrder.Ascending, grid.Columns["Precio"].HeaderCell.SortGlyphDirection);
        ClickHeader("Precio");
        Assert.Equal("5 registros · Ordenado por Precio ↓", status.Text);
        Assert.Equal("D4,E5,A1,B2,C3", Codes());
        ClickHeader("DescripcionArticulo");
        Assert.Equal("5 registros · Ordenado por Descripción ↑", status.Text);
        Assert.Equal("C3,E5,D4,A1,B2", Codes());
        // Sorting by another column clears the glyph on the previous one.
        Assert.Equal(SortOrder.None, grid.Columns["Precio"].HeaderCell.SortGlyphDirection);
    });

    [Fact]
    public void SearchMarksMatchesAndNextPreviousMoveThroughThem() => Ui.Run(() =>
    {
        using var scenario = new Scenario();
        var viewer = Open(scenario, "articulos", 5);
        var grid = Ui.Field<DataGridView>(viewer, "_grid");
        var status = Ui.Field<Label>(viewer, "_searchStatusLabel");
        var next = Ui.Button<StudioButton>(viewer, "Siguiente →");
        var previous = Ui.Button<StudioButton>(viewer, "← Anterior");
        Assert.Equal("Sin búsqueda", status.Text);
        Assert.False(next.Enabled);

        Ui.Field<TextBox>(viewer, "_searchTextBox").Text = "m4";
        // The search result appears asynchronously, so the test waits for the status to change
        // first.
        Ui.WaitUntil(() => status.Text != "Sin búsqueda");
        Assert.Equal("1 de 2", status.Text);
        // "m4" matches two rows; the first match becomes the current cell, and matching cells get
        // the match colour while others do not.
        Assert.Equal((0, "DescripcionArticulo"), (grid.CurrentCell.RowIndex, grid.CurrentCell.OwningColumn.Name));
        Assert.Equal(StudioTheme.Match, Format(viewer, grid, 1, "DescripcionArticulo").BackColor);
        Assert.NotEqual(StudioTheme.Match, Format(viewer, grid, 2, "DescripcionArticulo").BackColor);
        next.PerformClick();
        Assert.Equal("2 de 2", status.Text);
        Assert.Equal(1, grid.CurrentCell.RowIndex);
        // Moving past the last match wraps to the first, and going back from the first wraps to
        // the last.
        next.PerformClick();
        Assert.Equal("1 de 2", status.Text);
        previous.PerformClick();
        Assert.Equal("2 de 2", status.Text);
        Assert.Equal(1, grid.CurrentCell.RowIndex);

        Ui.Field<TextBox>(viewer, "_searchTextBox").Text = "zzz";
        Ui.WaitUntil(() => status.Text == "Sin coincidencias");
        // With no matches both navigation buttons are disabled.
        Assert.False(next.Enabled || previous.Enabled);
    });

    [Fact]
    public void ColumnsHideAndReorderKeepOneVisibleAndAreRemembered() => Ui.Run(() =>
    {
        using var scenario = new Scenario();
        var viewer = Open(scenario, "articulos", 5);
        var grid = Ui.Field<DataGridView>(viewer, "_grid");
        var checks = Ui.Field<Dictionary<string, StudioCheckBox>>(viewer, "_columnChecks");
        Ui.Button<StudioButton>(viewer, "Columnas").PerformClick();

        // Hiding four of the six columns leaves Código and Precio.
        foreach (var field in new[] { "DescripcionArticulo", "Familia", "Baja", "FechaAlta" }) checks[field].Checked = false;
        Assert.Equal(["CodigoArticulo", "Precio"], Visible(grid));
        Assert.StartsWith("2 de 6 columnas", Ui.Field<Label>(viewer, "_columnsSummary").Text);
        Assert.True(checks["Precio"].Enabled);
        checks["CodigoArticulo"].Checked = false;
        Assert.Equal(["Precio"], Visible(grid));
        // Once only Precio is visible its checkbox is disabled, so the last visible column cannot
        // be hidden.
        Assert.False(checks["Precio"].Enabled);
        var layout = Ui.Field<List<ReportColumnPreference>>(viewer, "_columnLayout");
        // A layout with every column hidden is refused and the grid keeps its current columns.
        Assert.Throws<InvalidDataException>(() => viewer.ApplyColumnLayout(layout.Select(column => column with { Visible = false }).ToList()));
        Assert.Equal(["Precio"], Visible(grid));
        // Moves the last column, Precio, to the front while keeping the others in order.
        viewer.ApplyColumnLayout([layout[5], .. layout.Take(5)]);
        string[] order = ["Precio", "Código", "Descripción", "Familia", "Baja", "Alta"];
        Assert.Equal(order, Choices(viewer));

        // A newly opened viewer must restore both the order and the hidden columns, including the
        // disabled last checkbox.
        var next = Open(scenario, "articulos", 5);
        Assert.Equal(order, Choices(next));
        Assert.Equal(["Precio"], Visible(Ui.Field<DataGridView>(next, "_grid")));
        Assert.False(Ui.Field<Dictionary<string, StudioCheckBox>>(next, "_columnChecks")["Precio"].Enabled);
    });

    [Fact]
    public void BarsReportDrawsOneBarPerRowScaledToTheLargest() => Ui.Run(() =>
    {
        using var scenario = new Scenario();
        var viewer = Open(scenario, "ventas-grafico", 2);
        var chart = Ui.Field<BarChartControl>(viewer, "_chart");
        Assert.True(chart.Visible);
        Assert.True(chart.Width > 200 && chart.Height > 100);
        using var bitmap = new Bitmap(chart.Width, chart.Height);
        chart.DrawToBitmap(bitmap, new Rectangle(Point.Empty, chart.Size));
        var accent = StudioTheme.Accent.ToArgb();
        // Counts pixels drawn in the chart's accent colour within a range of columns.
        int BarPixels(int from, int to)
        {
            var count = 0;
            for (var x = from; x < to; x++)
                for (var y = 0; y < bitmap.Height; y++)
                    if (bitmap.GetPixel(x, y).ToArgb() == accent) count++;
            return count;
        }
        var left = BarPixels(0, bitmap.Width / 2);
        var right = BarPixels(bitmap.Width / 2, bitmap.Width);
        // More than 1000 accent pixels on the left show that the Ferretería Sol bar was actually
        // drawn.
        Assert.True(left > 1000, $"Barra de Ferretería Sol: {left} píxeles");
        // The right bar must be about 27.75/33 ≈ 0.84 of the left one, within 0.04, since bars
        // scale to the largest value.
        Assert.InRange(right / (double)left, 27.75 / 33 - 0.04, 27.75 / 33 + 0.04);
        Assert.Equal([33, 27.75], Rows(Ui.Field<DataGridView>(viewer, "_grid")).Select(row => Convert.ToDouble(row["Importe"])));
    });

    [Fact]
    public void ExcelExportWritesTitleHeadersAndRowsAndNothingWithoutRows() => Ui.Run(() =>
    {
        using var scenario = new Scenario();
        using var dialogs = new Dialogs();
        var viewer = Open(scenario, "ventas-cliente", 4);
        Ui.Field<Dictionary<string, StudioCheckBox>>(viewer, "_columnChecks")["Fecha"].Checked = false;
        var visiblePath = Path.Combine(scenario.Root, "visibles.xlsx");
        // The next save dialog is answered with this path.
        dialogs.File(visiblePath);
        Assert.True(Ui.Field<Button>(viewer, "_exportButton").Enabled);
        Ui.Field<ContextMenuStrip>(viewer, "_exportMenu").Items.Cast<ToolStripItem>().Single(item => item.Text == "Columnas visibles").PerformClick();
        Assert.Equal(["Exportación completada: El archivo Excel se ha creado correctamente. ¿Quieres abrirlo?"], dialogs.Messages);
        using (var book = new XLWorkbook(visiblePath))
        {
            var sheet = book.Worksheet(1);
            Assert.Equal("Ventas por cliente", sheet.Cell(1, 1).GetString());
            // The title is in row 1 and headers in row 4; with Fecha hidden only four headers are
            // written, so empty cells are dropped before comparing.
            Assert.Equal(["Cliente", "Artículo", "Unidades", "Importe"], Enumerable.Range(1, 5).Select(column => sheet.Cell(4, column).GetString()).Where(text => text.Length > 0));
            // Data starts at row 5: group row 5, details 6–7, subtotal 8, then Obras Norte in rows
            // 9–12, the grand total in row 13 and nothing after it.
            Assert.Equal("Cliente: Ferretería Sol", sheet.Cell(5, 1).GetString());
            Assert.Equal(("A1", 25.0), (sheet.Cell(6, 2).GetString(), sheet.Cell(6, 4).GetDouble()));
            Assert.Equal(("Subtotal · Cliente: Ferretería Sol", 33.0), (sheet.Cell(8, 1).GetString(), sheet.Cell(8, 4).GetDouble()));
            Assert.Equal(("TOTAL GENERAL", 60.75), (sheet.Cell(13, 1).GetString(), sheet.Cell(13, 4).GetDouble()));
            Assert.True(sheet.Cell(14, 1).IsEmpty());
        }
        var allPath = Path.Combine(scenario.Root, "todas.xlsx");
        // With allColumns the hidden Fecha column is exported too, in its report position.
        viewer.ExportCurrentData(allPath, allColumns: true);
        using (var book = new XLWorkbook(allPath))
            Assert.Equal(["Cliente", "Artículo", "Fecha", "Unidades", "Importe"], Enumerable.Range(1, 5).Select(column => book.Worksheet(1).Cell(4, column).GetString()));

        viewer = Open(scenario, "articulos", 5);
        var plainPath = Path.Combine(scenario.Root, "articulos.xlsx");
        viewer.ExportCurrentData(plainPath);
        using (var book = new XLWorkbook(plainPath))
        {
            var sheet = book.Worksheet(1);
            Assert.Equal("Artículos", sheet.Cell(1, 1).GetString());
            Assert.Equal(["Código", "Descripción", "Familia", "Baja", "Alta", "Precio"], Enumerable.Range(1, 6).Select(column => sheet.Cell(4, column).GetString()));
            // Five articles fill rows 5–9 and row 10 is empty; row 8 is D4, priced 12.5.
            Assert.Equal(["A1", "B2", "C3", "D4", "E5", ""], Enumerable.Range(5, 6).Select(row => sheet.Cell(row, 1).GetString()));
            Assert.Equal(12.5, sheet.Cell(8, 6).GetDouble());
            // Dates are written as real Excel dates, not text.
            Assert.Equal((XLDataType.DateTime, new DateTime(2020, 1, 1)), (sheet.Cell(5, 5).DataType, sheet.Cell(5, 5).GetDateTime()));
        }

        Ui.Field<Dictionary<string, Control>>(viewer, "_filterControls")["@Texto"].Text = "ninguno";
        Ui.Button<StudioButton>(viewer, "Consultar").PerformClick();
        // A filter text that matches nothing yields zero rows, which disables the export button.
        Ui.WaitUntil(() => Ui.Field<Label>(viewer, "_statusLabel").Text == "0 registros");
        Assert.False(Ui.Field<Button>(viewer, "_exportButton").Enabled);
        var emptyPath = Path.Combine(scenario.Root, "vacio.xlsx");
        // Exporting with no rows throws and creates no file.
        Assert.Throws<InvalidOperationException>(() => viewer.ExportCurrentData(emptyPath));
        Assert.False(File.Exists(emptyPath));
        // Only the first export, made through the menu, showed a message; direct ExportCurrentData
        // calls add none.
        Assert.Single(dialogs.Messages);
    });

    [Fact]
    public void TotalsSkipNullsKeepMinMaxTypeAndRejectUnknownOperations()
    {
        var table = new DataTable();
        table.Columns.Add("N", typeof(int));
        foreach (var value in new object[] { 4, DBNull.Value, 2 }) table.Rows.Add(value);
        var rows = table.Rows.Cast<DataRow>().ToList();
        // The DBNull row is skipped: count 2, average (4+2)/2 = 3 and sum 6, both as decimal, and
        // the operation name is matched regardless of case.
        Assert.Equal(2, MetodosALVELIO.Calcular(rows, "N", "conteo"));
        Assert.Equal(3m, MetodosALVELIO.Calcular(rows, "N", "media"));
        Assert.Equal(6m, MetodosALVELIO.Calcular(rows, "N", "SUMA"));
        // Minimum and maximum keep the column's int type instead of converting to decimal.
        Assert.Equal(2, Assert.IsType<int>(MetodosALVELIO.Calcular(rows, "N", "minimo")));
        Assert.Equal(4, Assert.IsType<int>(MetodosALVELIO.Calcular(rows, "N", "maximo")));
        // Over only a null row, count is 0 while sum returns null.
        Assert.Equal(0, MetodosALVELIO.Calcular(rows.Skip(1).Take(1), "N", "conteo"));
        Assert.Null(MetodosALVELIO.Calcular(rows.Skip(1).Take(1), "N", "suma"));
        Assert.Throws<InvalidDataException>(() => MetodosALVELIO.Calcular(rows, "N", "mediana"));
    }

    [Theory]
    [InlineData(true, "A;B|C")]
    [InlineData(true, "")]
    [InlineData(false, "A|B|C|D|E|F")]
    [InlineData(false, "A|a")]
    [InlineData(false, "A;a")]
    [InlineData(false, "__ALVELIO_TIPO")]
    [InlineData(false, "Z")]
    [InlineData(false, "A|")]
    public void GroupingLevelsAreValidatedAgainstTheReportColumns(bool valid, string levels)
    {
        // The report has columns A–F plus the internal __ALVELIO_TIPO column.
        var report = new ReportDefinition { Columnas = "A B C D E F __ALVELIO_TIPO".Split(' ').Select(field => new ReportColumnDefinition { Campo = field }).ToList() };
        // Levels are separated by '|' and fields within a level by ';'; "A|" yields an empty
        // second level.
        var parsed = levels.Length == 0 ? [] : levels.Split('|').Select(level => level.Split([';'], StringSplitOptions.RemoveEmptyEntries).ToList()).ToList();
        // Valid cases are one level with two fields followed by a second level, or no levels; six
        // levels, a field repeated in another case, the internal column, an unknown field and an
        // empty level are all refused.
        Assert.Equal(valid, ReportGrouping.IsValid(report, parsed));
        if (!valid) Assert.Throws<InvalidDataException>(() => ReportGrouping.Apply(report, parsed));
    }

    [Fact]
    public void ColumnPreferencesAreReconciledWithTheReport()
    {
        var report = new ReportDefinition { Columnas = "Alfa Beta Gamma".Split(' ').Select(field => new ReportColumnDefinition { Campo = field }).ToList() };
        Assert.Equal(new List<ReportColumnPreference> { new("Gamma", false), new("Alfa", true), new("Beta", true) },
            ReportColumnPreferencesService.Reconcile(report, [new("gamma", false), new("Retirada", true), new("ALFA", true)]));
        // A field saved twice in different case, or every column hidden, is refused.
        Assert.Throws<InvalidDataException>(() => ReportColumnPreferencesService.Reconcile(report, [new("Alfa", true), new("alfa", false)]));
        Assert.Throws<InvalidDataException>(() => ReportColumnPreferencesService.Reconcile(report, [new("Alfa", false), new("Beta", false), new("Gamma", false)]));
    }

    [Fact]
    public void MaintenanceFilterSerializesItsChoicesAndKeepsThoseStillOffered() => Ui.Run(() =>
    {
        MaintenanceOption[] options = [new("FER", "Ferretería"), new("PIN", "Pinturas"), new("JAR", "Jardín")];
        using var several = new MaintenanceFilterControl(true);
        var choices = Ui.Field<CheckedListBox>(several, "_choices");
        several.SetOptions(options);
        Assert.Equal("", several.SerializedValue);
        choices.SetItemChecked(2, true);
        Assert.Equal("JAR", several.SerializedValue);
        choices.SetItemChecked(0, true);
        // Several choices serialise with leading, trailing and separating '|' in option order,
        // while a single choice is the bare code.
        Assert.Equal("|FER|JAR|", several.SerializedValue);
        // New options drop choices no longer offered, so only JAR survives.
        several.SetOptions([new("JAR", "Jardín"), new("PIN", "Pinturas")]);
        Assert.Equal("JAR", several.SerializedValue);
        several.ClearSelection();
        Assert.Equal("", several.SerializedValue);

        using var single = new MaintenanceFilterControl(false);
        single.SetOptions(options);
        Ui.Field<CheckedListBox>(single, "_choices").SetItemChecked(0, true);
        Ui.Field<CheckedListBox>(single, "_choices").SetItemChecked(1, true);
        // In single-choice mode checking a second item replaces the first.
        Assert.Equal("PIN", single.SerializedValue);
    });

    [Fact]
    public void ChartRejectsAFieldTheDataLacks()
    {
        var table = new DataTable();
        table.Columns.Add("Cliente");
        using var chart = new BarChartControl();
        // The refusal names the missing value field inside «».
        var error = Assert.Throws<InvalidDataException>(() => chart.SetData(table, "Cliente", "Importe"));
        Assert.Contains("«Importe»", error.Message);
    }

    private static ReportViewerForm Open(Scenario scenario, string id, int rows)
    {
        var viewer = new ReportViewerForm(scenario.Report(id), scenario.Database.Settings(), () => true, scenario.Config.DataDirectory);
        viewer.Show();
        // The query runs asynchronously; the status showing the expected row count marks it as
        // done.
        Ui.WaitUntil(() => Ui.Field<Label>(viewer, "_statusLabel").Text == $"{rows} registros");
        return viewer;
    }

    private static IEnumerable<DataRowView> Rows(DataGridView grid) => grid.Rows.Cast<DataGridViewRow>().Select(row => (DataRowView)row.DataBoundItem);

    /// <summary>
    /// Each row becomes "type:label" from the columns MetodosALVELIO adds, joined with '|'; detail
    /// rows have an empty label.
    /// </summary>
    private static string Shape(DataGridView grid) =>
        string.Join("|", Rows(grid).Select(row => row[MetodosALVELIO.RowTypeColumn] + ":" + row[MetodosALVELIO.RowLabelColumn]));

    /// <summary>
    /// Throws unless exactly one row carries this label.
    /// </summary>
    private static DataRowView Row(DataGridView grid, string label) =>
        Rows(grid).Single(row => Equals(row[MetodosALVELIO.RowLabelColumn], label));

    /// <summary>
    /// Visible columns in the order shown on screen, not the collection order.
    /// </summary>
    private static IEnumerable<string> Visible(DataGridView grid) =>
        grid.Columns.Cast<DataGridViewColumn>().Where(column => column.Visible).OrderBy(column => column.DisplayIndex).Select(column => column.Name);


    /// <summary>
    /// Checkbox texts in the panel's order, which follows the column layout.
    /// </summary>
    private static IEnumerable<string> Choices(ReportViewerForm viewer) =>
        Ui.Field<FlowLayoutPanel>(viewer, "_columnChoices").Controls.Cast<Control>().Select(check => check.Text);

    private static DataGridViewCellStyle Format(ReportViewerForm viewer, DataGridView grid, int row, string field)
    {
        var cell = grid.Rows[row].Cells[field];
        var arguments = new DataGridViewCellFormattingEventArgs(cell.ColumnIndex, row, cell.Value, typeof(string), new DataGridViewCellStyle());
        // Invokes the private formatting handler with a fresh style and returns the style it
        // filled in.
        Ui.Call(viewer, "FormatGridCell", grid, arguments);
        return arguments.CellStyle;
    }
}
