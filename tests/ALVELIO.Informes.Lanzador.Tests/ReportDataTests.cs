/*
 * Tests the report side of the launcher: connection tests from the configuration form, report runs
 * in ReportViewerForm against a scenario database, the SQL validator, the stock merge service and
 * the cache for filter options. Viewer tests open a form through Open, which waits until Consultar
 * is enabled again and the status no longer ends with '...'. They then read private fields such as
 * _grid, _statusLabel and _filterControls by name. Log parses Diagnostico/cargas.jsonl under the
 * data directory into stage, outcome and SQL error number, which lets tests check the order and
 * result of each loading step. The validator, stock and cache tests call the services directly,
 * without a window.
 */
using System.Data;
using System.IO;
using System.Text.Json;
using ALVELIO.Informes.Lanzador.Controls;
using ALVELIO.Informes.Lanzador.Models;
using ALVELIO.Informes.Lanzador.Services;
using ALVELIO.Informes.Lanzador.Tests.Support;

namespace ALVELIO.Informes.Lanzador.Tests;

public class ReportDataTests
{
    /// <summary>
    /// A null expected value marks the writer case, whose text depends on
    /// DevelopmentWriteAccessAllowed. The writer is either blocked or allowed with a warning that
    /// applies to debugging only.
    /// </summary>
    [Theory]
    [InlineData("lector", "secreto", "Conexión correcta con lector")]
    [InlineData("escritor", "secreto", null)]
    [InlineData("lector", "equivocada", "No se puede conectar: ")]
    public void ConnectionTest_AcceptsReadOnlyLogins_WarnsOrBlocksWriters_ReportsFailures(string user, string password, string? expected) => Ui.Run(() =>
    {
        using var scenario = new Scenario(configured: false);
        using var dialogs = new Dialogs();
        var profile = new ConnectionProfile { Nombre = "Central", Erp = ErpProduct.Sage200, Conexion = scenario.Database.Settings(user, password) };
        var form = new ConfigurationForm(scenario.Config, scenario.Config.LoadTemplate(), profile, false, true, ErpProduct.Sage200);
        form.Show();
        var test = Ui.Button<StudioButton>(form, "Probar conexión");
        test.PerformClick();
        var result = Ui.Field<Label>(form, "_resultLabel");
        // The test runs asynchronously. Waiting until the button is enabled again and the
        // 'Comprobando' text is gone ensures the final result is on screen.
        Ui.WaitUntil(() => test.Enabled && !result.Text.StartsWith("Comprobando"));

        var writerAllowed = user == "escritor" && ReportDataService.DevelopmentWriteAccessAllowed;
        expected ??= writerAllowed ? "Sólo depuración: escritor conserva permisos de escritura" : "Conexión bloqueada: escritor";
        Assert.StartsWith(expected, result.Text);
        // Guardar is enabled only after a successful read-only test or an allowed writer.
        Assert.Equal(expected.StartsWith("Conexión correcta") || writerAllowed, Ui.Button<StudioButton>(form, "Guardar").Enabled);
        Assert.Empty(dialogs.Messages);
    });

