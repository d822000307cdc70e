using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace ALVELIO.Sage50.Licensing;

/// <summary>
/// Checks a licence file against the trusted keys, the product and this installation.
/// </summary>
/// <remarks>
/// The file is a JSON envelope:
/// <code>
/// { "schemaVersion": 1, "keyId": "...", "payloadBase64": "...", "signatureBase64": "..." }
/// </code>
/// payloadBase64 holds the UTF-8 JSON of the licence terms:
/// <code>
/// { "licenseId": "...", "product": "ALVELIO.INFORMES", "installationId": "...", "customer": "...",
///   "features": ["ERP:SAGE200", "CATALOGO:SAGE200:CLIENTEDEMO"],
///   "validFromUtc": "2025-01-01T00:00:00Z", "expiresUtc": null }
/// </code>
/// signatureBase64 is RSA, SHA-256, PKCS#1 v1.5 over the decoded payload bytes. Signing the exact
/// bytes, rather than fields re-serialised here, means signer and validator never have to agree on
/// a canonical JSON form. A null or missing expiresUtc makes the licence permanent.
/// </remarks>
public sealed class LicenseValidator
{
    private const int SchemaVersion = 1;
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    private readonly IReadOnlyList<LicensePublicKey> _trustedKeys;

    public LicenseValidator(IReadOnlyList<LicensePublicKey> trustedKeys)
    {
        ArgumentNullException.ThrowIfNull(trustedKeys);
        _trustedKeys = trustedKeys;
    }

    public LicenseValidationResult Validate(string licensePath, string productCode, string installationId)
    {
        if (!File.Exists(licensePath))
            return Failure(LicenseValidationStatus.LicenseFileNotFound);

        var license = Read(licensePath);
        if (license is null)
            return Failure(LicenseValidationStatus.InvalidFormat);

        // Key ids are compared case-sensitively, as CatalogSignatureService does.
        var key = _trustedKeys.FirstOrDefault(candidate =>
            string.Equals(candidate.KeyId, license.KeyId, StringComparison.Ordinal));
        if (key is null)
            return Failure(LicenseValidationStatus.UntrustedKey);

        if (!SignatureHolds(key, license.Payload, license.Signature))
            return Failure(LicenseValidationStatus.InvalidSignature);

        // Everything below comes from signed bytes, so it is what ALVELIO issued.
        var terms = license.Terms;
        if (!string.Equals(terms.Product, productCode, StringComparison.Ordinal))
            return Failure(LicenseValidationStatus.ProductMismatch);
        if (!string.Equals(terms.InstallationId, installationId, StringComparison.Ordinal))
            return Failure(LicenseValidationStatus.InstallationMismatch);

        DateTime now = DateTime.UtcNow;
        if (now < terms.ValidFromUtc!.Value.UtcDateTime)
            return Failure(LicenseValidationStatus.NotYetValid);
        // The expiry instant itself is already outside the licence.
        if (terms.ExpiresUtc is { } expires && now >= expires.UtcDateTime)
            return Failure(LicenseValidationStatus.Expired);

        return new LicenseValidationResult(
            LicenseValidationStatus.Valid,
            new LicenseInfo(terms.LicenseId!, terms.Customer!, terms.Features!.ToArray(), terms.ExpiresUtc?.UtcDateTime));
    }

    /// <summary>
    /// Null unless the envelope and the payload both parse and every required field is present.
    /// Nothing read here is trusted until the signature has been checked.
    /// </summary>
    private static SignedLicense? Read(string path)
    {
        byte[] payload;
        byte[] signature;
        LicenseFile? envelope;
        LicenseTerms? terms;
        try
        {
            // ReadAllText drops a byte order mark an editor may have added; the envelope is not
            // signed, only the payload inside it.
            envelope = JsonSerializer.Deserialize<LicenseFile>(File.ReadAllText(path), JsonOptions);
            if (envelope is null || envelope.SchemaVersion != SchemaVersion
                || string.IsNullOrWhiteSpace(envelope.KeyId)
                || string.IsNullOrWhiteSpace(envelope.PayloadBase64)
                || string.IsNullOrWhiteSpace(envelope.SignatureBase64))
            {
                return null;
            }

            payload = Convert.FromBase64String(envelope.PayloadBase64);
            signature = Convert.FromBase64String(envelope.SignatureBase64);
            terms = JsonSerializer.Deserialize<LicenseTerms>(payload, JsonOptions);
        }
        catch (Exception exception) when (exception is JsonException or FormatException
            or IOException or UnauthorizedAccessException)
        {
            return null;
        }

        // A null feature would make every later feature check throw, so it spoils the whole file.
        bool complete = terms is not null
            && !string.IsNullOrWhiteSpace(terms.LicenseId)
            && !string.IsNullOrWhiteSpace(terms.Product)
            && !string.IsNullOrWhiteSpace(terms.InstallationId)
            && !string.IsNullOrWhiteSpace(terms.Customer)
            && terms.Features is not null && terms.Features.All(feature => feature is not null)
            && terms.ValidFromUtc is not null;
        return complete ? new SignedLicense(envelope.KeyId!, payload, signature, terms!) : null;
    }

    private static bool SignatureHolds(LicensePublicKey key, byte[] payload, byte[] signature)
    {
        using var rsa = RSA.Create();
        // A malformed trusted key is a defect of the build, not of the customer's file, so its
        // errors are left to surface instead of being reported as a bad licence.
        rsa.ImportParameters(new RSAParameters
        {
            Modulus = Convert.FromBase64String(key.ModulusBase64),
            Exponent = Convert.FromBase64String(key.ExponentBase64)
        });
        try
        {
            return rsa.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        catch (CryptographicException)
        {
            // Some providers throw instead of returning false, for example on a signature of the
            // wrong length.
            return false;
        }
    }

    private static LicenseValidationResult Failure(LicenseValidationStatus status) => new(status, null);

    private sealed record SignedLicense(string KeyId, byte[] Payload, byte[] Signature, LicenseTerms Terms);

    private sealed class LicenseFile
    {
        public int SchemaVersion { get; set; }
        public string? KeyId { get; set; }
        public string? PayloadBase64 { get; set; }
        public string? SignatureBase64 { get; set; }
    }

    private sealed class LicenseTerms
    {
        public string? LicenseId { get; set; }
        public string? Product { get; set; }
        public string? InstallationId { get; set; }
        public string? Customer { get; set; }
        public List<string>? Features { get; set; }
        // DateTimeOffset keeps the offset written in the file, so "Z" and "+01:00" both convert to
        // the right UTC instant.
        public DateTimeOffset? ValidFromUtc { get; set; }
        public DateTimeOffset? ExpiresUtc { get; set; }
    }
}
