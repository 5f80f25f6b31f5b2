/*
 * Decides whether the product may run, either for a license file or for a per-device trial, and
 * returns a CheckResult with an exit code and a user-facing message. Each public check reads the
 * device identity and asks the server first. A verified signed lease is cached through
 * LocalActivationStore, and an authoritative denial deletes that cache. Any other server outcome
 * falls back to an offline check of the cached lease and its saved state. The offline paths depend
 * on SaveOnlineActivation writing the lease and state together, because the state holds a hash of
 * the exact lease text.
 */
using TellaTro.Licensing.Hardware;
using TellaTro.Licensing.Models;
using TellaTro.Licensing.Security;

namespace TellaTro.Licensing.Licensing;

internal sealed class LicenseChecker
{
    /// <summary>
    /// Type string that every device-trial result reports and every device-trial lease must carry;
    /// IsValidDeviceTrialPayload compares it case-insensitively.
    /// </summary>
    private const string DeviceTrialLicenseType = "deviceTrial";

    private readonly ServerClient _serverClient = new();
    private readonly LeaseVerifier _leaseVerifier = new();

    /// <summary>
    /// Loads the license file, then runs the server-first flow; only license.LicenseHash, never the
    /// raw key, is passed on to the server and the lease checks.
    /// </summary>
    public async Task<CheckResult> CheckAsync(string? licensePath, CancellationToken cancellationToken = default)
    {
        var (license, licenseError) = LicenseFile.Load(licensePath);
        // Load returns either a license or an error, so the error result is handed back unchanged.
        if (licenseError is not null || license is null)
        {
            return licenseError!;
        }

        DeviceIdentity device;
        // A failure to read the device identity ends the check with InternalError before any
        // server call is made.
        try
        {
            device = await DeviceIdentityProvider.GetOrCreateAsync(cancellationToken);
        }
        catch
        {
            return new CheckResult(false, ExitCode.InternalError, "The Windows device identity could not be read. Please restart Windows and try again.");
        }

        var serverResult = await _serverClient.CheckAsync(license.LicenseHash, device.DeviceHash, cancellationToken);
        if (serverResult.Kind == ServerCallKind.Success)
        {
            var lease = serverResult.Response?.Lease;
            // A success response is not trusted until its lease passes TryVerify against the
            // product name, license hash and device hash; if that fails, a cached lease lets the
            // offline path decide, and otherwise the user is asked to retry.
            if (string.IsNullOrEmpty(lease) || !_leaseVerifier.TryVerify(lease, ProductInfo.Name, license.LicenseHash, device.DeviceHash, out var payload, out _) || payload is null)
            {
                if (!string.IsNullOrWhiteSpace(LocalActivationStore.TryLoadLease())) return TryOffline(license.LicenseHash, device.DeviceHash);
                return new CheckResult(false, ExitCode.LocalActivationInvalid, "The licensing server responded, but the signed activation could not be verified. Please try again.");
            }

            var now = DateTimeOffset.UtcNow;
            var issuedAt = DateTimeOffset.FromUnixTimeSeconds(payload.IssuedAtUnix);
            var expiresAt = DateTimeOffset.FromUnixTimeSeconds(payload.ExpiresAtUnix);
            // Rejects a lease issued more than 10 minutes ahead of the local clock, or one expired
            // by more than the allowed rollback; with a 1-hour allowance, a lease expiring at
            // 12:00 is still accepted until 13:00, and a rejected lease falls back to offline.
            if (issuedAt > now + TimeSpan.FromMinutes(10) || expiresAt <= now - ClientSettings.AllowedClockRollback)
            {
                return TryOffline(license.LicenseHash, device.DeviceHash);
            }

            try
            {
                // Writes the lease and a fresh state that starts from the lease's issue time; a
                // failure here only costs the offline cache, so the online result still stands.
                LocalActivationStore.SaveOnlineActivation(lease, payload);
            }
            catch
            {
                // Cache failures should not prevent an already signed active check.
            }

            // The payload's type is normalized, so an unrecognized type reports as null.
            return CheckResult.Valid(ValidationSource.Online, NormalizeLicenseType(payload.LicenseType));
        }

        if (serverResult.Kind == ServerCallKind.AuthoritativeDenial)
        {
            // A definite rejection removes the cached lease and state, so the offline path cannot
            // keep an older activation alive.
            LocalActivationStore.InvalidateLease();
            return MapDenial(serverResult.Response?.Status, serverResult.Response?.Message);
        }

        // Network errors and other non-authoritative outcomes are decided from the cached lease.
        return TryOffline(license.LicenseHash, device.DeviceHash);
    }

