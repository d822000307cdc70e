/*
 * Checks that a catalog file matches a separate JSON signature. Verify parses the signature and
 * checks its fields. It confirms that the ERP, kind and customer match the expected context, finds
 * the public key by KeyId, compares the catalog's SHA-256 with the recorded hash, and checks an
 * RSA signature over a payload built from the metadata. Every failure is raised as
 * InvalidDataException, and on success the parsed document is returned.
 */
using System.Security.Cryptography;
using System.Text.Json;
using ALVELIO.Informes.Lanzador.Models;
using ALVELIO.Sage50.Licensing;

namespace ALVELIO.Informes.Lanzador.Services;

/// <summary>
/// Values the caller expects the signature to name; a signature made for another ERP, kind or
/// customer is rejected even if it is otherwise valid.
/// </summary>
internal sealed record CatalogSignatureContext(ErpProduct Erp, ReportCatalogKind Kind, string CustomerCode);

internal sealed class CatalogSignatureService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    private readonly IReadOnlyDictionary<string, LicensePublicKey> _trustedKeys;

    public CatalogSignatureService(IReadOnlyList<LicensePublicKey> trustedKeys)
    {
        ArgumentNullException.ThrowIfNull(trustedKeys);
        // Key ids match case-sensitively, and duplicate KeyId values make ToDictionary throw, so
        // construction fails.
        _trustedKeys = trustedKeys.ToDictionary(key => key.KeyId, StringComparer.Ordinal);
    }

    public CatalogSignatureDocument Verify(
        ReadOnlySpan<byte> catalogContent,
        ReadOnlySpan<byte> signatureContent,
        CatalogSignatureContext expectedContext)
    {
        CatalogSignatureDocument signature;
        try
        {
            // A JSON literal null deserializes to null and is reported as an empty signature file.
            signature = JsonSerializer.Deserialize<CatalogSignatureDocument>(signatureContent, JsonOptions)
                ?? throw new InvalidDataException("El archivo de firma del catálogo está vacío.");
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException("El archivo de firma del catálogo no es válido.", ex);
        }

        // Metadata checks run before the key lookup, decoding and hashing, so malformed or
        // mismatched documents fail first.
        ValidateMetadata(signature, expectedContext);

        if (!_trustedKeys.TryGetValue(signature.KeyId, out var publicKey))
        {
            throw new InvalidDataException($"La firma del catálogo utiliza una clave no autorizada: {signature.KeyId}.");
        }

        byte[] expectedHash;
        byte[] signatureBytes;
        try
        {
            expectedHash = Convert.FromHexString(signature.Sha256);
            signatureBytes = Convert.FromBase64String(signature.SignatureBase64);
        }
        catch (FormatException ex)
        {
            throw new InvalidDataException("La firma o la huella SHA-256 del catálogo no tienen un formato válido.", ex);
        }

        // The hash covers the exact catalog bytes, so any change to them, even whitespace, fails
        // here.
        var actualHash = SHA256.HashData(catalogContent);
        if (expectedHash.Length != actualHash.Length
            || !CryptographicOperations.FixedTimeEquals(expectedHash, actualHash))
        {
            throw new InvalidDataException("El catálogo ha sido modificado después de ser firmado.");
        }

        // The RSA signature covers the metadata and the recorded hash, not the catalog bytes, so
        // the hash comparison above is what ties the signature to this content.
        var payload = CreateSigningPayload(signature);
        using var rsa = RSA.Create();
        try
        {
            rsa.ImportParameters(new RSAParameters
            {
                Modulus = Convert.FromBase64String(publicKey.ModulusBase64),
                Exponent = Convert.FromBase64String(publicKey.ExponentBase64)
            });
        }
        catch (FormatException ex)
        {
            throw new InvalidDataException("La clave pública autorizada no es válida.", ex);
        }

        // VerifyData hashes the payload with SHA-256, checks PKCS#1 v1.5 padding and returns false
        // on a mismatch.
        if (!rsa.VerifyData(payload, signatureBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
        {
            throw new InvalidDataException("La firma digital del catálogo no es válida.");
        }

        return signature;
    }

    /// <summary>
    /// Changing which fields are passed, or their order, changes the payload bytes, so signatures
    /// made over the old payload would no longer verify.
    /// </summary>
    internal static byte[] CreateSigningPayload(CatalogSignatureDocument signature)
    {
        ArgumentNullException.ThrowIfNull(signature);
        return CatalogSignatureContract.CreatePayload(
            signature.Erp,
            signature.CatalogKind,
            signature.CustomerCode,
            signature.CatalogVersion,
            signature.Sha256);
    }

    private static void ValidateMetadata(
        CatalogSignatureDocument signature,
        CatalogSignatureContext expectedContext)
    {
        // Sha256 must be 64 characters, the hex form of a 32-byte digest. CatalogVersion must
        // parse as a Version, for example "1.2.0". SignatureBase64 must be 40 to 16,384 characters
        // long.
        var hasInvalidMetadata = signature.SchemaVersion != 1
            || string.IsNullOrWhiteSpace(signature.KeyId)
            || !Version.TryParse(signature.CatalogVersion, out _)
            || signature.Sha256.Length != 64
            || signature.SignatureBase64.Length is < 40 or > 16_384;
        if (hasInvalidMetadata)
        {
            throw new InvalidDataException("Los metadatos de la firma del catálogo no son válidos.");
        }

        var expectedErp = expectedContext.Erp.Code();
        var expectedKind = expectedContext.Kind.Code();
        var expectedCustomer = Normalize(expectedContext.CustomerCode);
        // Both sides are trimmed and upper-cased, so " demo " in the file matches the DEMO code.
        if (!Normalize(signature.Erp).Equals(expectedErp, StringComparison.Ordinal)
            || !Normalize(signature.CatalogKind).Equals(expectedKind, StringComparison.Ordinal)
            || !Normalize(signature.CustomerCode).Equals(expectedCustomer, StringComparison.Ordinal))
        {
            throw new InvalidDataException("La firma no corresponde al ERP, tipo o cliente de este catálogo.");
        }
    }

    /// <summary>
    /// A null value becomes an empty string, so it matches only an expected value that is empty or
    /// whitespace.
    /// </summary>
    private static string Normalize(string value) =>
        (value ?? string.Empty).Trim().ToUpperInvariant();
}
