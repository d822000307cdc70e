/*
 * Works out an installation code for each Windows user on each machine, checks license files
 * against that code with the trusted public keys, and turns the validator's result into a
 * LicenseSnapshot. GetStatus and Import both go through the InstallationId property,
 * LicenseValidator and then FromValidationResult. Import checks a candidate file where it sits
 * before copying it into storage, then reads the stored copy back. The static helpers read the ERP
 * and customer catalog a license grants from its feature strings, and they only grant access when
 * the license has exactly one valid catalog assignment.
 */
using System.IO;
using System.Security.Principal;
using System.Text;
using ALVELIO.Informes.Lanzador.Models;
using ALVELIO.Sage50.Licensing;
using Microsoft.Win32;

namespace ALVELIO.Informes.Lanzador.Services;

public sealed class LicenseService
{
/// <summary>
/// This code is both the stem of the stored license file name and the product the validator expects
/// inside the license.
/// </summary>
public const string ProductCode = "ALVELIO.INFORMES";
private const string ProductFolder = "Informes";
private const string InstallationPrefix = "ALVELIO-INFORMES-U-";
private readonly string _storageDirectory;
private readonly IReadOnlyList<LicensePublicKey> _trustedKeys;
private readonly Func<string> _userSid;
private readonly Func<string?> _machineToken;
/// <summary>
/// Holds the installation code once it has been worked out; it is never worked out again for the
/// life of this instance.
/// </summary>
private string? _installationId;

	/// <summary>
	/// Stores licenses in a folder under the user's local application data and trusts the built-in
	/// key list.
	/// </summary>
	public LicenseService()
		: this(
			Path.Combine(
				Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
				"F12ServiciosWeb", ProductFolder),
			TrustedLicenseKeys.All)
	{
	}

	/// <summary>
	/// The optional delegates replace the Windows SID and registry lookups, so other code can
	/// supply a fixed user and machine.
	/// </summary>
	internal LicenseService(string storageDirectory, IReadOnlyList<LicensePublicKey> trustedKeys,
		Func<string>? userSid = null, Func<string?>? machineToken = null)
	{
		_storageDirectory = storageDirectory ?? throw new ArgumentNullException(nameof(storageDirectory));
		_trustedKeys = trustedKeys ?? throw new ArgumentNullException(nameof(trustedKeys));
		_userSid = userSid ?? ReadCurrentUserSid;
		_machineToken = machineToken ?? ReadMachineGuid;
	}

	public string StorageDirectory => _storageDirectory;

	public string LicensePath => Path.Combine(_storageDirectory, ProductCode + ".license");

	/// <summary>
	/// If CreateInstallationId throws, `??=` stores nothing, so the next access tries again.
	/// </summary>
	public string InstallationId => _installationId ??= CreateInstallationId();

	/// <summary>
	/// Gets the installation code first, so that every failure after this point, including the
	/// missing-key case, still shows the code to send when asking for a license.
	/// </summary>
	public LicenseSnapshot GetStatus()
	{
		string installationId;
		try
		{
			installationId = InstallationId;
		}
		catch (Exception exception)
		{
			// The installation code is empty only on this path, because no code could be worked
			// out.
			return LicenseSnapshot.Failure(
				LicenseApplicationStatus.InstallationError,
				"No se puede identificar el equipo y usuario Windows",
				"No se ha podido obtener un identificador estable del equipo y del usuario. " + exception.Message,
				string.Empty,
				null);
		}

		// With no trusted keys, validation is never attempted and the snapshot reports
		// PublicKeyNotConfigured.
		if (_trustedKeys.Count == 0)
		{
			return LicenseSnapshot.Failure(
				LicenseApplicationStatus.PublicKeyNotConfigured,
				"Licencias pendientes de configuración",
				"La integración está preparada, pero todavía falta incorporar la clave pública de producción de ALVELIO.",
				installationId,
				null);
		}

		var result = new LicenseValidator(_trustedKeys)
			.Validate(LicensePath, ProductCode, installationId);
		return FromValidationResult(result, installationId);
	}