    public async Task<CheckResult> CheckDeviceTrialAsync(CancellationToken cancellationToken = default)
    {
        // This guard must run before DeviceIdentityProvider or any server/local trial path.
        if (HardwareProbe.IsWineEnvironment())
        {
            return WinlatorTrialUnavailable();
        }

        DeviceIdentity device;
        try
        {
            device = await DeviceIdentityProvider.GetOrCreateAsync(cancellationToken);
        }
        catch
        {
            return new CheckResult(false, ExitCode.InternalError, "The Windows device identity could not be read. Please restart Windows and try again.");
        }

        // Also refuses the trial when HardwareProbe classifies the source the identity was read
        // from this way.
        if (HardwareProbe.IsWineIdentitySource(device.Source))
        {
            return WinlatorTrialUnavailable();
        }

        // A trial has no license file, so its license hash is derived from a fixed prefix, the
        // product name and the device hash; the same device always gets the same hash, and the
        // lease must be bound to it.
        var trialLicenseHash = Hashing.Sha256Hex("FD_DEVICE_TRIAL_ENTITLEMENT_V1|" + ProductInfo.Name + "|" + device.DeviceHash);
        var serverResult = await _serverClient.CheckDeviceTrialAsync(device.DeviceHash, cancellationToken);
        if (serverResult.Kind == ServerCallKind.Success)
        {
            var lease = serverResult.Response?.Lease;
            // Beyond signature and binding, the payload must also pass IsValidDeviceTrialPayload,
            // which limits the trial span.
            if (string.IsNullOrEmpty(lease) ||
                !_leaseVerifier.TryVerify(lease, ProductInfo.Name, trialLicenseHash, device.DeviceHash, out var payload, out _) ||
                payload is null ||
                !IsValidDeviceTrialPayload(payload))
            {
                if (!string.IsNullOrWhiteSpace(LocalActivationStore.TryLoadLease())) return TryOfflineDeviceTrial(trialLicenseHash, device.DeviceHash);
                return new CheckResult(false, ExitCode.LocalActivationInvalid, "The licensing server responded, but the signed device-trial activation could not be verified. Please try again.");
            }

            var now = DateTimeOffset.UtcNow;
            var issuedAt = DateTimeOffset.FromUnixTimeSeconds(payload.IssuedAtUnix);
            var expiresAt = DateTimeOffset.FromUnixTimeSeconds(payload.ExpiresAtUnix);
            if (issuedAt > now + TimeSpan.FromMinutes(10) || expiresAt <= now - ClientSettings.AllowedClockRollback)
            {
                return TryOfflineDeviceTrial(trialLicenseHash, device.DeviceHash);
            }

            try
            {
                LocalActivationStore.SaveOnlineActivation(lease, payload);
            }
            catch
            {
                // Cache failures should not prevent an already signed active result.
            }

            // Reports the fixed trial type whatever capitalization or spacing the payload used.
            return CheckResult.Valid(ValidationSource.Online, DeviceTrialLicenseType);
        }

        if (serverResult.Kind == ServerCallKind.AuthoritativeDenial)
        {
            LocalActivationStore.InvalidateLease();
            return MapDeviceTrialDenial(serverResult.Response?.Status, serverResult.Response?.Message);
        }

        return TryOfflineDeviceTrial(trialLicenseHash, device.DeviceHash);
    }

