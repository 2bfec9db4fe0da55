/*
 * Saves and loads the selected split-routing settings as JSON in the local application data
 * folder, passing them through Validated in both directions.
 */
using System.IO;
using System.Text.Json;

namespace Dalveto.Desktop.Core;

/// <summary>Хранит выбранные сервисы в LocalAppData.</summary>
public static class SplitStore
{
    private static string FilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MivaVan", "DALVETO", "routing.json");
    public static SplitSettings Load()
    {
        try
        {
            // A missing file yields default settings; a file over 32,768 bytes is refused before
            // it is read.
            if(!File.Exists(FilePath)) return new();
            if(new FileInfo(FilePath).Length > 32_768) throw new ApiException("Файл правил повреждён", false, false, 0);
            return (JsonSerializer.Deserialize<SplitSettings>(File.ReadAllText(FilePath))??new()).Validated();
        }
        catch(Exception ex) when(ex is IOException or UnauthorizedAccessException or JsonException or ApiException)
        {
            // Every read, parse or validation failure is turned into one error asking for the
            // rules to be saved again.
            throw new ApiException("Не удалось прочитать правила маршрутизации. Сохраните их заново перед подключением", false, false, 0);
        }
    }
    public static void Save(SplitSettings settings)
    {
        var json = JsonSerializer.Serialize(settings.Validated());
        // Writing a .tmp file and then moving it over the target replaces routing.json in a single
        // step.
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!); File.WriteAllText(FilePath+".tmp", json); File.Move(FilePath+".tmp", FilePath, true);
    }
}
