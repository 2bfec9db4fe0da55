using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Dalveto.Desktop.Core;

// Уборка сеансовых каталогов распаковки движка туннеля, оставшихся после сбоев,
// и каталогов прежних версий.
public static partial class EngineCleanup
{
    public static string StageRoot => Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.LocalApplicationData), "MivaVan", "DALVETO", "engine");

    // Имя распаковки — 32 шестнадцатеричных знака: прочие каталоги в корне не трогаются
    [GeneratedRegex("^[0-9a-f]{32}$")] private static partial Regex StageName();

    // Имя каталога версии вида 1.2.3
    [GeneratedRegex(@"^\d{1,4}\.\d{1,4}\.\d{1,4}$")] private static partial Regex VersionName();

    // Возвращает число удалённых каталогов; проверка возраста против гонки с частичной
    // записью — запуск, который ещё распаковывается, моложе любого минимального порога
    public static int SweepStages(string root, DateTime nowUtc, TimeSpan minAge)
    {
        var removed = 0;
        DirectoryInfo[] children;
        // A missing or unreadable root counts as nothing removed rather than an error.
        try { children = new DirectoryInfo(root).GetDirectories(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return 0; }
        foreach (var dir in children)
        {
            if (!StageName().IsMatch(dir.Name)) continue;
            // Точки переразбора пропускаются: удаление рекурсивное, и точка внутри каталога
            // указывает на произвольные данные, не принадлежащие распаковке
            if ((dir.Attributes & FileAttributes.ReparsePoint) != 0) continue;
            // Both the write and creation times must be past minAge; a timestamp in the future
            // gives a negative age and also skips the directory.
            if (nowUtc - dir.LastWriteTimeUtc < minAge || nowUtc - dir.CreationTimeUtc < minAge) continue;
            // A directory that fails to delete is left for a later sweep and not counted.
            try { dir.Delete(true); removed++; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        return removed;
    }

    // Удаление конкретного сеансового каталога с повторами: его файлы могут быть
    // ещё заняты
    public static async Task CleanStage(string stage, int attempts = 10, TimeSpan? pause = null)
    {
        // Удаляется только каталог с именем распаковки
        if (!StageName().IsMatch(Path.GetFileName(stage))) return;
        for (var attempt = 0; attempt < attempts; attempt++)
        {
            try
            {
                // A stage that is already gone counts as done.
                if (!Directory.Exists(stage)) break;
                Directory.Delete(stage, true);
                break;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            // The pause also follows the final failed attempt, so the default 10 tries at 500 ms
            // can take about 5 s. With attempts at zero or below, nothing is tried.
            await Task.Delay(pause ?? TimeSpan.FromMilliseconds(500));
        }
    }

    // Каталоги распаковок прежних версий: сам текущий исключается, остальное уже не нужно
    public static IReadOnlyList<string> ObsoleteVersions(IEnumerable<string> names, string current) =>
        names.Where(name => VersionName().IsMatch(name) &&
                            !name.Equals(current, StringComparison.OrdinalIgnoreCase)).ToList();
}
