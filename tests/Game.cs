/*
 * Gives the tests shared game folders judged by the launcher's own rules: reflection reads
 * GameLauncher's private RequiredFiles list and Complete check, so fixtures and assertions follow
 * whatever the launcher demands. NewFolder makes a unique temporary folder, Make fills a folder
 * with empty required files and an optional version marker, and MakeExecutable marks scripts or
 * copied binaries runnable. Tests run one at a time because they share BuildRoot and fixed names.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Game folders as the launcher judges them, through its own RequiredFiles and Complete.</summary>
static class Game
{
    /// <summary>
    /// If the private field is renamed or removed, GetField returns null and the first use of Game
    /// fails while the type initializes.
    /// </summary>
    internal static readonly string[] RequiredFiles = (string[])typeof(GameLauncher).GetField("RequiredFiles", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
    /// <summary>
    /// The private Complete method must be static and take a string and return a bool, or
    /// CreateDelegate throws.
    /// </summary>
    internal static readonly Func<string, bool> Complete = (Func<string, bool>)Delegate.CreateDelegate(typeof(Func<string, bool>), typeof(GameLauncher).GetMethod("Complete", BindingFlags.NonPublic | BindingFlags.Static));
    internal static readonly string BuildRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NorsaBex", "Surumler");

    internal static string NewFolder()
    {
        // The "N" format gives 32 hex digits without hyphens, so each call gets a fresh folder.
        string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    internal static void MakeExecutable(string file)
    {
        // Waiting for chmod ensures the file is executable before the caller starts it.
        using (Process chmod = Process.Start("chmod", "+x " + file)) chmod.WaitForExit();
    }

    /// <summary>Writes every required file and, unless version is null, the version marker.</summary>
    internal static string Make(string folder, string version)
    {
        foreach (string file in RequiredFiles)
        {
            // Required files may sit in subfolders, which must exist before writing.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(folder, file)));
            File.WriteAllText(Path.Combine(folder, file), "");
        }
        if (version != null) File.WriteAllText(Path.Combine(folder, "NorsaBex.version"), version);
        return folder;
    }
}
