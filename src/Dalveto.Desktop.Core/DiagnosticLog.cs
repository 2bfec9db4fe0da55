/*
 * Keeps a rolling buffer of the last 120 tunnel updates as JSON lines, each with the split
 * settings and version details, and rewrites the whole buffer to a per-user file. Nothing is
 * recorded until Enabled is set.
 */
using System.IO;
using System.Text.Json;

namespace Dalveto.Desktop.Core;

/// <summary>Local-only JSON diagnostics, disabled by default.</summary>
public static class DiagnosticLog
{
    private static readonly Queue<string> Entries = new();
    private static DateTimeOffset lastWrite;
    private static string? previousState;
    public static bool Enabled { get; set; }
    public static string PathName => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MivaVan", "DALVETO", "tunnel-diagnostics.jsonl");

    public static void Record(TunnelEvent update, SplitSettings split)
    {
        if (!Enabled) return;
        Entries.Enqueue(JsonSerializer.Serialize(new
        {
            atUtc = DateTimeOffset.UtcNow, update.State, update.Message, update.Rx, update.Tx,
            update.Handshake, update.Internet, update.Dns, update.Address, update.Probe,
            network = update.Network, latency = update.LatencyMs, updater = UpdatePolicy.Version, client = ManagerProtocol.EngineVersion, os = Environment.OSVersion.VersionString,
            split.Mode, split.Enabled, split.KillSwitch
        }));
        while (Entries.Count > 120) Entries.Dequeue();
        bool transition = !string.Equals(previousState, update.State, StringComparison.Ordinal); previousState = update.State;
        // A state change writes at once; an unchanged state within 5 seconds of the last write
        // stays buffered until a later write.
        if (!transition && DateTimeOffset.UtcNow - lastWrite < TimeSpan.FromSeconds(5)) return;
        // The file is overwritten, so it never exceeds 120 lines. lastWrite advances only on
        // success, so a failed write is retried on the next call.
        try { Directory.CreateDirectory(Path.GetDirectoryName(PathName)!); File.WriteAllLines(PathName, Entries); lastWrite = DateTimeOffset.UtcNow; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
