using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

/// <summary>Follow talks to the Discord client stand-in of stubs/Discord.cs, run in this process.</summary>
public class PresenceTests
{
    static Process Run(string program, string arguments)
    {
        return Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false });
    }

    static string Named(int id)
    {
        using (Process process = Process.GetProcessById(id)) return process.ProcessName;
    }

    [Fact]
    public void FollowPublishesGameUntilItEnds()
    {
        var log = new StringWriter();
        new Thread(() => Discord.Serve(TextWriter.Synchronized(log))) { IsBackground = true }.Start();
        // Follow tries each pipe once before it waits on the game, so the stand-in must listen first.
        for (int wait = 0; wait < 100 && !File.Exists(Path.Combine(Path.GetTempPath(), "CoreFxPipe_discord-ipc-0")); wait++) Thread.Sleep(10);

        using (Process other = Run("/bin/sleep", "3"))
        {
            DiscordPresence.Follow(other.Id, other.StartTime.ToUniversalTime().Ticks);
            Assert.False(other.HasExited);
            Assert.Equal("", log.ToString());
        }

        string engine = Path.Combine(Game.NewFolder(), "Engine.exe");
        File.Copy("/bin/sleep", engine);
        Game.MakeExecutable(engine);
        using (Process game = Run(engine, "2"))
        {
            // Until exec has run, the child still carries Mono's name, and Follow would leave.
            for (int wait = 0; wait < 100 && Named(game.Id) != "Engine"; wait++) Thread.Sleep(10);
            long ticks = game.StartTime.ToUniversalTime().Ticks;
            DiscordPresence.Follow(game.Id, ticks);
            string[] frames = log.ToString().Trim().Split('\n');
            Assert.Equal(3, frames.Length);
            Assert.Contains("\"client_id\":\"YOUR_DISCORD_APPLICATION_ID\"", frames[0]);
            Assert.Contains("\"cmd\":\"SET_ACTIVITY\"", frames[1]);
            Assert.Contains("\"name\":\"NorsaBex\",\"state\":\"Oyun açık\",\"timestamps\":{\"start\":" + (ticks - new DateTime(1970, 1, 1).Ticks) / 10000000 + "}", frames[1]);
            Assert.Contains("\"activity\":null", frames[2]);
        }
    }
}
