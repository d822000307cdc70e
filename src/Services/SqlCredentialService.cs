/*
 * Keeps SQL Server passwords per server, database and user, in a session dictionary and optionally
 * in a file encrypted with DPAPI for the current Windows user. Load looks in memory first, then
 * decrypts the file and caches the result; Save always caches, then writes the encrypted file or
 * removes an existing one; Delete clears both places. All members derive the same key from the
 * settings, and file names carry only its hash.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using ALVELIO.Informes.Lanzador.Models;

namespace ALVELIO.Informes.Lanzador.Services;

/// <summary>
/// Gestiona las credenciales SQL únicamente en memoria o en un fichero del usuario
/// actual protegido por Windows DPAPI. No existe ningún fallback a texto claro.
/// </summary>
internal sealed class SqlCredentialService
{
    /// <summary>
    /// Passed to both Protect and Unprotect; a file protected with other entropy fails to decrypt
    /// and Load returns null.
    /// </summary>
    private static readonly byte[] AdditionalEntropy = Encoding.UTF8.GetBytes("ALVELIO.Informes.S200.SqlCredential.v1");
    private readonly string _credentialDirectory;
    private readonly Dictionary<string, string> _sessionPasswords = new(StringComparer.OrdinalIgnoreCase);

    public SqlCredentialService(string credentialDirectory)
    {
        _credentialDirectory = credentialDirectory;
    }

    public string? Load(DatabaseSettings settings)
    {
        string key = CredentialKey(settings);
        // The session value wins, so a password saved without persisting is used until the process
        // ends.
        if (_sessionPasswords.TryGetValue(key, out string? inMemory))
        {
            return inMemory;
        }

        string path = CredentialPath(key);
        if (!File.Exists(path))
        {
            return null;
        }

        byte[]? clear = null;
        try
        {
            byte[] protectedData = File.ReadAllBytes(path);
            clear = ProtectedData.Unprotect(protectedData, AdditionalEntropy, DataProtectionScope.CurrentUser);
            string password = Encoding.UTF8.GetString(clear);
            // An empty decrypted password is treated as absent and not cached.
            if (password.Length == 0)
            {
                return null;
            }

            _sessionPasswords[key] = password;
            return password;
        }
        catch (CryptographicException)
        {
            return null;
        }
        finally
        {
            if (clear is not null)
            {
                CryptographicOperations.ZeroMemory(clear);
            }
        }
    }

    public void Save(DatabaseSettings settings, string password, bool persist)
    {
        if (string.IsNullOrEmpty(password))
        {
            throw new InvalidDataException("Indique la contraseña del usuario de SQL Server.");
        }

        string key = CredentialKey(settings);
        // Cached before any file work, so the session keeps the password even if writing fails.
        _sessionPasswords[key] = password;
        string path = CredentialPath(key);
        if (!persist)
        {
            // Removing the old file keeps a stale password from being loaded in a later session.
            if (File.Exists(path))
            {
                File.Delete(path);
            }
            return;
        }

        Directory.CreateDirectory(_credentialDirectory);
        byte[] clear = Encoding.UTF8.GetBytes(password);
        byte[]? protectedData = null;
        try
        {
            protectedData = ProtectedData.Protect(clear, AdditionalEntropy, DataProtectionScope.CurrentUser);
            SaveAtomically(path, protectedData);
        }
        finally
        {
            // Clears the byte copies; the password string itself stays in the dictionary.
            CryptographicOperations.ZeroMemory(clear);
            if (protectedData is not null)
            {
                CryptographicOperations.ZeroMemory(protectedData);
            }
        }
    }

    public void Delete(DatabaseSettings settings)
    {
        string key = CredentialKey(settings);
        _sessionPasswords.Remove(key);
        string path = CredentialPath(key);
        if (File.Exists(path))
        {
            File.Delete(path);
        }
    }

    public bool IsPersisted(DatabaseSettings settings)
    {
        return File.Exists(CredentialPath(CredentialKey(settings)));
    }

    internal string GetCredentialPath(DatabaseSettings settings)
    {
        return CredentialPath(CredentialKey(settings));
    }

    private static string CredentialKey(DatabaseSettings settings)
    {
        // Example: " srv1 ", "Ventas", "Usuario" becomes "SRV1|VENTAS|USUARIO", hashed to 64 hex
        // characters, so case and surrounding spaces do not change the key.
        string identity = string.Join("|",
            settings.Servidor.Trim().ToUpperInvariant(),
            settings.BaseDatos.Trim().ToUpperInvariant(),
            settings.UsuarioSql.Trim().ToUpperInvariant());
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(identity)));
    }

    private string CredentialPath(string key)
    {
        return Path.Combine(_credentialDirectory, "sql-" + key + ".credential");
    }

    private static void SaveAtomically(string path, ReadOnlySpan<byte> content)
    {
        string temporary = path + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            File.WriteAllBytes(temporary, content.ToArray());
            // The target is replaced only after the complete content has been written to the
            // temporary file.
            File.Move(temporary, path, overwrite: true);
        }
        finally
        {
            // Removes the temporary file when writing or moving fails; after a successful move it
            // no longer exists.
            if (File.Exists(temporary))
            {
                File.Delete(temporary);
            }
        }
    }
}