	/// <summary>
	/// Checks the chosen file before anything is copied, so an invalid file never replaces the
	/// stored license.
	/// </summary>
	public LicenseSnapshot Import(string sourcePath)
	{
		if (string.IsNullOrWhiteSpace(sourcePath))
			throw new ArgumentException("Seleccione un fichero de licencia.", nameof(sourcePath));
		if (_trustedKeys.Count == 0)
			return GetStatus();

		// Unlike GetStatus, this reads InstallationId outside a try block, so a failure to work
		// out the code surfaces here as an exception.
		var validation = FromValidationResult(new LicenseValidator(_trustedKeys)
			.Validate(sourcePath, ProductCode, InstallationId), InstallationId);
		if (!validation.IsValid)
			return validation;

		Directory.CreateDirectory(_storageDirectory);
		string source = Path.GetFullPath(sourcePath);
		string target = Path.GetFullPath(LicensePath);
		// Importing the stored file onto itself skips the copy and only reads the status again;
		// paths are compared without regard to case.
		if (!string.Equals(source, target, StringComparison.OrdinalIgnoreCase))
		{
			// The file is copied to a unique temporary name beside the target and then moved over
			// the target, and the previous license is kept as ".bak". The finally block deletes
			// the temporary file if the move did not happen.
			string temporary = target + ".tmp-" + Guid.NewGuid().ToString("N");
			try
			{
				File.Copy(source, temporary, overwrite: true);
				if (File.Exists(target))
					File.Copy(target, target + ".bak", overwrite: true);
				File.Move(temporary, target, overwrite: true);
			}
			finally
			{
				if (File.Exists(temporary))
					File.Delete(temporary);
			}
		}

		// The returned snapshot comes from the stored file, not from the earlier check of the
		// source file.
		return GetStatus();
	}

	/// <summary>
	/// Grants access only when the snapshot is valid, the ERP is one of the two recognised
	/// products, the license has the matching "ERP:" feature, and its single catalog assignment
	/// names the same ERP.
	/// </summary>
	public static bool HasErpAccess(LicenseSnapshot? snapshot, ErpProduct erp)
	{
		if (snapshot is not { IsValid: true } || erp is not ErpProduct.Sage50 and not ErpProduct.Sage200)
			return false;

		string feature = "ERP:" + erp.Code();
		return snapshot.License?.Features.Any(value =>
			value.Trim().Equals(feature, StringComparison.OrdinalIgnoreCase)) == true
			&& TryGetCatalogAssignment(snapshot.License, out var assignedErp, out _)
			&& assignedErp == erp;
	}

	public static string? GetCustomerCatalogCode(LicenseSnapshot? snapshot, ErpProduct erp)
	{
		// The catalog code comes back upper-cased; the result is null whenever HasErpAccess is
		// false.
		return HasErpAccess(snapshot, erp) && TryGetCatalogAssignment(snapshot!.License!, out _, out string code)
			? code
			: null;
	}

	public static ErpProduct GetLicensedErp(LicenseSnapshot? snapshot)
	{
		return snapshot?.IsValid == true
			&& TryGetCatalogAssignment(snapshot.License!, out ErpProduct erp, out _)
				? erp
				: ErpProduct.Unconfigured;
	}

	/// <summary>
	/// The report must belong to a customer catalog, and its catalog code must equal the licensed
	/// one, ignoring case.
	/// </summary>
	internal static bool CanUseReport(LicenseSnapshot? snapshot, ErpProduct erp, ReportDefinition report)
	{
		return HasErpAccess(snapshot, erp)
			&& report.CatalogKind == ReportCatalogKind.Customer
			&& report.CustomerCatalogCode.Equals(GetCustomerCatalogCode(snapshot, erp), StringComparison.OrdinalIgnoreCase);
	}

