using System.Collections.Generic;

namespace Dalveto.Desktop.Core;
/// <summary>
/// A speed curve made of chained pieces. The recorded <see cref="Start"/>
/// anchors the curve at its left edge; each <see cref="Segments"/> entry
/// extends it.
/// </summary>
public sealed record SpeedCurve(
    ChartPoint Start,
    IReadOnlyList<ChartSegment> Segments
);
/// <summary>
/// Curated per-service preset.
/// </summary>
/// <param name="Id">Identifier of the preset.</param>
/// <param name="Name">UI-facing preset name.</param>
/// <param name="Description">Short description.</param>
/// <param name="Domains">Domains the preset targets.</param>
/// <param name="Processes">Process names the preset targets.</param>
/// <param name="Category">Service category; defaults to <c>tools</c>.</param>
public sealed record ServicePreset(
    string Id,
    string Name,
    string Description,
    string[] Domains,
    string[] Processes,
    string Category = "tools");
/// <summary>
/// Named section that service presets are grouped by.
/// </summary>
/// <param name="Id">Identifier of the section.</param>
/// <param name="Name">UI-facing display label.</param>
public sealed record ServiceSection(string Id, string Name);
