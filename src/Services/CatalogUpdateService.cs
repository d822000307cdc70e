/*
 * Downloads a signed report catalogue over HTTPS, checks it, and stores it locally through
 * ConfigService only when its content differs from the stored copy. UpdateAsync drives the flow:
 * ResolveCatalogSources picks the source URL, ValidateCatalogUri and BuildSignatureUri limit where
 * requests may go, and DownloadAsync fetches the bytes within a size limit. Each download is then
 * checked by CatalogSignatureService against the raw bytes, deserialized, and passed through
 * ValidateCatalog and its ValidateFilters, ValidateColumns and ValidatePresentation helpers.
 * MergeCatalogs combines the validated catalogues into the result that is reported back. Nothing
 * is saved until every source has been downloaded and validated.
 */
using System.Collections;
using System.IO;
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using ALVELIO.Informes.Lanzador.Models;

namespace ALVELIO.Informes.Lanzador.Services;

public sealed partial class CatalogUpdateService
{
    /// <summary>
    /// Limits for DownloadAsync: 1 MiB for catalogo.json and 64 KiB for catalogo.sig.json, checked
    /// against both the Content-Length header and the bytes actually read.
    /// </summary>
    private const int MaximumCatalogBytes = 1024 * 1024;
    private const int MaximumSignatureBytes = 64 * 1024;
    private readonly HttpClient _httpClient;
    private readonly CatalogSignatureService _signatureService;

    /// <summary>
    /// Default wiring: a client with a 20-second timeout and a signature service loaded with the
    /// keys in TrustedCatalogKeys.All.
    /// </summary>
    public CatalogUpdateService()
        : this(new HttpClient { Timeout = TimeSpan.FromSeconds(20) }, new CatalogSignatureService(TrustedCatalogKeys.All))
    {
    }

    /// <summary>
    /// Lets callers supply their own HttpClient and signature service; both are required.
    /// </summary>
    internal CatalogUpdateService(HttpClient httpClient, CatalogSignatureService signatureService)
    {
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        _signatureService = signatureService ?? throw new ArgumentNullException(nameof(signatureService));
    }

