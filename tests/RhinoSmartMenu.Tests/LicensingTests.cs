/*
 * Drives LicensingService with a clock the test controls and a validator that never accepts. The
 * tests cover the start and expiry of the trial, the refusal of an edited state file, and the
 * checks that activation and status checking make on their input and state.
 */
using System.Text.Json.Nodes;
using Xunit;

namespace RhinoSmartMenu.Tests;

public class LicensingTests
{
    /// <summary>
    /// A fixed UTC instant, so day counts do not depend on the real clock.
    /// </summary>
    private static readonly DateTimeOffset Start = new(2026, 3, 1, 9, 0, 0, TimeSpan.Zero);

    /// <summary>Stands for a licence server that cannot be reached: it never accepts.</summary>
    private static Task<KeygenLicenseValidationResult> Unreachable(LicensingConfig config, string key, string fingerprint, CancellationToken token) =>
        Task.FromResult(new KeygenLicenseValidationResult(false, false, "The licence server could not be reached."));

    [Fact]
    public void TrialStartsOnceAndExpiresAfterFourteenDays()
    {
        using var host = new TestHost();
        var now = Start;
        // The clock closes over now, so assigning to now later moves the service's time without
        // building a new service.
        var service = new LicensingService(host.Folder, () => now, Unreachable);
        Assert.Equal(LicenseStatusKind.NotStarted, service.GetStatus().Kind);

        Assert.True(service.StartTrial().Success);
        var status = service.GetStatus();
        Assert.Equal((LicenseStatusKind.TrialActive, 14, true), (status.Kind, status.DaysRemaining, status.AllowsUse));

        // Exactly 14 days on, the trial has already expired, and it cannot be started a second
        // time.
        now = Start.AddDays(14);
        Assert.Equal(LicenseStatusKind.TrialExpired, service.GetStatus().Kind);
        Assert.False(service.StartTrial().Success);
    }

    [Fact]
    public void AnEditedStateFileIsRefused()
    {
        using var host = new TestHost();
        var service = new LicensingService(host.Folder, () => Start, Unreachable);
        service.StartTrial();
        var state = JsonNode.Parse(File.ReadAllText(service.StatePath))!;
        // Pushes the stored expiry five years out in round-trip format; the service must report an
        // error and disallow use rather than honour the longer trial.
        state["trialExpiresUtc"] = Start.AddYears(5).ToString("O");
        File.WriteAllText(service.StatePath, state.ToJsonString());

        var status = service.GetStatus();
        Assert.Equal(LicenseStatusKind.Error, status.Kind);
        Assert.False(status.AllowsUse);
    }

    [Fact]
    public async Task ActivationNeedsBothFieldsAndAKeygenAccountAndCheckingNeedsAnActivation()
    {
        using var host = new TestHost();
        var service = new LicensingService(host.Folder, () => Start, Unreachable);
        // A single space counts as a missing email address.
        Assert.Equal("Enter both the purchaser email address and licence key.", (await service.ActivateAsync(" ", "KEY")).Message);
        var unconfigured = await service.ActivateAsync("buyer@example.com", "KEY");
        Assert.False(unconfigured.Success);
        Assert.StartsWith("Keygen is not configured for this build yet.", unconfigured.Message);

        // Checking without an activation fails, and the failed activation above has left no trial
        // started.
        var check = await service.CheckSavedLicenseAsync();
        Assert.Equal((false, "Activate a licence before checking its status."), (check.Success, check.Message));
        Assert.Equal(LicenseStatusKind.NotStarted, service.GetStatus().Kind);
    }
}
