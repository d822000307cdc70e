/*
 * Stores the report browser's view mode as JSON in the data directory. Load falls back to List
 * when the file is missing, unreadable, malformed or holds an undefined value. Save writes to a
 * uniquely named temporary file and then moves it over the target, so readers never see a
 * half-written file. The records at the end group reports into categories and clients.
 */
using System.IO;
using System.Text.Json;
using ALVELIO.Informes.Lanzador.Models;

namespace ALVELIO.Informes.Lanzador.Services;

internal sealed class ReportBrowserPreferencesService(string dataDirectory)
{
    internal string PreferencesPath { get; } = Path.Combine(dataDirectory, "vista-informes.json");

    public ReportBrowserViewMode Load()
    {
        try
        {
            // Enum.IsDefined rejects numbers that deserialize successfully but match no member.
            if (File.Exists(PreferencesPath) &&
                JsonSerializer.Deserialize<ReportBrowserViewMode>(File.ReadAllText(PreferencesPath)) is { } mode &&
                Enum.IsDefined(mode)) return mode;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // Una preferencia de vista es secundaria y nunca debe impedir abrir el
            // catálogo de informes desde un perfil de datos nuevo o corrupto.
        }

        return ReportBrowserViewMode.List;
    }

    public void Save(ReportBrowserViewMode mode)
    {
        if (!Enum.IsDefined(mode)) throw new ArgumentOutOfRangeException(nameof(mode));

        Directory.CreateDirectory(Path.GetDirectoryName(PreferencesPath)!);
        // A fresh GUID per call stops concurrent saves from sharing a temporary file.
        string temporaryPath = PreferencesPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temporaryPath, JsonSerializer.Serialize(mode));
            File.Move(temporaryPath, PreferencesPath, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary file no longer exists, so this only removes
            // leftovers from a failed write or move.
            if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
        }
    }
}

internal sealed record ReportBrowserCategory(string Name, int Order, IReadOnlyList<ReportDefinition> Reports);
internal sealed record ReportBrowserClient(string Name, IReadOnlyList<ReportBrowserCategory> Categories)
{
    /// <summary>
    /// Sums reports across all categories; a client with no categories counts zero.
    /// </summary>
    public int Count => Categories.Sum(category => category.Reports.Count);
}