	/// <summary>
	/// Needs exactly one feature that starts with "CATALOGO:"; none, or two or more, give false.
	/// For example, " CATALOGO:&lt;erp&gt;:demo_1 " is trimmed and split into three parts, and the
	/// code becomes "DEMO_1". erp and code may already be filled in when the method returns false,
	/// so callers use them only when it returns true.
	/// </summary>
	private static bool TryGetCatalogAssignment(
		LicenseInfo license, out ErpProduct erp, out string code)
	{
		erp = ErpProduct.Unconfigured;
		code = string.Empty;
		IReadOnlyList<string> assignments = license.Features
			.Select(value => value.Trim())
			.Where(value => value.StartsWith("CATALOGO:", StringComparison.OrdinalIgnoreCase))
			.ToList();
		if (assignments.Count != 1)
			return false;

		string[] parts = assignments[0].Split(':');
		// The code must be 1 to 64 ASCII letters, digits, '_' or '-'. An extra colon makes more
		// than three parts and is rejected.
		if (parts.Length != 3 || parts[2].Length is < 1 or > 64
			|| parts[2].Any(character => !char.IsAsciiLetterOrDigit(character)
				&& character is not '_' and not '-'))
		{
			return false;
		}

		erp = parts[1].ToUpperInvariant() switch
		{
			"SAGE50" => ErpProduct.Sage50,
			"SAGE200" => ErpProduct.Sage200,
			_ => ErpProduct.Unconfigured
		};
		code = parts[2].ToUpperInvariant();
		string requiredErpFeature = "ERP:" + erp.Code();
		// An unknown ERP name maps to Unconfigured and fails here, as does a license that lacks
		// the matching "ERP:" feature.
		return erp is ErpProduct.Sage50 or ErpProduct.Sage200
			&& license.Features.Any(value =>
				value.Trim().Equals(requiredErpFeature, StringComparison.OrdinalIgnoreCase));
	}

	private string CreateInstallationId()
	{
		string userSid = _userSid();
		string? machineToken = _machineToken();
		// When the registry gives no machine GUID, a token stored in the storage folder stands in
		// for it.
		if (string.IsNullOrWhiteSpace(machineToken))
			machineToken = GetOrCreateFallbackToken();
		return CreateUserInstallationId(machineToken, userSid);
	}

	internal static string CreateUserInstallationId(string machineToken, string userSid)
	{
		if (string.IsNullOrWhiteSpace(machineToken) || string.IsNullOrWhiteSpace(userSid))
			throw new InvalidOperationException("La activación requiere equipo y SID del usuario Windows.");
		// Constructing the SecurityIdentifier rejects a string that is not a well-formed SID.
		_ = new SecurityIdentifier(userSid);
		// The code hashes a fixed prefix, the trimmed machine token and the trimmed SID with
		// SHA-256 and keeps the first 16 bytes, which gives the prefix plus 32 upper-case hex
		// characters. The same machine with a different user gives a different code.
		byte[] bytes = System.Security.Cryptography.SHA256.HashData(
			Encoding.UTF8.GetBytes("ALVELIO.INFORMES|WINDOWS-USER-V1|"
				+ machineToken.Trim() + "|" + userSid.Trim()));
		return InstallationPrefix + Convert.ToHexString(bytes.AsSpan(0, 16));
	}

	private static string ReadCurrentUserSid()
	{
		using var identity = WindowsIdentity.GetCurrent();
		return identity.User?.Value
			?? throw new InvalidOperationException("Windows no ha proporcionado el SID del usuario.");
	}

