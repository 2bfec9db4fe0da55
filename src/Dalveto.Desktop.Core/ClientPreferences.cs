/*
 * Stores three boolean client preferences as JSON under the user's local application data folder;
 * Load returns defaults (all false) when the file is missing, over 4096 bytes, unreadable or
 * malformed, and Save writes a temporary file before moving it over the target.
 */
using System.IO;
using System.Text.Json;

namespace Dalveto.Desktop.Core;

/// <summary>Local, account-independent client preferences and diagnostics choices.</summary>
public sealed class ClientPreferences
{
    private static string PathName => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MivaVan", "DALVETO", "preferences.json");
    public bool Logging { get; set; }
    public bool SessionMonitoring { get; set; }
    public bool AutoSelect { get; set; }
    public static ClientPreferences Load()
    {
        try
        {
            // Checking the size before reading keeps an oversized file from being parsed.
            if (!File.Exists(PathName) || new FileInfo(PathName).Length > 4096) return new();
            return JsonSerializer.Deserialize<ClientPreferences>(File.ReadAllText(PathName)) ?? new();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return new(); }
    }
    public void Save()
    {
        // Load never creates this folder, so the first Save must.
        Directory.CreateDirectory(Path.GetDirectoryName(PathName)!);
        // Atomic replacement: process-exit must never leave a truncated preference file.
        File.WriteAllText(PathName + ".tmp", JsonSerializer.Serialize(this));
        File.Move(PathName + ".tmp", PathName, true);
    }
}
