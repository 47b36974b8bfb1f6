/*
 * Runs a copy of the launcher assembly with --check-package inside a game folder; the exit code is
 * 0 while every required file is present and 1 once one is deleted.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

public class PackageTests
{
    static int CheckPackage(string folder)
    {
        using (Process check = Process.Start(new ProcessStartInfo(Path.Combine(folder, "CombatEchoLauncher.exe"), "--check-package") { UseShellExecute = false }))
        {
            check.WaitForExit();
            return check.ExitCode;
        }
    }

    [Fact]
    public void CheckPackageNeedsEveryRequiredFile()
    {
        string folder = Game.Make(Game.NewFolder(), null);
        File.Copy(typeof(GameLauncher).Assembly.Location, Path.Combine(folder, "CombatEchoLauncher.exe"));
        Assert.Equal(0, CheckPackage(folder));
        // Deleting the last listed required file is enough to turn the result from 0 to 1.
        File.Delete(Path.Combine(folder, Game.RequiredFiles[Game.RequiredFiles.Length - 1]));
        Assert.Equal(1, CheckPackage(folder));
    }
}
