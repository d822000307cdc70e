namespace ALVELIO.Sage50.Licensing;

/// <summary>
/// The signed terms of a licence that passed every check. A licence without expiry is permanent,
/// so ExpiresUtc is always set when IsPermanent is false.
/// </summary>
public sealed record LicenseInfo(
    string LicenseId,
    string Customer,
    IReadOnlyList<string> Features,
    DateTime? ExpiresUtc)
{
    public bool IsPermanent => ExpiresUtc is null;
}

/// <summary>
/// License is set only when the status is Valid.
/// </summary>
public sealed record LicenseValidationResult(LicenseValidationStatus Status, LicenseInfo? License)
{
    public bool IsValid => Status == LicenseValidationStatus.Valid && License is not null;
}
