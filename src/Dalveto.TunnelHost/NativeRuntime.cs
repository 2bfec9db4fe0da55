using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using Dalveto.Desktop.Core;

namespace Dalveto.TunnelHost;

/// <summary>Установленный движок, его защищённые папки и служба AmneziaWG.</summary>
internal static class NativeRuntime
{
    /// <summary>Сторонние файлы движка и их закреплённые SHA-256.</summary>
    internal static readonly (string File, string Sha256)[] NativeFiles =
    [
        ("tunnel.dll", "0E700CD6696B7D7D7CC43B91FD639434F8BDDE6D00CB671BC3346A0AFC52BD74"),
        ("wintun.dll", "E5DA8447DC2C320EDC0FC52FA01885C103DE8C118481F683643CACC3220DAFCE"),
        ("xray.exe", "D5B558191CCCB1E92A5772B68B8CAB67717B26F634B0F15153215F65AE982A7E"),
        ("awgbridge.exe", "BD817645A0799359BE739527B15F1DFB09DB75EDFE55877BECD95BE12377F784"),
    ];
    private const string TunnelName = "DALVETO-AWG";
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static string Root => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "MivaVan", "DALVETO Engine");
    public static string Installed => Path.Combine(Root, ManagerProtocol.EngineVersion);
    public static string Host => Path.Combine(Installed, "Dalveto.TunnelHost.exe");
    public static string Data => ProtectedDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "MivaVan", "DALVETO Engine"));
    public static string SecretFile => Path.Combine(Data, "session.secret");

    public static void Verify(string path, string sha256)
    {
        try
        {
            using var file = File.OpenRead(path);
            if (Convert.ToHexString(SHA256.HashData(file)).Equals(sha256, StringComparison.OrdinalIgnoreCase)) return;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new ApiException($"Файл движка {Path.GetFileName(path)} не найден. Переустановите DALVETO");
        }
        throw new ApiException($"Файл движка {Path.GetFileName(path)} повреждён или подменён. Переустановите DALVETO");
    }

    /// <summary>Из папки установщика переносит движок в Installed; из самой Installed только проверяет его.</summary>
    public static void Install()
    {
        // BaseDirectory ends with a separator. Trimming it lets the path compare equal to
        // Installed.
        var source = Path.GetFullPath(AppContext.BaseDirectory).TrimEnd(Path.DirectorySeparatorChar);
        // When run from Installed itself, copying is skipped and only the pinned hashes are
        // rechecked.
        if (source.Equals(Installed, StringComparison.OrdinalIgnoreCase))
        {
            foreach (var (file, sha256) in NativeFiles) Verify(Path.Combine(Installed, file), sha256);
            return;
        }
        // Sources are checked before anything is copied, so a bad source leaves Installed
        // untouched.
        foreach (var (file, sha256) in NativeFiles) Verify(Path.Combine(source, file), sha256);
        ProtectedDirectory(Installed, usersRead: true);
        // The host exe is copied but has no pinned hash. Only the native files are rechecked
        // below.
        foreach (var file in NativeFiles.Select(f => f.File).Prepend("Dalveto.TunnelHost.exe"))
            File.Copy(Path.Combine(source, file), Path.Combine(Installed, file), true);
        foreach (var (file, sha256) in NativeFiles) Verify(Path.Combine(Installed, file), sha256);
        // Old versions are removed only after the new one verifies. A locked old folder is skipped
        // and stays.
        foreach (var old in EngineCleanup.ObsoleteVersions(Directory.GetDirectories(Root).Select(d => Path.GetFileName(d)), ManagerProtocol.EngineVersion))
        {
            try { Directory.Delete(Path.Combine(Root, old), true); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>Папка, доступная только LocalSystem и администраторам, без наследования; usersRead — пользователи только читают.</summary>
    public static string ProtectedDirectory(string path, bool usersRead = false)
    {
        var security = new DirectorySecurity();
        // Protection is on and inherited rules are dropped, so the ACL is exactly the rules below.
        security.SetAccessRuleProtection(true, false);
        foreach (var sid in new[] { WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid })
            security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid, null), FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
        if (usersRead)
            security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null), FileSystemRights.ReadAndExecute,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
        var directory = new DirectoryInfo(path);
        // Create applies the ACL only to a new folder. SetAccessControl reapplies it to an
        // existing one.
        directory.Create(security);
        directory.SetAccessControl(security);
        return path;
    }

    public static void SaveSecret(string text, int maxBytes)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        // The limit is in UTF-8 bytes, the same unit ReadSecret checks against the file length.
        if (bytes.Length > maxBytes) throw new ApiException("Конфигурация туннеля слишком велика");
        var temporary = SecretFile + ".tmp";
        // Writing a temp file and moving it over replaces the secret whole rather than rewriting
        // it in place.
        File.WriteAllBytes(temporary, bytes);
        File.Move(temporary, SecretFile, true);
    }

    public static string ReadSecret(int maxBytes)
    {
        // The length is checked before reading, so an oversized file is never loaded. A missing
        // file throws.
        if (new FileInfo(SecretFile).Length > maxBytes) throw new ApiException("Конфигурация туннеля слишком велика");
        return File.ReadAllText(SecretFile, Encoding.UTF8);
    }

    private sealed record CachedProfiles(string Account, DateTimeOffset SavedAt, ProfileBundle Bundle);
    private static string ProfilesFile => Path.Combine(Data, "profiles.json");
    /// <summary>
    /// Only a SHA-256 of the token is stored, so cached profiles match an account without the token
    /// on disk.
    /// </summary>
    private static string Account(string token) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token)));

    /// <summary>Последние профили аккаунта этого токена: для подключения, когда сервер не отвечает.</summary>
    public static void SaveProfiles(string token, ProfileBundle bundle)
    {
        var temporary = ProfilesFile + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(new CachedProfiles(Account(token), DateTimeOffset.UtcNow, bundle), Json));
        File.Move(temporary, ProfilesFile, true);
    }

    public static (ProfileBundle Bundle, DateTimeOffset SavedAt)? LoadProfiles(string token)
    {
        try
        {
            if (!File.Exists(ProfilesFile) || new FileInfo(ProfilesFile).Length > 1024 * 1024) return null;
            var cached = JsonSerializer.Deserialize<CachedProfiles>(File.ReadAllText(ProfilesFile), Json);
            // A cache for another token or without profiles is a miss. Read or parse errors also
            // return null.
            return cached is { Bundle.Profiles: not null } && cached.Account == Account(token) ? (cached.Bundle, cached.SavedAt) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    [return: MarshalAs(UnmanagedType.U1)]
    private delegate bool TunnelService([MarshalAs(UnmanagedType.LPWStr)] string configuration);

    /// <summary>Служба DALVETO-AWG: конфигурация от брокера, затем WireGuardTunnelService из tunnel.dll до остановки службы.</summary>
    public static async Task<int> RunService(int parentPid)
    {
        using var parent = Process.GetProcessById(parentPid);
        // Reading Handle opens the parent now, so the later wait is bound to this process.
        _ = parent.Handle;
        var folder = ProtectedDirectory(Path.Combine(Data, "awg"));
        var configuration = Path.Combine(folder, TunnelName + ".conf");
        try
        {
            File.WriteAllText(configuration, ReadSecret(64 * 1024));
            var library = Path.Combine(Installed, "tunnel.dll");
            // NativeFiles[0] must stay tunnel.dll. The DLL is re-hashed just before it is loaded.
            Verify(library, NativeFiles[0].Sha256);
            var run = Marshal.GetDelegateForFunctionPointer<TunnelService>(NativeLibrary.GetExport(NativeLibrary.Load(library), "WireGuardTunnelService"));
            // Брокер завершился — туннель останавливается вместе с ним.
            _ = Task.Run(async () => { await parent.WaitForExitAsync(); await Scm.Stop(false, CancellationToken.None); });
            // The call returns when the service stops. True maps to exit code 0.
            return await Task.Run(() => run(configuration)) ? 0 : 1;
        }
        finally { File.Delete(configuration); }
    }
}
