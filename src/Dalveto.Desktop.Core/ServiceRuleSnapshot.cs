using System.Collections.Generic;

namespace Dalveto.Desktop.Core;

/// <summary>Проверенный снимок правил активен только до окончания срока действия.</summary>
public sealed record ServiceRuleSnapshot(
    string Version,
    DateTimeOffset GeneratedAt,
    DateTimeOffset ExpiresAt,
    IReadOnlyDictionary<string, string[]> Services);
