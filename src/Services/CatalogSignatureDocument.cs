using ALVELIO.Sage50.Licensing;

namespace ALVELIO.Informes.Lanzador.Services;

/// <summary>
/// Contents of a catalogue's signature file, read by System.Text.Json with case-insensitive names.
/// Missing strings stay empty so metadata checks see a blank value rather than null.
/// </summary>
internal sealed record CatalogSignatureDocument
{
    public int SchemaVersion { get; init; }
    public string KeyId { get; init; } = string.Empty;
    public string Erp { get; init; } = string.Empty;
    public string CatalogKind { get; init; } = string.Empty;
    public string CustomerCode { get; init; } = string.Empty;
    public string CatalogVersion { get; init; } = string.Empty;
    /// <summary>Upper- or lower-case hex SHA-256 of the catalogue file.</summary>
    public string Sha256 { get; init; } = string.Empty;
    /// <summary>RSA, SHA-256, PKCS#1 v1.5 over <see cref="CatalogSignatureContract.CreatePayload"/>.</summary>
    public string SignatureBase64 { get; init; } = string.Empty;
}
