/*
 * Finds the tunnel engine files shipped in an engine folder beside the app binary. HelperHash
 * hashes the first listed file once, on first use. Extract clears old staging folders, then copies
 * every engine file into a new uniquely named folder and returns its path. Missing or unreadable
 * files become an ApiException that asks the user to reinstall.
 */
using System.Security.Cryptography;

namespace Dalveto.Desktop.Core;

/// <summary>Движок туннеля, который приложение везёт в папке engine рядом с DALVETO.exe.</summary>
public static class EngineBundle
{
    /// <summary>
    /// Order matters: index 0 is the helper whose hash HelperHash reports.
    /// </summary>
    public static readonly string[] Files = ["Dalveto.TunnelHost.exe", "tunnel.dll", "wintun.dll", "xray.exe", "awgbridge.exe"];
    public static string Folder => Path.Combine(AppContext.BaseDirectory, "engine");

    /// <summary>
    /// Lazy caches a thrown exception by default, so after one failed read every access rethrows it
    /// without reading the file again.
    /// </summary>
    private static readonly Lazy<string> Hash = new(() =>
    {
        try
        {
            using var file = File.OpenRead(Path.Combine(Folder, Files[0]));
            return Convert.ToHexString(SHA256.HashData(file));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new ApiException("Файлы сетевого сервиса DALVETO не найдены. Переустановите приложение");
        }
    });

    /// <summary>SHA-256 помощника этой сборки приложения.</summary>
    public static string HelperHash => Hash.Value;

    /// <summary>Копирует движок в новый каталог распаковки и возвращает его путь.</summary>
    public static string Extract()
    {
        // Staging folders are swept before each extraction, with a ten-minute age passed in.
        EngineCleanup.SweepStages(EngineCleanup.StageRoot, DateTime.UtcNow, TimeSpan.FromMinutes(10));
        // The "N" format gives 32 hex digits without hyphens, so each extraction gets its own
        // folder.
        var stage = Path.Combine(EngineCleanup.StageRoot, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(stage);
        try
        {
            foreach (var name in Files) File.Copy(Path.Combine(Folder, name), Path.Combine(stage, name));
            return stage;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A partial copy is removed, and the cleanup result is ignored, before the error is
            // raised.
            _ = EngineCleanup.CleanStage(stage, 1);
            throw new ApiException("Не удалось подготовить установку сетевого сервиса DALVETO. Переустановите приложение");
        }
    }
}
