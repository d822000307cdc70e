using System.Runtime.InteropServices;
using ALVELIO.Informes.Lanzador.Models;

namespace ALVELIO.Informes.Lanzador.Services;

/// <summary>
/// What "Acerca de" shows, taken from one licence snapshot. Values the snapshot lacks read "—",
/// as in the licence window.
/// </summary>
internal sealed record AboutApplicationInfo(
    string Version,
    string Architecture,
    string LicenseStatus,
    bool IsLicenseValid,
    string Validity,
    string Customer,
    string Catalog,
    string LicenseId,
    string InstallationId)
{
    private const string Missing = "—";

    public static Uri Website { get; } = new("https://estudionorte.example/");

    /// <summary>
    /// The text "Copiar información" puts on the clipboard for support. It holds no SQL connection
    /// data, as the dialog tells the user.
    /// </summary>
    public string SupportInformation => string.Join(Environment.NewLine,
        "Producto: ALVELIO Informes",
        $"Versión: {Version} ({Architecture})",
        "Estado de la licencia: " + LicenseStatus + (IsLicenseValid ? " · " + Validity : string.Empty),
        "Cliente: " + Customer,
        "Catálogo: " + Catalog,
        "Licencia: " + LicenseId,
        "Código de instalación: " + InstallationId);

    public static AboutApplicationInfo Create(LicenseSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        var license = snapshot.IsValid ? snapshot.License : null;
        // Worded as LicenseService words the snapshot detail, with the expiry in local time.
        string validity = license is null
            ? Missing
            : license.IsPermanent
                ? "Licencia permanente"
                : $"Válida hasta {license.ExpiresUtc!.Value.ToLocalTime():dd/MM/yyyy}";
        ErpProduct erp = LicenseService.GetLicensedErp(snapshot);
        string? catalogCode = LicenseService.GetCustomerCatalogCode(snapshot, erp);

        return new AboutApplicationInfo(
            typeof(AboutApplicationInfo).Assembly.GetName().Version?.ToString(3) ?? Missing,
            RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant(),
            snapshot.Title,
            snapshot.IsValid,
            validity,
            license?.Customer ?? Missing,
            catalogCode is null ? Missing : erp.DisplayName() + " · " + catalogCode,
            license?.LicenseId ?? Missing,
            string.IsNullOrWhiteSpace(snapshot.InstallationId) ? Missing : snapshot.InstallationId);
    }
}
