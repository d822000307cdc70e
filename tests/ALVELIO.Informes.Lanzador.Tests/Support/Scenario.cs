using System.IO;
using System.Net;
using ALVELIO.Informes.Lanzador.Models;
using ALVELIO.Informes.Lanzador.Services;

namespace ALVELIO.Informes.Lanzador.Tests.Support;

/// <summary>
/// One user's machine in a temporary folder: data folder, licence folder and the stand-in SQL
/// database, joined as the program joins them.
/// </summary>
internal sealed class Scenario : IDisposable
{
    public Scenario(bool licensed = true, bool configured = true, bool catalog = true)
    {
        Root = Path.Combine(Path.GetTempPath(), "alvelio-pruebas-" + Guid.NewGuid().ToString("N"));
        Database = new TestDatabase(Path.Combine(Root, "servidor"));
        Config = new ConfigService(Path.Combine(Root, "datos"), Path.Combine(AppContext.BaseDirectory, "informes.json"));
        License = TestLicense.Service(Path.Combine(Root, "licencias"));
        if (licensed) TestLicense.Install(License);
        if (configured) Configure(Database.Settings());
        if (catalog) TestCatalog.Install(Config);
    }

    public string Root { get; }
    public TestDatabase Database { get; }
    public ConfigService Config { get; }
    public LicenseService License { get; }

    /// <summary>Writes informes.json with one active Sage 200 profile for these settings.</summary>
    public ConnectionProfile Configure(DatabaseSettings settings, string name = "Central")
    {
        var config = Config.LoadTemplate();
        var profile = new ConnectionProfile { Nombre = name, Erp = ErpProduct.Sage200, Conexion = settings };
        config.Perfiles.Add(profile);
        config.PerfilActivoId = profile.Id;
        config.SyncLegacyFromActiveProfile();
        Config.SaveConfiguration(config);
        return profile;
    }

    public MainForm CreateMainForm() => new(Config, License);

    /// <summary>
    /// Shows the main window and returns once its Shown work (licence check, first run, loading
    /// the browser) is done; dialogs it opens meanwhile go to the test's Dialogs.
    /// </summary>
    public MainForm ShowMainForm()
    {
        var form = CreateMainForm();
        var shown = false;
        form.Shown += (_, _) => shown = true;
        form.Show();
        Ui.WaitUntil(() => shown);
        return form;
    }

    public ReportDefinition Report(string id) =>
        Config.Load(CatalogAccessMode.Licensed, "CLIENTEDEMO").Informes.Single(report => report.Id == id);

    public void Dispose()
    {
        try { Directory.Delete(Root, true); }
        catch (IOException) { }
    }
}

/// <summary>
/// The update server: serves the files put under their paths, 404 for anything else, and records
/// every requested address.
/// </summary>
internal sealed class UpdateServer : HttpMessageHandler
{
    public Dictionary<string, byte[]> Files { get; } = new(StringComparer.OrdinalIgnoreCase);
    public List<string> Requests { get; } = [];

    public HttpClient Client() => new(this);

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        Requests.Add(request.RequestUri!.AbsoluteUri);
        return Task.FromResult(Files.TryGetValue(request.RequestUri.AbsolutePath, out var content)
            ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(content) }
            : new HttpResponseMessage(HttpStatusCode.NotFound));
    }
}
