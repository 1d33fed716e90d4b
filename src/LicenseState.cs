/*
 * Holds the mutable licensing record: trial dates, activated key details, validation results and
 * Keygen identifiers. A null property means the value has not been set, and the class has no
 * logic, so whatever code reads or saves it decides how the fields combine.
 */
using System;

namespace RhinoSmartMenu;

internal sealed class LicenseState
{
    public DateTimeOffset? TrialStartedUtc { get; set; }
    public DateTimeOffset? TrialExpiresUtc { get; set; }
    public string? LicenseKey { get; set; }
    public string? Email { get; set; }
    public DateTimeOffset? ActivatedUtc { get; set; }
    public DateTimeOffset? LastValidatedUtc { get; set; }
    public DateTimeOffset? LicenseExpiresUtc { get; set; }
    public bool ExpiryKnown { get; set; }
    public string? ValidationFailure { get; set; }
    public string? LastValidationError { get; set; }
    public string? MachineFingerprintHash { get; set; }
    public string? ValidationCode { get; set; }
    public string? KeygenLicenseId { get; set; }
    public string? KeygenMachineId { get; set; }
    public string? Signature { get; set; }
}
