/*
 * Carries the outcome of a license check.
 */
namespace DORVILOR.License;

public sealed record LicenseResult(
    bool Allowed,
    string Reason,
    bool Offline,
    LicenseToken? Token,
    DateTime NowUtc,
    DateTime? KeysUntilUtc);
