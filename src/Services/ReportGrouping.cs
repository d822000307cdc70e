/*
 * Checks, copies and applies up to five nested grouping levels of report column fields, and stores
 * a chosen grouping per server, database and report as a small JSON file. The stored file's name
 * is a SHA-256 hash of that identity. Load discards the file unless its schema version, a hash of
 * the current column set and the same validation all still agree. Save and Apply both run IsValid
 * before acting. A separate class appends one JSON line per load stage to a diagnostics log,
 * holding a lock shared by every instance.
 */
using ALVELIO.Informes.Lanzador.Models;
using System.Text.Json;

namespace ALVELIO.Informes.Lanzador.Services;

/// <summary>
/// Provides grouping-level validation, copy and application helpers.
/// </summary>
internal static class ReportGrouping
{
    /// <summary>
    /// IsValid enforces this limit, and Apply's error text names five levels, so the two must
    /// change together.
    /// </summary>
    internal const int MaximumLevels = 5;

    /// <summary>
    /// NivelesAgrupacion wins when it has levels. Otherwise the flat AgruparPor list becomes a
    /// single level: an empty NivelesAgrupacion with AgruparPor ["A","B"] gives [["A","B"]]. With
    /// both empty the result is an empty list, and it is always a copy.
    /// </summary>
    internal static List<List<string>> OriginalLevels(ReportDefinition report) =>
        report.Presentacion.NivelesAgrupacion.Count > 0
            ? Copy(report.Presentacion.NivelesAgrupacion)
            : (report.Presentacion.AgruparPor.Count > 0
                ? [report.Presentacion.AgruparPor.ToList()]
                : []);

    /// <summary>
    /// Copies the outer list and every inner list, so editing the result never changes the source
    /// lists.
    /// </summary>
    internal static List<List<string>> Copy(IEnumerable<List<string>> levels) =>
        levels.Select(level => level.ToList()).ToList();

    internal static bool IsValid(ReportDefinition report, List<List<string>>? levels)
    {
        if (levels is null)
        {
            // Null means no override; Apply then keeps the report's own grouping unchanged.
            return true;
        }

        if (levels.Count > MaximumLevels)
        {
            return false;
        }

        // Fields match report columns case-insensitively.
        var available = report.Columnas.Select(column => column.Campo)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // One set shared by all levels, so a field may appear once in the whole grouping:
        // [["Cliente"],["cliente"]] fails on the second Add. Empty levels fail, while an empty
        // outer list passes.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        return levels.All(level => level is { Count: > 0 } &&
            level.All(field => !string.IsNullOrWhiteSpace(field) &&
                !field.StartsWith("__ALVELIO_", StringComparison.OrdinalIgnoreCase) &&
                available.Contains(field) && seen.Add(field)));
    }

    /// <summary>
    /// Builds a new definition that reuses the report's other properties and rebuilds only the
    /// presentation. Given levels clear AgruparPor, leaving NivelesAgrupacion as the sole grouping;
    /// null copies both as they were.
    /// </summary>
    internal static ReportDefinition Apply(ReportDefinition report, List<List<string>>? levels)
    {
        if (!IsValid(report, levels))
        {
            throw new InvalidDataException("La agrupación contiene columnas no disponibles, repetidas o más de cinco niveles.");
        }

        var presentation = report.Presentacion;
        return new ReportDefinition
        {
            Id = report.Id,
            Nombre = report.Nombre,
            Descripcion = report.Descripcion,
            Categoria = report.Categoria,
            OrdenCategoria = report.OrdenCategoria,
            Destino = report.Destino,
            Consulta = report.Consulta,
            Filtros = report.Filtros,
            Columnas = report.Columnas,
            Activo = report.Activo,
            Orden = report.Orden,
            CatalogKind = report.CatalogKind,
            CustomerCatalogCode = report.CustomerCatalogCode,
            Existencias = report.Existencias,
            Presentacion = new ReportPresentationDefinition
            {
                AgruparPor = levels is null ? presentation.AgruparPor.ToList() : new List<string>(),
                NivelesAgrupacion = levels is null ? Copy(presentation.NivelesAgrupacion) : Copy(levels),
                Totales = presentation.Totales.Select(total => new ReportTotalDefinition
                {
                    Campo = total.Campo,
                    Operacion = total.Operacion,
                    Etiqueta = total.Etiqueta
                }).ToList(),
                MostrarSubtotales = presentation.MostrarSubtotales,
                MostrarTotalGeneral = presentation.MostrarTotalGeneral,
                Visualizacion = presentation.Visualizacion,
                CampoCategoria = presentation.CampoCategoria,
                CampoValor = presentation.CampoValor
            }
        };
    }

    /// <summary>
    /// Joins column titles with " + ", using the raw field name when no column matches: fields A
    /// and B titled X and Y give "X + Y".
    /// </summary>
    internal static string LevelTitle(ReportDefinition report, IEnumerable<string> fields) =>
        string.Join(" + ", fields.Select(field => report.Columnas.FirstOrDefault(column =>
            column.Campo.Equals(field, StringComparison.OrdinalIgnoreCase))?.Titulo ?? field));
}