    [Fact]
    public void Viewer_RunsOnShow_AndEachFilterReachesTheQuery() => Ui.Run(() =>
    {
        using var scenario = new Scenario();
        using var dialogs = new Dialogs();
        // opening is read before Show, so the first assertion proves the form sets its preparing
        // message up front and only queries once it is displayed.
        var form = Open(scenario, scenario.Report("articulos"), out var opening);
        Assert.Equal("Preparando consulta...", opening);
        Assert.Equal("5 registros", Status(form));
        Assert.Equal(["A1", "B2", "C3", "D4", "E5"], Codes(form));

        var filters = Ui.Field<Dictionary<string, Control>>(form, "_filterControls");
        filters["@Texto"].Text = "tornillo";
        Assert.Equal("2 registros", Click(form, "Consultar"));
        Assert.Equal(["A1", "F6"], Codes(form));
        // Each filter is cleared after its check, so every assertion sees one filter at a time
        // until the final block combines family and state.
        filters["@Texto"].Text = "";

        var state = (StudioProfilePicker)filters["@Baja"];
        Choose(state, "De baja");
        Click(form, "Consultar");
        Assert.Equal(["C3", "E5"], Codes(form));
        Choose(state, "Activos");
        Click(form, "Consultar");
        Assert.Equal(["A1", "B2", "D4", "F6"], Codes(form));
        Choose(state, "Todos");

        var since = (StudioDatePicker)filters["@Desde"];
        since.Value = new DateTime(2024, 1, 1);
        // The date filter applies only while Checked is true, so unchecking it afterwards removes
        // it from later runs.
        since.Checked = true;
        Assert.Equal("3 registros", Click(form, "Consultar"));
        Assert.Equal(["D4", "E5", "F6"], Codes(form));
        since.Checked = false;

        // The family filter is a composite control; its checklist is the private _choices field.
        var family = Ui.Field<CheckedListBox>(filters["@Familia"], "_choices");
        Check(family, "PIN");
        Click(form, "Consultar");
        Assert.Equal(["D4", "E5"], Codes(form));
        // PIN and JAR are now both checked. Combined with De baja, the result narrows to E5 alone.
        Check(family, "JAR");
        Choose(state, "De baja");
        Click(form, "Consultar");
        Assert.Equal(["E5"], Codes(form));
        Assert.Empty(dialogs.Messages);

        // The first five log lines come from the run triggered by Show, in stage order, all ok
        // with no SQL number. The family options load before the report query runs.
        var firstRun = Log(scenario).Take(5).ToList();
        Assert.Equal(["Validando filtros y licencia", "Conectando con SQL Server", "Cargando filtro «Familia»", "Ejecutando la consulta del informe", "Preparando resultados"],
            firstRun.Select(line => line.Stage));
        Assert.All(firstRun, line => Assert.Equal(("ok", (int?)null), (line.Outcome, line.SqlNumber)));
    });

    [Fact]
    public void StockReport_ShowsOneStockRowPerArticle_PaddedCodesIncluded() => Ui.Run(() =>
    {
        using var scenario = new Scenario();
        using var dialogs = new Dialogs();
        var form = Open(scenario, scenario.Report("ventas-existencias"), out _);
        Assert.Empty(dialogs.Messages);
        Assert.Equal("4 registros", Status(form));
        // Only rows tagged as stock rows are read here: one per article, with its label and
        // current stock. _currentData keeps all four sales rows, with A1 twice, and each row
        // carries its article's stock.
        var stock = Grid(form).Rows.Cast<DataRow>().Where(row => Equals(row[MetodosALVELIO.RowTypeColumn], "existencias"))
            .Select(row => ((string)row[MetodosALVELIO.RowLabelColumn], (decimal)row["STOCKACTUAL"])).ToList();
        Assert.Equal([("Existencias actuales · A1 · Tornillo M4", 120m), ("Existencias actuales · B2 · Tuerca M4", 40m), ("Existencias actuales · C3 · Arandela", 500m)], stock);
        var sales = Ui.Field<DataTable>(form, "_currentData").Rows.Cast<DataRow>();
        Assert.Equal([120m, 120m, 40m, 500m], sales.Select(row => (decimal)row["STOCKACTUAL"]));
    });

    [Fact]
    public void MaintenanceOptions_AreLoadedBeforeTheQuery_AndReusedUntilReload() => Ui.Run(() =>
    {
        using var scenario = new Scenario();
        using var dialogs = new Dialogs();
        var form = Open(scenario, scenario.Report("articulos"), out _);
        var family = Ui.Field<CheckedListBox>(Ui.Field<Dictionary<string, Control>>(form, "_filterControls")["@Familia"], "_choices");
        Assert.Equal(["Ferretería", "Jardín", "Pinturas"], Options(family));

        // This row is inserted after the options were loaded. A plain query must reuse the cached
        // list, and only Recargar filtros reloads it while keeping PIN checked.
        scenario.Database.Execute("INSERT INTO Familias VALUES ('ZAP', 'Zapatería')");
        Check(family, "PIN");
        Assert.Equal("2 registros", Click(form, "Consultar"));
        Assert.Equal(["Ferretería", "Jardín", "Pinturas"], Options(family));
        Assert.Equal("2 registros", Click(form, "Recargar filtros"));
        Assert.Equal(["Ferretería", "Jardín", "Pinturas", "Zapatería"], Options(family));
        Assert.Equal(["PIN"], family.CheckedItems.Cast<MaintenanceOption>().Select(option => option.Value));
        // Two loads in total: one when the form opens and one on reload.
        Assert.Equal(2, Log(scenario).Count(line => line.Stage == "Cargando filtro «Familia»"));
        Assert.Empty(dialogs.Messages);
    });

