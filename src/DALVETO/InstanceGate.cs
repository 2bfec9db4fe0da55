/*
 * Decides whether this process is the first copy in the user session by holding a named mutex. A
 * later copy releases its handle, broadcasts a registered window message so the first copy can
 * show its window, and reports that it should exit.
 */
using System.Runtime.InteropServices;

namespace Dalveto.Desktop;

/// <summary>Один DALVETO на сеанс пользователя: второй запуск показывает окно первого и завершается.</summary>
internal static class InstanceGate
{
    /// <summary>
    /// Registered by name, so every process that registers the same string gets the same message
    /// id.
    /// </summary>
    public static readonly int ShowMessage = (int)RegisterWindowMessage("MivaVan.DALVETO.Show");
    private static Mutex? instance;

    public static bool Enter()
    {
        // Created with initial ownership. If created comes back false, another process already
        // holds the name and nothing is owned here.
        var mutex = new Mutex(true, @"Local\MivaVan.DALVETO", out var created);
        if (created)
        {
            // Kept in a static field so the owned mutex stays referenced for the whole life of the
            // process.
            instance = mutex;
            return true;
        }
        mutex.Dispose();
        // 0xFFFF is HWND_BROADCAST, so every top-level window gets the message.
        PostMessage(0xFFFF, ShowMessage, 0, 0);
        return false;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint RegisterWindowMessage(string name);
    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool PostMessage(nint window, int message, nint w, nint l);
}
