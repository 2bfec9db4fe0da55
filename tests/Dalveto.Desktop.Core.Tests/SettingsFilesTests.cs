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
        Assert.Equal("stable", UpdateSettings.Load().Channel);
    }
}
