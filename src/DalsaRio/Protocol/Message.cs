/*
 * Text messages exchanged with the support server over the WebSocket link, serialised as JSON with
 * the member names below. Positional order follows the callers: type, code, text, session id,
 * consent answer, expiry, client name, online clients, start time, elapsed seconds.
 */
namespace DalsaRio.Protocol;

public sealed record Message(string Type, string? Code = null, string? Text = null, string? SessionId = null, bool? Accepted = null, int? ExpiresIn = null, string? ClientName = null, OnlineClient[]? Clients = null, string? StartedAt = null, long? ElapsedSeconds = null)
{
    /// <summary>Used by the JSON reader, which fills the members after construction.</summary>
    public Message() : this("") { }
    public bool Laboratory { get; init; }
}

/// <summary>One online customer as listed to operators.</summary>
public sealed class OnlineClient
{
    public string Code { get; set; } = "";
    public string? ClientName { get; set; }
    public string ComputerName { get; set; } = "";
    public bool Laboratory { get; set; }
    public bool Busy { get; set; }
    /// <summary>An interrupted assistance that can be resumed, with the seconds already counted.</summary>
    public bool Resumable { get; set; }
    public long Seconds { get; set; }
}