    /// <summary>
    /// Runs the same steps as TryOffline, but in trial form: the payload must pass
    /// IsValidDeviceTrialPayload, which guarantees a positive license expiry, so the trial end is
    /// always enforced.
    /// </summary>
    private CheckResult TryOfflineDeviceTrial(string trialLicenseHash, string deviceHash)
    {
        var leaseText = LocalActivationStore.TryLoadLease();
        if (string.IsNullOrWhiteSpace(leaseText))
        {
            return new CheckResult(false, ExitCode.InternetRequired, "An internet connection is required to activate or refresh the " + ProductInfo.Name + " 7-day trial.");
        }

        if (!_leaseVerifier.TryVerify(leaseText, ProductInfo.Name, trialLicenseHash, deviceHash, out var payload, out _) ||
            payload is null ||
            !IsValidDeviceTrialPayload(payload))
        {
            return new CheckResult(false, ExitCode.LocalActivationInvalid, "The saved " + ProductInfo.Name + " trial activation is invalid. Connect to the internet to reactivate.");
        }

        var state = LocalActivationStore.TryLoadState();
        // Only state version 1 is understood; a missing, unreadable or other-version state
        // requires going online.
        if (state is null || state.Version != 1)
        {
            return new CheckResult(false, ExitCode.InternetRequired, "The local trial activation state is missing. Connect to the internet to refresh the trial.");
        }

        // The state must name this product, trial hash and device, and hold the hash of the exact
        // cached lease text, so a validly signed lease copied in from elsewhere fails here; hash
        // comparisons use FixedTimeHexEquals.
        if (!string.Equals(state.Product, ProductInfo.Name, StringComparison.Ordinal) ||
            !Hashing.FixedTimeHexEquals(state.LicenseHash, trialLicenseHash) ||
            !Hashing.FixedTimeHexEquals(state.DeviceHash, deviceHash) ||
            !Hashing.FixedTimeHexEquals(state.LeaseHash, Hashing.Sha256Hex(leaseText)))
        {
            return new CheckResult(false, ExitCode.LocalActivationInvalid, "The saved " + ProductInfo.Name + " trial activation does not match this device.");
        }

        var now = DateTimeOffset.UtcNow;
        var leaseExpiresAt = DateTimeOffset.FromUnixTimeSeconds(payload.ExpiresAtUnix);
        var licenseExpiresAt = DateTimeOffset.FromUnixTimeSeconds(payload.LicenseExpiresAtUnix);
        var lastSeen = DateTimeOffset.FromUnixTimeSeconds(state.LastSeenUnix);

        // LastSeen marks the latest time a check passed; with last seen 12:00 and a 1-hour
        // allowance, 11:30 passes and 10:59 is refused.
        if (now < lastSeen - ClientSettings.AllowedClockRollback)
        {
            return new CheckResult(false, ExitCode.ClockRollbackDetected, "The Windows clock appears to have moved backwards. Connect to the internet to refresh the trial.");
        }

        // Trial expiry is tested before lease expiry, so an ended trial reports LicenseExpired
        // rather than asking the user to go online.
        if (now >= licenseExpiresAt)
        {
            return new CheckResult(false, ExitCode.LicenseExpired, "The " + ProductInfo.Name + " 7-day trial has expired. Please use a personal license.");
        }

        if (now >= leaseExpiresAt)
        {
            return new CheckResult(false, ExitCode.InternetRequired, "The offline trial activation needs to be refreshed. Connect to the internet to verify the trial.");
        }

        try
        {
            // LastSeen only moves forward, so a tolerated small rollback never lowers the
            // baseline; a failed write fails the whole check.
            if (now > lastSeen)
            {
                state.LastSeenUnix = now.ToUnixTimeSeconds();
                LocalActivationStore.SaveState(state);
            }
        }
        catch
        {
            return new CheckResult(false, ExitCode.LocalActivationInvalid, "The local trial activation state could not be updated.");
        }

        return CheckResult.Valid(ValidationSource.Offline, DeviceTrialLicenseType);
    }

