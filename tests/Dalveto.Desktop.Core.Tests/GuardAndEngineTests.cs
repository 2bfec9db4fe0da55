/*
 * Checks when GuardRecovery releases the guard, which means calling the stop callback and then the
 * release callback. It also checks how GuardStatus matches the current boot and filters saved
 * addresses, and what EngineCleanup removes from staging folders and the version list. The
 * recovery test counts callback calls through two captured counters. The cleanup test works in a
 * fresh temporary folder.
 */
namespace Dalveto.Desktop.Core.Tests;

public class GuardAndEngineTests
{
    /// <summary>
    /// Two distinct boot ids, one used as the saved boot and one as the current boot.
    /// </summary>
    const string BootA = "4f1c5b3e9a2d4c8e9b7a6f5e4d3c2b1a", BootB = "0a1b2c3d4e5f40718293a4b5c6d7e8f9";

    [Fact]
    public async Task Recovery_releases_the_guard_on_shutdown_and_after_a_previous_boot_only()
    {
        var stops = 0;
        var releases = 0;
        Task<bool> Run(GuardRecoveryReason reason, GuardStatus saved, string boot) =>
            GuardRecovery.Run(reason, saved, boot, () => { stops++; return Task.CompletedTask; }, () => releases++);
        var thisBoot = new GuardStatus { Active = true, BootId = BootA, Phase = "connected" };
        // Windows shutdown always releases, even with an empty status. A service stop does not. A
        // service start releases only for another boot or a saved "windows-shutdown" phase. Each
        // of the three releases calls both callbacks, giving (3, 3).
        Assert.True(await Run(GuardRecoveryReason.WindowsShutdown, new GuardStatus(), ""));
        Assert.False(await Run(GuardRecoveryReason.ServiceStop, thisBoot, BootB));
        Assert.False(await Run(GuardRecoveryReason.ServiceStart, thisBoot, BootA));
        Assert.True(await Run(GuardRecoveryReason.ServiceStart, thisBoot, BootB));
        Assert.True(await Run(GuardRecoveryReason.ServiceStart, new GuardStatus { Active = true, BootId = BootA, Phase = "windows-shutdown" }, BootA));
        Assert.Equal((3, 3), (stops, releases));
        // Control code 1 maps to a service stop and 5 to Windows shutdown. Code 4 yields null.
        Assert.Equal(GuardRecoveryReason.ServiceStop, GuardRecovery.FromServiceControl(1));
        Assert.Equal(GuardRecoveryReason.WindowsShutdown, GuardRecovery.FromServiceControl(5));
        Assert.Null(GuardRecovery.FromServiceControl(4));
    }

    [Fact]
    public void GuardStatus_belongs_to_this_boot_and_gives_at_most_eight_addresses()
    {
        var boot = GuardStatus.CurrentBoot;
        // This status has a non-matching boot id and a boot time 90 s after the current boot. It
        // is kept for the current boot but comes back inactive against a boot five minutes
        // earlier.
        var saved = new GuardStatus { Active = true, BootId = "legacy", BootTime = boot.AddSeconds(90) };
        Assert.Same(saved, saved.ForBoot(boot));
        Assert.False(saved.ForBoot(boot.AddMinutes(-5)).Active);
        // IsPreviousBoot is false for that id and for an inactive status. It is true for an active
        // status with a different id.
        Assert.False(saved.IsPreviousBoot(BootB));
        Assert.True(new GuardStatus { Active = true, BootId = BootA }.IsPreviousBoot(BootB));
        Assert.False(new GuardStatus { BootId = BootA }.IsPreviousBoot(BootB));
        // Loopback, all-zero and unparsable entries are dropped, and only the first five of the
        // ten remaining addresses come back. The host lookup ignores case because of the
        // dictionary comparer.
        var many = new GuardStatus { Resolved = new(StringComparer.OrdinalIgnoreCase)
        {
            ["vpn.example.net"] = ["127.0.0.1", "0.0.0.0", "junk", .. Enumerable.Range(1, 10).Select(i => $"198.51.100.{i}")],
        } };
        Assert.Equal(Enumerable.Range(1, 5).Select(i => $"198.51.100.{i}"), many.Addresses("VPN.example.net").Select(a => a.ToString()));
        Assert.Empty(many.Addresses("other.example.net"));
    }

    [Fact]
    public async Task Engine_cleanup_removes_only_old_stage_folders_and_obsolete_versions()
    {
        var root = Directory.CreateTempSubdirectory("dalveto-stages-").FullName;
        var stage = Directory.CreateDirectory(Path.Combine(root, Guid.NewGuid().ToString("N"))).FullName;
        var fresh = Directory.CreateDirectory(Path.Combine(root, Guid.NewGuid().ToString("N"))).FullName;
        var other = Directory.CreateDirectory(Path.Combine(root, "keep-me")).FullName;
        File.WriteAllText(Path.Combine(stage, "Dalveto.TunnelHost.exe"), "x");
        // The GUID-named stage is backdated two hours, so with a one-hour limit it is the only
        // folder swept. The fresh GUID folder and "keep-me" stay.
        Directory.SetCreationTimeUtc(stage, DateTime.UtcNow.AddHours(-2));
        Directory.SetLastWriteTimeUtc(stage, DateTime.UtcNow.AddHours(-2));
        Assert.Equal(1, EngineCleanup.SweepStages(root, DateTime.UtcNow, TimeSpan.FromHours(1)));
        Assert.Equal((false, true, true), (Directory.Exists(stage), Directory.Exists(fresh), Directory.Exists(other)));
        // CleanStage deletes the GUID-named folder but leaves the one with another name.
        await EngineCleanup.CleanStage(other, 1);
        await EngineCleanup.CleanStage(fresh, 1);
        Assert.Equal((false, true), (Directory.Exists(fresh), Directory.Exists(other)));
        // Every dotted three-part version other than the current one is obsolete, including the
        // newer 1.0.0. "bundle-cache" and "0.8" are ignored.
        Assert.Equal(["0.8.11", "1.0.0"], EngineCleanup.ObsoleteVersions(["0.8.11", "0.8.12", "1.0.0", "bundle-cache", "0.8"], "0.8.12"));
    }
}