    [Fact]
    public void Cancel_StopsARunningQuery() => Ui.Run(() =>
    {
        using var scenario = new Scenario();
        using var dialogs = new Dialogs();
        // Fills a 3000-row table. The triple cross join below covers 3000³ = 27 billion
        // combinations, so the count runs long enough to be cancelled.
        scenario.Database.Execute("CREATE TABLE Lento (x INTEGER); WITH RECURSIVE c(x) AS (SELECT 1 UNION ALL SELECT x + 1 FROM c WHERE x < 3000) INSERT INTO Lento SELECT x FROM c");
        var report = Adhoc("lento", "SELECT TOP 1 COUNT(*) AS N FROM dbo.Lento a CROSS JOIN dbo.Lento b CROSS JOIN dbo.Lento c", "N");
        var form = new ReportViewerForm(report, scenario.Database.Settings(), () => true, scenario.Config.DataDirectory);
        form.Show();
        // Cancelling only once the query stage is showing ensures a running query, not the setup,
        // is what gets stopped.
        Ui.WaitUntil(() => Status(form) == "Ejecutando la consulta del informe...");
        Ui.Button<StudioButton>(form, "Cancelar").PerformClick();
        // The longer 10 000 ms wait allows for the cancellation to reach the running query.
        Ui.WaitUntil(() => Ui.Button<StudioButton>(form, "Consultar").Enabled, 10_000);
        Assert.Equal("Consulta cancelada", Status(form));
        // The last log entry records the query stage as cancelled, not as an error.
        Assert.Equal(("Ejecutando la consulta del informe", "cancelado", (int?)null), Log(scenario)[^1]);
        Assert.Empty(dialogs.Messages);
    });

    [Fact]
    public void RefusedQuery_NeverReachesTheDatabase() => Ui.Run(() =>
    {
        using var scenario = new Scenario();
        using var dialogs = new Dialogs();
        var report = Adhoc("ausente", "SELECT TOP 5 Codigo FROM dbo.NoExiste", "Codigo");
        var settings = scenario.Database.Settings();
        // Allowing only dbo.Articulos makes the validator refuse dbo.NoExiste. The null SQL number
        // in the log confirms the refusal happened locally.
        settings.TablasPermitidas = ["dbo.Articulos"];
        var form = Open(scenario, report, out _, settings);
        Assert.Equal("No se ha completado: Ejecutando la consulta del informe", Status(form));
        Assert.Equal("Error al consultar Sage: Paso: Ejecutando la consulta del informe.\n\nLa tabla 'dbo.NoExiste' no está autorizada en la configuración local.", dialogs.Last);
        Assert.Equal(("Ejecutando la consulta del informe", "error", (int?)null), Log(scenario)[^1]);

        // The same query, allowed, does reach SQLite and fails there with its error number.
        Open(scenario, report, out _);
        Assert.Contains("no such table", dialogs.Last);
        Assert.Equal(("Ejecutando la consulta del informe", "error", (int?)1), Log(scenario)[^1]);
    });

