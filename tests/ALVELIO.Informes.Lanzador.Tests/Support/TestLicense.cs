/*
 * Signs licence files with an in-memory RSA key and builds a LicenseService wired to that key and
 * to constant user and machine identifiers. Write serialises the licence fields to a JSON payload,
 * signs those bytes and stores payload and signature as Base64 in an envelope naming the key id.
 * Install writes one to the service's own licence path, using the service's installation id.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ALVELIO.Informes.Lanzador.Services;
using ALVELIO.Sage50.Licensing;

namespace ALVELIO.Informes.Lanzador.Tests.Support;

/// <summary>
/// The tests' own signing key, handed to the program through the internal constructors; the
/// program's trusted lists stay empty.
/// </summary>
internal static class TestLicense
{
    public const string KeyId = "pruebas-1";
    public const string Sid = "S-1-5-21-1004336348-1177238915-682003330-1001";
    public const string MachineToken = "equipo-de-pruebas";
    public static readonly RSA Key = CreateKey();
    public static readonly LicensePublicKey PublicKey = Public(KeyId, Key);

    /// <summary>
    /// When keys is null, only this class's public key is passed; the SID and machine token
    /// functions return the constants above.
    /// </summary>
    public static LicenseService Service(string folder, IReadOnlyList<LicensePublicKey>? keys = null) =>
        new(folder, keys ?? [PublicKey], () => Sid, () => MachineToken);

    /// <summary>
    /// Setting KeySize on a newly created RSA object makes it use a new 2048-bit key.
    /// </summary>
    public static RSA CreateKey()
    {
        var key = RSA.Create();
        key.KeySize = 2048;
        return key;
    }

    public static LicensePublicKey Public(string keyId, RSA key)
    {
        // False exports only the public part, the modulus and exponent.
        var parameters = key.ExportParameters(false);
        return new LicensePublicKey(keyId, Convert.ToBase64String(parameters.Modulus!), Convert.ToBase64String(parameters.Exponent!));
    }

    /// <summary>
    /// Two feature strings by default: one for the ERP and one for that ERP's catalogue with the
    /// customer code.
    /// </summary>
    public static string[] Features(string erp = "SAGE200", string code = "CLIENTEDEMO") => ["ERP:" + erp, $"CATALOGO:{erp}:{code}"];

    /// <summary>Writes a signed licence; alter changes the signed bytes afterwards.</summary>
    public static string Write(string path, string installationId, string[]? features = null, string customer = "Cliente Demo",
        string product = LicenseService.ProductCode, DateTimeOffset? validFrom = null, DateTimeOffset? expires = null,
        RSA? key = null, string keyId = KeyId, bool alter = false)
    {
        // With no validFrom the licence is valid from one day before now. With no expires,
        // expiresUtc is serialised as null.
        var payload = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new
        {
            licenseId = "LIC-0001",
            product,
            installationId,
            customer,
            features = features ?? Features(),
            validFromUtc = validFrom ?? DateTimeOffset.UtcNow.AddDays(-1),
            expiresUtc = expires
        }));
        // The signature is made before any alteration.
        var signature = (key ?? Key).SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // The text is replaced only when it appears in the payload; with a customer other than the
        // default "Cliente Demo", alter changes nothing and the signature still matches.
        if (alter) payload = Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(payload).Replace("Cliente Demo", "Cliente Otro"));
        // Creates the licence folder if it doesn't exist yet.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(new
        {
            schemaVersion = 1,
            keyId,
            payloadBase64 = Convert.ToBase64String(payload),
            signatureBase64 = Convert.ToBase64String(signature)
        }));
        // Returns the path so callers can read or damage the file afterwards.
        return path;
    }

    /// <summary>Installs a valid licence straight into the service's licence folder.</summary>
    public static void Install(LicenseService service, string[]? features = null, DateTimeOffset? expires = null) =>
        Write(service.LicensePath, service.InstallationId, features, expires: expires);
}
