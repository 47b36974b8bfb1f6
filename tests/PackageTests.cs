using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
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
        string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        File.Copy(typeof(GameLauncher).Assembly.Location, Path.Combine(folder, "CombatEchoLauncher.exe"));
        var required = (string[])typeof(GameLauncher).GetField("RequiredFiles", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        foreach (string file in required)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(folder, file)));
            File.WriteAllText(Path.Combine(folder, file), "");
        }
        Assert.Equal(0, CheckPackage(folder));
        File.Delete(Path.Combine(folder, required[required.Length - 1]));
        Assert.Equal(1, CheckPackage(folder));
        Directory.Delete(folder, true);
    }
}
