/*
 * Checks settings persistence and backups inside the redirected app data folder.
 * UpdateSettings.Load falls back to automatic updates on the stable channel when the file is
 * missing, cannot be parsed or names an unknown channel. BackupRouting keeps no more than five
 * routing copies.
 */
namespace Dalveto.Desktop.Core.Tests;

public class SettingsFilesTests
{
    [Fact]
    public void UpdateSettings_load_gives_defaults_for_missing_or_broken_file_and_reads_a_saved_one()
    {
        var file = Path.Combine(TestFolders.App, "updates.json");
        Directory.CreateDirectory(TestFolders.App);
        File.Delete(file);
        Assert.True(UpdateSettings.Load() is { Automatic: true, Channel: "stable" });
        new UpdateSettings { Automatic = false, Channel = "beta" }.Save();
        Assert.True(UpdateSettings.Load() is { Automatic: false, Channel: "beta" });
        File.WriteAllText(file, "{broken");
        Assert.True(UpdateSettings.Load() is { Automatic: true, Channel: "stable" });
        File.WriteAllText(file, """{"Automatic":false,"Channel":"nightly"}""");
        // The file parses, but an unknown channel is replaced by stable.
        Assert.Equal("stable", UpdateSettings.Load().Channel);
    }

    [Fact]
    public void BackupRouting_keeps_the_five_newest_copies()
    {
        Directory.CreateDirectory(TestFolders.App);
        var backups = Path.Combine(TestFolders.App, "update-backups");
        File.WriteAllText(Path.Combine(TestFolders.App, "routing.json"), "{}");
        for (var i = 0; i < 7; i++)
        {
            UpdateSettings.BackupRouting("1.0." + i);
            // After each backup, the files get write times a few minutes in the past, in name
            // order. For versions 1.0.0 to 1.0.6 the name order matches the backup order, so the
            // oldest copy also has the oldest time.
            foreach (var (file, age) in new DirectoryInfo(backups).GetFiles().OrderBy(f => f.Name).Select((f, n) => (f, n))) file.LastWriteTimeUtc = DateTime.UtcNow.AddMinutes(age - 10);
        }
        Assert.Equal(5, Directory.GetFiles(backups, "routing-*.json").Length);
        // The oldest copy, 1.0.0, is the one pruned.
        Assert.DoesNotContain(Directory.GetFiles(backups), f => Path.GetFileName(f).StartsWith("routing-1.0.0-"));
    }
}
