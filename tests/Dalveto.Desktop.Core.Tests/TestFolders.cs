using System.Runtime.CompilerServices;

namespace Dalveto.Desktop.Core.Tests;

/// <summary>Points the user's data folders (LocalAppData, CommonAppData) at a temporary folder for every test.</summary>
internal static class TestFolders
{
    /// <summary>
    /// The folder is unique per run, so concurrent runs never share settings files.
    /// </summary>
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "dalveto-tests-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// Runs before any test in the module. On Linux, .NET resolves LocalApplicationData from
    /// XDG_DATA_HOME, so App lands under Root.
    /// </summary>
    [ModuleInitializer]
    internal static void Redirect()
    {
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Root);
    }

    public static string App => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MivaVan", "DALVETO");
}
