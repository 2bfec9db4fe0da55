/*
 * Holds fixed interface values: a version string and a table mapping short protocol keys to a
 * display label and hint.
 */
using System.Collections.Generic;

namespace Dalveto.Desktop.Core;

/// <summary>Читаемое название протокола.</summary>
public sealed record ProtocolToken(string Label, string Hint);

/// <summary>Стабильные общие решения интерфейса.</summary>
public static class DesignTokens
{
    public const string Version = "1.0.0";

    /// <summary>
    /// Keys compare case-sensitively, so "AWG31" finds nothing, and indexing an absent key throws;
    /// TryGetValue avoids that.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, ProtocolToken> Protocols = new Dictionary<string, ProtocolToken>
    {
        ["awg31"] = new("AmneziaWG 3.1", "Быстрый"),
        ["vless"] = new("VLESS Reality", "Обходит блокировки"),
        ["hysteria2"] = new("Hysteria2", "Для слабой сети"),
    };
}
