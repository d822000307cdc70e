using ALVELIO.Sage50.Licensing;

namespace ALVELIO.Informes.Lanzador.Services;

/// <summary>
/// Keys that sign licences. ALVELIO's production public keys (key id, modulus and exponent in
/// Base64) go here. While the list is empty, LicenseService validates no file and reports
/// "Licencias pendientes de configuración".
/// </summary>
internal static class TrustedLicenseKeys
{
    public static IReadOnlyList<LicensePublicKey> All { get; } = [];
}

/// <summary>
/// Keys that sign report catalogues. ALVELIO's production public keys go here. While the list is
/// empty, every downloaded catalogue fails verification with an unauthorised key.
/// </summary>
internal static class TrustedCatalogKeys
{
    public static IReadOnlyList<LicensePublicKey> All { get; } = [];
}