	private static string? ReadMachineGuid()
	{
		// Tries the 64-bit registry view and then the 32-bit view. Access and IO errors on one
		// view are ignored so the other view can still be read.
		foreach (RegistryView view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
		{
			try
			{
				using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
				using var key = root.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography", false);
				string? value = Convert.ToString(key?.GetValue("MachineGuid"))?.Trim();
				if (!string.IsNullOrWhiteSpace(value))
					return value;
			}
			catch (Exception exception) when (
				exception is System.Security.SecurityException
					or UnauthorizedAccessException
					or IOException)
			{
			}
		}

		return null;
	}

	private string GetOrCreateFallbackToken()
	{
		Directory.CreateDirectory(_storageDirectory);
		string path = Path.Combine(_storageDirectory, "installation.id");
		if (File.Exists(path))
		{
			string existing = File.ReadAllText(path, Encoding.UTF8).Trim();
			if (!string.IsNullOrWhiteSpace(existing))
				return existing;
		}

		// FileMode.CreateNew fails if another process has created the file in the meantime. The
		// catch then returns that process's token, so both processes agree on one token.
		string token = Guid.NewGuid().ToString("D");
		try
		{
			using var stream = new FileStream(path, FileMode.CreateNew,
				FileAccess.Write, FileShare.Read);
			// Writes UTF-8 without a byte-order mark; the token is trimmed again when read.
			using var writer = new StreamWriter(stream, new UTF8Encoding(false));
			writer.Write(token);
			return token;
		}
		catch (IOException) when (File.Exists(path))
		{
			return File.ReadAllText(path, Encoding.UTF8).Trim();
		}
	}

	/// <summary>
	/// A license whose signature and dates pass the validator is still reported as Invalid unless
	/// TryGetCatalogAssignment succeeds. Any other validator status becomes a Failure that carries
	/// that status, with a generic message for statuses that are not listed.
	/// </summary>
	private static LicenseSnapshot FromValidationResult(
		LicenseValidationResult result, string installationId)
	{
		if (result.IsValid && result.License is not null)
		{
			if (!TryGetCatalogAssignment(result.License, out ErpProduct erp, out _))
			{
				return LicenseSnapshot.Failure(
					LicenseApplicationStatus.Invalid,
					"La licencia no tiene un único catálogo asignado",
					"Solicite una licencia con ERP:SAGE200 y CATALOGO:SAGE200:CLIENTEDEMO, o el catálogo de su cliente y ERP.",
					installationId,
					null);
			}
			// A license that is not permanent is assumed to have ExpiresUtc set; the date is shown
			// in local time as dd/MM/yyyy.
			string expires = result.License.IsPermanent
				? "Licencia permanente"
				: $"Válida hasta {result.License.ExpiresUtc!.Value.ToLocalTime():dd/MM/yyyy}";
			return LicenseSnapshot.Success(
				"Licencia activa",
				result.License.Customer + " · " + expires,
				installationId,
				result.License);
		}

		(string Title, string Detail) = result.Status switch
		{
			LicenseValidationStatus.LicenseFileNotFound =>
				("Aplicación pendiente de activar",
					"Solicite a ALVELIO una licencia para este código de instalación e impórtela desde esta pantalla."),
			LicenseValidationStatus.Expired =>
				("La licencia ha caducado", "Solicite a ALVELIO la renovación de la licencia."),
			LicenseValidationStatus.NotYetValid =>
				("La licencia todavía no es válida", "La fecha de inicio indicada en la licencia aún no ha llegado."),
			LicenseValidationStatus.InstallationMismatch =>
				("La licencia pertenece a otro equipo o usuario Windows",
					"Las licencias antiguas por equipo deben reemitirse. Solicite una licencia vinculada al código mostrado en la sesión del usuario autorizado."),
			LicenseValidationStatus.ProductMismatch =>
				("La licencia pertenece a otro producto", "La licencia debe haberse emitido para ALVELIO.INFORMES."),
			LicenseValidationStatus.InvalidSignature =>
				("La firma de la licencia no es válida", "El fichero ha sido modificado o no fue emitido por ALVELIO."),
			LicenseValidationStatus.UntrustedKey =>
				("La licencia usa una clave no reconocida",
					"La aplicación debe actualizarse para reconocer la clave con la que se emitió esta licencia."),
			_ => ("La licencia no es válida", "El fichero no se ha podido validar. Solicite a ALVELIO que compruebe la licencia.")
		};

		return LicenseSnapshot.Failure(
			LicenseApplicationStatus.Invalid,
			Title,
			Detail,
			installationId,
			result.Status);
	}
}
