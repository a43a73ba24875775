/*
 * Checks that the installed files match a signed release manifest, loads the game archive into
 * memory, and shows it in a WebView2 window that answers every request from that in-memory map.
 * Main runs Integrity.Open, wraps the result in GameContent, and only then calls Run, which allows
 * one instance and opens GameWindow. Integrity keeps the hashed files open for the life of the
 * process with read-only sharing, so other processes cannot open them for writing after they are
 * hashed. GameWindow sets up the browser once the form is shown and sends each web request to
 * GameContent.Open.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

internal static class Program {
    [STAThread]
    private static int Main(string[] args) {
        // With exactly this one argument the process only verifies, shows no window and reports
        // the result through its exit code, 0 or 1.
        bool verifyOnly = args.Length == 1 && args[0] == "--verify-only";
        GameContent content;
        // Any exception from verification or from the GameContent checks becomes exit code 1.
        try {
            content = new GameContent(Integrity.Open());
        } catch (Exception) {
            if (!verifyOnly) {
                MessageBox.Show("Не удалось проверить целостность файлов Krithmourn. Повторите установку игры из доверенного источника.", "Krithmourn",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            return 1;
        }
        if (!verifyOnly) {
            Run(content);
        }
        return 0;
    }

    /// <summary>
    /// Keeping Run a separate, non-inlined method means compiling Main does not pull in GameWindow
    /// and its WebView2 assemblies, which are among the hashed files; they load only when Run is
    /// reached after verification.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void Run(GameContent content) {
        bool owns;
        // The name is in the session-local namespace, so only one instance per user session can
        // run; owns is false when another process already created the mutex.
        using (Mutex single = new Mutex(true, @"Local\Krithmourn.Game", out owns)) {
            if (!owns) {
                MessageBox.Show("Игра уже запущена.", "Krithmourn");
                return;
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new GameWindow(content));
        }
    }
}

internal sealed class GameWindow : Form {
    private readonly GameContent content;
    private readonly WebView2 view = new WebView2();
    /// <summary>
    /// Bounds and window state saved on entering fullscreen and put back on leaving it.
    /// </summary>
    private Rectangle previousBounds;
    private FormWindowState previousState;
    /// <summary>
    /// Set on the first F11 press and cleared on key up or when the window loses focus, so keyboard
    /// auto-repeat toggles only once per press and a release missed while inactive cannot block the
    /// key.
    /// </summary>
    private bool f11Down;

    public GameWindow(GameContent verifiedContent) {
        content = verifiedContent;
        Text = "Krithmourn · Пепельная деревня";
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(16, 24, 26);
        Rectangle area = Screen.FromPoint(Cursor.Position).WorkingArea;
        // Example: a 1920x1040 working area gives min(1440, 1728) by min(810, 936), so 1440x810; a
        // 1366x728 area gives 1229x655.
        ClientSize = new Size(Math.Min(1440, area.Width * 9 / 10), Math.Min(810, area.Height * 9 / 10));
        MinimumSize = new Size(800, 480);
        view.Dock = DockStyle.Fill;
        // Shows the form's color instead of the default white until the page paints.
        view.DefaultBackgroundColor = BackColor;
        view.AllowExternalDrop = false;
        view.KeyDown += OnGameKey;
        view.KeyUp += delegate(object s, KeyEventArgs e) { if (e.KeyCode == Keys.F11) f11Down = false; };
        Deactivate += delegate { f11Down = false; };
        Controls.Add(view);
        Shown += StartGame;
    }

    /// <summary>
    /// Runs on Shown; as an async void handler it catches everything itself and reports through
    /// Fail.
    /// </summary>
    private async void StartGame(object sender, EventArgs args) {
        try {
            string dataDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Krithmourn", "WebView2");
            CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, dataDirectory);
            // The window can be closed during the await, and continuing would use a disposed
            // control.
            if (IsDisposed) return;
            await view.EnsureCoreWebView2Async(environment);
            if (IsDisposed) return;
            CoreWebView2 web = view.CoreWebView2;
            web.Settings.AreBrowserAcceleratorKeysEnabled = false;
            web.Settings.AreDefaultContextMenusEnabled = false;
            web.Settings.AreDevToolsEnabled = false;
            web.Settings.IsZoomControlEnabled = false;
            web.Settings.IsStatusBarEnabled = false;
            web.Settings.IsWebMessageEnabled = false;
            web.Settings.AreHostObjectsAllowed = false;
            web.Settings.AreDefaultScriptDialogsEnabled = false;
            web.Profile.IsGeneralAutofillEnabled = false;
            web.Profile.IsPasswordAutosaveEnabled = false;
            // Only the exact start URL may load, including reloads of it; links, script redirects
            // and URLs with a query string or fragment are cancelled.
            web.NavigationStarting += delegate(object s, CoreWebView2NavigationStartingEventArgs e) {
                e.Cancel = e.Uri != GameContent.StartUrl; };
            web.NewWindowRequested += delegate(object s, CoreWebView2NewWindowRequestedEventArgs e) { e.Handled = true; };
            web.DownloadStarting += delegate(object s, CoreWebView2DownloadStartingEventArgs e) { e.Cancel = true; };
            // Every frame navigation is cancelled, so the page cannot load iframes.
            web.FrameNavigationStarting += delegate(object s, CoreWebView2NavigationStartingEventArgs e) { e.Cancel = true; };
            web.LaunchingExternalUriScheme += delegate(object s, CoreWebView2LaunchingExternalUriSchemeEventArgs e) { e.Cancel = true; };
            web.PermissionRequested += delegate(object s, CoreWebView2PermissionRequestedEventArgs e) {
                e.SavesInProfile = false;
                e.State = CoreWebView2PermissionState.Deny;
            };
            // The "*" filter with all contexts and source kinds sends every request, from any
            // origin, through the handler below, so none is answered from the network.
            web.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All, CoreWebView2WebResourceRequestSourceKinds.All);
            web.WebResourceRequested += delegate(object s, CoreWebView2WebResourceRequestedEventArgs e) {
                string headers;
                // Returns null for non-GET methods and unknown URLs, which become a 403; the
                // security headers are sent on both outcomes.
                Stream resource = content.Open(e.Request.Method, e.Request.Uri, out headers);
                e.Response = resource == null
                    ? environment.CreateWebResourceResponse(null, 403, "Forbidden", headers)
                    : environment.CreateWebResourceResponse(resource, 200, "OK", headers);
            };
            web.Navigate(GameContent.StartUrl);
            // Gives the browser keyboard focus so F11 reaches OnGameKey.
            view.Focus();
        } catch (WebView2RuntimeNotFoundException) {
            Fail("Для запуска установите Microsoft Edge WebView2 Runtime Evergreen x64 с сайта Microsoft.");
        } catch (Exception exception) {
            Fail("Не удалось запустить игру.\n" + exception.Message);
        }
    }

    private void Fail(string message) {
        // The form may already be closed by the time an awaited step fails.
        if (IsDisposed) return;
        MessageBox.Show(this, message, "Krithmourn", MessageBoxButtons.OK, MessageBoxIcon.Error);
        Close();
    }

    private void OnGameKey(object sender, KeyEventArgs e) {
        if (e.KeyCode != Keys.F11) return;
        // Marks F11 as handled so it is not processed further, even while a repeat is being
        // ignored.
        e.Handled = true;
        if (f11Down) return;
        f11Down = true;
        // Queues the toggle on the UI message loop so it runs after the key event handler has
        // returned.
        BeginInvoke(new Action(ToggleFullscreen));
    }

    private void ToggleFullscreen() {
        // A borderless form means fullscreen is on.
        if (FormBorderStyle == FormBorderStyle.None) {
            FormBorderStyle = FormBorderStyle.Sizable;
            Bounds = previousBounds;
            WindowState = previousState;
        } else {
            Screen screen = Screen.FromControl(this);
            previousState = WindowState;
            // When maximized or minimized, RestoreBounds is taken so leaving fullscreen restores
            // the normal size before reapplying the saved state.
            previousBounds = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
            // Bounds set on a maximized form would not change the visible window, so the state is
            // reset first.
            WindowState = FormWindowState.Normal;
            FormBorderStyle = FormBorderStyle.None;
            Bounds = screen.Bounds;
        }
        view.Focus();
    }
}

/// <summary>
/// Maps full URLs under a fixed virtual origin to the verified file bytes and serves them with
/// fixed security headers.
/// </summary>
internal sealed class GameContent {
    /// <summary>
    /// A virtual host that is never resolved, because every request is intercepted and answered
    /// from memory.
    /// </summary>
    private const string Origin = "https://game.krithmourn.local/";
    public const string StartUrl = "https://game.krithmourn.local/index.html";
    /// <summary>
    /// Each header line ends in CRLF so the Content-Type line can be appended last; the policy
    /// limits scripts and styles to this origin and images to this origin or data: URLs.
    /// </summary>
    private const string Headers =
        "Cache-Control: no-store\r\n" +
        "X-Content-Type-Options: nosniff\r\n" +
        "Referrer-Policy: no-referrer\r\n" +
        "Content-Security-Policy: default-src 'none'; script-src 'self'; style-src 'self'; " +
        "style-src-attr 'unsafe-inline'; img-src 'self' data:; worker-src 'none'; " +
        "base-uri 'none'; form-action 'none'; frame-ancestors 'none'\r\n";
    private readonly System.Collections.Generic.Dictionary<string, byte[]> resources =
        new System.Collections.Generic.Dictionary<string, byte[]>(StringComparer.Ordinal);

    public GameContent(System.Collections.Generic.Dictionary<string, byte[]> verified) {
        foreach (System.Collections.Generic.KeyValuePair<string, byte[]> entry in verified) {
            // Rejects any file without a known type; for example assets/x.map gets null from
            // ContentType and throws.
            if (entry.Value == null || ContentType(entry.Key) == null) throw new InvalidDataException();
            resources.Add(Origin + entry.Key, entry.Value);
        }
        // The start page must be present, otherwise there is nothing to navigate to.
        if (!resources.ContainsKey(StartUrl)) throw new InvalidDataException();
    }

    /// <summary>
    /// Types come only from three fixed names or a .js or .css file under assets/; any other path
    /// gets null.
    /// </summary>
    private static string ContentType(string path) {
        if (path == "index.html") return "text/html; charset=utf-8";
        if (path == "build-meta.json") return "application/json";
        if (path == "control.png") return "image/png";
        if (path.StartsWith("assets/", StringComparison.Ordinal)) {
            if (path.EndsWith(".js", StringComparison.Ordinal)) return "text/javascript; charset=utf-8";
            if (path.EndsWith(".css", StringComparison.Ordinal)) return "text/css; charset=utf-8";
        }
        return null;
    }

    public Stream Open(string method, string uri, out string headers) {
        headers = Headers;
        byte[] bytes;
        // Lookup is an exact string match, so a URL with a query string or any other origin finds
        // nothing.
        if (method != "GET" || !resources.TryGetValue(uri, out bytes)) return null;
        // A matched key always begins with Origin, so the substring is the relative path that was
        // checked at construction.
        headers += "Content-Type: " + ContentType(uri.Substring(Origin.Length));
        return new MemoryStream(bytes, false);
    }
}

/// <summary>
/// Verifies the signed manifest, hashes the installed files against it, and unpacks the allowed
/// archive entries.
/// </summary>
internal static class Integrity {
    /// <summary>
    /// Streams stay open for the process lifetime with FileShare.Read, so no other process can open
    /// the hashed files for writing.
    /// </summary>
    private static readonly System.Collections.Generic.List<FileStream> Locked =
        new System.Collections.Generic.List<FileStream>();
    private static readonly string Root = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// Order matters: manifest lines follow this order, and game.zip must stay last because it is
    /// taken back from the end of Locked.
    /// </summary>
    private static readonly string[] Protected = new string[] {
        "Krithmourn.exe", "Microsoft.Web.WebView2.Core.dll", "Microsoft.Web.WebView2.WinForms.dll",
        "WebView2Loader.dll", "game.zip"
    };

    private static FileStream OpenLocal(string name, long limit) {
        string path = Path.Combine(Root, name);
        // Rejects a symbolic link or junction at the expected path.
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException();
        FileStream stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (stream.Length > limit) { stream.Dispose(); throw new InvalidDataException(); }
        return stream;
    }

    /// <summary>
    /// Reads the whole file, since OpenLocal has already rejected files longer than maximum.
    /// </summary>
    private static byte[] ReadSmall(string name, int maximum) {
        using (FileStream stream = OpenLocal(name, maximum))
        using (BinaryReader reader = new BinaryReader(stream)) return reader.ReadBytes(maximum);
    }

    internal static System.Collections.Generic.Dictionary<string, byte[]> Open() {
        byte[] manifest = ReadSmall("release.manifest", 4096);
        byte[] signature = ReadSmall("release.sig", 512);
        // Verifies an RSA PKCS#1 v1.5 SHA-256 signature over the raw manifest bytes with the
        // pinned public key.
        using (System.Security.Cryptography.RSACng rsa = new System.Security.Cryptography.RSACng()) {
            rsa.ImportParameters(new System.Security.Cryptography.RSAParameters {
                Modulus = Convert.FromBase64String(ReleasePin.Modulus), Exponent = Convert.FromBase64String(ReleasePin.Exponent)
            });
            if (!rsa.VerifyData(manifest, signature, System.Security.Cryptography.HashAlgorithmName.SHA256,
                    System.Security.Cryptography.RSASignaturePadding.Pkcs1)) throw new InvalidDataException();
        }
        // Expected manifest: the identity line, then one "name base64-SHA256" line per protected
        // file, each ending in a bare LF, in ASCII.
        System.Text.StringBuilder expected = new System.Text.StringBuilder(ReleasePin.Identity).Append('\n');
        using (System.Security.Cryptography.SHA256 hash = System.Security.Cryptography.SHA256.Create())
        foreach (string name in Protected) {
            FileStream stream = OpenLocal(name, 128L * 1024 * 1024);
            Locked.Add(stream);
            // ComputeHash reads the stream to its end, which is why the archive position is reset
            // before unpacking.
            expected.Append(name).Append(' ').Append(Convert.ToBase64String(hash.ComputeHash(stream))).Append('\n');
        }
        // Byte-for-byte comparison, so extra lines, CRLF endings or reordering all fail.
        if (!System.Linq.Enumerable.SequenceEqual(manifest, System.Text.Encoding.ASCII.GetBytes(expected.ToString())))
            throw new InvalidDataException();

        FileStream zip = Locked[Locked.Count - 1];
        zip.Position = 0;
        System.Collections.Generic.Dictionary<string, byte[]> verified =
            new System.Collections.Generic.Dictionary<string, byte[]>(StringComparer.Ordinal);
        // A 128 MiB budget for the total uncompressed size of all entries together.
        long remaining = 128L * 1024 * 1024;
        // leaveOpen keeps the locked stream open after the archive is disposed.
        using (System.IO.Compression.ZipArchive archive = new System.IO.Compression.ZipArchive(zip,
                System.IO.Compression.ZipArchiveMode.Read, true)) {
            foreach (System.IO.Compression.ZipArchiveEntry entry in archive.Entries) {
                // Each entry name must be in the pinned list, and its uncompressed size must fit
                // the remaining budget.
                if (!System.Linq.Enumerable.Contains(ReleasePin.Assets, entry.FullName) || entry.Length > remaining)
                    throw new InvalidDataException();
                remaining -= entry.Length;
                using (BinaryReader reader = new BinaryReader(entry.Open())) {
                    // The int cast cannot overflow, because each length is at most 128 MiB.
                    byte[] bytes = reader.ReadBytes((int)entry.Length);
                    if (bytes.Length != entry.Length) throw new InvalidDataException();
                    // Add throws on a repeated name, so each asset can appear only once.
                    verified.Add(entry.FullName, bytes);
                }
            }
        }
        // With duplicates already rejected, an equal count means every pinned asset is present.
        if (verified.Count != ReleasePin.Assets.Length) throw new InvalidDataException();
        return verified;
    }
}
