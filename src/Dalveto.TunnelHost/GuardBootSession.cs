/*
 * Returns one random identifier per Windows boot, kept in a volatile registry key that Windows
 * discards at restart; the first caller in a boot writes it, and later callers and other processes
 * read the same value.
 */
using System.IO;
using Microsoft.Win32;

namespace Dalveto.TunnelHost;

/// <summary>Stable identifier of the current Windows startup.</summary>
internal static class GuardBootSession
{
    private static readonly Lazy<string> Session = new(Create);

    public static string Current => Session.Value;

    private static string Create()
    {
        using RegistryKey root = Registry.LocalMachine.CreateSubKey(
            @"SOFTWARE\MivaVan\DALVETO", true)
            ?? throw new IOException("Не удалось открыть состояние загрузки DALVETO");
        using RegistryKey session = root.CreateSubKey("GuardBootSession", true,
            RegistryOptions.Volatile)
            ?? throw new IOException("Не удалось создать состояние загрузки DALVETO");
        string? stored = session.GetValue("Id") as string;
        // A stored value that does not parse as a GUID is replaced with a new one.
        if (stored != null && Guid.TryParse(stored, out Guid current))
            return current.ToString("N");
        string created = Guid.NewGuid().ToString("N");
        session.SetValue("Id", created, RegistryValueKind.String);
        return created;
    }
}