    /// <summary>
    /// Requires the trial type, a positive license expiry after the issue time, and a span of at
    /// most 7 days plus 10 minutes; from issue time T, an expiry of T+7d+5m passes and T+7d+11m
    /// fails.
    /// </summary>
    private static bool IsValidDeviceTrialPayload(LeasePayload payload)
    {
        if (!string.Equals(payload.LicenseType?.Trim(), DeviceTrialLicenseType, StringComparison.OrdinalIgnoreCase)) return false;
        if (payload.LicenseExpiresAtUnix <= 0) return false;
        try
        {
            var issuedAt = DateTimeOffset.FromUnixTimeSeconds(payload.IssuedAtUnix);
            var licenseExpiresAt = DateTimeOffset.FromUnixTimeSeconds(payload.LicenseExpiresAtUnix);
            return licenseExpiresAt > issuedAt && licenseExpiresAt - issuedAt <= TimeSpan.FromDays(7) + TimeSpan.FromMinutes(10);
        }
        catch (ArgumentOutOfRangeException)
        {
            return false;
        }
    }

    private static CheckResult WinlatorTrialUnavailable()
    {
        return new CheckResult(false, ExitCode.DeviceTrialUnavailable,
            "The 7-day device trial is not available under Winlator/Wine. Please visit www.tellatro.com to obtain a paid license, or use the free trial on a Windows PC.");
    }

    /// <summary>
    /// Status is trimmed and lowercased before matching; only "trial_expired" gets its own exit
    /// code, and a server message, when present, replaces the default text.
    /// </summary>
    private static CheckResult MapDeviceTrialDenial(string? status, string? serverMessage)
    {
        var normalized = (status ?? string.Empty).Trim().ToLowerInvariant();
        return normalized switch
        {
            "trial_expired" => new CheckResult(false, ExitCode.LicenseExpired, serverMessage ?? "The " + ProductInfo.Name + " 7-day trial has expired. Please use a personal license."),
            _ => new CheckResult(false, ExitCode.LicenseInvalid, serverMessage ?? "The " + ProductInfo.Name + " device trial was rejected by the licensing server.")
        };
    }