    /// <summary>
    /// Returns Changed = false when every downloaded catalogue matches what ConfigService already
    /// holds; otherwise it saves the changed ones and returns true, reporting the merged version
    /// and its number of active reports either way.
    /// </summary>
    public async Task<CatalogUpdateResult> UpdateAsync(LauncherConfig localConfig, ConfigService configService, CatalogAccessMode accessMode, string? customerCatalogCode = null, CancellationToken cancellationToken = default)
    {
        var settings = localConfig.Actualizaciones;
        // The settings object is changed in place, so signatures are required for this update and
        // for any later use of the same LauncherConfig.
        settings.FirmasCatalogoObligatorias = true;
        if (!settings.Habilitadas) throw new InvalidOperationException("Las actualizaciones están deshabilitadas en informes.json.");
        // Throws before any network call when the ERP, the access mode or the customer code is not
        // accepted.
        var sources = ResolveCatalogSources(settings, localConfig.Erp, accessMode, customerCatalogCode);
        var downloads = new List<DownloadedCatalog>();
        foreach (var source in sources)
        {
            // Each source URL is checked again against the allowed host and path layout before it
            // is requested.
            var catalogUri = ValidateCatalogUri(source.Url);
            var downloadedBytes = await DownloadAsync(catalogUri, MaximumCatalogBytes, "No se encuentra catalogo.json en el servidor de actualizaciones.", cancellationToken);
            byte[]? downloadedSignatureBytes = null;
            CatalogSignatureDocument? verifiedSignature = null;
            // The signature is downloaded from the same folder as the catalogue and verified
            // against the exact downloaded bytes, before anything is parsed. The context binds the
            // check to the ERP, the catalogue kind and the customer code.
            if (settings.FirmasCatalogoObligatorias)
            {
                var signatureUri = BuildSignatureUri(catalogUri);
                downloadedSignatureBytes = await DownloadAsync(signatureUri, MaximumSignatureBytes, "No se encuentra catalogo.sig.json. El catálogo no puede considerarse auténtico.", cancellationToken);
                verifiedSignature = _signatureService.Verify(downloadedBytes, downloadedSignatureBytes, new CatalogSignatureContext(localConfig.Erp, source.Kind, source.CustomerCatalogCode));
            }
            // A JSON literal null deserializes to null and is rejected here; malformed JSON makes
            // the deserializer throw instead.
            var downloadedCatalog = JsonSerializer.Deserialize<ReportCatalog>(downloadedBytes, CatalogJsonOptions) ?? throw new InvalidDataException("El catálogo descargado está vacío.");
            // Ordinal comparison, so a signature for "1.2" does not accept a catalogue that
            // declares "1.2.0".
            if (verifiedSignature is not null && !downloadedCatalog.Version.Equals(verifiedSignature.CatalogVersion, StringComparison.Ordinal))
                throw new InvalidDataException("La versión declarada en la firma no coincide con el catálogo.");
            // Each catalogue is checked on its own before merging, so one that is invalid by
            // itself is rejected even if merging would hide the problem.
            ValidateCatalog(downloadedCatalog, localConfig.Conexion.TablasPermitidas);
            CustomerCatalogPolicy.Validate(downloadedCatalog, localConfig.Erp, customerCatalogCode);
            downloads.Add(new DownloadedCatalog(source, downloadedCatalog, downloadedBytes, downloadedSignatureBytes));
        }
        // The merged result is validated again because merging can bring together more than 100
        // reports.
        var catalog = MergeCatalogs(downloads.Select(download => download.Catalog).ToList());
        ValidateCatalog(catalog, localConfig.Conexion.TablasPermitidas);
        // The check compares raw bytes plus signature content through ConfigService, not the
        // parsed objects.
        if (downloads.All(download => configService.IsCurrentCatalog(download.Content, download.SignatureContent, localConfig.Erp, download.Source.Kind, download.Source.CustomerCatalogCode, settings.FirmasCatalogoObligatorias)))
            return new CatalogUpdateResult(false, catalog.Version, catalog.Informes.Count(x => x.Activo));
        foreach (var download in downloads)
        {
            // Only sources whose stored copy differs are written, so an unchanged catalogue is not
            // saved again.
            if (configService.IsCurrentCatalog(download.Content, download.SignatureContent, localConfig.Erp, download.Source.Kind, download.Source.CustomerCatalogCode, settings.FirmasCatalogoObligatorias)) continue;
            if (settings.FirmasCatalogoObligatorias)
            {
                // Saves the catalogue bytes together with their signature; a missing signature at
                // this point throws instead of saving an unsigned copy.
                configService.SaveSignedCatalog(download.Content, download.SignatureContent ?? throw new InvalidDataException("Falta la firma descargada del catálogo."), localConfig.Erp, download.Source.Kind, download.Source.CustomerCatalogCode);
            }
            else
            {
                configService.SaveCatalog(download.Content, localConfig.Erp, download.Source.Kind, download.Source.CustomerCatalogCode);
            }
        }
        return new CatalogUpdateResult(true, catalog.Version, catalog.Informes.Count(x => x.Activo));
    }

    /// <summary>
    /// Exposes only the URLs that ResolveCatalogSources builds, without the kind and folder that go
    /// with them.
    /// </summary>
    internal static IReadOnlyList<string> ResolveCatalogUrls(CatalogUpdateSettings settings, ErpProduct erp, CatalogAccessMode accessMode, string? customerCatalogCode)
        => ResolveCatalogSources(settings, erp, accessMode, customerCatalogCode).Select(source => source.Url).ToList();

