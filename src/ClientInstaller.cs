/*
 * Finds the newest complete game build and installs new releases into version-named folders under
 * local application data. A three-line release manifest (version, byte size, SHA-256 hex) becomes
 * a ClientRelease. InstallAsync then holds an exclusive lock file while it downloads through one
 * checked redirect, verifies size and hash, and extracts into a randomly named staging folder. It
 * checks the result with the caller's completeness test and the version file, carries over the
 * previous player profile, and moves the folder into place. NewestGame and InstallAsync accept a
 * build folder only when its name, its version file and the completeness test agree, and neither
 * accepts a reparse point.
 */
using System;
using System.IO;
using System.Globalization;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

sealed class ClientRelease
{
    internal readonly Version Version;
    internal readonly long Bytes;
    internal readonly string Sha256;

    internal ClientRelease(string manifest)
    {
        string[] lines = manifest.Trim().Split('\n');
        Version release;
        long bytes;
        if (lines.Length != 3 || !Version.TryParse(lines[0].Trim(),out release) || release.Build < 0 || release.Revision < 0 || !long.TryParse(lines[1].Trim(),NumberStyles.None,CultureInfo.InvariantCulture,out bytes) || bytes < 1024 || bytes > (long)20 << 30 || !Regex.IsMatch(lines[2].Trim(),@"\A[0-9a-fA-F]{64}\z")) throw new InvalidDataException("Yayın bilgisi geçersiz.");
        Version = release;
        Bytes = bytes;
        // The hash is stored upper-case so that it matches the BitConverter hex that Download
        // compares it with.
        Sha256 = lines[2].Trim().ToUpperInvariant();
    }
}

