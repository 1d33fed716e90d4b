/*
 * Keeps the product's licence and trial state in a signed JSON file next to a JSON config, and
 * decides from them whether paid features may be used. Starting a trial, activating, running
 * online checks and deactivating all load the state under one lock, change it, and write it back
 * through SaveState, which re-signs the record and increments an in-memory revision counter. The
 * async operations capture that revision before awaiting the remote licensing calls and drop their
 * write if it has moved, so a slower operation does not overwrite a newer one. GetStatus works out
 * the current standing from the files, the clock, a machine fingerprint and the last connection
 * error, and LicensingGate exposes only its verdict.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace RhinoSmartMenu
{
    /// <summary>
    /// Shared through Instance; state changes are serialized by _stateLock, and remote checks by
    /// _validationLock.
    /// </summary>
    internal sealed class LicensingService
    {
        /// <summary>
        /// Added as the last element of every signature input, so a record must be signed and
        /// verified with the same string; changing it makes every saved record fail
        /// IsStateSignatureValid.
        /// </summary>
        private const string TrialSignatureSalt = "TRIAL_SIGNATURE_SALT_PLACEHOLDER";
        /// <summary>
        /// Guards file reads and writes plus _revision, _lastAttemptUtc, _connectionMessage and the
        /// timer fields. It is a Monitor lock, so the nested LoadState, LoadConfig and SaveState
        /// calls made while it is held re-enter it instead of deadlocking.
        /// </summary>
        private readonly object _stateLock = new object();
        /// <summary>
        /// Allows one CheckSavedLicenseAsync at a time; a second caller is refused at once instead
        /// of waiting in a queue.
        /// </summary>
        private readonly SemaphoreSlim _validationLock = new SemaphoreSlim(1, 1);
        private readonly Func<DateTimeOffset> _utcNow;
        /// <summary>
        /// Takes the config, licence key, an optional raw fingerprint (null before a machine is
        /// bound) and a token.
        /// </summary>
        private readonly Func<LicensingConfig, string, string, CancellationToken, Task<KeygenLicenseValidationResult>> _validate;
        private readonly string _storageRoot;
        /// <summary>
        /// Reads JSON properties in any case and writes them in indented camelCase; used for both
        /// the config file and the state file.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            WriteIndented = true
        };

        public static LicensingService Instance { get; } = new LicensingService();
        /// <summary>
        /// Falls back to the shared storage folder when no root was injected, and is evaluated
        /// again on every path access.
        /// </summary>
        private string StorageRoot => _storageRoot ?? SmartMenuStorage.RootFolder;

        public LicensingService()
            : this(null, () => DateTimeOffset.UtcNow, KeygenLicenseClient.ValidateLicenseKeyAsync)
        {
        }

        /// <summary>
        /// Lets a test point storage at its own folder and supply a fixed clock and a fake
        /// validator; the public constructor passes null, the system UTC clock and
        /// KeygenLicenseClient.ValidateLicenseKeyAsync.
        /// </summary>
        internal LicensingService(
            string storageRoot,
            Func<DateTimeOffset> utcNow,
            Func<LicensingConfig, string, string, CancellationToken, Task<KeygenLicenseValidationResult>> validate)
        {
            _storageRoot = storageRoot;
            _utcNow = utcNow;
            _validate = validate;
        }

        public string ConfigPath => Path.Combine(StorageRoot, "licensing.json");
        public string StatePath => Path.Combine(StorageRoot, "license-state.json");
        public event EventHandler LicenseChanged;
        /// <summary>
        /// True while a check holds the semaphore's single slot. The slot is released before the
        /// final notification, so handlers raised at the end of a check already see false.
        /// </summary>
        public bool IsChecking => _validationLock.CurrentCount == 0;

        private System.Threading.Timer _checkTimer;
        private CancellationTokenSource _automaticChecks;
        /// <summary>
        /// Time of the last check that got past the early-return tests; automatic checks within 15
        /// minutes of it are skipped.
        /// </summary>
        private DateTimeOffset? _lastAttemptUtc;
        /// <summary>
        /// Incremented by each SaveState and by DeactivateAsync; the async operations compare a
        /// captured value against it before writing.
        /// </summary>
        private long _revision;
        /// <summary>
        /// Message from the last non-definitive validation failure or unexpected exception. It
        /// exists only in memory and makes GetStatus append an offline-access warning.
        /// </summary>
        private string _connectionMessage;

        /// <summary>
        /// Starts a timer that fires at once and then every minute, and each tick runs a non-forced
        /// check. Most ticks return early because of the 15-minute retry spacing or a recent
        /// successful validation.
        /// </summary>
        public void StartAutomaticValidation()
        {
            CancellationToken token;
            lock (_stateLock)
            {
                // A second call while the timer exists does nothing, so there is at most one timer
                // and one token source.
                if (_checkTimer != null) return;
                _automaticChecks = new CancellationTokenSource();
                token = _automaticChecks.Token;
                _checkTimer = new System.Threading.Timer(
                    async _ => await CheckSavedLicenseAsync(false, token),
                    null,
                    TimeSpan.Zero,
                    TimeSpan.FromMinutes(1));
            }
        }

        /// <summary>
        /// Disposing the timer stops new ticks. Cancelling the token makes a check already in
        /// flight end with the "cancelled" result, and the saved activation is left untouched.
        /// </summary>
        public void StopAutomaticValidation()
        {
            lock (_stateLock)
            {
                _checkTimer?.Dispose();
                _checkTimer = null;
                _automaticChecks?.Cancel();
                _automaticChecks?.Dispose();
                _automaticChecks = null;
            }
        }

        /// <summary>
        /// Validates the saved licence again against the remote service and records the outcome.
        /// Passing force skips the throttling; automatic ticks pass false.
        /// </summary>
        public async Task<LicenseOperationResult> CheckSavedLicenseAsync(
            bool force = true,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            // A zero timeout turns the wait into a non-blocking test. When it is refused, the
            // method returns before the try, so the finally block never releases a slot it did not
            // take.
            if (!await _validationLock.WaitAsync(0).ConfigureAwait(false))
                return new LicenseOperationResult(false, "A licence check is already in progress.");
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                LicenseState snapshot;
                long revision;
                LicensingConfig config;
                lock (_stateLock)
                {
                    // The snapshot, config and revision are read together under the lock, so the
                    // later comparison catches any save made while the network call runs.
                    snapshot = LoadState();
                    config = LoadConfig();
                    revision = _revision;
                    // Every return inside the try still passes through the finally, which releases
                    // the semaphore and raises LicenseChanged.
                    if (string.IsNullOrWhiteSpace(snapshot.LicenseKey) || !snapshot.ActivatedUtc.HasValue)
                        return new LicenseOperationResult(false, "Activate a licence before checking its status.");
                    if (snapshot.MachineFingerprintHash != MachineFingerprintHash())
                        return new LicenseOperationResult(false, "This licence was activated on a different Windows user or machine. Activate it here first.");
                    var now = _utcNow();
                    if (!force)
                    {
                        // With force false, a check is skipped if the last attempt was less than
                        // 15 minutes ago, even when that attempt failed.
                        if (_lastAttemptUtc.HasValue && now - _lastAttemptUtc.Value < TimeSpan.FromMinutes(15))
                            return new LicenseOperationResult(false, "The next automatic check will retry shortly.");
                        // Skips the remote call when the last successful validation is recent. The
                        // window is half the offline grace period, kept between half a day and one
                        // day: OfflineGraceDays 1 gives 0.5 days, and 7 gives 3.5, cut to 1. A
                        // stored failure, an unknown expiry, a clock earlier than LastValidatedUtc
                        // or a passed expiry all force a real check.
                        if (snapshot.ExpiryKnown && snapshot.ValidationFailure == null
                            && snapshot.LastValidatedUtc.HasValue
                            && now >= snapshot.LastValidatedUtc.Value
                            && now - snapshot.LastValidatedUtc.Value
                                < TimeSpan.FromDays(Math.Min(1, Math.Max(1, config.OfflineGraceDays) / 2.0))
                            && (!snapshot.LicenseExpiresUtc.HasValue || now < snapshot.LicenseExpiresUtc.Value))
                        {
                            return new LicenseOperationResult(true, "Licence status is up to date.");
                        }
                    }
                    // Set before the network call, so a check that later fails or throws still
                    // counts toward the 15-minute spacing.
                    _lastAttemptUtc = now;
                }
                // Raised outside the lock, so handlers see IsChecking as true and can call back
                // into the service.
                NotifyLicenseChanged();

                if (string.IsNullOrWhiteSpace(config.KeygenAccountId))
                    return new LicenseOperationResult(false, "Online licensing is not configured for this build. Contact CAD Projects.");
                var fingerprint = MachineFingerprint();
                // Only the raw fingerprint goes to the validator; the stored record keeps just its
                // hash.
                var result = await _validate(config, snapshot.LicenseKey, fingerprint, cancellationToken).ConfigureAwait(false);
                cancellationToken.ThrowIfCancellationRequested();

                lock (_stateLock)
                {
                    var current = LoadState();
                    // Any save since the snapshot, or a changed signature or key, means the local
                    // record no longer matches what was validated. The result is then dropped
                    // instead of being written over the newer state.
                    if (_revision != revision || current.Signature != snapshot.Signature || current.LicenseKey != snapshot.LicenseKey)
                        return new LicenseOperationResult(false, "The local licence changed during the check. Please check again.");
                    if (result.Success)
                    {
                        current.LastValidatedUtc = _utcNow();
                        current.LicenseExpiresUtc = result.ExpiresUtc;
                        current.ExpiryKnown = true;
                        current.ValidationFailure = null;
                        current.LastValidationError = null;
                        current.ValidationCode = result.ValidationCode;
                        current.KeygenLicenseId = result.LicenseId;
                        SaveState(current);
                        _connectionMessage = null;
                        // The result comes from GetStatus rather than being assumed, so an expiry
                        // date that has already passed still gives a failing result.
                        var status = GetStatus();
                        return new LicenseOperationResult(status.AllowsUse, status.Message);
                    }
                    // A definitive failure is saved, and GetStatus reports it until a later
                    // successful check, activation or local deactivation clears it; the expiry is
                    // updated only when the service identified the licence. Any other failure
                    // counts as a connection problem and is kept only in memory, so the offline
                    // grace period keeps running.
                    if (result.DefinitiveFailure)
                    {
                        current.ValidationFailure = result.Message;
                        current.ValidationCode = result.ValidationCode;
                        if (result.LicenseId != null)
                        {
                            current.LicenseExpiresUtc = result.ExpiresUtc;
                            current.ExpiryKnown = true;
                        }
                        SaveState(current);
                        _connectionMessage = null;
                    }
                    else
                    {
                        _connectionMessage = result.Message;
                    }
                    return new LicenseOperationResult(false, result.Message);
                }
            }
            catch (OperationCanceledException)
            {
                return new LicenseOperationResult(false, "Licence check cancelled. Your saved activation has been retained.");
            }
            catch (Exception)
            {
                // Unexpected errors, including file and JSON errors, are recorded as a connection
                // problem, so the status shows the offline warning instead of a failure.
                _connectionMessage = "Unable to complete the licence check. Check your connection and local storage, then try again.";
                return new LicenseOperationResult(false, _connectionMessage);
            }
            finally
            {
                _validationLock.Release();
                NotifyLicenseChanged();
            }
        }

        /// <summary>
        /// Calls each subscriber separately, so an ObjectDisposedException or
        /// InvalidOperationException from one handler neither stops the others nor reaches the
        /// caller; other exception types still propagate.
        /// </summary>
        private void NotifyLicenseChanged()
        {
            // Copying the delegate first keeps the null check and the loop on the same list, even
            // if handlers subscribe or unsubscribe in between.
            var changed = LicenseChanged;
            if (changed == null) return;
            foreach (EventHandler handler in changed.GetInvocationList())
            {
                try
                {
                    handler(this, EventArgs.Empty);
                }
                catch (ObjectDisposedException)
                {
                }
                catch (InvalidOperationException)
                {
                }
            }
        }

        public LicensingConfig LoadConfig()
        {
            lock (_stateLock) return ReadConfig();
        }

        /// <summary>
        /// Creates or completes the config file first, then parses it. A JSON null becomes default
        /// settings, but unlike ReadState, a parse error here is thrown to the caller.
        /// </summary>
        private LicensingConfig ReadConfig()
        {
            EnsureConfigExists();
            var json = File.ReadAllText(ConfigPath);
            var config = JsonSerializer.Deserialize<LicensingConfig>(json, JsonOptions) ?? new LicensingConfig();
            return CleanConfig(config);
        }

        public LicenseState LoadState()
        {
            lock (_stateLock) return ReadState();
        }

        /// <summary>
        /// A missing, unreadable or unparseable state file gives an empty record.
        /// </summary>
        private LicenseState ReadState()
        {
            if (!File.Exists(StatePath)) return new LicenseState();
            try
            {
                var json = File.ReadAllText(StatePath);
                var state = JsonSerializer.Deserialize<LicenseState>(json, JsonOptions) ?? new LicenseState();
                // Records that carry only LastValidationError have it copied into
                // ValidationFailure, so GetStatus still reports the failure.
                if (state.ValidationFailure == null)
                    state.ValidationFailure = state.LastValidationError;
                return state;
            }
            catch
            {
                return new LicenseState();
            }
        }

        public LicenseStatus GetStatus()
        {
            lock (_stateLock) return GetStatusCore();
        }

        /// <summary>
        /// An activation record takes precedence over any trial fields. Within each branch the
        /// signature and fingerprint are checked before any dates, so a tampered or foreign record
        /// is reported as Error whatever its timestamps say. It runs with _stateLock held, and its
        /// own LoadConfig and LoadState calls re-enter that lock.
        /// </summary>
        private LicenseStatus GetStatusCore()
        {
            var config = LoadConfig();
            var state = LoadState();
            var now = _utcNow();
            var fingerprint = MachineFingerprintHash();

            if (!string.IsNullOrWhiteSpace(state.LicenseKey) && state.ActivatedUtc.HasValue)
            {
                if (!IsStateSignatureValid(state))
                    return new LicenseStatus(LicenseStatusKind.Error, "The local licence/trial record appears to have been edited.");
                if (!string.Equals(state.MachineFingerprintHash, fingerprint, StringComparison.Ordinal))
                    return new LicenseStatus(LicenseStatusKind.Error, "This licence was activated on a different Windows user or machine.");
                // A stored failure wins over the dates. The ValidationCode EXPIRED maps it to the
                // Expired kind; any other code maps it to Error.
                if (state.ValidationFailure != null)
                    return new LicenseStatus(state.ValidationCode == "EXPIRED" ? LicenseStatusKind.Expired : LicenseStatusKind.Error, state.ValidationFailure, state.LicenseExpiresUtc);
                if (state.LicenseExpiresUtc.HasValue && now >= state.LicenseExpiresUtc.Value)
                    return new LicenseStatus(LicenseStatusKind.Expired, $"Your paid licence expired on {state.LicenseExpiresUtc.Value.LocalDateTime:d}. Renew it, then check licence status.", state.LicenseExpiresUtc.Value, 0);
                // Grace counts from the last successful check, or from activation if there has
                // been none. Validated at time T with OfflineGraceDays 7, access runs until T+7
                // days, but if the licence expires at T+3 days it ends at T+3.
                var lastValidated = state.LastValidatedUtc ?? state.ActivatedUtc.Value;
                var graceUntil = lastValidated.AddDays(Math.Max(1, config.OfflineGraceDays));
                if (state.LicenseExpiresUtc.HasValue && state.LicenseExpiresUtc.Value < graceUntil)
                    graceUntil = state.LicenseExpiresUtc.Value;
                if (now < graceUntil)
                {
                    // ExpiryKnown false means no online check has reported an expiry yet; true
                    // with a null date means the service returned none.
                    var expiry = !state.ExpiryKnown
                        ? "Expiry will be confirmed by the next online check. "
                        : (state.LicenseExpiresUtc.HasValue
                            ? $"Expires {state.LicenseExpiresUtc.Value.LocalDateTime:d}. "
                            : "No expiry date. ");
                    // The warning appears only after a transient failure; a successful check,
                    // activation or local deactivation clears _connectionMessage.
                    var warning = _connectionMessage == null
                        ? string.Empty
                        : $" Online check unavailable. Offline access until {graceUntil.LocalDateTime:g}.";
                    return new LicenseStatus(LicenseStatusKind.Activated,
                        $"Licence activated. {expiry}Last checked {lastValidated.LocalDateTime:g}.{warning}",
                        state.LicenseExpiresUtc);
                }
                return new LicenseStatus(LicenseStatusKind.OfflineGraceExpired, "An online licence check is required. Connect to the internet and select Check Licence Status.", state.LicenseExpiresUtc);
            }

            // Both trial timestamps must be present; a record with only one of them counts as no
            // trial.
            if (!state.TrialStartedUtc.HasValue || !state.TrialExpiresUtc.HasValue)
                return new LicenseStatus(LicenseStatusKind.NotStarted, $"Trial not started. A {config.TrialDays}-day trial is available.");

            if (!IsStateSignatureValid(state))
                return new LicenseStatus(LicenseStatusKind.Error, "The local licence/trial record appears to have been edited.");
            if (!string.Equals(state.MachineFingerprintHash, fingerprint, StringComparison.Ordinal))
                return new LicenseStatus(LicenseStatusKind.Error, "This trial was started on a different Windows user or machine.");

            // Remaining days round up, so 1.2 days left shows 2 and 0.3 shows 1. Once the expiry
            // moment is reached the value is zero or less and the trial counts as expired.
            var daysLeft = (int)Math.Ceiling((state.TrialExpiresUtc.Value - now).TotalDays);
            if (daysLeft > 0)
                return new LicenseStatus(LicenseStatusKind.TrialActive, $"Trial active. {daysLeft} day{(daysLeft == 1 ? string.Empty : "s")} remaining.", state.TrialExpiresUtc.Value, daysLeft);

            return new LicenseStatus(LicenseStatusKind.TrialExpired, "The 14-day trial has expired. Please activate SmartMenu to continue.", state.TrialExpiresUtc.Value, 0);
        }

        public LicenseOperationResult StartTrial()
        {
            lock (_stateLock) return StartTrialCore();
        }

        /// <summary>
        /// Returns success for an active trial or an activated licence without touching the file.
        /// Otherwise a trial is granted only when no start time has ever been recorded, even if the
        /// earlier record now shows Expired or Error.
        /// </summary>
        private LicenseOperationResult StartTrialCore()
        {
            var status = GetStatus();
            if (status.Kind == LicenseStatusKind.TrialActive)
                return new LicenseOperationResult(true, status.Message);
            if (status.Kind == LicenseStatusKind.Activated)
                return new LicenseOperationResult(true, "SmartMenu is already activated.");

            var state = LoadState();
            if (state.TrialStartedUtc.HasValue) return new LicenseOperationResult(false, "The trial has already been used on this Windows user account.");
            var config = LoadConfig();
            var now = _utcNow();
            state.TrialStartedUtc = now;
            // The trial length comes from config and is at least one day; SaveState then signs the
            // dates together with the fingerprint hash set here.
            state.TrialExpiresUtc = now.AddDays(Math.Max(1, config.TrialDays));
            state.MachineFingerprintHash = MachineFingerprintHash();
            SaveState(state);
            NotifyLicenseChanged();
            return new LicenseOperationResult(true, $"Trial started. It will expire on {state.TrialExpiresUtc.Value.LocalDateTime:d}.");
        }

        /// <summary>
        /// Activation takes three remote steps. First, a validation without a fingerprint gets the
        /// licence ID. Next, a machine activation binds the raw fingerprint to that ID. Last, a
        /// second validation with the fingerprint confirms the binding and reads the expiry. Any
        /// failed step returns its message and writes nothing locally.
        /// </summary>
        public async Task<LicenseOperationResult> ActivateAsync(string email, string licenseKey, CancellationToken cancellationToken = default(CancellationToken))
        {
            email = email.Trim();
            licenseKey = licenseKey.Trim();
            if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(licenseKey))
                return new LicenseOperationResult(false, "Enter both the purchaser email address and licence key.");

            var config = LoadConfig();
            if (string.IsNullOrWhiteSpace(config.KeygenAccountId))
            {
                return new LicenseOperationResult(false, "Keygen is not configured for this build yet. Add the Keygen account and product IDs to licensing.json before commercial activation.");
            }

            long revision;
            lock (_stateLock)
            {
                // Captured before any network call; a save by another operation in the meantime
                // makes the final commit refuse.
                revision = _revision;
            }
            var machineFingerprint = MachineFingerprint();
            var initialValidation = await _validate(config, licenseKey, null, cancellationToken);
            if (!initialValidation.Success)
                return new LicenseOperationResult(false, initialValidation.Message);
            if (string.IsNullOrWhiteSpace(initialValidation.LicenseId))
                return new LicenseOperationResult(false, "Keygen validated the licence but did not return a licence ID.");

            var machineActivation = await KeygenLicenseClient.ActivateMachineAsync(
                config, licenseKey, initialValidation.LicenseId, machineFingerprint, cancellationToken);
            if (!machineActivation.Success)
                return new LicenseOperationResult(false, machineActivation.Message);

            var validation = await _validate(config, licenseKey, machineFingerprint, cancellationToken);
            if (!validation.Success)
                return new LicenseOperationResult(false, validation.Message);

            lock (_stateLock)
            {
                if (_revision != revision)
                    return new LicenseOperationResult(false, "The local licence changed during activation. Please try again.");
                // Loads the current record, so its trial fields are kept alongside the new
                // activation.
                var state = LoadState();
                state.Email = email;
                state.LicenseKey = licenseKey;
                state.ActivatedUtc = _utcNow();
                state.LastValidatedUtc = _utcNow();
                state.LicenseExpiresUtc = validation.ExpiresUtc;
                state.ExpiryKnown = true;
                state.ValidationFailure = null;
                state.LastValidationError = null;
                _connectionMessage = null;
                state.MachineFingerprintHash = MachineFingerprintHash();
                // When the service returns no code, its message is stored in its place.
                state.ValidationCode = validation.ValidationCode ?? validation.Message;
                // Prefers the ID from the fingerprinted validation and falls back to the one from
                // the first step.
                state.KeygenLicenseId = validation.LicenseId ?? initialValidation.LicenseId;
                state.KeygenMachineId = machineActivation.MachineId;
                SaveState(state);
                NotifyLicenseChanged();
                return new LicenseOperationResult(true, "SmartMenu licence activated.");
            }
        }

        internal LicenseOperationResult DeactivateLocal()
        {
            lock (_stateLock) return DeactivateLocalCore();
        }

        /// <summary>
        /// Clears only the activation fields and the in-memory check state. The trial start and
        /// expiry stay, so StartTrial still refuses a second trial. Nothing is sent to the
        /// licensing service here; DeactivateAsync does that first.
        /// </summary>
        private LicenseOperationResult DeactivateLocalCore()
        {
            var state = LoadState();
            state.LicenseKey = null;
            state.Email = null;
            state.ActivatedUtc = null;
            state.LastValidatedUtc = null;
            state.LicenseExpiresUtc = null;
            state.ExpiryKnown = false;
            state.ValidationFailure = null;
            state.LastValidationError = null;
            _connectionMessage = null;
            // Resetting the throttle lets the first automatic check after a new activation run at
            // once instead of waiting out 15 minutes.
            _lastAttemptUtc = null;
            state.ValidationCode = null;
            state.KeygenLicenseId = null;
            state.KeygenMachineId = null;
            SaveState(state);
            NotifyLicenseChanged();
            return new LicenseOperationResult(true, "Local activation details have been removed.");
        }

        /// <summary>
        /// Re-signs the record, writes it to a temporary file and moves that over the state file,
        /// then increments _revision so operations in flight notice the change. Every state change
        /// has to go through here, because a record whose signature was not refreshed fails
        /// IsStateSignatureValid.
        /// </summary>
        private void SaveState(LicenseState state)
        {
            lock (_stateLock)
            {
                Directory.CreateDirectory(StorageRoot);
                // The signature is computed before serializing, so it is stored in the same file.
                state.Signature = SignatureFor(state);
                var json = JsonSerializer.Serialize(state, JsonOptions);
                var temp = StatePath + ".tmp";
                File.WriteAllText(temp, json);
                // The overwrite flag replaces an existing state file; the new content arrives by a
                // rename instead of by rewriting the target in place.
                File.Move(temp, StatePath, true);
                _revision++;
            }
        }

        /// <summary>
        /// A new config is copied from the seed file under resources next to the assembly, or
        /// written with defaults if there is no seed; an existing config only has blank IDs filled
        /// in from that seed.
        /// </summary>
        private void EnsureConfigExists()
        {
            if (File.Exists(ConfigPath))
            {
                FillMissingConfigFromSeed(ConfigPath);
                return;
            }

            Directory.CreateDirectory(StorageRoot);
            var assemblyFolder = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            var seed = Path.Combine(assemblyFolder, "resources", "licensing.seed.json");
            if (File.Exists(seed))
                File.Copy(seed, ConfigPath);
            else
                File.WriteAllText(ConfigPath, JsonSerializer.Serialize(new LicensingConfig(), JsonOptions));
        }

        /// <summary>
        /// Copies only the account, product and policy IDs, and only where the local value is blank
        /// and the seed has one. Other settings keep their values apart from CleanConfig's
        /// normalizing, and any read or parse error leaves the file as it was.
        /// </summary>
        private static void FillMissingConfigFromSeed(string configPath)
        {
            var assemblyFolder = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            var seed = Path.Combine(assemblyFolder, "resources", "licensing.seed.json");
            if (!File.Exists(seed))
                return;

            try
            {
                var existing = JsonSerializer.Deserialize<LicensingConfig>(File.ReadAllText(configPath), JsonOptions)
                               ?? new LicensingConfig();
                var defaults = JsonSerializer.Deserialize<LicensingConfig>(File.ReadAllText(seed), JsonOptions)
                               ?? new LicensingConfig();
                bool changed = false;

                if (string.IsNullOrWhiteSpace(existing.KeygenAccountId)
                    && !string.IsNullOrWhiteSpace(defaults.KeygenAccountId))
                {
                    existing.KeygenAccountId = defaults.KeygenAccountId;
                    changed = true;
                }
                if (string.IsNullOrWhiteSpace(existing.KeygenProductId)
                    && !string.IsNullOrWhiteSpace(defaults.KeygenProductId))
                {
                    existing.KeygenProductId = defaults.KeygenProductId;
                    changed = true;
                }
                if (string.IsNullOrWhiteSpace(existing.KeygenPolicyId)
                    && !string.IsNullOrWhiteSpace(defaults.KeygenPolicyId))
                {
                    existing.KeygenPolicyId = defaults.KeygenPolicyId;
                    changed = true;
                }

                // The file is written again only when a value was filled in.
                if (changed)
                {
                    File.WriteAllText(
                        configPath,
                        JsonSerializer.Serialize(CleanConfig(existing), JsonOptions));
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Normalizes in place and returns the same object. A blank provider becomes "Keygen", null
        /// IDs become empty strings, and trial and grace days are raised to at least 1, so 0 or a
        /// negative value becomes 1.
        /// </summary>
        private static LicensingConfig CleanConfig(LicensingConfig config)
        {
            config.Provider = string.IsNullOrWhiteSpace(config.Provider) ? "Keygen" : config.Provider.Trim();
            config.KeygenAccountId = (config.KeygenAccountId ?? string.Empty).Trim();
            config.KeygenProductId = (config.KeygenProductId ?? string.Empty).Trim();
            config.KeygenPolicyId = (config.KeygenPolicyId ?? string.Empty).Trim();
            config.TrialDays = Math.Max(1, config.TrialDays);
            config.OfflineGraceDays = Math.Max(1, config.OfflineGraceDays);
            return config;
        }

        /// <summary>
        /// Accepts three signature layouts, so records signed by SmartMenuSignatureFor,
        /// SignatureFor or LegacySignatureFor all verify, while SaveState writes SignatureFor. A
        /// blank signature fails at once.
        /// </summary>
        private static bool IsStateSignatureValid(LicenseState state)
        {
            if (string.IsNullOrWhiteSpace(state.Signature)) return false;
            return string.Equals(state.Signature, SmartMenuSignatureFor(state), StringComparison.Ordinal) ||
                   string.Equals(state.Signature, SignatureFor(state), StringComparison.Ordinal) ||
                   string.Equals(state.Signature, LegacySignatureFor(state), StringComparison.Ordinal);
        }

        /// <summary>
        /// Joins the trial, activation and validation times as Unix seconds, the fingerprint hash,
        /// the licence and machine IDs, and the salt with '|', writing nulls as empty strings.
        /// Changing the licence key, email, expiry or failure fields leaves the result the same,
        /// and so do differences of less than a second in the times.
        /// </summary>
        private static string SignatureFor(LicenseState state)
        {
            var raw = string.Join("|", new[]
            {
                state.TrialStartedUtc?.ToUnixTimeSeconds().ToString() ?? string.Empty,
                state.TrialExpiresUtc?.ToUnixTimeSeconds().ToString() ?? string.Empty,
                state.ActivatedUtc?.ToUnixTimeSeconds().ToString() ?? string.Empty,
                state.LastValidatedUtc?.ToUnixTimeSeconds().ToString() ?? string.Empty,
                state.MachineFingerprintHash ?? string.Empty,
                state.KeygenLicenseId ?? string.Empty,
                state.KeygenMachineId ?? string.Empty,
                TrialSignatureSalt
            });
            return Sha256(raw);
        }

        /// <summary>
        /// Same layout without the licence and machine IDs; used only for verification.
        /// </summary>
        private static string LegacySignatureFor(LicenseState state)
        {
            var raw = string.Join("|",
                state.TrialStartedUtc?.ToUnixTimeSeconds().ToString() ?? string.Empty,
                state.TrialExpiresUtc?.ToUnixTimeSeconds().ToString() ?? string.Empty,
                state.ActivatedUtc?.ToUnixTimeSeconds().ToString() ?? string.Empty,
                state.LastValidatedUtc?.ToUnixTimeSeconds().ToString() ?? string.Empty,
                state.MachineFingerprintHash ?? string.Empty,
                TrialSignatureSalt);
            return Sha256(raw);
        }

        /// <summary>
        /// Combines the machine name, user domain, user name and OS version string. Another user on
        /// the same machine, or an OS update that changes the version string, gives a different
        /// value, and saved records then fail the fingerprint comparison.
        /// </summary>
        private static string MachineFingerprint()
        {
            return string.Join("|", Environment.MachineName, Environment.UserDomainName, Environment.UserName, Environment.OSVersion.VersionString);
        }

        private static string MachineFingerprintHash()
        {
            return Sha256(MachineFingerprint());
        }

        /// <summary>
        /// Hashes the UTF-8 bytes and returns 64 lowercase hex characters, the form that every
        /// signature and fingerprint comparison expects.
        /// </summary>
        private static string Sha256(string text)
        {
            using (var sha = SHA256.Create())
                return Convert.ToHexString(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
        }

        /// <summary>
        /// Its input has one more element than SignatureFor, namely LastValidationError;
        /// string.Join writes null elements as empty text.
        /// </summary>
        private static string SmartMenuSignatureFor(LicenseState s)
            => Sha256(string.Join("|",
                s.TrialStartedUtc == null ? null : (object)s.TrialStartedUtc.Value.ToUnixTimeSeconds(),
                s.TrialExpiresUtc == null ? null : (object)s.TrialExpiresUtc.Value.ToUnixTimeSeconds(),
                s.ActivatedUtc    == null ? null : (object)s.ActivatedUtc.Value.ToUnixTimeSeconds(),
                s.LastValidatedUtc== null ? null : (object)s.LastValidatedUtc.Value.ToUnixTimeSeconds(),
                s.MachineFingerprintHash,
                s.KeygenLicenseId,
                s.KeygenMachineId,
                s.LastValidationError,
                TrialSignatureSalt));

        /// <summary>
        /// Releases this machine's activation on the licensing service before removing it locally.
        /// Incrementing _revision first makes any check or activation already in flight refuse to
        /// commit.
        /// </summary>
        public async Task<LicenseOperationResult> DeactivateAsync()
        {
            LicenseState snapshot;
            lock (_stateLock)
            {
                snapshot = LoadState();
                _revision++;
            }
            // Without a key or machine ID there is nothing to release remotely, so only local
            // cleanup runs; a remote failure returns early and keeps the local record.
            if (!string.IsNullOrWhiteSpace(snapshot.LicenseKey) && !string.IsNullOrWhiteSpace(snapshot.KeygenMachineId))
            {
                var remote = await KeygenLicenseClient.DeactivateMachineAsync(LoadConfig(), snapshot.LicenseKey, snapshot.KeygenMachineId);
                if (!remote.Success) return remote;
            }
            lock (_stateLock)
            {
                var current = LoadState();
                // Only a change to the licence key or machine ID since the snapshot aborts; other
                // saves in the meantime do not.
                if (current.LicenseKey != snapshot.LicenseKey || current.KeygenMachineId != snapshot.KeygenMachineId)
                    return new LicenseOperationResult(false, "The activation changed during deactivation. Please check its status.");
                DeactivateLocalCore();
                return new LicenseOperationResult(true, "This machine has been deactivated.");
            }
        }
    }

    /// <summary>
    /// Gives feature code just a yes or no and a message to show.
    /// </summary>
    internal static class LicensingGate
    {
        /// <summary>
        /// Returns true if the current user may access paid functionality.
        /// </summary>
        public static bool AllowsUse(out string message)
        {
            // Each call reads the config and state files again and recomputes the fingerprint.
            var status = LicensingService.Instance.GetStatus();
            message = status.Message;
            return status.AllowsUse;
        }
    }
}
