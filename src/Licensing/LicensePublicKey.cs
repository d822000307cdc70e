namespace ALVELIO.Sage50.Licensing;

/// <summary>
/// Public half of an RSA signing key, as the RSAParameters Modulus and Exponent in Base64. KeyId is
/// what signed documents name, so a key can be replaced without breaking licences signed before.
/// </summary>
public sealed record LicensePublicKey(string KeyId, string ModulusBase64, string ExponentBase64);
