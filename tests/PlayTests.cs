/*
 * Calls the launcher's private StartGame on an instance made through its non-public constructor,
 * with gameFolder set by reflection, and returns the status label's text. The engine is a shell
 * script, so its output shows the arguments it got and the folder it ran in. A folder missing a
 * required file must set a status message and never start the engine.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

public class PlayTests
{
    /// <summary>A game folder whose Engine.exe writes its arguments to started.txt in its working folder.</summary>
    static string GameWithRecordingEngine()
    {
        string folder = Game.Make(Game.NewFolder(), null), engine = Path.Combine(folder, "Engine.exe");
        // started.txt is written relative to the working folder, so finding it in the game folder
        // shows the engine ran there.
        File.WriteAllText(engine, "#!/bin/sh\necho \"$*\" > started.txt\n");
        Game.MakeExecutable(engine);
        return folder;
    }

    static string StartGame(string folder)
    {
        var launcher = (GameLauncher)Activator.CreateInstance(typeof(GameLauncher), true);
        typeof(GameLauncher).GetField("gameFolder", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(launcher, folder);
        typeof(GameLauncher).GetMethod("StartGame", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(launcher, null);
        return ((Label)typeof(GameLauncher).GetField("status", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(launcher)).Text;
    }

    [Fact]
    public void PlayStartsEngineInGameFolderOnlyWhenComplete()
    {
        string folder = GameWithRecordingEngine(), started = Path.Combine(folder, "started.txt");
        StartGame(folder);
        // Waits up to 100 × 100 ms, about ten seconds, for the engine to start.
        for (int wait = 0; wait < 100 && !File.Exists(started); wait++) Thread.Sleep(100);
        // The file can exist before echo has finished writing to it.
        Thread.Sleep(200);
        Assert.Equal("-rez Engine.REZ -rez Game -authip 203.0.113.10 -authport 10002\n", File.ReadAllText(started));

        folder = GameWithRecordingEngine();
        // Engine.REZ is one of the required files, so the folder is no longer complete.
        File.Delete(Path.Combine(folder, "Engine.REZ"));
        Assert.Equal("Oyun dosyaları eksik.", StartGame(folder));
        // Gives a started engine time to write its file, so its absence shows the engine never
        // ran.
        Thread.Sleep(500);
        Assert.False(File.Exists(Path.Combine(folder, "started.txt")));
    }
}
