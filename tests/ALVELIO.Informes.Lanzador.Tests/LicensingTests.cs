/*
 * Tests the licence service and the licence window against a temporary folder that belongs to one
 * test. Each test builds a LicenseService over _root, installs or writes licence files through the
 * TestLicense helper, and then either calls the service directly or drives WinForms controls. The
 * controls are found by private field name or by button caption. The Dialogs helper supplies the
 * path that an import asks for and records the messages shown, so a test queues a path before
 * clicking Importar licencia and then inspects what was recorded. Window tests run inside Ui.Run
 * and wait for the Shown event before they assert anything.
 */
using System.IO;
using System.Reflection;
using ALVELIO.Informes.Lanzador.Controls;
using ALVELIO.Informes.Lanzador.Models;
using ALVELIO.Informes.Lanzador.Services;
using ALVELIO.Informes.Lanzador.Tests.Support;

namespace ALVELIO.Informes.Lanzador.Tests;

/// <summary>
/// xUnit builds a new instance for each test, so every test gets its own _root, and Dispose removes
/// that tree after the test.
/// </summary>
public sealed class LicensingTests : IDisposable
{
    /// <summary>
    /// The GUID suffix gives each instance a separate tree, so licence files and .bak copies never
    /// carry over between tests.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "alvelio-licencias-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        // Only IOException is swallowed. That includes DirectoryNotFoundException when a test
        // never created the folder, and a file that is still open. Other exceptions, such as
        // UnauthorizedAccessException, still propagate.
        try { Directory.Delete(_root, true); }
        catch (IOException) { }
    }

    /// <summary>
    /// Every service made here stores its licence under _root/licencias, so two calls within one
    /// test share the same licence file.
    /// </summary>
    private LicenseService NewService() => TestLicense.Service(Path.Combine(_root, "licencias"));

    private static LicenseForm ShowLicenseForm(LicenseService service)
    {
        // The handler is attached to Shown before Show is called, so the event cannot be missed.
        // Waiting for it lets assertions read a form that has finished its first display.
        var form = new LicenseForm(service);
        var shown = false;
        form.Shown += (_, _) => shown = true;
        form.Show();
        Ui.WaitUntil(() => shown);
        return form;
    }

    /// <summary>
    /// Looks up a control by its field name as a string, so renaming that field breaks these tests
    /// at run time, not at compile time.
    /// </summary>
    private static string Text(Control form, string field) => Ui.Field<Control>(form, field).Text;

    private static void Import(LicenseForm form, Dialogs dialogs, string path)
    {
        // The path is queued before the click because the import button's handler asks for the
        // file during the click.
        dialogs.File(path);
        Ui.Button<StudioButton>(form, "Importar licencia").PerformClick();
    }

    [Fact]
    public void LicenceWindowShowsStateCopiesCodeAndImportsTrustedLicence() => Ui.Run(() =>
    {
        var service = NewService();
        // An already-expired licence gives the form something to show, and leaves a file that a
        // successful import must later move to the .bak backup.
        TestLicense.Install(service, expires: DateTimeOffset.UtcNow.AddDays(-1));
        var expired = File.ReadAllText(service.LicensePath);
        using var dialogs = new Dialogs();
        var form = ShowLicenseForm(service);

        Assert.Equal("La licencia ha caducado", Text(form, "_statusTitle"));
        Assert.Equal("—", Text(form, "_customerValue"));
        Assert.StartsWith("ALVELIO-INFORMES-U-", Text(form, "_installationId"));
        Assert.Equal(service.InstallationId, Text(form, "_installationId"));

        // The copy button must put the full installation code on the clipboard and also report it
        // through a single message.
        Ui.Button<StudioButton>(form, "Copiar código").PerformClick();
        Assert.Equal("Licencia ALVELIO: Código de instalación copiado.", dialogs.Last);
        Assert.Equal(service.InstallationId, Clipboard.GetText());

        // A fixed UTC date at noon makes the displayed date deterministic: 2031-03-15 12:00
        // appears as 15/03/2031 in the day/month/year format checked below.
        var expires = new DateTimeOffset(2031, 3, 15, 12, 0, 0, TimeSpan.Zero);
        var incoming = TestLicense.Write(Path.Combine(_root, "descargas", "nueva.license"), service.InstallationId,
            customer: "Cliente Nuevo", expires: expires);
        Import(form, dialogs, incoming);

        Assert.Equal("Licencia activada: La licencia se ha instalado y validado correctamente.", dialogs.Last);
        // After import, the stored file has exactly the incoming content, and the previous,
        // expired content survives as LicensePath plus .bak.
        Assert.Equal(File.ReadAllText(incoming), File.ReadAllText(service.LicensePath));
        Assert.Equal(expired, File.ReadAllText(service.LicensePath + ".bak"));
        Assert.Equal("Licencia activa", Text(form, "_statusTitle"));
        Assert.Equal("Cliente Nuevo · Válida hasta 15/03/2031", Text(form, "_statusDetail"));
        Assert.Equal("Cliente Nuevo", Text(form, "_customerValue"));
        Assert.Equal("15/03/2031", Text(form, "_validityValue"));
        // The import button stays enabled, so a further licence can still be imported.
        Assert.True(Ui.Button<StudioButton>(form, "Importar licencia").Enabled);
    });

    /// <summary>
    /// Each case pairs one kind of bad licence file with the title expected before ': ' in the
    /// refusal. Several kinds share a title: an altered file and one signed with another key both
    /// report an invalid signature.
    /// </summary>
    [Theory]
    [InlineData("otra-instalacion", "La licencia pertenece a otro equipo o usuario Windows")]
    [InlineData("otro-producto", "La licencia pertenece a otro producto")]
    [InlineData("caducada", "La licencia ha caducado")]
    [InlineData("futura", "La licencia todavía no es válida")]
    [InlineData("alterada", "La firma de la licencia no es válida")]
    [InlineData("otra-clave", "La firma de la licencia no es válida")]
    [InlineData("clave-desconocida", "La licencia usa una clave no reconocida")]
    [InlineData("sin-catalogo", "La licencia no tiene un único catálogo asignado")]
    [InlineData("dos-catalogos", "La licencia no tiene un único catálogo asignado")]
    [InlineData("no-es-licencia", "La licencia no es válida")]
    public void ImportRefusesBadLicenceAndKeepsTheWorkingOne(string kind, string title) => Ui.Run(() =>
    {
        var service = NewService();
        TestLicense.Install(service);
        var working = File.ReadAllText(service.LicensePath);
        var path = Path.Combine(_root, "descargas", kind + ".license");
        var id = service.InstallationId;
        var now = DateTimeOffset.UtcNow;
        // The discard only forces the switch to run. Every arm writes the file at path. otra-clave
        // signs with a new key under the default key id, while clave-desconocida also changes the
        // id, so the service reports an unrecognised key instead of a bad signature.
        _ = kind switch
        {
            "otra-instalacion" => TestLicense.Write(path, "ALVELIO-INFORMES-U-00000000000000000000000000000000"),
            "otro-producto" => TestLicense.Write(path, id, product: "ALVELIO.CONTABILIDAD"),
            "caducada" => TestLicense.Write(path, id, validFrom: now.AddDays(-30), expires: now.AddMinutes(-1)),
            "futura" => TestLicense.Write(path, id, validFrom: now.AddDays(2)),
            "alterada" => TestLicense.Write(path, id, alter: true),
            "otra-clave" => TestLicense.Write(path, id, key: TestLicense.CreateKey()),
            "clave-desconocida" => TestLicense.Write(path, id, key: TestLicense.CreateKey(), keyId: "desconocida"),
            "sin-catalogo" => TestLicense.Write(path, id, features: ["ERP:SAGE200"]),
            "dos-catalogos" => TestLicense.Write(path, id, features: [.. TestLicense.Features(), "CATALOGO:SAGE200:OTRO"]),
            _ => WriteText(path, "{\"licencia\":\"no\"}")
        };
        using var dialogs = new Dialogs();
        var form = ShowLicenseForm(service);

        Import(form, dialogs, path);

        // Exactly one message is expected, the refusal, whose text is the title followed by ': '
        // and a detail.
        Assert.Single(dialogs.Messages);
        Assert.StartsWith(title + ": ", dialogs.Last);
        // A refused import must leave the working licence file untouched and create no backup.
        // Both the service and the form must still report an active licence.
        Assert.Equal(working, File.ReadAllText(service.LicensePath));
        Assert.False(File.Exists(service.LicensePath + ".bak"));
        Assert.True(service.GetStatus().IsValid);
        Assert.Equal("Licencia activa", Text(form, "_statusTitle"));
    });

    private static string WriteText(string path, string text)
    {
        // Creates the descargas folder for the one case that does not go through
        // TestLicense.Write. The null-forgiving operator holds because path is always built under
        // _root.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    [Fact]
    public void MainFormOpensLicenceWindowWhenUnlicensedAndShowsImportedLicence() => Ui.Run(() =>
    {
        using var scenario = new Scenario(licensed: false);
        using var dialogs = new Dialogs();
        var incoming = TestLicense.Write(Path.Combine(scenario.Root, "descargas", "cliente.license"), scenario.License.InstallationId);
        string? shownTitle = null;
        // This handler runs when the main form opens the licence window by itself. It waits for
        // the status title, imports the licence and closes the window, so the assertions below see
        // the state after activation.
        dialogs.On<LicenseForm>(window =>
        {
            // The title text may be filled after the window appears, so the handler waits for it
            // before reading.
            Ui.WaitUntil(() => Text(window, "_statusTitle").Length > 0);
            shownTitle = Text(window, "_statusTitle");
            Import(window, dialogs, incoming);
            window.Close();
        });

        var form = scenario.ShowMainForm();

        Assert.Equal("Aplicación pendiente de activar", shownTitle);
        Assert.Equal("Licencia activada: La licencia se ha instalado y validado correctamente.", dialogs.Last);
        Assert.Equal("Licencia activa", Ui.Field<ToolStripMenuItem>(form, "_licenseMenuItem").Text);
        Assert.EndsWith("Licencia activa · Cliente Demo · Sage 200", Text(form, "_statusLabel"));
        Assert.Contains("4 informes disponibles", Text(form, "_statusLabel"));
    });

    [Fact]
    public void OpenLicenceFolderCreatesItAndReportsMissingShell() => Ui.Run(() =>
    {
        var service = NewService();
        using var dialogs = new Dialogs();
        var form = ShowLicenseForm(service);
        var link = Ui.Descendants<LinkLabel>(form).Single(label => label.Text == "Abrir carpeta de licencias");

        // LinkLabel raises LinkClicked from the non-public OnLinkClicked method, so invoking it by
        // reflection simulates a click on the first link without mouse input.
        typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.Instance | BindingFlags.NonPublic)!
            .Invoke(link, [new LinkLabelLinkClickedEventArgs(link.Links[0])]);

        // The click must create the storage folder before trying to open it. Opening then fails,
        // and that failure must surface as a single message.
        Assert.True(Directory.Exists(service.StorageDirectory));
        Assert.Single(dialogs.Messages);
        Assert.StartsWith("No se puede abrir la carpeta: ", dialogs.Last);
    });

    /// <summary>
    /// Builds a minimal report that carries only what CanUseReport is checked against: its
    /// catalogue kind and customer code.
    /// </summary>
    private static ReportDefinition Report(ReportCatalogKind kind, string code) =>
        new() { Id = "informe", CatalogKind = kind, CustomerCatalogCode = code };

    /// <summary>
    /// Features are licence entries joined by '|'. A licence is valid only with an ERP entry plus
    /// exactly one catalogue entry for that same ERP. The second case shows that spaces are
    /// trimmed, case is ignored and the code comes back upper-cased as CLIENTE_2-B. The rejected
    /// cases cover: a catalogue with no ERP entry, mismatched ERPs, a repeated catalogue, a space,
    /// a colon or an empty code, and an unknown ERP.
    /// </summary>
    [Theory]
    [InlineData("ERP:SAGE200|CATALOGO:SAGE200:CLIENTEDEMO", ErpProduct.Sage200, "CLIENTEDEMO")]
    [InlineData(" erp:sage50 |ERP:SAGE200|catalogo:sage50:cliente_2-b", ErpProduct.Sage50, "CLIENTE_2-B")]
    [InlineData("CATALOGO:SAGE200:CLIENTEDEMO", null, null)]
    [InlineData("ERP:SAGE50|CATALOGO:SAGE200:CLIENTEDEMO", null, null)]
    [InlineData("ERP:SAGE200|CATALOGO:SAGE200:CLIENTEDEMO|CATALOGO:SAGE200:CLIENTEDEMO", null, null)]
    [InlineData("ERP:SAGE200|CATALOGO:SAGE200:CLIENTE DEMO", null, null)]
    [InlineData("ERP:SAGE200|CATALOGO:SAGE200:CLIENTE:DEMO", null, null)]
    [InlineData("ERP:SAGE200|CATALOGO:SAGE200:", null, null)]
    [InlineData("ERP:SAGE100|CATALOGO:SAGE100:CLIENTEDEMO", null, null)]
    public void LicenceGrantsOnlyItsErpAndCatalogue(string features, ErpProduct? licensed, string? code)
    {
        var service = NewService();
        TestLicense.Install(service, features.Split('|'));
        var snapshot = service.GetStatus();

        Assert.Equal(licensed is not null, snapshot.IsValid);
        Assert.Equal(licensed ?? ErpProduct.Unconfigured, LicenseService.GetLicensedErp(snapshot));
        // Unconfigured is included so the loop also proves that this value is never granted.
        foreach (var erp in new[] { ErpProduct.Sage50, ErpProduct.Sage200, ErpProduct.Unconfigured })
        {
            var granted = erp == licensed;
            Assert.Equal(granted, LicenseService.HasErpAccess(snapshot, erp));
            Assert.Equal(granted ? code : null, LicenseService.GetCustomerCatalogCode(snapshot, erp));
            // A lower-cased code still grants access, so report codes match regardless of case.
            // When nothing is licensed, granted is false and the fallback code does not matter.
            Assert.Equal(granted, LicenseService.CanUseReport(snapshot, erp, Report(ReportCatalogKind.Customer, code?.ToLowerInvariant() ?? "CLIENTEDEMO")));
            // Only customer reports carrying the licensed code pass. General and demo reports are
            // refused by CanUseReport even for the licensed ERP and code.
            Assert.False(LicenseService.CanUseReport(snapshot, erp, Report(ReportCatalogKind.Customer, "OTROCLIENTE")));
            Assert.False(LicenseService.CanUseReport(snapshot, erp, Report(ReportCatalogKind.General, code ?? "CLIENTEDEMO")));
            Assert.False(LicenseService.CanUseReport(snapshot, erp, Report(ReportCatalogKind.Demo, code ?? "CLIENTEDEMO")));
        }
        // A null snapshot grants no ERP.
        Assert.False(LicenseService.HasErpAccess(null, ErpProduct.Sage200));
    }

    [Fact]
    public void WithoutTrustedKeysLicencesStayPendingAndNothingIsImported()
    {
        // The stored licence and the incoming file are both produced while keys are configured.
        // Only then is the service under test built over the same folder with an empty key
        // collection.
        var folder = Path.Combine(_root, "licencias");
        TestLicense.Install(TestLicense.Service(folder));
        var incoming = TestLicense.Write(Path.Combine(_root, "descargas", "nueva.license"), NewService().InstallationId, customer: "Cliente Nuevo");
        var stored = File.ReadAllText(Path.Combine(folder, LicenseService.ProductCode + ".license"));
        var service = TestLicense.Service(folder, []);

        var status = service.GetStatus();
        var imported = service.Import(incoming);

        // The status query and the import attempt must both report the unconfigured state. The
        // import must neither replace the stored file nor back it up.
        foreach (var snapshot in new[] { status, imported })
        {
            Assert.Equal(LicenseApplicationStatus.PublicKeyNotConfigured, snapshot.Status);
            Assert.Equal("Licencias pendientes de configuración", snapshot.Title);
            Assert.False(snapshot.IsConfigured);
            Assert.False(LicenseService.HasErpAccess(snapshot, ErpProduct.Sage200));
        }
        Assert.Equal(stored, File.ReadAllText(service.LicensePath));
        Assert.False(File.Exists(service.LicensePath + ".bak"));
    }

    [Fact]
    public void AboutShowsLicenceAndCopiesSupportInformationWithoutSqlData() => Ui.Run(() =>
    {
        using var scenario = new Scenario();
        // A SQL login is configured so the test can check that the user name, the password and the
        // database folder never appear in the copied support text.
        scenario.Configure(scenario.Database.Settings("lector"), "Contabilidad");
        using var dialogs = new Dialogs();
        var form = scenario.ShowMainForm();
        string[] labels = [];
        string installation = "", feedback = "";
        dialogs.On<AboutForm>(about =>
        {
            labels = Ui.Descendants<Label>(about).Select(label => label.Text).ToArray();
            installation = Ui.Descendants<TextBox>(about).Single().Text;
            Ui.Button<StudioButton>(about, "Copiar información").PerformClick();
            feedback = Ui.Field<Label>(about, "_feedback").Text;
            about.Close();
        });

        // The about window is reached through the settings context menu item, found by its visible
        // text.
        Ui.Field<ContextMenuStrip>(form, "_settingsMenu").Items.OfType<ToolStripMenuItem>()
            .Single(item => item.Text == "Acerca de ALVELIO Informes…").PerformClick();

        Assert.Contains(labels, text => text.StartsWith("Versión 1.3.6" + Environment.NewLine));
        Assert.Contains("Licencia activa · Licencia permanente", labels);
        Assert.Contains("Cliente Demo", labels);
        Assert.Contains("Sage 200 · CLIENTEDEMO", labels);
        Assert.Contains("LIC-0001", labels);
        Assert.Equal(scenario.License.InstallationId, installation);
        Assert.Equal("Información copiada. No incluye datos de conexión SQL.", feedback);
        var copied = Clipboard.GetText();
        // The clipboard must equal exactly what AboutApplicationInfo builds from the same status,
        // so the window adds nothing of its own.
        Assert.Equal(AboutApplicationInfo.Create(scenario.License.GetStatus()).SupportInformation, copied);
        Assert.Contains("Código de instalación: " + scenario.License.InstallationId, copied);
        foreach (var secret in new[] { scenario.Database.Folder, "lector", "secreto" })
            Assert.DoesNotContain(secret, copied);
        Assert.Empty(dialogs.Messages);
    });
}
