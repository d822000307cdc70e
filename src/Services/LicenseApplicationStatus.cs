namespace ALVELIO.Informes.Lanzador.Services;

/// <summary>
/// Overall licence state for the application. Only Valid lets reports run.
/// </summary>
public enum LicenseApplicationStatus
{
    Valid,
    /// <summary>Missing, unreadable or rejected licence; LicenseSnapshot.ValidationStatus says why.</summary>
    Invalid,
    /// <summary>The build carries no trusted key, so no licence file is validated.</summary>
    PublicKeyNotConfigured,
    /// <summary>The installation id could not be computed for this machine and Windows user.</summary>
    InstallationError
}