    /// <summary>
    /// Accepts a cached lease only if it verifies, its state matches this product, license, device
    /// and lease text, the clock has not gone back too far, and neither the license nor the lease
    /// has expired; each failure maps to its own exit code.
    /// </summary>
    private CheckResult TryOffline(string licenseHash, string deviceHash)
    {
        var leaseText = LocalActivationStore.TryLoadLease();
        if (string.IsNullOrWhiteSpace(leaseText))
        {
            return new CheckResult(false, ExitCode.InternetRequired,
                "An internet connection is required to activate or refresh this " + ProductInfo.Name + " license.");
        }

        if (!_leaseVerifier.TryVerify(leaseText, ProductInfo.Name, licenseHash, deviceHash, out var payload, out _) || payload is null)
        {
            return new CheckResult(false, ExitCode.LocalActivationInvalid,
                "The saved " + ProductInfo.Name + " activation is invalid. Connect to the internet to reactivate.");
        }

        var state = LocalActivationStore.TryLoadState();
        if (state is null || state.Version != 1)
        {
            return new CheckResult(false, ExitCode.InternetRequired,
                "The local activation state is missing. Connect to the internet to refresh the license.");
        }

        // The lease-text hash ties the state to the exact cached lease, so replacing either file
        // alone makes the check fail.
        if (!string.Equals(state.Product, ProductInfo.Name, StringComparison.Ordinal) ||
            !Hashing.FixedTimeHexEquals(state.LicenseHash, licenseHash) ||
            !Hashing.FixedTimeHexEquals(state.DeviceHash, deviceHash) ||
            !Hashing.FixedTimeHexEquals(state.LeaseHash, Hashing.Sha256Hex(leaseText)))
        {
            return new CheckResult(false, ExitCode.LocalActivationInvalid,
                "The saved " + ProductInfo.Name + " activation does not match this license or device.");
        }

        var now = DateTimeOffset.UtcNow;
        var leaseExpiresAt = DateTimeOffset.FromUnixTimeSeconds(payload.ExpiresAtUnix);
        var lastSeen = DateTimeOffset.FromUnixTimeSeconds(state.LastSeenUnix);

        // Refuses when the clock is more than AllowedClockRollback behind the last successful
        // check.
        if (now < lastSeen - ClientSettings.AllowedClockRollback)
        {
            return new CheckResult(false, ExitCode.ClockRollbackDetected,
                "The Windows clock appears to have moved backwards. Connect to the internet to refresh the license.");
        }

        // A zero or negative license expiry is treated as no license end date, and then only the
        // lease expiry applies.
        if (payload.LicenseExpiresAtUnix > 0)
        {
            var licenseExpiresAt = DateTimeOffset.FromUnixTimeSeconds(payload.LicenseExpiresAtUnix);
            if (now >= licenseExpiresAt)
            {
                return new CheckResult(false, ExitCode.LicenseExpired, "This " + ProductInfo.Name + " license has expired.");
            }
        }

        if (now >= leaseExpiresAt)
        {
            return new CheckResult(false, ExitCode.InternetRequired,
                "The offline activation needs to be refreshed. Connect to the internet to verify the license.");
        }

        try
        {
            // LastSeen is advanced only, never lowered; if saving it fails, the check fails.
            if (now > lastSeen)
            {
                state.LastSeenUnix = now.ToUnixTimeSeconds();
                LocalActivationStore.SaveState(state);
            }
        }
        catch
        {
            return new CheckResult(false, ExitCode.LocalActivationInvalid, "The local activation state could not be updated.");
        }

        return CheckResult.Valid(ValidationSource.Offline, NormalizeLicenseType(payload.LicenseType));
    }

    /// <summary>
    /// Maps known types case-insensitively after trimming; " Shared_Trial " becomes "sharedTrial",
    /// and null or any other value becomes null.
    /// </summary>
    private static string? NormalizeLicenseType(string? value)
    {
        var normalized = value?.Trim();
        if (string.Equals(normalized, "personal", StringComparison.OrdinalIgnoreCase)) return "personal";
        if (string.Equals(normalized, "sharedTrial", StringComparison.OrdinalIgnoreCase) || string.Equals(normalized, "shared_trial", StringComparison.OrdinalIgnoreCase)) return "sharedTrial";
        return null;
    }

    /// <summary>
    /// Status is trimmed and lowercased, so " Revoked " maps to LicenseDisabledOrRevoked; unknown
    /// statuses fall back to a generic LicenseInvalid, and a server message replaces the default
    /// text.
    /// </summary>
    private static CheckResult MapDenial(string? status, string? serverMessage)
    {
        var normalized = (status ?? string.Empty).Trim().ToLowerInvariant();
        return normalized switch
        {
            "wrong_device" => new CheckResult(false, ExitCode.WrongDevice,
                serverMessage ?? "This " + ProductInfo.Name + " license is already registered to another Windows device."),
            "disabled" or "revoked" => new CheckResult(false, ExitCode.LicenseDisabledOrRevoked,
                serverMessage ?? "This " + ProductInfo.Name + " license has been disabled or revoked."),
            "expired" => new CheckResult(false, ExitCode.LicenseExpired, serverMessage ?? "This " + ProductInfo.Name + " license has expired."),
            "invalid" or "invalid_license" or "not_found" => new CheckResult(false, ExitCode.LicenseInvalid,
                serverMessage ?? "This " + ProductInfo.Name + " license is invalid."),
            _ => new CheckResult(false, ExitCode.LicenseInvalid,
                serverMessage ?? "The " + ProductInfo.Name + " license was rejected by the licensing server.")
        };
    }
}