static class ClientInstaller
{
    static readonly string Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"NorsaBex");
    static readonly string BuildRoot = Path.Combine(Root,"Surumler");
    const string DownloadUrl = "https://game-portal.example/api.php?action=download";

    internal static Version PackageVersion(string folder)
    {
        string file = Path.Combine(folder,"NorsaBex.version");
        Version version;
        // Returns null when the version file is missing or does not parse.
        return File.Exists(file) && Version.TryParse(File.ReadAllText(file).Trim(),out version) ? version : null;
    }

    /// <summary>
    /// The portable folder is the starting candidate. If it is complete, its version comes from its
    /// version file, or from launcherVersion when that file is absent. If it is incomplete, the
    /// baseline is 0.0, so any valid build wins. Returns null when nothing qualifies.
    /// </summary>
    internal static string NewestGame(string portable, Func<string,bool> complete, Version launcherVersion)
    {
        string newest = complete(portable) ? portable : null;
        Version newestVersion = newest == null ? new Version() : (PackageVersion(portable) ?? launcherVersion);
        if (!Directory.Exists(BuildRoot)) return newest;
        foreach (string item in Directory.EnumerateDirectories(BuildRoot))
        {
            Version version;
            // A folder replaces the current best only when its name parses as a strictly higher
            // version, it is not a reparse point, it passes the completeness test, and its version
            // file equals its name. Staging folders starting with "." never parse as a version.
            if (!Version.TryParse(Path.GetFileName(item),out version) || version <= newestVersion || IsLink(item) || !complete(item) || PackageVersion(item) != version) continue;
            newest = item;
            newestVersion = version;
        }
        return newest;
    }

    internal static Task<string> InstallAsync(ClientRelease release, string previous, Func<string,bool> complete, IProgress<int> progress, System.Threading.CancellationToken cancellation)
    {
        return Task.Run(() =>
        {
            // The folder is created before IsLink because File.GetAttributes throws on a missing
            // path.
            Directory.CreateDirectory(BuildRoot);
            if (IsLink(Root) || IsLink(BuildRoot)) throw new IOException("Kurulum klasörü bir Windows bağlantısı içeriyor.");
            // FileShare.None makes a concurrent install from another process fail when it opens
            // this file, instead of waiting.
            using(FileStream installLock=File.Open(Path.Combine(Root,"kurulum.lock"),FileMode.OpenOrCreate,FileAccess.Write,FileShare.None))
            {
                string target = UnderRoot(release.Version.ToString());
                if (Directory.Exists(target))
                {
                    // A verified folder for this version is returned without downloading. Any
                    // other content at that path is an error rather than being overwritten.
                    if (!IsLink(target) && complete(target) && PackageVersion(target) == release.Version) return target;
                    throw new IOException("Bu sürüm için mevcut kurulum klasörü doğrulanamadı.");
                }
                string staging = UnderRoot(".kurulum-"+Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(staging);
                try
                {
                    string archive = Path.Combine(staging,"istemci.zip");
                    Download(release,archive,progress,cancellation);
                    string output = Path.Combine(staging,"Oyun");
                    Directory.CreateDirectory(output);
                    Extract(archive,output,cancellation);
                    if (!complete(output) || PackageVersion(output) != release.Version) throw new InvalidDataException("Kurulan oyun sürümü doğrulanamadı.");
                    if (previous!=null)
                    {
                        string oldPlayer=Path.Combine(previous,"Profiles","player.txt");
                        // Passing false for overwrite makes Copy throw if the extracted package
                        // already contains this file.
                        if (File.Exists(oldPlayer)) File.Copy(oldPlayer,Path.Combine(output,"Profiles","player.txt"),false);
                    }
                    // This is the last cancellation point; after the move the install is
                    // committed, and the staging cleanup no longer touches it.
                    cancellation.ThrowIfCancellationRequested();
                    // Staging and target share the BuildRoot parent, so the move is a rename on
                    // the same volume.
                    Directory.Move(output,target);
                    return target;
                }
                finally { try { Directory.Delete(staging,true); } catch (IOException) {} catch (UnauthorizedAccessException) {} }
            }
        },cancellation);
    }

    static string UnderRoot(string directory)
    {
        string root = Path.GetFullPath(BuildRoot).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;
        string target = Path.GetFullPath(Path.Combine(root,directory));
        // The resolved path's parent must be BuildRoot itself. For example, "..\x" resolves
        // outside the root and "a\b" has parent "a", so both throw.
        if (!target.StartsWith(root,StringComparison.OrdinalIgnoreCase) || Path.GetDirectoryName(target)!=root.TrimEnd(Path.DirectorySeparatorChar)) throw new IOException("Geçersiz kurulum klasörü.");
        return target;
    }

    static bool IsLink(string folder)
    {
        return (File.GetAttributes(folder) & FileAttributes.ReparsePoint) != 0;
    }

    static HttpWebRequest Request(Uri uri)
    {
        HttpWebRequest request=(HttpWebRequest)WebRequest.Create(uri);
        // Redirects are disabled so that Download can inspect the Location header itself. Timeout
        // (20 s) covers getting the response; ReadWriteTimeout (30 s) covers each stream read.
        request.AllowAutoRedirect=false;
        request.Timeout=20000;
        request.ReadWriteTimeout=30000;
        request.UserAgent="TalteTia";
        return request;
    }

    static void Download(ClientRelease release,string file,IProgress<int> progress,System.Threading.CancellationToken cancellation)
    {
        Uri redirect;
        HttpWebRequest first=Request(new Uri(DownloadUrl));
        // Abort makes a blocked GetResponse or Read throw once cancellation is requested.
        using(cancellation.Register(first.Abort))
        using(HttpWebResponse response=(HttpWebResponse)first.GetResponse())
        {
            // The first reply must be a 302 whose Location is an absolute HTTPS URL on the default
            // port, with no user info, a fixed host suffix and one exact path.
            if (response.StatusCode!=HttpStatusCode.Found || !Uri.TryCreate(response.Headers[HttpResponseHeader.Location],UriKind.Absolute,out redirect) || redirect.Scheme!=Uri.UriSchemeHttps || !redirect.IsDefaultPort || !string.IsNullOrEmpty(redirect.UserInfo) || !redirect.DnsSafeHost.EndsWith(".trycloudflare.com",StringComparison.OrdinalIgnoreCase) || redirect.AbsolutePath!="/NorsaBex-YeniCA-Test.zip") throw new InvalidDataException("İndirme adresi doğrulanamadı.");
        }
        HttpWebRequest package=Request(redirect);
        using(cancellation.Register(package.Abort))
        using(HttpWebResponse response=(HttpWebResponse)package.GetResponse())
        using(Stream input=response.GetResponseStream())
        using(FileStream output=File.Create(file))
        using(SHA256 hash=SHA256.Create())
        {
            // The declared Content-Length must equal the manifest size before any byte is written.
            if (response.StatusCode != HttpStatusCode.OK || response.ContentLength != release.Bytes) throw new InvalidDataException("İndirme boyutu yayın bilgisiyle eşleşmiyor.");
            long total=0;
            int reported = 0;
            byte[] buffer=new byte[128*1024];
            int count;
            while((count=input.Read(buffer,0,buffer.Length))!=0)
            {
                cancellation.ThrowIfCancellationRequested();
                total+=count;
                // This catches a body that grows past the declared size while streaming.
                if (total>release.Bytes) throw new InvalidDataException("Paket beklenenden büyük.");
                output.Write(buffer,0,count);
                hash.TransformBlock(buffer,0,count,buffer,0);
                // Example: 65,536,000 of 524,288,000 bytes gives 12. A percentage is reported only
                // when it rises, so there are at most 100 reports. total*100 cannot overflow a
                // long because the size is capped at 20 GiB.
                int percent=(int)(total*100/release.Bytes);
                if (percent>reported) progress.Report(reported=percent);
            }
            hash.TransformFinalBlock(new byte[0],0,0);
            // Comparing total catches a stream that ends early. The hash is compared as upper-case
            // hex with the dashes removed.
            if (total!=release.Bytes || BitConverter.ToString(hash.Hash).Replace("-","")!=release.Sha256) throw new InvalidDataException("Paket bütünlüğü doğrulanamadı.");
        }
        // After verification, -1 is reported, a value distinct from any percentage from 0 to 100.
        progress.Report(-1);
    }

    static void Extract(string file,string target,System.Threading.CancellationToken cancellation)
    {
        // The trailing separator stops a sibling such as "Oyun2" from passing the prefix check for
        // "Oyun".
        string root=Path.GetFullPath(target).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;
        using(ZipArchive archive=ZipFile.OpenRead(file))
        {
            foreach(ZipArchiveEntry entry in archive.Entries)
            {
                cancellation.ThrowIfCancellationRequested();
                string destination=Path.GetFullPath(Path.Combine(root,entry.FullName.Replace('/',Path.DirectorySeparatorChar)));
                // Rejects entries that resolve outside the root, names that contain a colon, and
                // entries whose Unix mode (upper 16 bits of ExternalAttributes, masked with
                // 0xF000) is a symbolic link (0xA000).
                if (!destination.StartsWith(root,StringComparison.OrdinalIgnoreCase) || entry.FullName.Contains(":") || ((entry.ExternalAttributes >> 16) & 0xF000) == 0xA000) throw new InvalidDataException("Paket güvenli olmayan bir dosya yolu içeriyor.");
                // An entry whose name ends in a separator has an empty Name and is treated as a
                // directory. ExtractToFile does not overwrite, so a duplicate entry name throws.
                if (entry.Name.Length==0) Directory.CreateDirectory(destination);
                else { Directory.CreateDirectory(Path.GetDirectoryName(destination)); entry.ExtractToFile(destination); }
            }
        }
    }
}
