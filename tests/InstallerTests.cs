/*
 * Covers the release manifest parser, choosing the newest installed game, a full install from the
 * served package, refusal of a package whose digest does not match, and Extract's refusal of
 * entries that escape the target. The install tests fetch the live manifest and write under
 * Game.BuildRoot, so folders from earlier tests can still be present there.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

/// <summary>Install tests run against the stand-in hosts of stubs/world.</summary>
public class InstallerTests
{
    /// <summary>
    /// A well-formed 64-character hex digest that the served package does not match.
    /// </summary>
    const string Digest = "00112233445566778899aabbccddeeff00112233445566778899aabbccddeeff";

    /// <summary>
    /// Collects every progress value; the lock guards the list because reports may arrive from
    /// other threads.
    /// </summary>
    sealed class Reports : IProgress<int>
    {
        internal readonly List<int> Values = new List<int>();
        public void Report(int value) { lock (Values) Values.Add(value); }
    }

    static string Manifest()
    {
        // The manifest's lines are version, size in bytes and digest.
        using (var client = new WebClient()) return client.DownloadString("https://game.example/launcher-surum.txt");
    }

    [Fact]
    public void ReleaseManifestNeedsFourPartVersionSizeAndDigest()
    {
        // Both \r\n and \n line ends are accepted, and the digest is stored in upper case.
        var release = new ClientRelease("1.1.0.0\r\n2048\r\n" + Digest + "\n");
        Assert.Equal(new Version(1, 1, 0, 0), release.Version);
        Assert.Equal(2048, release.Bytes);
        Assert.Equal(Digest.ToUpperInvariant(), release.Sha256);
        // A three-part version, a size of 1023 while 2048 passes, and a digest of 63 hex digits
        // plus "g" each fail.
        Assert.Throws<InvalidDataException>(() => new ClientRelease("1.1.0\n2048\n" + Digest));
        Assert.Throws<InvalidDataException>(() => new ClientRelease("1.1.0.0\n1023\n" + Digest));
        Assert.Throws<InvalidDataException>(() => new ClientRelease("1.1.0.0\n2048\n" + Digest.Substring(1) + "g"));
    }

    [Fact]
    public void NewestGameTakesNewestVerifiedFolderAndPortableWinsTie()
    {
        string portable = Game.Make(Game.NewFolder(), "8.0.0.0");
        Game.Make(Path.Combine(Game.BuildRoot, "8.0.0.0"), "8.0.0.0");
        Assert.Equal(portable, ClientInstaller.NewestGame(portable, Game.Complete, new Version(1, 0)));
        // This folder has a version marker but no required files, so Complete rejects it.
        Directory.CreateDirectory(Path.Combine(Game.BuildRoot, "8.3.0.0"));
        File.WriteAllText(Path.Combine(Game.BuildRoot, "8.3.0.0", "NorsaBex.version"), "8.3.0.0");
        Game.Make(Path.Combine(Game.BuildRoot, "8.2.0.0"), "8.0.0.0");
        Game.Make(Path.Combine(Game.BuildRoot, "8.0.5.0"), "8.0.5.0");
        Game.Make(Path.Combine(Game.BuildRoot, "8.1.0.0"), "8.1.0.0");
        Assert.Equal(Path.Combine(Game.BuildRoot, "8.1.0.0"), ClientInstaller.NewestGame(portable, Game.Complete, new Version(1, 0)));
    }

    [Fact]
    public async Task InstallFetchesVerifiesAndKeepsPlayerProfile()
    {
        var release = new ClientRelease(Manifest());
        // A previous game without a version marker, holding a player profile the install must
        // carry over.
        string previous = Game.Make(Game.NewFolder(), null);
        File.WriteAllText(Path.Combine(previous, "Profiles", "player.txt"), "oyuncu");
        var reports = new Reports();
        string folder = await ClientInstaller.InstallAsync(release, previous, Game.Complete, reports, CancellationToken.None);
        Assert.Equal(Path.Combine(Game.BuildRoot, release.Version.ToString()), folder);
        Assert.True(Game.Complete(folder));
        Assert.Equal("oyuncu", File.ReadAllText(Path.Combine(folder, "Profiles", "player.txt")));
        // The final progress report is -1.
        Assert.Equal(-1, reports.Values.Last());
        // Installing the same release again returns the same folder.
        Assert.Equal(folder, await ClientInstaller.InstallAsync(release, previous, Game.Complete, new Reports(), CancellationToken.None));
    }

    [Fact]
    public async Task InstallRefusesPackageWithWrongDigest()
    {
        // served[1] is the real size line, so only the digest differs from the served package.
        string[] served = Manifest().Split('\n');
        var release = new ClientRelease("9.9.9.9\n" + served[1] + "\n" + Digest);
        await Assert.ThrowsAsync<InvalidDataException>(() => ClientInstaller.InstallAsync(release, null, Game.Complete, new Reports(), CancellationToken.None));
        // A refused package leaves neither the version folder nor any .kurulum-* working folder
        // behind.
        Assert.False(Directory.Exists(Path.Combine(Game.BuildRoot, "9.9.9.9")));
        Assert.Empty(Directory.GetDirectories(Game.BuildRoot, ".kurulum-*"));
    }

    [Fact]
    public void ExtractRefusesEntryOutsideTarget()
    {
        string folder = Game.NewFolder();
        string archive = Path.Combine(folder, "paket.zip");
        using (ZipArchive zip = ZipFile.Open(archive, ZipArchiveMode.Create))
        using (var writer = new StreamWriter(zip.CreateEntry("Oyun/../../disari.txt").Open())) writer.Write("x");
        MethodInfo extract = typeof(ClientInstaller).GetMethod("Extract", BindingFlags.NonPublic | BindingFlags.Static);
        // Invoke wraps the thrown exception in TargetInvocationException, so the real error is
        // checked as its inner exception.
        var error = Assert.Throws<TargetInvocationException>(() => extract.Invoke(null, new object[] { archive, Path.Combine(folder, "hedef"), CancellationToken.None }));
        Assert.IsType<InvalidDataException>(error.InnerException);
        Assert.False(File.Exists(Path.Combine(folder, "disari.txt")));
    }
}
