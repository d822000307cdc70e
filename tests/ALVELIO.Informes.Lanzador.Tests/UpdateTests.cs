/*
 * Drives the report launcher's two update paths end to end: catalogue updates, which must carry a
 * valid signature for the right ERP, kind and customer, and program updates, which download an
 * installer named in a manifest and check its SHA-256 before running it. The UI tests open the
 * main form through a Scenario and swap its update services for ones whose HttpClient talks to an
 * UpdateServer, whose Files map decides what each path returns. Menu clicks go through Click,
 * which waits for the update to finish and for a new dialog message. The remaining tests call the
 * validators, the signature service and the manifest check directly, with one case per rule that
 * must refuse input.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using ALVELIO.Informes.Lanzador.Models;
using ALVELIO.Informes.Lanzador.Services;
using ALVELIO.Informes.Lanzador.Tests.Support;

namespace ALVELIO.Informes.Lanzador.Tests;

public class UpdateTests
{
    /// <summary>
    /// Paths as the UpdateServer serves them; the catalogue and its signature sit under the
    /// customer CLIENTEDEMO, and the installer path is also the one written into every manifest
    /// built by Manifest.
    /// </summary>
    private const string CatalogPath = "/INFORMES/SAGE200/CLIENTES/CLIENTEDEMO/catalogo.json";
    private const string SignaturePath = "/INFORMES/SAGE200/CLIENTES/CLIENTEDEMO/catalogo.sig.json";
    private const string ManifestPath = "/INFORMES/LANZADOR/actualizacion.json";
    private const string InstallerPath = "/INFORMES/LANZADOR/ALVELIO.Informes.Setup.sh";
    /// <summary>
    /// Program updates are expected to download into a new subfolder of this temporary folder;
    /// tests compare its subfolders before and after to find or clean up what one run created.
    /// </summary>
    private static readonly string DownloadRoot = Path.Combine(Path.GetTempPath(), "ALVELIO.Informes.Actualizacion");
    /// <summary>
    /// Catalogue JSON uses lowercase Spanish keys such as "consulta", so deserialising into
    /// ReportCatalog needs case-insensitive property matching.
    /// </summary>
    private static readonly JsonSerializerOptions CatalogJson = new() { PropertyNameCaseInsensitive = true };

    [Fact]
    public void UpdateCatalog_InstallsSignedCatalogueAndListsItsReports() => Ui.Run(() =>
    {
        // The scenario starts with no catalogue installed, which is why the results label reads "0
        // informes" before the first update.
        using var scenario = new Scenario(catalog: false);
        using var dialogs = new Dialogs();
        var server = new UpdateServer();
        var content = TestCatalog.Content();
        server.Files[CatalogPath] = content;
        // The signature is made over exactly these bytes, so the catalogue passes verification and
        // is installed.
        server.Files[SignaturePath] = TestCatalog.Signature(content);
        var form = ShowMainForm(scenario, server);
        Assert.Equal("0 informes", Ui.Field<Label>(form, "_resultsLabel").Text);

        Click(form, "Actualizar informes", dialogs);
        Assert.Equal(["Actualización de informes: Catálogo 1.0.0 instalado. Hay 4 informes disponibles."], dialogs.Messages);
        Assert.Equal("4 informes", Ui.Field<Label>(form, "_resultsLabel").Text);
        // The installed file must be byte for byte what the server returned, not a re-serialised
        // copy.
        Assert.Equal(content, File.ReadAllBytes(InstalledCatalog(scenario)));

        // A second update with the same version on the server must report that 1.0.0 is already
        // installed instead of reinstalling it.
        Click(form, "Actualizar informes", dialogs);
        Assert.Equal("Actualización de informes: Ya tienes instalada la versión 1.0.0.", dialogs.Last);
    });

    [Theory]
    [InlineData("altered", "El catálogo ha sido modificado después de ser firmado.")]
    [InlineData("other customer", "La firma no corresponde al ERP, tipo o cliente de este catálogo.")]
    [InlineData("unsafe sql", "La consulta ha sido rechazada")]
    public void UpdateCatalog_RefusedCatalogueChangesNothingAndSaysWhy(string kind, string reason) => Ui.Run(() =>
    {
        // This scenario starts with the 4-report catalogue installed; each refused case must leave
        // it unchanged on disk and in the list.
        using var scenario = new Scenario();
        using var dialogs = new Dialogs();
        var installed = File.ReadAllBytes(InstalledCatalog(scenario));
        // For "unsafe sql" the catalogue holds a single report whose query appends a DELETE after
        // the WHERE clause; the other cases use the normal reports.
        var reports = kind == "unsafe sql"
            ? [Report("""{"consulta":"SELECT TOP 5 CodigoArticulo, Familia, Precio FROM dbo.Articulos WHERE @Texto = '' DELETE FROM dbo.Articulos"}""")]
            : TestCatalog.AllReports;
        var content = TestCatalog.Content("1.1.0", reports);
        var server = new UpdateServer();
        // For "other customer" the signature claims OTROCLIENTE while the catalogue is downloaded
        // from the CLIENTEDEMO folder, so the context check must fail.
        server.Files[SignaturePath] = TestCatalog.Signature(content, "1.1.0", kind == "other customer" ? "OTROCLIENTE" : "CLIENTEDEMO");
        // For "altered" the bytes are changed after signing (TOP 5 becomes TOP 5000), so the
        // SHA-256 in the signature no longer matches.
        server.Files[CatalogPath] = kind == "altered" ? Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(content).Replace("TOP 5 ", "TOP 5000 ")) : content;
        var form = ShowMainForm(scenario, server);

        Click(form, "Actualizar informes", dialogs);
        // Exactly one message is expected: the refusal, with the general sentence first and the
        // specific reason after it.
        var message = Assert.Single(dialogs.Messages);
        Assert.StartsWith("No se pueden actualizar los informes: No se ha cambiado el catálogo local.", message);
        Assert.Contains(reason, message);
        Assert.Equal(installed, File.ReadAllBytes(InstalledCatalog(scenario)));
        Assert.Equal("4 informes", Ui.Field<Label>(form, "_resultsLabel").Text);
    });

    [Fact]
    public void UpdateApplication_DownloadsVerifiesAndLaunchesNewerInstaller() => Ui.Run(() =>
    {
        using var scenario = new Scenario();
        // YesToInstall accepts only the offer to download and install, so the test reaches the
        // download step without answering any other prompt.
        using var dialogs = new Dialogs { Answer = YesToInstall };
        var marker = Path.Combine(scenario.Root, "instalador-ejecutado");
        // More than one 80 KB read from a network that takes its time, so a progress callback
        // runs while the download is still open and before the installer is launched.
        var installer = Encoding.UTF8.GetBytes($"#!/bin/sh\ntouch '{marker}'\nexit 0\n#{new string('x', 200_000)}\n");
        var server = new UpdateServer();
        server.Files[ManifestPath] = Manifest("9.0.0", installer);
        server.Files[InstallerPath] = installer;
        var form = ShowMainForm(scenario, server);
        // Replaces the service set by ShowMainForm with one whose installer downloads go through
        // SlowDownloads, so the download lasts long enough for the status handler below to act.
        Ui.SetField(form, "_appUpdateService", new AppUpdateService(new HttpClient(new SlowDownloads(server))));
        // Snapshot of existing download folders, so the folder created by this run can be told
        // apart and deleted afterwards.
        var before = Downloads();
        var status = Ui.Field<Label>(form, "_statusLabel");
        string? downloaded = null;
        // While the status shows the download step, the handler finds the one new folder and its
        // one file and marks it executable with chmod, because the downloaded script cannot be
        // launched otherwise; the null check makes it run once.
        status.TextChanged += (_, _) =>
        {
            if (downloaded is not null || !status.Text.StartsWith("Descargando y verificando la actualización...")) return;
            downloaded = Directory.GetFiles(Downloads().Except(before).Single()).Single();
            Process.Start(new ProcessStartInfo("chmod", $"+x \"{downloaded}\"") { UseShellExecute = false })!.WaitForExit();
        };
        try
        {
            MenuItem(form, "Actualizar programa").PerformClick();
            // Stops waiting either when the installer has run, shown by the marker, or when a
            // second message appears, which would be an error; the assertion then shows that last
            // message.
            Ui.WaitUntil(() => File.Exists(marker) || dialogs.Messages.Count > 1);
            Assert.True(File.Exists(marker), dialogs.Last);
            // The only message must be the offer naming the new version 9.0.0 and the installed
            // 1.3.6; success adds no further dialog.
            Assert.StartsWith("Nueva versión de ALVELIO Informes: Está disponible la versión 9.0.0 (instalada: 1.3.6).", Assert.Single(dialogs.Messages));
            Assert.Equal(installer, File.ReadAllBytes(downloaded!));
            // After launching the installer the main form is expected to close and dispose itself.
            Ui.WaitUntil(() => form.IsDisposed);
        }
        finally
        {
            // Removes every download folder this run created, even when an assertion above failed.
            foreach (var folder in Downloads().Except(before)) Directory.Delete(folder, true);
        }
    });

    [Fact]
    public void UpdateApplication_SameVersionMissingManifestOrWrongChecksumLaunchNothing() => Ui.Run(() =>
    {
        using var scenario = new Scenario();
        using var dialogs = new Dialogs { Answer = YesToInstall };
        var server = new UpdateServer();
        var installer = Encoding.UTF8.GetBytes("#!/bin/sh\nexit 0\n");
        // The manifest announces 1.3.6, the version the scenario reports as installed, so the
        // first click must find nothing newer.
        server.Files[ManifestPath] = Manifest("1.3.6", installer);
        var form = ShowMainForm(scenario, server);

        Click(form, "Actualizar programa", dialogs);
        Assert.Equal("Actualización del programa: Ya tienes instalada la versión 1.3.6.", dialogs.Last);

        // Without a manifest the server has nothing at that path, which must be reported as no
        // update published rather than as an error.
        server.Files.Remove(ManifestPath);
        Click(form, "Actualizar programa", dialogs);
        Assert.Equal("Actualización no publicada: Todavía no hay una actualización del programa publicada en el servidor de ALVELIO.", dialogs.Last);

        server.Files[ManifestPath] = Manifest("9.0.0", installer);
        // The installer served now differs from the bytes whose hash the manifest publishes, so
        // verification must fail before anything runs.
        server.Files[InstallerPath] = Encoding.UTF8.GetBytes("#!/bin/sh\necho otro\n");
        var before = Downloads();
        Click(form, "Actualizar programa", dialogs);
        Assert.Equal("No se puede actualizar el programa: No se ha instalado ninguna actualización.\n\n" +
                     "El instalador descargado no coincide con su huella SHA-256 publicada. No se ha ejecutado.", dialogs.Last);
        // A failed checksum must leave no new download folder behind, and the form stays open
        // because nothing was launched.
        Assert.Empty(Downloads().Except(before));
        Assert.True(form.Visible);
    });

    [Theory]
    [InlineData("{}", null)]
    [InlineData("{'id':'-r'}", "El catálogo contiene un informe no válido o duplicado.")]
    [InlineData("{'id':'VENTAS-GRAFICO'}", "El catálogo contiene un informe no válido o duplicado.")]
    [InlineData("{'destino':'Informe.exe'}", "El catálogo contiene un informe no válido o duplicado.")]
    [InlineData("{'columnas':[]}", "número de columnas no permitido")]
    [InlineData("{'columnas':[{'campo':'CodigoArticulo','titulo':'Código','ancho':59}]}", "contiene una columna no válida")]
    [InlineData("{'columnas':[{'campo':'CodigoArticulo','titulo':'Código','ancho':421}]}", "contiene una columna no válida")]
    [InlineData("{'filtros':[{'parametro':'@Otro','etiqueta':'Otro','tipo':'texto'}]}", "contiene un filtro no válido")]
    [InlineData("{'filtros':[{'parametro':'@Texto','etiqueta':'Familia','tipo':'mantenimiento'}]}", "El mantenimiento 'Familia' no está bien configurado.")]
    [InlineData("{'presentacion':{'agruparPor':['Cliente']}}", "contiene una agrupación no válida")]
    [InlineData("{'presentacion':{'visualizacion':'tabla-jerarquica'}}", "contiene niveles de agrupación no válidos")]
    [InlineData("{'presentacion':{'totales':[{'campo':'Precio','operacion':'mediana'}]}}", "contiene un total no válido")]
    [InlineData("{'presentacion':{'visualizacion':'barras','campoCategoria':'Familia'}}", "no define correctamente los campos del gráfico")]
    [InlineData("{'presentacion':{'visualizacion':'tabla-jerarquica-stock','nivelesAgrupacion':[['CodigoArticulo']]}}", "requiere el lanzador 1.3.6")]
    public void ValidateCatalog_RefusesMalformedReports(string change, string? expected)
    {
        // Builds a catalogue with the chart report plus one small report altered by the row's
        // change; single quotes in the data are turned into double quotes so the JSON parses.
        var content = TestCatalog.Content("1.0.0", TestCatalog.VentasGrafico, Report(change.Replace('\'', '"')));
        var catalog = JsonSerializer.Deserialize<ReportCatalog>(content, CatalogJson)!;

        // The second argument lists the allowed objects; "dbo.*" admits the dbo.Articulos table
        // used by the base report. Messages are matched with Contains, so only a fragment must
        // appear; widths 59 and 421 are refused while the base report's 90 is accepted.
        var error = Record.Exception(() => CatalogUpdateService.ValidateCatalog(catalog, ["dbo.*"]));
        if (expected is null) Assert.Null(error);
        else Assert.Contains(expected, Assert.IsType<InvalidDataException>(error).Message);
    }

    [Theory]
    [InlineData("LUCKY", ErpProduct.Sage200, "1.2.0", " WHERE CodigoEmpresa = 16", null)]
    [InlineData("otro", ErpProduct.Sage50, "0.1", "", null)]
    [InlineData("lucky", ErpProduct.Sage50, "1.2.0", " WHERE CodigoEmpresa = 16", "Actualice")]
    [InlineData("LUCKY", ErpProduct.Sage200, "1.1.9", " WHERE CodigoEmpresa = 16", "Actualice")]
    [InlineData("LUCKY", ErpProduct.Sage200, "1.2.0", " WHERE CodigoEmpresa = @Empresa", "Actualice")]
    [InlineData("LUCKY", ErpProduct.Sage200, "1.2.0", " WHERE CodigoEmpresa = 15", "Todas")]
    [InlineData("LUCKY", ErpProduct.Sage200, "1.2.0", " WHERE CodigoEmpresa = 16 OR Precio > 0", "Todas")]
    [InlineData("LUCKY", ErpProduct.Sage200, "1.2.0", " JOIN dbo.Ventas v ON v.CodigoEmpresa = a.CodigoEmpresa WHERE v.CodigoEmpresa = 16", null)]
    [InlineData("LUCKY", ErpProduct.Sage200, "1.2.0", " JOIN dbo.Ventas v ON v.CodigoArticulo = a.CodigoArticulo WHERE a.CodigoEmpresa = 16", "Todas")]
    [InlineData("LUCKY", ErpProduct.Sage200, "1.2.0", " LEFT JOIN dbo.Ventas v ON a.CodigoEmpresa = v.CodigoEmpresa WHERE a.CodigoEmpresa = 16", null)]
    [InlineData("LUCKY", ErpProduct.Sage200, "1.2.0", " LEFT JOIN dbo.Ventas v ON a.CodigoEmpresa = v.CodigoEmpresa WHERE v.CodigoEmpresa = 16", "Todas")]
    [InlineData("LUCKY", ErpProduct.Sage200, "1.2.0", "options", "Todas")]
    [InlineData("LUCKY", ErpProduct.Sage200, "1.2.0", ", dbo.Existencias(16) e WHERE a.CodigoEmpresa = 16", "Todas")]
    [InlineData("LUCKY", ErpProduct.Sage200, "1.2.0", " WHERE a.CodigoEmpresa = 16 EXEC dbo.Recalcular", "Todas")]
    public void CustomerCatalogPolicy_RestrictsLuckyToCompany16(string code, ErpProduct erp, string version, string sql, string? expected)
    {
        // The word "options" selects a case where the main query filters company 16 but a filter's
        // option query on dbo.Familias does not.
        var options = sql == "options";
        // Each row appends its own clause to this query on alias a; the cases show that LUCKY on
        // Sage200 needs version 1.2.0 or later and a literal CodigoEmpresa = 16 on every table
        // read, a parameter, another company, an OR, a table function or a trailing EXEC being
        // refused, while "otro" is not restricted.
        var report = new ReportDefinition { Consulta = "SELECT TOP 5 a.CodigoArticulo FROM dbo.Articulos a" + (options ? " WHERE CodigoEmpresa = 16" : sql) };
        if (options) report.Filtros.Add(new() { Parametro = "@Familia", Opciones = new() { Consulta = "SELECT TOP 100 Codigo FROM dbo.Familias" } });
        var catalog = new ReportCatalog { Version = version, Informes = [report] };

        // The expected text is matched with StartsWith: rows expecting "Actualice" ask for a newer
        // catalogue, rows expecting "Todas" concern queries that are not limited to company 16.
        var error = Record.Exception(() => CustomerCatalogPolicy.Validate(catalog, erp, code));
        if (expected is null) Assert.Null(error);
        else Assert.StartsWith(expected, Assert.IsType<InvalidDataException>(error).Message);
    }

    [Theory]
    [InlineData("valid", null)]
    [InlineData("not json", "El archivo de firma del catálogo no es válido.")]
    [InlineData("schema", "Los metadatos de la firma del catálogo no son válidos.")]
    [InlineData("short hash", "Los metadatos de la firma del catálogo no son válidos.")]
    [InlineData("untrusted key", "La firma del catálogo utiliza una clave no autorizada: otra-clave.")]
    [InlineData("other content", "El catálogo ha sido modificado después de ser firmado.")]
    [InlineData("version edited", "La firma digital del catálogo no es válida.")]
    [InlineData("other erp", "La firma no corresponde al ERP, tipo o cliente de este catálogo.")]
    [InlineData("other kind", "La firma no corresponde al ERP, tipo o cliente de este catálogo.")]
    [InlineData("other customer", "La firma no corresponde al ERP, tipo o cliente de este catálogo.")]
    public void CatalogSignature_VerifyRefusesWhatDoesNotMatch(string kind, string? expected)
    {
        var content = TestCatalog.Content();
        // Signatures made over other content or for another ERP or customer are still well-formed
        // and validly signed, so only the content or context checks can refuse them.
        var signature = kind switch
        {
            "other content" => TestCatalog.Signature(TestCatalog.Content("1.0.0", TestCatalog.Articulos)),
            "other erp" => TestCatalog.Signature(content, erp: "SAGE50"),
            "other customer" => TestCatalog.Signature(content, customer: "OTRO"),
            _ => TestCatalog.Signature(content)
        };
        // The remaining cases edit one field of an otherwise valid signature document after it was
        // produced.
        var document = JsonNode.Parse(signature)!.AsObject();
        switch (kind)
        {
            case "schema": document["schemaVersion"] = 2; break;
            // Dropping the first hex digit leaves a hash one character short, which must be
            // refused as bad metadata before any comparison.
            case "short hash": document["sha256"] = TestCatalog.Sha256Hex(content)[1..]; break;
            case "untrusted key": document["keyId"] = "otra-clave"; break;
            // Changing the catalogue version inside the signature breaks the digital signature
            // itself, unlike a content change, which is reported as modification.
            case "version edited": document["catalogVersion"] = "1.0.1"; break;
            case "other kind": document["catalogKind"] = "GENERAL"; break;
        }
        // "{firma" is not valid JSON, so parsing the signature file itself fails.
        signature = kind == "not json" ? Encoding.UTF8.GetBytes("{firma") : Encoding.UTF8.GetBytes(document.ToJsonString());
        // The service trusts only the test public key; any other keyId must be named in the
        // refusal.
        var service = new CatalogSignatureService([TestCatalog.PublicKey]);

        // The expected messages are compared exactly, not as fragments.
        var error = Record.Exception(() => service.Verify(content, signature, new CatalogSignatureContext(ErpProduct.Sage200, ReportCatalogKind.Customer, "clientedemo")));
        if (expected is null) Assert.Null(error);
        else Assert.Equal(expected, Assert.IsType<InvalidDataException>(error).Message);
    }

    [Theory]
    [InlineData("https://catalog-updates.example/INFORMES/LANZADOR/Setup.exe", null)]
    [InlineData("http://catalog-updates.example/INFORMES/LANZADOR/Setup.exe", "no pertenece")]
    [InlineData("https://otro.example/INFORMES/LANZADOR/Setup.exe", "no pertenece")]
    [InlineData("https://catalog-updates.example:8443/INFORMES/LANZADOR/Setup.exe", "no pertenece")]
    [InlineData("https://usuario@catalog-updates.example/INFORMES/LANZADOR/Setup.exe", "no pertenece")]
    [InlineData("https://catalog-updates.example/INFORMES/LANZADOR/Setup.exe?v=2", "no pertenece")]
    [InlineData("https://catalog-updates.example/INFORMES/SAGE200/Setup.exe", "no pertenece")]
    [InlineData("https://catalog-updates.example/INFORMES/LANZADOR/a/Setup.exe", "no pertenece")]
    [InlineData("disabled", "Las actualizaciones están deshabilitadas en informes.json.")]
    public async Task AppUpdateCheck_RefusesUnauthorisedInstallerOrDisabledUpdates(string installer, string? expected)
    {
        var server = new UpdateServer();
        // Only the installer URL matters here; the one-byte installer just gives the manifest a
        // valid hash. The rows show that the URL must use https, the same host with its default
        // port, no user part and no query, and sit directly under /INFORMES/LANZADOR/.
        var manifest = JsonNode.Parse(Manifest("9.0.0", [1]))!.AsObject();
        manifest["instalador"] = installer;
        server.Files[ManifestPath] = Encoding.UTF8.GetBytes(manifest.ToJsonString());
        // Updates are disabled only for the "disabled" row, which must fail before any request
        // reaches the server.
        var settings = new CatalogUpdateSettings { Habilitadas = installer != "disabled" };

        var error = await Record.ExceptionAsync(() => new AppUpdateService(server.Client()).CheckAsync(settings));
        if (expected is null) Assert.Null(error);
        else Assert.Contains(expected, Assert.IsType<InvalidOperationException>(error).Message);
        if (installer == "disabled") Assert.Empty(server.Requests);
    }

    /// <summary>A small valid report with the given top-level properties replaced.</summary>
    private static JsonObject Report(string changes = "{}")
    {
        // The base report has one text filter on @Texto, a TOP 5 query on dbo.Articulos that uses
        // it, and three 90-wide columns, so it passes validation unchanged.
        var report = JsonNode.Parse("""
            {"id":"r","nombre":"R","categoria":"C","filtros":[{"parametro":"@Texto","etiqueta":"Texto","tipo":"texto"}],
             "consulta":"SELECT TOP 5 CodigoArticulo, Familia, Precio FROM dbo.Articulos WHERE (@Texto = '' OR Familia = @Texto)",
             "columnas":[{"campo":"CodigoArticulo","titulo":"C","ancho":90},{"campo":"Familia","titulo":"F","ancho":90},{"campo":"Precio","titulo":"P","ancho":90}]}
            """)!.AsObject();
        // Each top-level property of the change replaces the base one; DeepClone is needed because
        // a JsonNode that already has a parent cannot be attached to another object.
        foreach (var property in JsonNode.Parse(changes)!.AsObject().ToList()) report[property.Key] = property.Value?.DeepClone();
        return report;
    }

    /// <summary>
    /// The manifest publishes the installer's SHA-256 as lowercase hex and an installer URL on the
    /// update host.
    /// </summary>
    private static byte[] Manifest(string version, byte[] installer) => Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new
    {
        version,
        instalador = "https://catalog-updates.example" + InstallerPath,
        sha256 = TestCatalog.Sha256Hex(installer).ToLowerInvariant(),
        notas = new[] { "Mejoras" }
    }));

    /// <summary>
    /// Answers Yes only to the install offer and No to every other question.
    /// </summary>
    private static DialogResult YesToInstall(string text) =>
        text.Contains("¿Quieres descargarla e instalarla ahora?") ? DialogResult.Yes : DialogResult.No;

    /// <summary>
    /// Returns no folders when the download root has not been created yet.
    /// </summary>
    private static string[] Downloads() => Directory.Exists(DownloadRoot) ? Directory.GetDirectories(DownloadRoot) : [];

    /// <summary>
    /// Where the launcher keeps the installed CLIENTEDEMO customer catalogue for Sage200.
    /// </summary>
    private static string InstalledCatalog(Scenario scenario) =>
        Path.Combine(scenario.Config.DataDirectory, "Catalogos", "SAGE200", "CUSTOMER", "CLIENTEDEMO", "catalogo.json");

    private static MainForm ShowMainForm(Scenario scenario, UpdateServer server)
    {
        // Both update services are then bound to the given server's client, with the catalogue
        // signatures checked against the test public key.
        var form = scenario.ShowMainForm();
        Ui.SetField(form, "_catalogUpdateService", new CatalogUpdateService(server.Client(), new CatalogSignatureService([TestCatalog.PublicKey])));
        Ui.SetField(form, "_appUpdateService", new AppUpdateService(server.Client()));
        return form;
    }

    /// <summary>
    /// Finds the single settings-menu item with exactly this text; a missing or repeated text makes
    /// Single throw.
    /// </summary>
    private static ToolStripItem MenuItem(MainForm form, string text) =>
        Ui.Field<ContextMenuStrip>(form, "_settingsMenu").Items.Cast<ToolStripItem>().Single(item => item.Text == text);

    private static void Click(MainForm form, string text, Dialogs dialogs)
    {
        var item = MenuItem(form, text);
        // Counting messages first lets the wait below recognise the message this click adds.
        var count = dialogs.Messages.Count;
        item.PerformClick();
        // Waits until the item is enabled again with its original text and a new message has
        // appeared, so the call returns only after the update has finished and reported.
        Ui.WaitUntil(() => item.Enabled && item.Text == text && dialogs.Messages.Count > count);
    }

    /// <summary>
    /// Passes every request to the server and wraps only the installer response in a SlowStream.
    /// </summary>
    private sealed class SlowDownloads(UpdateServer server) : DelegatingHandler(server)
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var response = await base.SendAsync(request, cancellationToken);
            if (request.RequestUri!.AbsolutePath == InstallerPath)
                response.Content = new StreamContent(new SlowStream(await response.Content.ReadAsByteArrayAsync()));
            return response;
        }
    }

    private sealed class SlowStream(byte[] content) : MemoryStream(content)
    {
        public override async Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            // Each asynchronous read waits 20 ms before copying the next chunk from memory.
            await Task.Delay(20, cancellationToken);
            return Read(buffer, offset, count);
        }
    }
}
