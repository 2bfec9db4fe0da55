/*
 * Extracts an embedded icon resource, caches it under the user's local application data folder
 * with a file name taken from its SHA-256 hash, and points existing shortcuts for the app at that
 * icon. It then asks the Windows shell to refresh its cached icons for the executable and those
 * shortcuts. Notify drives the whole path and hands the shortcut edits to RefreshLinks, which
 * works through the WScript.Shell COM object. Failures inside both methods are swallowed, so the
 * refresh is best-effort.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace Dalveto.Desktop;

internal static class ShellIconRefresh
{
    private const int UpdateItem = 8192;
    private const uint PathWAndFlushNoWait = 8197;

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern void SHChangeNotify(int eventId, uint flags, [MarshalAs(UnmanagedType.LPWStr)] string? item1, nint item2);
    public static void Notify()
    {
        // Does nothing off Windows, when no sq.version file sits beside the executable, or when
        // any argument after the program name starts with --preview- or --verify-.
        if (!OperatingSystem.IsWindows() || !File.Exists(Path.Combine(AppContext.BaseDirectory, "sq.version")) || Environment.GetCommandLineArgs().Skip(1).Any(a => a.StartsWith("--preview-", StringComparison.Ordinal) || a.StartsWith("--verify-", StringComparison.Ordinal)))
        {
            return;
        }
        try
        {
            using Stream? source = typeof(ShellIconRefresh).Assembly.GetManifestResourceStream("Dalveto.Brand.Icon");
            if (source == null)
            {
                return;
            }
            using var copy = new MemoryStream();
            source.CopyTo(copy);
            var bytes = copy.ToArray();
            // Gives up on resources larger than 262144 bytes before anything is written to disk.
            if (bytes.Length > 262144)
            {
                return;
            }
            // The lowercase hex digest makes the cached file name follow the content, so a changed
            // icon lands in a new file rather than overwriting one that shortcuts may still point
            // to.
            var hash = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SampleVendor", "DALVETO", "icons");
            Directory.CreateDirectory(folder);
            var icon = Path.Combine(folder, "dalveto-" + hash + ".ico");
            // The file is rewritten when it is missing, has a different length, or has a different
            // hash, which also catches a damaged file of the same length.
            if (!File.Exists(icon) || new FileInfo(icon).Length != bytes.Length || !SHA256.HashData(File.ReadAllBytes(icon)).SequenceEqual(SHA256.HashData(bytes)))
            {
                // Writing to a uniquely named temporary file and then moving it over the target
                // keeps a half-written icon from ever appearing at the final path.
                var temporaryIcon = icon + "." + Guid.NewGuid().ToString("N") + ".tmp";
                File.WriteAllBytes(temporaryIcon, bytes);
                File.Move(temporaryIcon, icon, true);
            }

            // Index 0 is the executable itself; the rest are the desktop, Start menu programs and
            // pinned taskbar shortcuts.
            var paths = new[] { Path.Combine(AppContext.BaseDirectory, "DALVETO.exe"), Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "DALVETO.lnk"), Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "DALVETO.lnk"), Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Internet Explorer", "Quick Launch", "User Pinned", "TaskBar", "DALVETO.lnk") };
            // Shortcuts are updated before the shell notifications below, so the refresh sees the
            // new icon location.
            RefreshLinks(paths.Skip(1), paths[0], icon, folder);
            foreach (var path in paths)
            {
                if (File.Exists(path))
                {
                    SHChangeNotify(UpdateItem, PathWAndFlushNoWait, path, IntPtr.Zero);
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// Changes a shortcut's icon only when its target resolves to exe or to DALVETO.exe one folder
    /// above the base directory, and first saves a one-time backup of the shortcut.
    /// </summary>
    private static void RefreshLinks(IEnumerable<string> paths, string exe, string icon, string folder)
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }
        var type = Type.GetTypeFromProgID("WScript.Shell");
        if (type == null)
        {
            return;
        }
        var shell = Activator.CreateInstance(type);
        if (shell == null)
        {
            return;
        }
        try
        {
            var appTarget = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "DALVETO.exe"));
            foreach (var path in paths)
            {
                if (!File.Exists(path))
                {
                    continue;
                }
                dynamic? link = null;
                try
                {
                    link = ((dynamic)shell).CreateShortcut(path);
                    var target = (string)link.TargetPath;
                    // Shortcuts with an empty target or a target in another program are left
                    // untouched.
                    if (string.IsNullOrEmpty(target) || (!Path.GetFullPath(target).Equals(exe, StringComparison.OrdinalIgnoreCase) && !Path.GetFullPath(target).Equals(appTarget, StringComparison.OrdinalIgnoreCase)))
                    {
                        continue;
                    }
                    // The ",0" suffix selects the first icon in the file.
                    var wanted = icon + ",0";
                    if (wanted.Equals((string)link.IconLocation, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    var backups = Path.Combine(folder, "shortcut-backups");
                    Directory.CreateDirectory(backups);
                    // The backup is named after the hash of the shortcut path, so each shortcut
                    // has one stable backup, and the existence check keeps the first, unmodified
                    // copy on later runs.
                    var backup = Path.Combine(backups, Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(path))).ToLowerInvariant() + ".lnk");
                    if (!File.Exists(backup))
                    {
                        File.Copy(path, backup);
                    }
                    link.IconLocation = wanted;
                    link.Save();
                }
                catch { }
                finally
                {
                    // Releasing the link in finally frees its COM reference even when reading or
                    // saving fails.
                    if (link != null && Marshal.IsComObject(link))
                    {
                        Marshal.FinalReleaseComObject(link);
                    }
                }
            }
        }
        finally
        {
            if (Marshal.IsComObject(shell))
            {
                Marshal.FinalReleaseComObject(shell);
            }
        }
    }
}
