/*
 * Holds the release values built into the client and the user's update choices. Version comes from
 * the assembly attributes. UpdateSettings keeps the automatic flag and channel as plain JSON in
 * the local app data folder. BackupRouting copies the routing file into a backups folder and keeps
 * only the five newest copies.
 */
using System.IO;
using System.Reflection;
using System.Text.Json;

namespace Dalveto.Desktop.Core;

/// <summary>Release trust values are built into the client; nothing is read from the mutable system DNS.</summary>
public static class UpdatePolicy
{
    /// <summary>
    /// Metadata after '+' is cut off, so "1.4.2+abc" gives "1.4.2". Without that attribute, three
    /// parts of the assembly version are used, and "0.0.0" if that is missing too.
    /// </summary>
    public static string Version =>
        Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>()?
            .InformationalVersion.Split('+')[0]
        ?? Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";

    public const string AppId = "MivaVan.DALVETO";

    public static readonly Uri[] PackageOrigins =
    [
        new("https://packages.dalveto-updates.example/"),
        new("https://mirror.dalveto-packages.example/")
    ];

    public static readonly Uri[] Origins =
    [
        new("https://updates.dalveto-updates.example/"),
        new("https://mirror.dalveto-updates.example/dalveto-updates/")
    ];

    public const string Website = "https://updates.dalveto-updates.example/";

    /// <summary>
    /// PEM-encoded public key kept as a constant in the client.
    /// </summary>
    public const string PublicKey = """
-----BEGIN PUBLIC KEY-----
MIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEA0jicVBHqrXac6cfEAVMI
xip2iGBBcesXUYLHacJYdMbGx/UDobW+rVhyuxSKrol/HAnKwCkIY48PUeKzwIXi
c5wD/GuVHRvBntdQOBuWsJLFRLHkvnHLrpX/17UPHBirigLwkAmlmwYtJ6n+Hb1C
Z+I9b/y7juL6LU2o579WgCFj8NFWpvsn+Sa0wxBrOVodrV3MOBUFWr/P5gXRNjRV
m5IqhgjiSM+k82mtW6Mm4iNVOCRZhWwRZnv3knGVj/iMAPah+mvt8HWSglgPWJfT
bDbsKp4A8iOR7c3hHULC2V/nt8D4WIcKABRYS7wYuC5/FlTMTgX/sKToSlixC9J3
eZFR5CPgPWpqpJ/8I3kaxOygZ/xpEIy2UGwuYY+mcWlniP/Sjlf1ajWWs4U1Y9Wm
ziCCnsjjGlu3OUxiEffZtWZCv0rUC+LINICdGOW3U6AhFIU2HABveHXcH9kSvqgO
NsCu0ufzz3JVcnUBjlQPUu+dDKHaI1eO9FSmEYGTXpC7AgMBAAE=
-----END PUBLIC KEY-----
""";
}

/// <summary>User choice is kept outside the session file session.dat and survives client updates.</summary>
public sealed class UpdateSettings
{
    /// <summary>
    /// This is the same folder ProtectedFile uses, but the file here is written without encryption.
    /// </summary>
    private static string DirectoryPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MivaVan", "DALVETO");

    public bool Automatic { get; set; } = true;
    public string Channel { get; set; } = "stable";

    public static UpdateSettings Load()
    {
        try
        {
            var path = Path.Combine(DirectoryPath, "updates.json");
            // A missing file or one over 4096 bytes gives defaults: automatic updates on the
            // stable channel.
            if (!File.Exists(path) || new FileInfo(path).Length > 4096) return new();
            // Uses default serializer options, so property names are matched in PascalCase. A
            // channel other than stable or beta, including null, throws away the whole saved
            // object, Automatic too.
            return JsonSerializer.Deserialize<UpdateSettings>(File.ReadAllText(path)) is { Channel: "stable" or "beta" } saved ? saved : new();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return new(); }
    }

    public void Save()
    {
        // Saving is refused for an unknown channel, so Load can always read back what Save wrote.
        if (Channel is not "stable" and not "beta")
            throw new ApiException("Неизвестный канал обновлений", false, false, 0);
        Directory.CreateDirectory(DirectoryPath);
        var path = Path.Combine(DirectoryPath, "updates.json");
        // Writes a .tmp file and then moves it, so updates.json is replaced only after the full
        // text is written.
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(this));
        File.Move(path + ".tmp", path, true);
    }

    /// <summary>Callers must invoke this after Velopack exits and only before the verified updater starts.</summary>
    public static void BackupRouting(string version)
    {
        var original = Path.Combine(DirectoryPath, "routing.json");
        if (!File.Exists(original)) return;
        var directory = Path.Combine(DirectoryPath, "update-backups");
        Directory.CreateDirectory(directory);
        // The name is stamped to the second; File.Copy here does not overwrite, so a second backup
        // of the same version in the same second throws.
        var copy = Path.Combine(directory, $"routing-{version}-{DateTime.UtcNow:yyyyMMddHHmmss}.json");
        File.Copy(original, copy);
        // File.Copy keeps the source file's write time, so it is reset here to make the pruning
        // below sort by backup time.
        File.SetLastWriteTimeUtc(copy, DateTime.UtcNow);
        // Newest first; everything after the first five is deleted.
        foreach (var old in new DirectoryInfo(directory).GetFiles("routing-*.json").OrderByDescending(
                     f => f.LastWriteTimeUtc).Skip(5))
            old.Delete();
    }
}