    /// <summary>
    /// allowed is one table pattern. 'dbo.*' admits any dbo table but not three-part or unqualified
    /// names, while a full name admits only that table. Bracketed names are compared without
    /// brackets, as '[dbo].[Lineas Venta]' shows. An accepted query needs TOP at most 5000 without
    /// PERCENT. Refused forms include: no TOP, a second statement with or without a semicolon, a
    /// comment, a subquery, UNION, a table hint and a table-valued function.
    /// </summary>
    [Theory]
    [InlineData("SELECT TOP 5000 Codigo FROM dbo.Articulos", "dbo.*", null)]
    [InlineData("SELECT TOP (10) a.Codigo FROM [dbo].[Articulos] a JOIN dbo.Familias f ON f.Codigo = a.Familia WHERE a.Codigo = @Codigo", "dbo.*", null)]
    [InlineData("SELECT TOP 10 Codigo FROM S200.dbo.Articulos", "S200.dbo.Articulos", null)]
    [InlineData("SELECT Codigo FROM dbo.Articulos", "dbo.*", "rechazada")]
    [InlineData("SELECT TOP 5001 Codigo FROM dbo.Articulos", "dbo.*", "rechazada")]
    [InlineData("SELECT TOP 10 PERCENT Codigo FROM dbo.Articulos", "dbo.*", "rechazada")]
    [InlineData("SELECT TOP 10 Codigo FROM dbo.Articulos SELECT TOP 10 Codigo FROM dbo.Familias", "dbo.*", "rechazada")]
    [InlineData("SELECT TOP 10 Codigo FROM dbo.Articulos; SELECT 1", "dbo.*", "rechazada")]
    [InlineData("SELECT TOP 10 Codigo FROM dbo.Articulos -- x", "dbo.*", "rechazada")]
    [InlineData("SELECT TOP 10 Codigo FROM dbo.Articulos WHERE Familia IN (SELECT Codigo FROM dbo.Familias)", "dbo.*", "rechazada")]
    [InlineData("SELECT TOP 10 Codigo FROM dbo.Articulos UNION ALL SELECT TOP 10 Codigo FROM dbo.Familias", "dbo.*", "rechazada")]
    [InlineData("SELECT TOP 10 Codigo FROM dbo.Articulos WITH (UPDLOCK)", "dbo.*", "rechazada")]
    [InlineData("SELECT TOP 10 Codigo FROM dbo.Clientes", "dbo.Articulos", "'dbo.Clientes' no está autorizada")]
    [InlineData("SELECT TOP 10 Codigo FROM S200.dbo.Articulos", "dbo.*", "'S200.dbo.Articulos' no está autorizada")]
    [InlineData("SELECT TOP 10 Codigo FROM Articulos", "dbo.*", "'Articulos' no está autorizada")]
    [InlineData("SELECT TOP 10 a.Codigo FROM dbo.Articulos a, dbo.Clientes c", "dbo.Articulos", "'dbo.Clientes' no está autorizada")]
    [InlineData("SELECT TOP 10 a.Codigo FROM dbo.Articulos a JOIN [dbo].[Lineas Venta] l ON l.Codigo = a.Codigo", "dbo.Articulos", "'dbo.Lineas Venta' no está autorizada")]
    [InlineData("SELECT TOP 10 a.Codigo FROM dbo.Articulos a, dbo.Existencias(16) e", "dbo.*", "rechazada")]
    public void Validator_AcceptsPlainSelects_AndRefusesEverythingElse(string sql, string allowed, string? refusal)
    {
        // A refusal must be an InvalidDataException; any other exception type fails the IsType
        // check.
        var error = Record.Exception(() => SqlSafetyValidator.Validate(sql, [allowed]));
        if (refusal is null) Assert.Null(error);
        else Assert.Contains(refusal, Assert.IsType<InvalidDataException>(error).Message);
    }

