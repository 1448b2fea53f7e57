using System.Runtime.CompilerServices;

namespace GuitarVideoBuilder2.Tests;

/// <summary>
/// Points the user's application-data folder (where AppSettings and the diagnostic log live) at a
/// temporary folder before any test touches them, so the tests never read or write a real user's
/// settings.
/// </summary>
internal static class TestUserDataFolder
{
    public static string Root { get; } = Path.Combine(Path.GetTempPath(), "gvb2-tests");

    [ModuleInitializer]
    internal static void Redirect()
    {
        // Started fresh each run, so nothing piles up and no earlier run's settings leak in.
        if (Directory.Exists(Root))
        {
            Directory.Delete(Root, recursive: true);
        }

        Directory.CreateDirectory(Root);
        // On Linux SpecialFolder.ApplicationData follows XDG_CONFIG_HOME.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Root);
    }
}
