using System.Text.Json.Serialization;

namespace ALVELIO.Informes.Lanzador.Models;

/// <summary>
/// informes.json: the launcher's local configuration.
/// </summary>
public sealed class LauncherConfig
{
    public string Cliente { get; set; } = string.Empty;
    public string Subtitulo { get; set; } = string.Empty;
    /// <summary>
    /// Single-connection fields of older files. They follow the active profile, see
    /// SyncLegacyFromActiveProfile.
    /// </summary>
    public ErpProduct Erp { get; set; }
    public DatabaseSettings Conexion { get; set; } = new();
    public List<ConnectionProfile> Perfiles { get; set; } = [];
    public string PerfilActivoId { get; set; } = string.Empty;
    public CatalogUpdateSettings Actualizaciones { get; set; } = new();
    public List<ReportDefinition> Informes { get; set; } = [];

    [JsonIgnore]
    public ConnectionProfile? PerfilActivo =>
        Perfiles.FirstOrDefault(profile => profile.Id.Equals(PerfilActivoId, StringComparison.OrdinalIgnoreCase));

    public void NormalizeProfiles()
    {
        // A file written before profiles existed becomes one profile with its ERP and connection.
        if (Perfiles.Count == 0)
            Perfiles.Add(new ConnectionProfile { Nombre = "Perfil principal", Erp = Erp, Conexion = Conexion });
        foreach (var profile in Perfiles.Where(profile => string.IsNullOrWhiteSpace(profile.Id)))
            profile.Id = ConnectionProfile.NewId();
        if (PerfilActivo is null)
            PerfilActivoId = Perfiles[0].Id;
    }

    public void SyncLegacyFromActiveProfile()
    {
        if (PerfilActivo is not { } profile) return;
        Erp = profile.Erp;
        Conexion = profile.Conexion;
    }
}

public sealed class ConnectionProfile
{
    public string Id { get; set; } = NewId();
    public string Nombre { get; set; } = string.Empty;
    public ErpProduct Erp { get; set; }
    public DatabaseSettings Conexion { get; set; } = new();

    internal static string NewId() => Guid.NewGuid().ToString("N");
}

public sealed class DatabaseSettings
{
    public string Servidor { get; set; } = string.Empty;
    public string BaseDatos { get; set; } = string.Empty;
    public bool AutenticacionWindows { get; set; } = true;
    public string UsuarioSql { get; set; } = string.Empty;
    /// <summary>
    /// Never written to informes.json: the password lives in memory or in the DPAPI store of
    /// SqlCredentialService.
    /// </summary>
    [JsonIgnore]
    public string ContrasenaSql { get; set; } = string.Empty;
    public bool RecordarContrasenaSql { get; set; }
    public int TiempoEsperaSegundos { get; set; } = 30;
    public bool Cifrar { get; set; } = true;
    public bool ConfiarCertificadoServidor { get; set; } = true;
    public List<string> TablasPermitidas { get; set; } = ["dbo.*"];
}

public sealed class CatalogUpdateSettings
{
    public bool Habilitadas { get; set; } = true;
    public bool FirmasCatalogoObligatorias { get; set; } = true;
}
