/*
 * Pairs the kind of server outcome with the parsed response, which may be absent.
 */
using TellaTro.Licensing.Models;

namespace TellaTro.Licensing.Licensing;

internal sealed record ServerCallResult(ServerCallKind Kind, LicenseCheckResponse? Response = null);