/// <summary>
/// Persists grouping preferences per server, database and report in the local data directory.
/// </summary>
internal sealed class ReportGroupingPreferencesService(string dataDirectory)
{
    /// <summary>
    /// Server and database are trimmed and upper-cased, and catalog code and id are upper-cased, so
    /// case variants share one file. The parts are serialized as a JSON array before hashing so
    /// adjacent values cannot run together.
    /// </summary>
    internal string PreferencesPath(ReportDefinition report, DatabaseSettings database) =>
        Path.Combine(dataDirectory, "Agrupaciones", Hash(JsonSerializer.Serialize(new[]
        {
            database.Servidor.Trim().ToUpperInvariant(), database.BaseDatos.Trim().ToUpperInvariant(),
            report.CatalogKind.ToString(), report.CustomerCatalogCode.ToUpperInvariant(),
            report.Id.ToUpperInvariant()
        })) + ".json");

    /// <summary>
    /// Null means nothing usable is stored: no file, an I/O or permission error, bad JSON, another
    /// schema version, a changed column set or levels that no longer validate.
    /// </summary>
    internal List<List<string>>? Load(ReportDefinition report, DatabaseSettings database)
    {
        try
        {
            var path = PreferencesPath(report, database);
            if (!File.Exists(path))
            {
                return null;
            }

            // A file holding JSON null deserializes to null, which the ?. check then rejects.
            var preference = JsonSerializer.Deserialize<Preference>(File.ReadAllText(path));
            return preference?.SchemaVersion == 1 && preference.ColumnsHash == ColumnsHash(report) &&
                ReportGrouping.IsValid(report, preference.Levels) ? preference.Levels : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    internal void Save(ReportDefinition report, DatabaseSettings database, List<List<string>> levels)
    {
        if (!ReportGrouping.IsValid(report, levels))
        {
            throw new InvalidDataException("Agrupación no válida.");
        }

        var path = PreferencesPath(report, database);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Writing to a unique temp file and then moving it over the target means readers never see
        // a half-written file. The finally block removes the temp file if the move did not happen.
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temp, JsonSerializer.Serialize(new Preference(1, ColumnsHash(report), levels)));
            File.Move(temp, path, overwrite: true);
        }
        finally
        {
            if (File.Exists(temp))
            {
                File.Delete(temp);
            }
        }
    }

    /// <summary>
    /// Upper-cased fields sorted ordinally make the hash ignore column order and case. Adding,
    /// removing or renaming a column changes it and invalidates saved preferences.
    /// </summary>
    private static string ColumnsHash(ReportDefinition report) =>
        Hash(JsonSerializer.Serialize(report.Columnas.Select(column => column.Campo.ToUpperInvariant()).Order(StringComparer.Ordinal)));

    private static string Hash(string text) =>
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(text)));

    /// <summary>
    /// The on-disk shape, where SchemaVersion 1 is the only version Load accepts.
    /// </summary>
    private sealed record Preference(int SchemaVersion, string ColumnsHash, List<List<string>> Levels);
}

/// <summary>
/// Serializes appends to the local report load diagnostics log.
/// </summary>
internal sealed class ReportLoadDiagnostics(string dataDirectory)
{
    /// <summary>
    /// Static, so the lock covers every instance in the process.
    /// </summary>
    private static readonly object Sync = new();

    internal string LogPath { get; } = Path.Combine(dataDirectory, "Diagnostico", "cargas.jsonl");

    /// <summary>
    /// Appends one JSON line per stage. It is called from catch blocks, so a file or permission
    /// error is swallowed rather than replacing the report's own error.
    /// </summary>
    internal void Write(Guid execution, string reportId, string stage, long elapsedMilliseconds, string outcome, int? sqlNumber)
    {
        try
        {
            string line = JsonSerializer.Serialize(new
            {
                TimestampUtc = DateTime.UtcNow,
                Execution = execution,
                ReportId = reportId,
                Stage = stage,
                ElapsedMilliseconds = elapsedMilliseconds,
                Outcome = outcome,
                SqlNumber = sqlNumber
            });
            // Several viewers may be open at once; the lock keeps their lines whole.
            lock (Sync)
            {
                // Created on each write, so logging resumes even if the folder was deleted.
                Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
                File.AppendAllText(LogPath, line + Environment.NewLine);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }
}
