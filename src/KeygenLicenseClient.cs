using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace RhinoSmartMenu;

/// <summary>
/// DefinitiveFailure is set only when the server answered that the licence is not valid; a failure
/// without an answer leaves the saved activation to its offline grace.
/// </summary>
internal sealed record KeygenLicenseValidationResult(bool Success, bool DefinitiveFailure, string Message,
    DateTimeOffset? ExpiresUtc = null, string? ValidationCode = null, string? LicenseId = null);

internal sealed record KeygenMachineActivationResult(bool Success, string Message, string? MachineId = null);

/// <summary>
/// Client of Keygen's licensing API (JSON:API). A network failure, a timeout or a server error comes
/// back as an unsuccessful result, never as an exception.
/// </summary>
internal static class KeygenLicenseClient
{
    private const string AccountsUrl = "https://api.keygen.sh/v1/accounts/";
    private const string MediaType = "application/vnd.api+json";
    private const string Unreachable = "The licence server could not be reached. Check your internet connection and try again.";
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>
    /// Before this machine is activated there is no fingerprint, and these codes only say that the
    /// key still lacks this machine.
    /// </summary>
    private static readonly string[] MachineMissingCodes = ["NO_MACHINE", "NO_MACHINES", "FINGERPRINT_SCOPE_REQUIRED"];

    public static async Task<KeygenLicenseValidationResult> ValidateLicenseKeyAsync(LicensingConfig config, string licenseKey,
        string? fingerprint, CancellationToken cancellationToken)
    {
        var scope = new JsonObject();
        if (!string.IsNullOrWhiteSpace(config.KeygenProductId)) scope["product"] = config.KeygenProductId;
        if (fingerprint is not null) scope["fingerprint"] = fingerprint;
        var body = new JsonObject { ["meta"] = new JsonObject { ["key"] = licenseKey, ["scope"] = scope } };
        var (status, json) = await SendAsync(HttpMethod.Post, config, "licenses/actions/validate-key", null, body, cancellationToken).ConfigureAwait(false);
        if (status is null || (int)status >= 500)
            return new KeygenLicenseValidationResult(false, false, Unreachable);
        if (json?["meta"] is not JsonObject meta)
            return new KeygenLicenseValidationResult(false, true, ErrorDetail(json, status.Value));

        var code = (string?)meta["code"];
        var success = (bool?)meta["valid"] == true || (fingerprint is null && MachineMissingCodes.Contains(code));
        var expiry = DateTimeOffset.TryParse((string?)json["data"]?["attributes"]?["expiry"], CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal, out var parsed) ? parsed : (DateTimeOffset?)null;
        var message = success ? "The licence is valid." : (string?)meta["detail"] ?? $"The licence is not valid ({code}).";
        return new KeygenLicenseValidationResult(success, !success, message, expiry, code, (string?)json["data"]?["id"]);
    }

    public static async Task<KeygenMachineActivationResult> ActivateMachineAsync(LicensingConfig config, string licenseKey,
        string licenseId, string fingerprint, CancellationToken cancellationToken)
    {
        var body = new JsonObject
        {
            ["data"] = new JsonObject
            {
                ["type"] = "machines",
                ["attributes"] = new JsonObject { ["fingerprint"] = fingerprint, ["name"] = Environment.MachineName, ["platform"] = Environment.OSVersion.Platform.ToString() },
                ["relationships"] = new JsonObject { ["license"] = new JsonObject { ["data"] = new JsonObject { ["type"] = "licenses", ["id"] = licenseId } } }
            }
        };
        var (status, json) = await SendAsync(HttpMethod.Post, config, "machines", licenseKey, body, cancellationToken).ConfigureAwait(false);
        if (status is null || (int)status >= 500) return new KeygenMachineActivationResult(false, Unreachable);
        var machineId = (string?)json?["data"]?["id"];
        return (int)status is >= 200 and < 300 && machineId is not null
            ? new KeygenMachineActivationResult(true, "This machine has been activated.", machineId)
            : new KeygenMachineActivationResult(false, ErrorDetail(json, status.Value));
    }

    public static async Task<LicenseOperationResult> DeactivateMachineAsync(LicensingConfig config, string licenseKey, string machineId)
    {
        var (status, json) = await SendAsync(HttpMethod.Delete, config, "machines/" + Uri.EscapeDataString(machineId), licenseKey, null, CancellationToken.None).ConfigureAwait(false);
        if (status is null || (int)status >= 500) return new LicenseOperationResult(false, Unreachable);
        return status == HttpStatusCode.NoContent
            ? new LicenseOperationResult(true, "The machine activation has been released.")
            : new LicenseOperationResult(false, ErrorDetail(json, status.Value));
    }

    /// <summary>
    /// Returns a null status when no answer came: a network error, or a timeout that the caller did
    /// not cancel. A body that is not JSON gives a null document.
    /// </summary>
    private static async Task<(HttpStatusCode? Status, JsonNode? Json)> SendAsync(HttpMethod method, LicensingConfig config,
        string path, string? licenseKey, JsonObject? body, CancellationToken cancellationToken)
    {
        try
        {
            using var request = new HttpRequestMessage(method, AccountsUrl + Uri.EscapeDataString(config.KeygenAccountId) + "/" + path);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(MediaType));
            if (licenseKey is not null) request.Headers.Authorization = new AuthenticationHeaderValue("License", licenseKey);
            if (body is not null)
            {
                request.Content = new StringContent(body.ToJsonString(), Encoding.UTF8);
                request.Content.Headers.ContentType = new MediaTypeHeaderValue(MediaType);
            }
            using var response = await Http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            JsonNode? json = null;
            try { json = string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text); } catch (JsonException) { }
            return (response.StatusCode, json);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            return (null, null);
        }
    }

    private static string ErrorDetail(JsonNode? json, HttpStatusCode status)
    {
        var error = json?["errors"] is JsonArray { Count: > 0 } errors ? errors[0] : null;
        return (string?)error?["detail"] ?? (string?)error?["title"] ?? $"The licence server refused the request ({(int)status}).";
    }
}
