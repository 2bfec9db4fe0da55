/*
 * Holds a tunnel command parsed from JSON and a record of tunnel state values, plus a check for
 * whether a text line is a disconnect command.
 */
using System.Text.Json;

namespace Dalveto.Desktop.Core;

public sealed class TunnelRequest
{
    public string Action { get; init; } = "";
    public string? Token { get; init; }
    public string? ProfileId { get; init; }
    public SplitSettings? Split { get; init; }
    public bool ServerUnavailable { get; init; }
    public override string ToString() => "Tunnel action: " + Action;
    public static bool IsDisconnect(string? line)
    {
        // Web defaults match property names case-insensitively, so "action" fills Action; a null
        // line, malformed JSON or a JSON null gives false instead of throwing.
        try { return line != null && JsonSerializer.Deserialize<TunnelRequest>(line, new JsonSerializerOptions(JsonSerializerDefaults.Web))?.Action == "disconnect"; }
        catch (JsonException) { return false; }
    }
}
public sealed record TunnelEvent(string State, string Message, long Rx = 0, long Tx = 0, long Handshake = 0, bool Internet = false, string Dns = "", string Address = "", string Probe = "", TunnelNetworkSnapshot? Network = null, long LatencyMs = 0);
