/*
 * Stores column visibility choices for each report and database as JSON files under a "Columnas"
 * folder in the data directory. PreferencesPath hashes the connection and report identity, so each
 * combination gets its own file. Load and Save both pass the list through Reconcile. Load falls
 * back to Defaults when a file is missing, too large, unreadable, of another schema or invalid.
 * Save throws on an invalid selection and writes to a temporary file before replacing the stored
 * one.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ALVELIO.Informes.Lanzador.Models;

namespace ALVELIO.Informes.Lanzador.Services;

internal sealed record ReportColumnPreference(string Field, bool Visible);

internal sealed class ReportColumnPreferencesService
{
    /// <summary>
    /// On-disk shape; Load accepts only SchemaVersion 1.
    /// </summary>
    private sealed record Preference(int SchemaVersion, List<ReportColumnPreference> Columns);

    private readonly string _dataDirectory;

    public ReportColumnPreferencesService(string dataDirectory)
    {
        _dataDirectory = dataDirectory;
    }

    internal string PreferencesPath(ReportDefinition report, DatabaseSettings database)
    {
        string server = database.Servidor.Trim().ToUpperInvariant();
        string catalog = database.BaseDatos.Trim().ToUpperInvariant();
        // Parts are uppercased so casing differences map to the same file. Serializing them as a
        // JSON array keeps the parts separate, so "AB","C" and "A","BC" hash differently.
        string[] identity = [server, catalog, report.CatalogKind.ToString(), report.CustomerCatalogCode.ToUpperInvariant(), report.Id.ToUpperInvariant()];
        byte[] serialized = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(identity));
        // The 32-byte SHA-256 hash becomes a 64-character hex file name.
        return Path.Combine(_dataDirectory, "Columnas", Convert.ToHexString(SHA256.HashData(serialized)) + ".json");
    }

    internal static List<ReportColumnPreference> Defaults(ReportDefinition report) =>
        report.Columnas.Select(column => new ReportColumnPreference(column.Campo, true)).ToList();

    internal static List<ReportColumnPreference> Reconcile(
        ReportDefinition report,
        IReadOnlyList<ReportColumnPreference> columns)
    {
        // ToDictionary throws if the report defines two fields that differ only in case.
        var selectable = report.Columnas.ToDictionary(column => column.Campo, StringComparer.OrdinalIgnoreCase);
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
        List<ReportColumnPreference> result = [];
        foreach (ReportColumnPreference column in columns)
        {
            // Null, blank or repeated fields (compared case-insensitively) are rejected, even
            // fields the report no longer defines.
            if (column is null || string.IsNullOrWhiteSpace(column.Field) || !seen.Add(column.Field))
                throw new InvalidDataException("La selección de columnas contiene campos vacíos o repetidos.");
            // Unknown fields are dropped, and known ones take the definition's spelling.
            if (selectable.TryGetValue(column.Field, out ReportColumnDefinition? definition))
                result.Add(new ReportColumnPreference(definition.Campo, column.Visible));
        }
        // Unmentioned columns are appended as visible, in definition order. With definitions A, B,
        // C and input [C hidden, A visible], the result is [C hidden, A visible, B visible].
        result.AddRange(Defaults(report).Where(column => !seen.Contains(column.Field)));
        if (result.Count == 0 || !result.Any(column => column.Visible))
            throw new InvalidDataException("Debe quedar al menos una columna visible.");
        return result;
    }

    internal List<ReportColumnPreference> Load(ReportDefinition report, DatabaseSettings database)
    {
        try
        {
            string path = PreferencesPath(report, database);
            // Files over 128 KiB are ignored.
            if (!File.Exists(path) || new FileInfo(path).Length > 131_072) return Defaults(report);
            Preference? preference = JsonSerializer.Deserialize<Preference>(File.ReadAllText(path));
            // A JSON null or any other schema version gives the defaults.
            if (preference?.SchemaVersion != 1 || preference.Columns is null) return Defaults(report);
            return Reconcile(report, preference.Columns);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidDataException)
        {
            // Only these exception types fall back to the defaults; any others propagate.
            return Defaults(report);
        }
    }

    internal void Save(
        ReportDefinition report,
        DatabaseSettings database,
        IReadOnlyList<ReportColumnPreference> columns)
    {
        // Validation runs first, so an invalid selection throws before anything is written.
        List<ReportColumnPreference> normalized = Reconcile(report, columns);
        string destination = PreferencesPath(report, database);
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        // The unique temporary name lets the destination be replaced only after its full content
        // has been written.
        string temporary = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temporary, JsonSerializer.Serialize(new Preference(1, normalized)));
            File.Move(temporary, destination, overwrite: true);
        }
        finally
        {
            // Removes the temporary file if the write or the move failed; after a successful move
            // it no longer exists.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }
}
