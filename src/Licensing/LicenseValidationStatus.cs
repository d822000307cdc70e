namespace ALVELIO.Sage50.Licensing;

/// <summary>
/// Outcome of <see cref="LicenseValidator.Validate"/>. Valid is the zero member because
/// LicenseSnapshot.Success stores the enum default; the failures follow in the order they are checked.
/// </summary>
public enum LicenseValidationStatus
{
    Valid,
    LicenseFileNotFound,
    /// <summary>The file exists but cannot be read, or is not a licence document with every field.</summary>
    InvalidFormat,
    UntrustedKey,
    InvalidSignature,
    ProductMismatch,
    InstallationMismatch,
    NotYetValid,
    Expired
}
