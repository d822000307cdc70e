using System.IO;
using System.Text.Json;
using ALVELIO.Informes.Lanzador.Models;

namespace ALVELIO.Informes.Lanzador.Services;

/// <summary>
/// Remembers the light or dark theme the way ReportBrowserPreferencesService remembers the view.
/// </summary>
internal sealed class AppearancePreferencesService(string dataDirectory)
{
    internal string PreferencesPath { get; } = Path.Combine(dataDirectory, "apariencia.json");

    public AppearanceMode Load()
    {
        try
        {
            if (File.Exists(PreferencesPath) &&
                JsonSerializer.Deserialize<AppearanceMode>(File.ReadAllText(PreferencesPath)) is { } mode &&
                Enum.IsDefined(mode)) return mode;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // The theme is secondary: a damaged file starts dark, as StudioTheme does.
        }

        return AppearanceMode.Dark;
    }

    public void Save(AppearanceMode mode)
    {
        if (!Enum.IsDefined(mode)) throw new ArgumentOutOfRangeException(nameof(mode));

        ConfigService.WriteAtomically(PreferencesPath, JsonSerializer.SerializeToUtf8Bytes(mode));
    }
}