    [Fact]
    public void StockService_NormalisesKeys_AndRefusesInconsistentStock()
    {
        // Company 1 appears as a string, an int and a long, and the second A1 has trailing spaces.
        // Rows 0 and 1 still get the same key, so keys ignore the value's type and trailing
        // padding.
        var sales = Table(("1", "A1"), (1, "A1  "), (1L, "B2"));
        Assert.Equal(ReportStockService.Key(sales.Rows[0]), ReportStockService.Key(sales.Rows[1]));
        // The encoded list is pinned exactly. The duplicate A1 appears once, leaving two entries
        // between the '|' separators.
        Assert.Equal("|31003A0041003100|31003A0042003200|", ReportStockService.EncodeKeys(sales));

        // Builds a stock snapshot from the given rows, puts each stock value into every stock
        // field (null becomes DBNull), and returns the message Merge throws.
        string Refusal(params (object Company, object Article, object? Stock)[] stock)
        {
            var copy = sales.Copy();
            ReportStockService.AddColumns(copy);
            var snapshot = Table(stock.Select(row => (row.Company, row.Article)).ToArray());
            foreach (var field in ReportStockService.Fields) snapshot.Columns.Add(field, typeof(object));
            for (var i = 0; i < stock.Length; i++) foreach (var field in ReportStockService.Fields) snapshot.Rows[i][field] = stock[i].Stock ?? DBNull.Value;
            return Assert.Throws<InvalidDataException>(() => ReportStockService.Merge(copy, snapshot)).Message;
        }
        // Company 2 is not in the sales data, so its row counts as foreign. Next, a padded A1
        // duplicates A1, then B2 has no stock row, and finally B2 has a null stock.
        Assert.Contains("ajenas o duplicadas", Refusal((1, "A1", 5m), (1, "B2", 5m), (2, "A1", 5m)));
        Assert.Contains("ajenas o duplicadas", Refusal((1, "A1", 5m), (1, "A1 ", 5m), (1, "B2", 5m)));
        Assert.Contains("Faltan existencias", Refusal((1, "A1", 5m)));
        Assert.Contains("no informado", Refusal((1, "A1", 5m), (1, "B2", null)));

        var merged = sales.Copy();
        ReportStockService.AddColumns(merged);
        var good = Table((1, "A1"), (1, "B2"));
        // The expression "7" makes every stock field a computed constant, so a successful merge
        // must copy 7 into every sales row.
        foreach (var field in ReportStockService.Fields) good.Columns.Add(field, typeof(decimal), "7");
        ReportStockService.Merge(merged, good);
        Assert.All(merged.Rows.Cast<DataRow>(), row => Assert.Equal(7m, row["STOCKACTUAL"]));

        using var scenario = new Scenario();
        var report = scenario.Report("ventas-existencias");
        // The shipped definition passes. A sum total over STOCKACTUAL, or a filter that uses
        // KeyParameter, is then refused with the per-article balance message.
        ReportStockService.ValidateDefinition(report, ["dbo.*"]);
        report.Presentacion.Totales.Add(new ReportTotalDefinition { Campo = "STOCKACTUAL", Operacion = "suma" });
        Assert.Contains("saldos por artículo", Assert.Throws<InvalidDataException>(() => ReportStockService.ValidateDefinition(report, ["dbo.*"])).Message);
        report = scenario.Report("ventas-existencias");
        report.Filtros.Add(new ReportFilterDefinition { Parametro = ReportStockService.KeyParameter, Tipo = "texto" });
        Assert.Contains("saldos por artículo", Assert.Throws<InvalidDataException>(() => ReportStockService.ValidateDefinition(report, ["dbo.*"])).Message);
    }

    [Fact]
    public void OptionsCache_MissesWhenADependencyValueChanges()
    {
        var family = new ReportFilterDefinition
        {
            Parametro = "@Familia", Tipo = "mantenimiento",
            Opciones = new() { Consulta = "SELECT TOP 10 Codigo, Nombre FROM dbo.Familias WHERE Empresa = @Empresa", CampoValor = "Codigo", CampoTexto = "Nombre" }
        };
        var report = new ReportDefinition { Filtros = [new() { Parametro = "@Empresa", Tipo = "texto" }, new() { Parametro = "@Texto", Tipo = "texto" }, family] };
        var cache = new MaintenanceOptionsCache();
        // The options query uses only @Empresa, so a change to @Texto still hits the cache while a
        // change to @Empresa misses it.
        cache.Set(report, family, new Dictionary<string, object?> { ["@Empresa"] = "1", ["@Texto"] = "" }, [new MaintenanceOption("FER", "Ferretería")]);
        Assert.True(cache.TryGet(report, family, new Dictionary<string, object?> { ["@Empresa"] = "1", ["@Texto"] = "otro" }, out var options));
        Assert.Equal("FER", Assert.Single(options).Value);
        Assert.False(cache.TryGet(report, family, new Dictionary<string, object?> { ["@Empresa"] = "2", ["@Texto"] = "" }, out _));
    }

