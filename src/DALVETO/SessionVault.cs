/*
 * Stores app state as JSON encrypted with Windows DPAPI for the current user, with fixed extra
 * entropy, in a per-user local app data folder. SessionVault keeps a login ticket and ProfileStore
 * keeps the last profile bundle, each under its own fixed file name. ProfileStore tags the bundle
 * with a SHA-256 hash of the token, so one account never gets another account's cached profiles.
 * Reading returns null, not an error, when a file is missing, too large, undecryptable or
 * unparsable.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Dalveto.Desktop.Core;

namespace Dalveto.Desktop;

/// <summary>Файлы в %LocalAppData%\MivaVan\DALVETO, защищённые DPAPI для текущего пользователя.</summary>
internal static class ProtectedFile
{
    public static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MivaVan", "DALVETO");
    /// <summary>
    /// The same entropy must go to Protect and Unprotect; if it changes, every existing file fails
    /// to decrypt and Read returns null.
    /// </summary>
    private static readonly byte[] Entropy = "MivaVan.DALVETO.Desktop"u8.ToArray();
    /// <summary>
    /// Web defaults write camelCase names and read them case-insensitively.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static void Write<T>(string name, T value)
    {
        Directory.CreateDirectory(Folder);
        var path = Path.Combine(Folder, name);
        // The encrypted blob goes to a .tmp file first, so the real file is only replaced once the
        // whole blob is written.
        File.WriteAllBytes(path + ".tmp", ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(value, Json), Entropy, DataProtectionScope.CurrentUser));
        File.Move(path + ".tmp", path, true);
    }

    public static T? Read<T>(string name, int maxBytes) where T : class
    {
        try
        {
            var path = Path.Combine(Folder, name);
            // The size cap is checked before the file is read, so an oversized file returns null
            // without being loaded.
            if (!File.Exists(path) || new FileInfo(path).Length > maxBytes) return null;
            return JsonSerializer.Deserialize<T>(ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy, DataProtectionScope.CurrentUser), Json);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException or JsonException) { return null; }
    }

    public static void Delete(string name) => File.Delete(Path.Combine(Folder, name));
    /// <summary>
    /// Gives 64 uppercase hex characters, so the profile file can name the account without holding
    /// the secret token.
    /// </summary>
    public static string Account(string token) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token)));
}

/// <summary>Сессия входа; токен — секрет и хранится только под защитой DPAPI.</summary>
public sealed class SessionVault
{
    /// <summary>
    /// Returns null for no file, an empty token or a ticket whose ExpiresAt is already past.
    /// </summary>
    public SessionTicket? Load() =>
        ProtectedFile.Read<SessionTicket>("session.dat", 16 * 1024) is { Token.Length: > 0 } ticket && ticket.ExpiresAt > DateTimeOffset.UtcNow ? ticket : null;

    public void Save(SessionTicket ticket) => ProtectedFile.Write("session.dat", ticket);

    public void Clear() => ProtectedFile.Delete("session.dat");
}

/// <summary>Последние профили аккаунта, чтобы показать их и подключиться, когда сервер не отвечает.</summary>
public sealed class ProfileStore
{
    /// <summary>
    /// Pairs the token hash with the bundle so Load can reject a bundle saved under another token.
    /// </summary>
    private sealed record Saved(string Account, ProfileBundle Bundle);

    /// <summary>Профили взяты из сохранённых: сервер DALVETO сейчас недоступен.</summary>
    public bool ServerUnavailable { get; private set; }

    public void Save(string token, ProfileBundle bundle)
    {
        // A save means the bundle just came from the server, so the offline flag is cleared.
        ServerUnavailable = false;
        ProtectedFile.Write("profiles.dat", new Saved(ProtectedFile.Account(token), bundle));
    }

    public ProfileBundle? Load(string token)
    {
        var saved = ProtectedFile.Read<Saved>("profiles.dat", 1024 * 1024);
        // A missing Profiles list or a hash that differs from this token's hash both give null,
        // and the flag stays unchanged.
        if (saved is not { Bundle.Profiles: not null } || saved.Account != ProtectedFile.Account(token)) return null;
        // The flag stays true until the next Save or Clear.
        ServerUnavailable = true;
        return saved.Bundle;
    }

    public void Clear()
    {
        ServerUnavailable = false;
        ProtectedFile.Delete("profiles.dat");
    }
}

/// <summary>Сервис каталога в панели маршрутизации.</summary>
public sealed class ServiceChoice(ServicePreset preset, ServiceSection section, bool chosen)
{
    public ServicePreset Preset { get; } = preset;
    public ServiceSection Section { get; } = section;
    public bool Chosen { get; set; } = chosen;
}

/// <summary>Строка ключа арендатора.</summary>
public sealed record TenantKeyRow(TenantKey Key, string Title, string Status);
