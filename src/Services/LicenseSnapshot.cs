/*
 * Holds one license check result for display: an application status, a title and detail text, the
 * installation code, the validator's status when there is one, and the license itself only when
 * the check succeeded.
 */
using ALVELIO.Sage50.Licensing;

namespace ALVELIO.Informes.Lanzador.Services;

public sealed record LicenseSnapshot(
	LicenseApplicationStatus Status,
	string Title,
	string Detail,
	string InstallationId,
	LicenseValidationStatus? ValidationStatus,
	LicenseInfo? License)
{
	/// <summary>
	/// IsConfigured is false only for PublicKeyNotConfigured, so a snapshot can be configured yet
	/// not valid.
	/// </summary>
	public bool IsValid => Status == LicenseApplicationStatus.Valid;
	public bool IsConfigured => Status != LicenseApplicationStatus.PublicKeyNotConfigured;

	public static LicenseSnapshot Success(
		string title, string detail, string installationId, LicenseInfo license)
	{
		// Success stores the enum's default value, not null, as the validator status.
		return new LicenseSnapshot(LicenseApplicationStatus.Valid, title, detail,
			installationId, default(LicenseValidationStatus), license);
	}

	public static LicenseSnapshot Failure(
		LicenseApplicationStatus status,
		string title,
		string detail,
		string installationId,
		LicenseValidationStatus? validationStatus)
	{
		return new LicenseSnapshot(status, title, detail, installationId,
			validationStatus, null);
	}
}
