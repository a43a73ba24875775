using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

public class JobTests {
    private const string Index = "https://game.krithmourn.local/index.html";
    private const string Script = "https://game.krithmourn.local/assets/app.js";
    private const string Missing = "https://game.krithmourn.local/assets/missing.js";

    /// <summary>
    /// The map that Integrity.Open would return for a page with one script and a link to a script
    /// that is not in it.
    /// </summary>
    private static GameContent Content() {
        return new GameContent(new Dictionary<string, byte[]> {
            { "index.html", Encoding.UTF8.GetBytes("<script src=\"assets/app.js\"></script><script src=\"assets/missing.js\"></script>") },
            { "assets/app.js", Encoding.UTF8.GetBytes("document.title = 'x';") }
        });
    }

    /// <summary>
    /// Finds the type named Program in the assembly that defines GameContent and invokes its
    /// non-public static method; anything the method throws arrives wrapped in
    /// TargetInvocationException.
    /// </summary>
    private static object Call(string method, params object[] arguments) {
        return typeof(GameContent).Assembly.GetType("Program")
            .GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, arguments);
    }

    private static WebView2 View(GameWindow window) {
        return (WebView2)window.Controls[0];
    }

    [Fact]
    public void VerifyOnlyExitsOneWithoutWindow() {
        ProcessStartInfo start = new ProcessStartInfo("mono",
            "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Krithmourn.exe") + "\" --verify-only") {
            UseShellExecute = false, RedirectStandardError = true
        };
        // Without a display any attempt to open a window would fail with an error on stderr.
        start.EnvironmentVariables.Remove("DISPLAY");
        using (Process process = Process.Start(start)) {
            // A process still running after thirty seconds is killed, so a hang cannot stall the
            // test run.
            if (!process.WaitForExit(30000)) process.Kill();
            Assert.Equal(1, process.ExitCode);
            Assert.Equal("", process.StandardError.ReadToEnd());
        }
    }

    [Fact]
    public void FailedVerificationShowsIntegrityBox() {
        Ui.OnThread(delegate {
            object exitCode = null;
            // The string array is wrapped in an object array so that it reaches Main as its one
            // argument; passed alone, array covariance would make it the argument list itself,
            // with zero arguments.
            string text = Ui.CloseBox(delegate { exitCode = Call("Main", new object[] { new string[0] }); });
            Assert.StartsWith("Не удалось проверить целостность файлов Krithmourn.", text);
            Assert.Equal(1, exitCode);
        });
    }

    [Fact]
    public void SecondInstanceIsRefused() {
        Ui.OnThread(delegate {
            bool windowOpened = false;
            // Owning this named mutex before Run stands in for a game that is already running, so
            // Run is expected to refuse with a box and not open a window.
            using (new Mutex(true, @"Local\Krithmourn.Game"))
            using (System.Windows.Forms.Timer closer = new System.Windows.Forms.Timer { Interval = 100 }) {
                // Closes a game window, should one open, so that a failure does not hang.
                closer.Tick += delegate {
                    foreach (Form form in Application.OpenForms) {
                        if (form is GameWindow) { windowOpened = true; form.Close(); return; }
                    }
                };
                closer.Start();
                Assert.Equal("Игра уже запущена.", Ui.CloseBox(delegate { Call("Run", Content()); }));
            }
            Assert.False(windowOpened);
        });
    }

    [Fact]
    public void WindowServesOnlyTheMap() {
        Ui.OnThread(delegate {
            using (GameWindow window = new GameWindow(Content())) {
                WebView2 view = View(window);
                window.Show();
                Ui.Until(() => view.Text.Contains("missing.js"));
                Assert.Contains("200 OK " + Index, view.Text);
                Assert.Contains("200 OK " + Script, view.Text);
                // missing.js is linked by the page but is absent from the map, so it must get a
                // 403 answer rather than no answer.
                Assert.Contains("403 Forbidden " + Missing, view.Text);

                Dictionary<string, string> headers = new Dictionary<string, string>();
                // This handler is added after the window's own handler, so it runs second and
                // reads the Response that handler set; a request left without a response would
                // throw here.
                view.CoreWebView2.WebResourceRequested += (s, e) => headers[e.Request.Uri] = e.Response.Headers;
                bool? cancelled = null;
                // Records the Cancel value left by the window's handler, which runs first; null
                // would mean the event never fired.
                view.CoreWebView2.NavigationStarting += (s, e) => cancelled = e.Cancel;
                view.CoreWebView2.Navigate(Index);
                Assert.False(cancelled);
                Assert.Contains("Content-Type: text/html; charset=utf-8", headers[Index]);
                Assert.Contains("Content-Type: text/javascript; charset=utf-8", headers[Script]);
                Assert.DoesNotContain("\r\nContent-Type:", headers[Missing]);
                foreach (string answer in headers.Values) {
                    Assert.Contains("Cache-Control: no-store\r\n", answer);
                    Assert.Contains("X-Content-Type-Options: nosniff\r\n", answer);
                    Assert.Contains("Content-Security-Policy: default-src 'none';", answer);
                }

                headers.Clear();
                view.CoreWebView2.Navigate(Index + "?page=2");
                Assert.True(cancelled);
                Assert.Empty(headers);
            }
        });
    }

    [Fact]
    public void F11TogglesFullscreenOncePerPress() {
        Ui.OnThread(delegate {
            using (GameWindow window = new GameWindow(Content())) {
                WebView2 view = View(window);
                window.Show();
                // Waits for the first page to be displayed so that the window has finished
                // starting before any keys are sent.
                Ui.Until(() => view.Text.Length > 0);
                Rectangle bounds = window.Bounds;
                // OnKeyDown and OnKeyUp are protected, so they are called by reflection to raise
                // the view's key events without real keyboard input.
                MethodInfo keyDown = typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance);
                MethodInfo keyUp = typeof(Control).GetMethod("OnKeyUp", BindingFlags.NonPublic | BindingFlags.Instance);
                // Auto-repeat sends a second KeyDown before the KeyUp.
                keyDown.Invoke(view, new object[] { new KeyEventArgs(Keys.F11) });
                keyDown.Invoke(view, new object[] { new KeyEventArgs(Keys.F11) });
                Ui.Until(() => window.FormBorderStyle == FormBorderStyle.None);
                // The extra pumping gives any toggle caused by the repeated KeyDown time to take
                // effect before the check.
                for (int i = 0; i < 10; i++) Application.DoEvents();
                Assert.Equal(FormBorderStyle.None, window.FormBorderStyle);
                Assert.Equal(Screen.FromControl(window).Bounds, window.Bounds);

                // Once the key has been released, the next press counts again and leaves
                // fullscreen, restoring the bounds saved above.
                keyUp.Invoke(view, new object[] { new KeyEventArgs(Keys.F11) });
                keyDown.Invoke(view, new object[] { new KeyEventArgs(Keys.F11) });
                Ui.Until(() => window.FormBorderStyle == FormBorderStyle.Sizable);
                Assert.Equal(bounds, window.Bounds);
            }
        });
    }

    [Fact]
    public void StartupFailureIsReportedAndClosesWindow() {
        string blocker = Path.GetTempFileName();
        string before = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        // Mono takes LocalApplicationData from XDG_DATA_HOME; under a file no folder can be made.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", blocker);
        try {
            Ui.OnThread(delegate {
                GameWindow window = new GameWindow(Content());
                // The box opens while the startup begun by Show runs; Until returns once the
                // window has disposed itself.
                string text = Ui.CloseBox(delegate {
                    window.Show();
                    Ui.Until(() => window.IsDisposed);
                });
                Assert.StartsWith("Не удалось запустить игру.\n", text);
                // The heading must be followed by some detail of the failure.
                Assert.True(text.Length > "Не удалось запустить игру.\n".Length);
            });
        } finally {
            // This runs even when the test fails; if before is null, setting it removes the
            // variable again.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", before);
            File.Delete(blocker);
        }
    }
}