    /// <summary>
    /// An empty or blank server or database fails first. With SQL authentication, an empty user or
    /// password fails. '/no/existe' is never contacted because validation throws before any
    /// connection.
    /// </summary>
    [Theory]
    [InlineData("", "SAGE", true, "", "", "servidor y la base de datos")]
    [InlineData("/no/existe", " ", true, "", "", "servidor y la base de datos")]
    [InlineData("/no/existe", "SAGE", false, "", "secreto", "usuario y la contraseña")]
    [InlineData("/no/existe", "SAGE", false, "lector", "", "usuario y la contraseña")]
    public void TestConnection_RefusesIncompleteSettingsBeforeConnecting(string server, string database, bool windows, string user, string password, string message)
    {
        var settings = new DatabaseSettings { Servidor = server, BaseDatos = database, AutenticacionWindows = windows, UsuarioSql = user, ContrasenaSql = password };
        // GetAwaiter().GetResult() rethrows the original exception instead of an
        // AggregateException, so IsType can check it directly.
        var error = Record.Exception(() => new ReportDataService().TestConnectionAsync(settings).GetAwaiter().GetResult());
        Assert.Contains(message, Assert.IsType<InvalidDataException>(error).Message);
    }

    private static ReportViewerForm Open(Scenario scenario, ReportDefinition report, out string opening, DatabaseSettings? settings = null)
    {
        var form = new ReportViewerForm(report, settings ?? scenario.Database.Settings(), () => true, scenario.Config.DataDirectory);
        opening = Status(form);
        form.Show();
        // A status ending in '...' marks a stage still in progress, so both conditions together
        // mean the first run has finished.
        Ui.WaitUntil(() => Ui.Button<StudioButton>(form, "Consultar").Enabled && !Status(form).EndsWith("..."));
        form.Refresh();
        return form;
    }

    private static string Click(ReportViewerForm form, string button)
    {
        Ui.Button<StudioButton>(form, button).PerformClick();
        // Click waits only for Consultar to be enabled again, which covers both Consultar and
        // Recargar filtros.
        Ui.WaitUntil(() => Ui.Button<StudioButton>(form, "Consultar").Enabled);
        form.Refresh();
        return Status(form);
    }

    private static string Status(ReportViewerForm form) => Ui.Field<Label>(form, "_statusLabel").Text;

    private static DataTable Grid(ReportViewerForm form) => (DataTable)Ui.Field<DataGridView>(form, "_grid").DataSource;

    private static string[] Codes(ReportViewerForm form) => Grid(form).Rows.Cast<DataRow>().Select(row => Convert.ToString(row["CodigoArticulo"])!).ToArray();

    private static string[] Options(CheckedListBox list) => list.Items.Cast<MaintenanceOption>().Select(option => option.Text).ToArray();

    /// <summary>
    /// If no option has the value, FindIndex returns -1 and SetItemChecked throws instead of
    /// silently checking nothing.
    /// </summary>
    private static void Check(CheckedListBox list, string value) =>
        list.SetItemChecked(list.Items.Cast<MaintenanceOption>().ToList().FindIndex(option => option.Value == value), true);

    private static void Choose(StudioProfilePicker picker, string text)
    {
        // Steps through the indices until the visible text matches. There is no upper bound, so
        // the text must exist among the choices.
        for (var index = 0; picker.Text != text; index++) picker.SelectedIndex = index;
    }

    private static ReportDefinition Adhoc(string id, string sql, string column) =>
        new() { Id = id, Nombre = id, Consulta = sql, Columnas = [new() { Campo = column, Titulo = column, Ancho = 100 }] };

    /// <summary>
    /// Columns are typed as object so each value keeps its own type, which the key normalisation
    /// test depends on.
    /// </summary>
    private static DataTable Table(params (object Company, object Article)[] rows)
    {
        var table = new DataTable();
        table.Columns.Add("CODIGOEMPRESA", typeof(object));
        table.Columns.Add("CODIGOARTICULO", typeof(object));
        foreach (var (company, article) in rows) table.Rows.Add(company, article);
        return table;
    }

    /// <summary>
    /// A JSON null SqlNumber becomes a null int, so local refusals and cancellations can be told
    /// apart from database errors.
    /// </summary>
    private static List<(string Stage, string Outcome, int? SqlNumber)> Log(Scenario scenario) =>
        File.ReadAllLines(Path.Combine(scenario.Config.DataDirectory, "Diagnostico", "cargas.jsonl")).Select(line => JsonDocument.Parse(line).RootElement)
            .Select(line => (line.GetProperty("Stage").GetString()!, line.GetProperty("Outcome").GetString()!,
                line.GetProperty("SqlNumber").ValueKind == JsonValueKind.Null ? (int?)null : line.GetProperty("SqlNumber").GetInt32())).ToList();
}