    /// <summary>
    /// Produces exactly one Customer source. The access mode must be Licensed and the customer code
    /// must match SafeCatalogFolderRegex; otherwise it throws.
    /// </summary>
    private static IReadOnlyList<CatalogSource> ResolveCatalogSources(
        CatalogUpdateSettings settings,
        ErpProduct erp,
        CatalogAccessMode accessMode,
        string? customerCatalogCode)
    {
        // Any ERP other than Sage 50 or Sage 200 is rejected before the licence is checked.
        if (erp is not (ErpProduct.Sage50 or ErpProduct.Sage200))
            throw new InvalidOperationException("Seleccione Sage 50 o Sage 200 antes de actualizar los informes.");
        if (accessMode != CatalogAccessMode.Licensed
            || string.IsNullOrWhiteSpace(customerCatalogCode)
            || !SafeCatalogFolderRegex().IsMatch(customerCatalogCode))
        {
            throw new InvalidOperationException("Se requiere una licencia con un único catálogo de cliente. No hay demo ni catálogo general.");
        }

        // The folder is upper-cased, so customer code "x1" and "X1" both resolve to the folder X1,
        // and the signature context receives the same upper-case code.
        var folder = customerCatalogCode.ToUpperInvariant();
        // The host and the INFORMES/{erp}/CLIENTES/{folder}/catalogo.json layout must match what
        // ValidateCatalogUri and IsAllowedCatalogPath accept.
        return new[] { new CatalogSource($"https://catalog-updates.example/INFORMES/{erp.Code()}/CLIENTES/{folder}/catalogo.json", ReportCatalogKind.Customer, folder) };
    }
    private static string ExpandErp(string template, ErpProduct erp) =>
        template.Trim().Replace("{erp}", erp.Code(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Combines catalogues by report Id, compared without regard to case. When two catalogues
    /// contain the same Id, the report from the later catalogue in the list replaces the earlier
    /// one.
    /// </summary>
    public static ReportCatalog MergeCatalogs(IReadOnlyList<ReportCatalog> catalogs)
    {
        // An empty list is rejected, because Max over no versions would throw a less clear
        // exception.
        if (catalogs.Count == 0) throw new InvalidDataException("No se ha descargado ningún catálogo.");
        var reports = new Dictionary<string, ReportDefinition>(StringComparer.OrdinalIgnoreCase);
        foreach (var report in catalogs.SelectMany(catalog => catalog.Informes)) reports[report.Id] = report;
        // The highest version wins by numeric comparison: "1.10" beats "1.9". Version.ToString
        // also normalizes the text, so "1.02" becomes "1.2".
        var version = catalogs.Select(catalog => Version.Parse(catalog.Version)).Max();
        // The merged catalogue always reports schema 1 and the latest publish time. Reports are
        // sorted by category order, category name, order within the category, then name.
        return new ReportCatalog
        {
            SchemaVersion = 1,
            Version = version.ToString(),
            PublicadoUtc = catalogs.Max(catalog => catalog.PublicadoUtc),
            Informes = reports.Values.OrderBy(report => report.OrdenCategoria).ThenBy(report => report.Categoria, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(report => report.Orden).ThenBy(report => report.Nombre, StringComparer.CurrentCultureIgnoreCase).ToList()
        };
    }

    /// <summary>
    /// Throws InvalidDataException on the first rule a catalogue breaks and returns normally only
    /// when every report passes. Each report's queries are checked against allowedTables through
    /// SqlSafetyValidator.
    /// </summary>
    public static void ValidateCatalog(ReportCatalog catalog, IEnumerable<string> allowedTables)
    {
        if (catalog.SchemaVersion != 1 || !Version.TryParse(catalog.Version, out _))
            throw new InvalidDataException("La versión o el formato de catalogo.json no son compatibles.");
        // Both an empty catalogue and one with more than 100 reports are rejected.
        if (catalog.Informes.Count is < 1 or > 100)
            throw new InvalidDataException("El catálogo debe contener entre 1 y 100 informes.");
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var report in catalog.Informes)
        {
            // Ids must match SafeIdRegex and be unique without regard to case. A report that sets
            // any non-blank Destino is refused.
            if (!SafeIdRegex().IsMatch(report.Id) || !ids.Add(report.Id)
                || string.IsNullOrWhiteSpace(report.Nombre) || report.Nombre.Length > 100
                || report.Descripcion.Length > 300 || !string.IsNullOrWhiteSpace(report.Destino)
                || string.IsNullOrWhiteSpace(report.Categoria) || report.Categoria.Length > 60 || report.OrdenCategoria is < 0 or > 10_000)
                throw new InvalidDataException("El catálogo contiene un informe no válido o duplicado.");
            SqlSafetyValidator.Validate(report.Consulta, allowedTables);
            // A report uses the stock visualization exactly when it carries an Existencias
            // definition; having only one of the two is rejected.
            if (report.Presentacion.Visualizacion.Equals("tabla-jerarquica-stock", StringComparison.OrdinalIgnoreCase) != (report.Existencias is not null))
                throw new InvalidDataException("La vista de ventas y existencias requiere el lanzador 1.3.6 o posterior.");
            if (report.Existencias is not null)
                ReportStockService.ValidateDefinition(report, allowedTables);
            // Filters come before columns here, but ValidatePresentation relies on column names,
            // so it runs after ValidateColumns.
            ValidateFilters(report, allowedTables);
            ValidateColumns(report);
            ValidatePresentation(report);
        }
    }

    private static void ValidateFilters(ReportDefinition report, IEnumerable<string> allowedTables)
    {
        var parameters = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var filter in report.Filtros)
        {
            if (!ParameterRegex().IsMatch(filter.Parametro) || !parameters.Add(filter.Parametro)
                || string.IsNullOrWhiteSpace(filter.Etiqueta) || filter.Etiqueta.Length > 60
                || !new[] { "texto", "booleano", "fecha", "mantenimiento" }.Contains(filter.Tipo, StringComparer.OrdinalIgnoreCase)
                || !report.Consulta.Contains(filter.Parametro, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException($"El informe '{report.Nombre}' contiene un filtro no válido.");
            // A "mantenimiento" filter needs an Opciones source whose value and text fields look
            // like identifiers. Its own lookup query is checked against the same allowed tables.
            if (filter.Tipo.Equals("mantenimiento", StringComparison.OrdinalIgnoreCase))
            {
                var source = filter.Opciones;
                if (source is null || !FieldRegex().IsMatch(source.CampoValor) || !FieldRegex().IsMatch(source.CampoTexto))
                    throw new InvalidDataException($"El mantenimiento '{filter.Etiqueta}' no está bien configurado.");
                SqlSafetyValidator.Validate(source.Consulta, allowedTables);
            }
        }
    }

    /// <summary>
    /// Requires 1 to 40 columns with field names that are unique without regard to case, non-blank
    /// titles of up to 80 characters, and widths from 60 to 420.
    /// </summary>
    private static void ValidateColumns(ReportDefinition report)
    {
        if (report.Columnas.Count is < 1 or > 40)
            throw new InvalidDataException($"El informe '{report.Nombre}' contiene un número de columnas no permitido.");
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var column in report.Columnas)
        {
            if (!FieldRegex().IsMatch(column.Campo) || !names.Add(column.Campo)
                || string.IsNullOrWhiteSpace(column.Titulo) || column.Titulo.Length > 80
                || column.Ancho is < 60 or > 420)
                throw new InvalidDataException($"El informe '{report.Nombre}' contiene una columna no válida.");
        }
    }

    /// <summary>
    /// Every field used for grouping or totals must be one of the report's own columns.
    /// </summary>
    private static void ValidatePresentation(ReportDefinition report)
    {
        var fields = report.Columnas.Select(column => column.Campo).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var groupedFields = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // groupedFields is shared with the level loop below, so a field can be grouped at most
        // once across AgruparPor and all levels.
        foreach (var field in report.Presentacion.AgruparPor)
        {
            if (!fields.Contains(field) || !groupedFields.Add(field))
                throw new InvalidDataException($"El informe '{report.Nombre}' contiene una agrupación no válida.");
        }
        // Both hierarchical views need grouping levels and cannot also use AgruparPor. Plain views
        // must have no levels at all.
        var hierarchicalGrid = report.Presentacion.Visualizacion.Equals("tabla-jerarquica", StringComparison.OrdinalIgnoreCase) ||
                               report.Presentacion.Visualizacion.Equals("tabla-jerarquica-stock", StringComparison.OrdinalIgnoreCase);
        if (hierarchicalGrid != (report.Presentacion.NivelesAgrupacion.Count > 0) ||
            report.Presentacion.NivelesAgrupacion.Count > ReportGrouping.MaximumLevels ||
            hierarchicalGrid && report.Presentacion.AgruparPor.Count > 0)
            throw new InvalidDataException($"El informe '{report.Nombre}' contiene niveles de agrupación no válidos.");
        // Each level must list at least one field; a null or empty level is rejected.
        foreach (var level in report.Presentacion.NivelesAgrupacion)
        {
            if (level is null || level.Count == 0)
                throw new InvalidDataException($"El informe '{report.Nombre}' contiene un nivel de agrupación vacío.");
            foreach (var field in level)
                if (!fields.Contains(field) || !groupedFields.Add(field))
                    throw new InvalidDataException($"El informe '{report.Nombre}' contiene una agrupación por niveles no válida.");
        }
        // Each column can carry at most one total, using only one of the five listed operations.
        var totalFields = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var total in report.Presentacion.Totales)
        {
            if (!fields.Contains(total.Campo) || !totalFields.Add(total.Campo)
                || !new[] { "suma", "media", "conteo", "minimo", "maximo" }.Contains(total.Operacion, StringComparer.OrdinalIgnoreCase)
                || total.Etiqueta.Length > 60)
                throw new InvalidDataException($"El informe '{report.Nombre}' contiene un total no válido.");
        }
        // The visualization name is checked for an allowed value only after the grouping checks,
        // so an unknown name may fail there first.
        if (!new[] { "tabla", "barras", "tabla-jerarquica", "tabla-jerarquica-stock" }.Contains(report.Presentacion.Visualizacion, StringComparer.OrdinalIgnoreCase))
            throw new InvalidDataException($"El informe '{report.Nombre}' contiene una visualización no válida.");
        // A bar chart needs both its category field and its value field to be columns of the
        // report.
        if (report.Presentacion.Visualizacion.Equals("barras", StringComparison.OrdinalIgnoreCase) &&
            (!fields.Contains(report.Presentacion.CampoCategoria) || !fields.Contains(report.Presentacion.CampoValor)))
            throw new InvalidDataException($"El informe '{report.Nombre}' no define correctamente los campos del gráfico.");
    }

    /// <summary>
    /// Reads the body in 80 KB chunks into memory and stops as soon as the total goes past
    /// maximumBytes. A 404 becomes FileNotFoundException with the caller's message; any other error
    /// status throws HttpRequestException.
    /// </summary>
    private async Task<byte[]> DownloadAsync(Uri uri, int maximumBytes, string notFoundMessage, CancellationToken cancellationToken)
    {
        // ResponseHeadersRead lets the length header be checked before the body is buffered.
        using var response = await _httpClient.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        if (response.StatusCode == HttpStatusCode.NotFound) throw new FileNotFoundException(notFoundMessage);
        response.EnsureSuccessStatusCode();
        // Content-Length may be missing or wrong, so the loop below also counts the bytes it
        // actually receives.
        if (response.Content.Headers.ContentLength > maximumBytes) throw new InvalidDataException("El archivo descargado supera el tamaño máximo permitido.");
        using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
        using var destination = new MemoryStream();
        var buffer = new byte[81920];
        while (true)
        {
            var read = await source.ReadAsync(buffer, cancellationToken);
            if (read == 0) break;
            destination.Write(buffer, 0, read);
            // Checked after each write, so memory use stays within about maximumBytes plus one
            // buffer.
            if (destination.Length > maximumBytes) throw new InvalidDataException("El archivo descargado supera el tamaño máximo permitido.");
        }
        return destination.ToArray();
    }

    /// <summary>
    /// Replaces the last 13 characters of the path, the length of "catalogo.json", so
    /// /INFORMES/SAGE50/CLIENTES/X1/catalogo.json becomes
    /// /INFORMES/SAGE50/CLIENTES/X1/catalogo.sig.json. The path has already been confirmed to end
    /// with that file name.
    /// </summary>
    private static Uri BuildSignatureUri(Uri catalogUri)
    {
        var builder = new UriBuilder(catalogUri);
        var catalogPath = catalogUri.AbsolutePath;
        var catalogFileNameLength = "catalogo.json".Length;
        builder.Path = catalogPath[..^catalogFileNameLength] + "catalogo.sig.json";
        var signatureUri = builder.Uri;
        // The result is checked again with the signature file name, so it stays within the same
        // allowed layout.
        if (!IsAllowedCatalogPath(signatureUri.AbsolutePath, allowSignature: true)) throw new InvalidOperationException("La URL de firma no pertenece al catálogo HTTPS autorizado.");
        return signatureUri;
    }

    /// <summary>
    /// Accepts only an absolute HTTPS URL on catalog-updates.example, on the default port, with no
    /// user info, query or fragment, and with a path that IsAllowedCatalogPath accepts.
    /// </summary>
    private static Uri ValidateCatalogUri(string value)
    {
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri)
            || uri.Scheme != Uri.UriSchemeHttps
            || !uri.Host.Equals("catalog-updates.example", StringComparison.OrdinalIgnoreCase)
            || !uri.IsDefaultPort || !string.IsNullOrEmpty(uri.UserInfo)
            || !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment)
            || !IsAllowedCatalogPath(uri.AbsolutePath, allowSignature: false))
            throw new InvalidOperationException("La URL de actualización no pertenece al catálogo HTTPS autorizado.");
        return uri;
    }

    private static bool IsAllowedCatalogPath(string absolutePath, bool allowSignature)
    {
        // Empty entries are dropped, so "//INFORMES///SAGE50" counts the same as
        // "/INFORMES/SAGE50".
        var segments = absolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        var fileName = allowSignature ? "catalogo.sig.json" : "catalogo.json";
        // Four-segment layout: INFORMES/{erp}/DEMO or GENERAL/{file}.
        if (segments.Length == 4 && segments[0].Equals("INFORMES", StringComparison.OrdinalIgnoreCase)
            && IsAllowedErpSegment(segments[1])
            && (segments[2].Equals("DEMO", StringComparison.OrdinalIgnoreCase)
                || segments[2].Equals("GENERAL", StringComparison.OrdinalIgnoreCase))
            && segments[3].Equals(fileName, StringComparison.OrdinalIgnoreCase))
            return true;
        // Five-segment layout: INFORMES/{erp}/CLIENTES/{folder}/{file}, where folder must match
        // SafeCatalogFolderRegex.
        return segments.Length == 5 && segments[0].Equals("INFORMES", StringComparison.OrdinalIgnoreCase)
               && IsAllowedErpSegment(segments[1])
               && segments[2].Equals("CLIENTES", StringComparison.OrdinalIgnoreCase)
               && SafeCatalogFolderRegex().IsMatch(segments[3])
               && segments[4].Equals(fileName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Compares without regard to case, so "sage50" also passes.
    /// </summary>
    private static bool IsAllowedErpSegment(string value) =>
        value.Equals("SAGE50", StringComparison.OrdinalIgnoreCase)
        || value.Equals("SAGE200", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// 1 to 64 characters, starting with a letter or digit, then letters, digits, dot, underscore
    /// or hyphen, without regard to case.
    /// </summary>
    [GeneratedRegex("^[a-z0-9][a-z0-9._-]{0,63}$", RegexOptions.IgnoreCase)]
    private static partial Regex SafeIdRegex();
    /// <summary>
    /// An at sign followed by a letter and up to 49 more letters, digits or underscores.
    /// </summary>
    [GeneratedRegex("^@[A-Za-z][A-Za-z0-9_]{0,49}$")]
    private static partial Regex ParameterRegex();
    /// <summary>
    /// An identifier of 1 to 64 characters that does not start with a digit.
    /// </summary>
    [GeneratedRegex("^[A-Za-z_][A-Za-z0-9_]{0,63}$")] private static partial Regex FieldRegex();
    /// <summary>
    /// Property names are matched without regard to case when a catalogue is deserialized.
    /// </summary>
    private static readonly JsonSerializerOptions CatalogJsonOptions = new() { PropertyNameCaseInsensitive = true, WriteIndented = true };
    /// <summary>
    /// The folder code has the same length limit as ids, but no dots are allowed and the check is
    /// case-sensitive as written.
    /// </summary>
    [GeneratedRegex("^[A-Za-z0-9][A-Za-z0-9_-]{0,63}$")]
    private static partial Regex SafeCatalogFolderRegex();
    /// <summary>
    /// The URL of one catalogue together with the kind and folder code used to verify and store it.
    /// </summary>
    private sealed record CatalogSource(string Url, ReportCatalogKind Kind, string CustomerCatalogCode);
    /// <summary>
    /// Keeps the raw bytes next to the parsed catalogue, because comparisons and saves work on the
    /// exact downloaded content.
    /// </summary>
    private sealed record DownloadedCatalog(CatalogSource Source, ReportCatalog Catalog, byte[] Content, byte[]? SignatureContent);
}
/// <summary>
/// Changed tells whether anything was saved; Version and ActiveReports describe the merged
/// catalogue.
/// </summary>
public sealed record CatalogUpdateResult(bool Changed, string Version, int ActiveReports);
