namespace TellaTro.Licensing.Models;

internal enum ServerCallKind
{
    /// <summary>A 2xx answer with status "active".</summary>
    Success,

    /// <summary>A 2xx or 4xx answer with a readable body and any other status.</summary>
    AuthoritativeDenial,

    /// <summary>No endpoint gave a readable answer: network, timeout or server failure.</summary>
    Unavailable
}
