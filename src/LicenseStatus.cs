/*
 * Immutable records that report a license status and the outcome of a license operation.
 */
using System;

namespace RhinoSmartMenu;

internal sealed record LicenseStatus(LicenseStatusKind Kind, string Message, DateTimeOffset? ExpiresUtc = null,
    int? DaysRemaining = null)
{
    /// <summary>
    /// Only the trial-active and activated kinds allow use, and every other kind denies it.
    /// </summary>
    public bool AllowsUse => Kind is LicenseStatusKind.TrialActive or LicenseStatusKind.Activated;
}

internal sealed record LicenseOperationResult(bool Success, string Message);
