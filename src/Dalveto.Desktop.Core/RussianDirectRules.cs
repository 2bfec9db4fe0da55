/*
 * Reads the embedded catalog of Russian services once and exposes all of its domains as one flat
 * list with duplicates removed. Rules elsewhere can use that list to send these services directly.
 */
using System.Linq;
using System.Reflection;
using System.Text.Json;

namespace Dalveto.Desktop.Core;

internal static class RussianDirectRules
{
    public const string Label = "Российские сервисы напрямую";

    public static IReadOnlyList<string> Domains => Loaded.Value;

    /// <summary>
    /// Lazy delays parsing until Domains is first read. A missing resource or a missing "services"
    /// or "domains" property throws on that first access.
    /// </summary>
    private static readonly Lazy<string[]> Loaded = new(() =>
    {
        using var resource = typeof(RussianDirectRules).Assembly
            .GetManifestResourceStream("Dalveto.RussianDirectDomains")
            ?? throw new InvalidDataException("Каталог российских сервисов отсутствует");
        using var document = JsonDocument.Parse(resource);
        return document.RootElement.GetProperty("services").EnumerateArray()
            .SelectMany(service => service.GetProperty("domains").EnumerateArray())
            .Select(domain => domain.GetString()!)
            .Distinct(StringComparer.Ordinal)
            .ToArray();
    });
}
