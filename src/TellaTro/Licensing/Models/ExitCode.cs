/*
 * Process exit codes: 0 for success, 10s for licence problems, 20s for online, activation, clock
 * and trial problems, 30 for internal errors.
 */
namespace TellaTro.Licensing.Models;

internal enum ExitCode
{
    Success = 0,
    LicenseMissing = 10,
    LicenseMalformed = 11,
    LicenseInvalid = 12,
    WrongDevice = 13,
    LicenseDisabledOrRevoked = 14,
    LicenseExpired = 15,
    InternetRequired = 20,
    LocalActivationInvalid = 21,
    ClockRollbackDetected = 22,
    DeviceTrialUnavailable = 23,
    InternalError = 30
}
