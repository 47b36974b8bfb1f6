/*
 * Runs a borderless WinForms launcher that shows artwork and two announcement cards, checks the
 * local game files, and then either starts the game or installs a newer release. Main also has two
 * modes without a window, chosen by arguments: a Discord presence follower for a running game
 * process, and a package self-check that sets the exit code. After the window is shown,
 * announcements and release info are fetched at the same time over one shared HttpClient. The
 * fetched release in latest, together with gameFolder, drives the play button through NeedsInstall
 * and SetPlayState. An install runs under the installing token, which OnFormClosing and Report
 * both read, and on success it may hand off to a newer launcher found in the game folder.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

internal sealed class GameLauncher : Form
{
    private const string AnnouncementUrl = "https://game.example/launcher-duyurular.txt";
    private const string ReleaseUrl = "https://game.example/launcher-surum.txt";
    private static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;
    private static readonly Color Canvas = Color.FromArgb(16, 18, 17);
    private static readonly Color Surface = Color.FromArgb(33, 37, 32);
    private static readonly Color Accent = Color.FromArgb(235, 204, 110);
    private static readonly Color PrimaryText = Color.FromArgb(247, 245, 235);
    private static readonly Color SecondaryText = Color.FromArgb(190, 197, 182);
    /// <summary>
    /// Shared by both fetches: no redirects or cookies, a 6 second timeout, and a 2048-byte buffer
    /// cap. A larger response fails as an HttpRequestException, which both callers catch.
    /// </summary>
    private static readonly HttpClient News = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false })
    {
        Timeout = TimeSpan.FromSeconds(6),
        MaxResponseContentBufferSize = 2048
    };
    /// <summary>
    /// Relative paths that must all exist for a folder to count as an install. Complete checks
    /// them, and that check is passed to ClientInstaller and reused by StartGame.
    /// </summary>
    private static readonly string[] RequiredFiles = {
        "Engine.exe", "Engine.REZ", "Game/CShell.dll", "Game/ATTRIBUTES.rez", "WinlicenseSDK.ini",
        "Profiles/High_Default.prf", "Profiles/Mid_Default.prf", "Profiles/Low_Default.prf" };

    private readonly Button play;
    private readonly Button previousVersion;
    private readonly Label status;
    private readonly ProgressBar transfer;
    private readonly Bitmap artwork;
    private readonly Bitmap soldier;
    private readonly Bitmap brand;
    private readonly Label[] headlines = new Label[2];
    private readonly Label[] descriptions = new Label[2];
    /// <summary>
    /// gameFolder is null while no complete install is known, latest stays null until a release has
    /// been parsed, and installing is non-null only while an install is running.
    /// </summary>
    private string gameFolder;
    private ClientRelease latest;
    private CancellationTokenSource installing;

    /// <summary>
    /// Used only by DragWindow to move the window, which has no border.
    /// </summary>
    [DllImport("user32.dll")] private static extern bool ReleaseCapture();
    [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr window, int message, IntPtr wParam, IntPtr lParam);

    [STAThread]
    private static void Main(string[] args)
    {
        int gamePid;
        long startTicks;
        // These are the three arguments TryStartDiscord builds: the game's process id and its UTC
        // start time in ticks. This mode only follows the game and never opens a window.
        if (args.Length == 3 && args[0] == "--discord-presence" &&
            int.TryParse(args[1], out gamePid) && long.TryParse(args[2], out startTicks))
        {
            DiscordPresence.Follow(gamePid, startTicks);
            return;
        }

        // Self-check: the exit code is 0 only when the embedded images and icon load with a
        // non-zero width and the launcher's own folder passes Complete. Otherwise it is 1.
        if (args.Length == 1 && args[0] == "--check-package")
        {
            using (var art = LoadArtwork("CombatEcho.Hero.jpg"))
            using (var operative = LoadArtwork("CombatEcho.Operator.png"))
            using (var icon = LoadIcon()) Environment.ExitCode = Complete(Folder) && art.Width > 0 && operative.Width > 0 && icon.Width > 0 ? 0 : 1;
            return;
        }

        // Set before any window or request exists, so every later HTTPS call uses TLS 1.2.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new GameLauncher());
    }

    private GameLauncher()
    {
        Text = "Combat Echo Launcher";
        // All bounds below are in 96-DPI coordinates, and DPI auto-scaling enlarges them on denser
        // screens.
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(768, 504);
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.None;
        BackColor = Canvas;
        ForeColor = PrimaryText;
        Font = new Font("Segoe UI", 10F);
        Icon = LoadIcon();
        // Kept in a field so Dispose can free it after the logo stops using it.
        brand = Icon.ToBitmap();

        var bar = new Panel { Bounds = new Rectangle(0, 0, 768, 56), BackColor = Surface };
        var logo = new PictureBox { Image = brand, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.Transparent, Bounds = new Rectangle(19, 10, 36, 36) };
        var title = MakeLabel("COMBAT ECHO", new Rectangle(62, 14, 235, 27), 13F, Accent, FontStyle.Bold);
        var web = MakeButton("Web sitesi ↗", new Rectangle(535, 10, 113, 36), false);
        web.Click += delegate { OpenWebsite(); };
        var minimize = MakeButton("–", new Rectangle(670, 10, 38, 36), false);
        minimize.AccessibleName = "Küçült";
        minimize.Click += delegate { WindowState = FormWindowState.Minimized; };
        var close = MakeButton("×", new Rectangle(714, 10, 38, 36), false);
        close.AccessibleName = "Kapat";
        close.Click += delegate { Close(); };
        bar.Controls.AddRange(new Control[] { logo, title, web, minimize, close });
        // With no title bar, these three surfaces act as the drag handle.
        bar.MouseDown += DragWindow;
        logo.MouseDown += DragWindow;
        title.MouseDown += DragWindow;
        Controls.Add(bar);

        artwork = LoadArtwork("CombatEcho.Hero.jpg");
        soldier = LoadArtwork("CombatEcho.Operator.png");
        var hero = new Panel { Bounds = new Rectangle(22, 74, 724, 218), BackgroundImage = artwork, BackgroundImageLayout = ImageLayout.Stretch };
        hero.Controls.Add(new PictureBox { Image = soldier, BackColor = Color.Transparent, SizeMode = PictureBoxSizeMode.StretchImage, Bounds = new Rectangle(424, 10, 279, 296) });
        hero.Controls.Add(MakeLabel("ECHO - ISTANBUL", new Rectangle(25, 24, 310, 22), 10F, Accent, FontStyle.Bold));
        hero.Controls.Add(MakeLabel("Takımını kur.\nSahaya çık.", new Rectangle(22, 51, 396, 112), 30F, PrimaryText, FontStyle.Bold));
        hero.Controls.Add(MakeLabel("Combat Echo hesabınla oyuna giriş yap.", new Rectangle(27, 169, 372, 28), 11F, PrimaryText));
        Controls.Add(hero);

        Controls.Add(MakeLabel("Duyurular", new Rectangle(22, 309, 250, 27), 14F, PrimaryText, FontStyle.Bold));
        Controls.Add(MakeAnnouncement(new Rectangle(22, 342, 353, 76), 0));
        Controls.Add(MakeAnnouncement(new Rectangle(393, 342, 353, 76), 1));
        // The embedded text fills the cards right away; a valid downloaded copy replaces it later.
        using (var stream = typeof(GameLauncher).Assembly.GetManifestResourceStream("CombatEcho.Announcements.txt"))
        using (var reader = new StreamReader(stream, Encoding.UTF8))
        {
            SetAnnouncements(reader.ReadToEnd());
        }

        status = MakeLabel("", new Rectangle(22, 439, 379, 44), 10F, SecondaryText);
        status.TextAlign = ContentAlignment.MiddleLeft; status.AutoEllipsis = true;
        transfer = new ProgressBar { Bounds = new Rectangle(22, 476, 510, 8), Visible = false };
        play = MakeButton("OYUNU BAŞLAT", new Rectangle(552, 437, 194, 48), true);
        play.Click += async delegate { await PlayOrInstallAsync(); };
        previousVersion = MakeButton("Önceki sürümü aç", new Rectangle(395, 440, 145, 42), false);
        previousVersion.Click += delegate { StartGame(); };
        // Null when no folder passes Complete, which the play state treats as "not installed".
        gameFolder = ClientInstaller.NewestGame(Folder, Complete, typeof(GameLauncher).Assembly.GetName().Version);
        SetPlayState(gameFolder == null ? "Yayın bilgisi kontrol ediliyor." : "Oyun dosyaları hazır.");
        Controls.Add(status); Controls.Add(transfer); transfer.BringToFront();
        Controls.Add(previousVersion); Controls.Add(play);
        AcceptButton = play;
        // Fetching waits until the window is visible. Both awaits resume on the UI thread, so the
        // refresh methods can touch controls directly.
        Shown += async delegate
        {
            play.Select();
            await Task.WhenAll(RefreshAnnouncementsAsync(), RefreshReleaseAsync());
        };
    }

    protected override void OnFormClosing(FormClosingEventArgs args)
    {
        // Closing during an install is refused and becomes a cancellation. PlayOrInstallAsync's
        // finally block then calls Close again once installing is null, and that second close goes
        // through.
        if (installing != null)
        {
            args.Cancel = true;
            installing.Cancel();
            status.Text = "Kurulum iptal ediliyor.";
        }
        base.OnFormClosing(args);
    }

    protected override void Dispose(bool disposing)
    {
        // The base disposes the child controls first, so the bitmaps and icon are no longer
        // displayed when they are freed here.
        base.Dispose(disposing);
        if (!disposing) return;
        if (artwork != null) artwork.Dispose();
        if (soldier != null) soldier.Dispose();
        if (brand != null) brand.Dispose();
        if (Icon != null) Icon.Dispose();
    }

    private static Bitmap LoadArtwork(string name)
    {
        using (var stream = typeof(GameLauncher).Assembly.GetManifestResourceStream(name))
        using (Image source = Image.FromStream(stream)) return new Bitmap(source);
    }

    private static Icon LoadIcon()
    {
        using (Stream stream = typeof(GameLauncher).Assembly.GetManifestResourceStream("CombatEcho.Icon.ico")) return new Icon(stream, 32, 32);
    }

    private static bool Complete(string folder)
    {
        // Returns false at the first missing file, so every listed file must exist for a true
        // result.
        foreach (string file in RequiredFiles)
            if (!File.Exists(Path.Combine(folder, file))) return false;
        return true;
    }

    private static Label MakeLabel(string text, Rectangle bounds, float size, Color color, FontStyle style = FontStyle.Regular)
    {
        // UseMnemonic is off so an ampersand in downloaded text is shown literally instead of
        // becoming an accelerator key.
        return new Label { Text = text, Bounds = bounds, BackColor = Color.Transparent, ForeColor = color, UseMnemonic = false, Font = new Font("Segoe UI", size, style) };
    }

    /// <summary>
    /// Stores the card's labels in slot index of headlines and descriptions, so index must be 0 or
    /// 1.
    /// </summary>
    private Panel MakeAnnouncement(Rectangle bounds, int index)
    {
        var panel = new Panel { Bounds = bounds, BackColor = Surface };
        headlines[index] = MakeLabel("", new Rectangle(15, 10, 320, 26), 11F, Accent, FontStyle.Bold);
        descriptions[index] = MakeLabel("", new Rectangle(15, 35, 320, 36), 10F, SecondaryText); descriptions[index].AutoEllipsis = true;
        panel.Controls.AddRange(new Control[] { headlines[index], descriptions[index] }); return panel;
    }

    private void SetAnnouncements(string contents)
    {
        // Expects exactly four lines: headline, description, headline, description. A leading BOM
        // and trailing line breaks are removed first, and Trim later drops any \r left by CRLF
        // endings.
        string payload = contents.TrimStart('\uFEFF').TrimEnd('\r', '\n');
        string[] rows = payload.Split('\n');
        // All rows are validated before any label changes, so malformed input leaves the current
        // cards as they were.
        if (rows.Length != 4) return;
        for (int index = 0; index < rows.Length; index++)
        {
            rows[index] = rows[index].Trim();
            // Even rows are headlines, limited to 34 characters, and odd rows are descriptions,
            // limited to 90. Example: "A\r\nB\r\nC\r\nD\r\n" gives rows A, B, C, D, so card 0
            // shows A over B and card 1 shows C over D.
            if (rows[index].Length == 0 || rows[index].Length > (index % 2 == 0 ? 34 : 90)) return;
        }
        for (int index = 0; index < headlines.Length; index++)
        {
            headlines[index].Text = rows[index * 2];
            descriptions[index].Text = rows[index * 2 + 1];
        }
    }

    /// <summary>
    /// Any network, timeout or decoding failure is swallowed, so the embedded announcements simply
    /// stay.
    /// </summary>
    private async Task RefreshAnnouncementsAsync()
    {
        try
        {
            using (var request = new HttpRequestMessage(HttpMethod.Get, AnnouncementUrl))
            {
                // no-cache asks caches along the way to revalidate, so edited announcements appear
                // without waiting for a cache to expire.
                request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
                using (HttpResponseMessage response = await News.SendAsync(request))
                {
                    // IsDisposed is checked after each await because the window may have closed
                    // while the request was pending.
                    if (!response.IsSuccessStatusCode || IsDisposed) return;
                    byte[] bytes = await response.Content.ReadAsByteArrayAsync();
                    // The strict decoder throws DecoderFallbackException on invalid UTF-8 instead
                    // of showing replacement characters.
                    if (!IsDisposed) SetAnnouncements(new UTF8Encoding(false, true).GetString(bytes));
                }
            }
        }
        catch (HttpRequestException) { }
        catch (TaskCanceledException) { }
        catch (DecoderFallbackException) { }
    }

    /// <summary>
    /// Fetches and parses the release description into latest, then updates the play state.
    /// </summary>
    private async Task RefreshReleaseAsync()
    {
        try
        {
            using (var request = new HttpRequestMessage(HttpMethod.Get, ReleaseUrl))
            {
                request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
                using (HttpResponseMessage response = await News.SendAsync(request))
                {
                    response.EnsureSuccessStatusCode();
                    latest = new ClientRelease(await response.Content.ReadAsStringAsync());
                }
            }
            if (!IsDisposed) SetPlayState(NeedsInstall() ? "Sürüm " + latest.Version.ToString(3) + " indirilebilir." : "Oyun dosyaları hazır.");
        }
        catch (Exception error)
        {
            // Only network, timeout and invalid-data failures are handled; any other exception is
            // rethrown.
            if (!(error is HttpRequestException || error is TaskCanceledException || error is InvalidDataException)) throw;
            // An existing install keeps its "ready" state, so the message only appears when there
            // is nothing to launch.
            if (!IsDisposed && gameFolder == null) SetPlayState("İndirme bilgisi alınamadı. Launcher’ı yeniden aç.");
        }
    }

    /// <summary>
    /// False without release info. Otherwise true when nothing is installed, or when the release is
    /// newer than the installed package version. If PackageVersion gives null, this launcher's own
    /// assembly version is used instead. Example: release 1.2.0 against an installed 1.1.0 gives
    /// true.
    /// </summary>
    private bool NeedsInstall()
    {
        if (latest == null) return false;
        return gameFolder == null || latest.Version > (ClientInstaller.PackageVersion(gameFolder) ?? typeof(GameLauncher).Assembly.GetName().Version);
    }

    private void SetPlayState(string message)
    {
        // Three labels: install when no folder is known, update when a newer release exists, and
        // start otherwise.
        play.Text = gameFolder == null ? "OYUNU KUR" : NeedsInstall() ? "GÜNCELLE" : "OYUNU BAŞLAT";
        // Disabled only when there is neither an install to start nor a release to download.
        play.Enabled = gameFolder != null || latest != null;
        // Offered only when an install exists but is outdated, so the player can still run it.
        previousVersion.Visible = gameFolder != null && NeedsInstall();
        status.Text = message;
    }

    private async Task PlayOrInstallAsync()
    {
        if (!NeedsInstall())
        {
            StartGame();
            return;
        }

        // Set before the first await so that OnFormClosing and Report already see an install in
        // progress.
        installing = new CancellationTokenSource();
        play.Enabled = false;
        previousVersion.Visible = false;
        status.Text = "İndirme başlatılıyor."; transfer.Value = 0; transfer.Style = ProgressBarStyle.Continuous; transfer.Visible = true;
        bool installed = false;
        // Created on the UI thread, so Report is posted back to that thread.
        var progress = new Progress<int>(Report);
        try
        {
            gameFolder = await ClientInstaller.InstallAsync(latest, gameFolder, Complete, progress, installing.Token);
            installed = true;
            SetPlayState("Kurulum tamamlandı. Oyuna başlayabilirsin.");
        }
        catch (Exception error)
        {
            // Handled failures become a status message; the cancellation flag decides which
            // message is shown. Any other exception type is rethrown.
            if (!(error is IOException || error is InvalidDataException || error is UnauthorizedAccessException || error is WebException || error is OperationCanceledException)) throw;
            SetPlayState(installing.IsCancellationRequested ? "Kurulum iptal edildi." : "Kurulum tamamlanamadı. Bağlantıyı ve disk alanını kontrol et.");
        }
        finally
        {
            // Read before Dispose, because the token source cannot be queried afterwards. A
            // pending cancel means the user tried to close, so the close is finished here.
            bool stopping = installing.IsCancellationRequested;
            installing.Dispose(); installing = null; transfer.Visible = false;
            if (stopping) Close();
        }
        // Runs after the finally block, and only when the form survived the install.
        if (installed && !IsDisposed) OpenInstalledLauncher();
    }

    /// <summary>
    /// Hands off only to a launcher in the game folder whose four-part file version is strictly
    /// newer than this assembly's version. Otherwise this launcher stays open.
    /// </summary>
    private void OpenInstalledLauncher()
    {
        string launcher = Path.Combine(gameFolder, "CombatEchoLauncher.exe");
        if (!File.Exists(launcher)) return;
        FileVersionInfo info = FileVersionInfo.GetVersionInfo(launcher);
        Version version = new Version(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart, info.FilePrivatePart);
        if (version <= typeof(GameLauncher).Assembly.GetName().Version) return;
        try
        {
            using (Process.Start(new ProcessStartInfo { FileName = launcher, WorkingDirectory = gameFolder, UseShellExecute = false })) { }
            Close();
        }
        catch (Win32Exception)
        {
            // The update itself is in place; only starting the new launcher failed.
            status.Text = "Güncelleme hazır. Yeni launcher’ı kurulum klasöründen aç.";
        }
    }

    private static Button MakeButton(string label, Rectangle bounds, bool primary)
    {
        var button = new Button { Text = label, Bounds = bounds, FlatStyle = FlatStyle.Flat,
            BackColor = primary ? Accent : Surface, ForeColor = primary ? Canvas : PrimaryText,
            Font = new Font("Segoe UI", primary ? 12F : 10F, FontStyle.Bold), Cursor = Cursors.Hand };
        button.FlatAppearance.BorderSize = 0;
        // Hover colours are slightly lighter versions of the button's normal background.
        button.FlatAppearance.MouseOverBackColor = primary ? Color.FromArgb(248, 221, 138) : Color.FromArgb(51, 58, 49);
        return button;
    }

    private void StartGame()
    {
        // Checked again at launch time because files may have changed since the folder was chosen.
        if (gameFolder == null || !Complete(gameFolder))
        {
            status.Text = "Oyun dosyaları eksik.";
            return;
        }

        try
        {
            var info = new ProcessStartInfo
            {
                FileName = Path.Combine(gameFolder, "Engine.exe"),
                WorkingDirectory = gameFolder,
                Arguments = "-rez Engine.REZ -rez Game -authip 203.0.113.10 -authport 10002",
                UseShellExecute = false
            };
            using (var game = Process.Start(info))
                TryStartDiscord(game);
            Close();
        }
        catch (Win32Exception error)
        {
            // 740 is the Windows error for an operation that requires elevation. A direct start
            // without the shell cannot elevate, so the player is told to run it as administrator.
            if (error.NativeErrorCode == 740)
            {
                status.Text = "Oyun motoru yönetici izni istiyor. (Windows 740)";
                MessageBox.Show(this,
                    "Bu oyun motoru yönetici izni istiyor. Launcher’ı kapat, dosyaya sağ tıkla ve “Yönetici olarak çalıştır”ı seç.",
                    "Oyun başlatılamadı · Windows 740", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            status.Text = "Oyun başlatılamadı. Windows hata kodu " + error.NativeErrorCode + ".";
        }
    }

    /// <summary>
    /// Starts this same executable in its --discord-presence mode with the game's id and UTC start
    /// ticks. They are formatted with the invariant culture so Main's parsing reads them back.
    /// </summary>
    private static void TryStartDiscord(Process game)
    {
        if (game == null) return;
        try
        {
            var info = new ProcessStartInfo
            {
                FileName = typeof(GameLauncher).Assembly.Location,
                Arguments = "--discord-presence " + game.Id.ToString(System.Globalization.CultureInfo.InvariantCulture) + " " + game.StartTime.ToUniversalTime().Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture),
                UseShellExecute = false,
                CreateNoWindow = true
            };
            using (Process.Start(info)) { }
        }
        catch (Win32Exception) { }
        catch (InvalidOperationException) { }
    }

    private void OpenWebsite()
    {
        // Shell execution hands the URL to the default browser.
        try { using (Process.Start(new ProcessStartInfo("https://game.example/") { UseShellExecute = true })) { } }
        catch (Win32Exception) { status.Text = "Web sitesi açılamadı. Adres game.example."; }
    }

    private void DragWindow(object sender, MouseEventArgs args)
    {
        // Only the left button drags. Releasing the capture and sending WM_NCLBUTTONDOWN with
        // HTCAPTION makes Windows move the window as if its title bar were dragged.
        if (args.Button != MouseButtons.Left) return;
        ReleaseCapture();
        SendMessage(Handle, 0xA1, new IntPtr(2), IntPtr.Zero);
    }

    private void Report(int percent)
    {
        // Progress posted after the install has ended or the window was disposed is dropped.
        if (IsDisposed || installing == null) return;
        // A negative value switches the bar to an indeterminate marquee for the remaining install
        // step.
        if (percent < 0)
        {
            transfer.Style = ProgressBarStyle.Marquee;
            status.Text = "Doğrulandı. Oyun dosyaları kuruluyor.";
            return;
        }
        // Expects a percentage within the bar's default range of 0 to 100.
        transfer.Value = percent;
        status.Text = "Oyun indiriliyor · %" + percent;
    }
}
