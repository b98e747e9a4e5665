/*
 * Runs a Windows screensaver: the first command-line switch decides whether it shows a settings
 * notice, exits at once for preview, or opens black windows. Full mode covers every screen and
 * windowed mode opens one window on the primary screen; only the primary window hosts a WebView2
 * player. Requests to the player's fixed origin are answered from local disk, using the
 * RendererCache folder when the update lock can be taken and the bundled player folder otherwise.
 * With a cache, a background loop checks for updates every 15 minutes and a one-second timer reads
 * a health flag from the page to confirm or roll back the trial renderer. In full mode any input
 * ends the app, and OnExit stops the loop and timers, cancels the trial and releases the lock.
 */
using Microsoft.Web.WebView2.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Interop;

namespace ValnoRex.Screensaver;

public sealed class App : System.Windows.Application
{
    /// <summary>
    /// Navigation is only allowed to this origin's player path, and this host's non-API requests
    /// are served from disk instead of the network.
    /// </summary>
    const string Origin = "https://valnorex.example";
    /// <summary>
    /// Every created window is kept so that Closed can shut the app down once none is visible.
    /// </summary>
    readonly System.Collections.Generic.List<System.Windows.Window> windows = new();
    System.Windows.Threading.DispatcherTimer? activity;
    /// <summary>
    /// Cursor position when monitoring starts; movement is measured from this point.
    /// </summary>
    System.Drawing.Point startPosition;
    /// <summary>
    /// True when the switch starts with /s, which includes no argument at all; any other
    /// unrecognised switch runs windowed.
    /// </summary>
    bool full;
    RendererCache? renderer;
    System.Windows.Threading.DispatcherTimer? rendererTimer;
    /// <summary>
    /// Opened with FileShare.None for the app's lifetime, so a second instance gets an IOException
    /// and falls back to the bundle without updates.
    /// </summary>
    System.IO.FileStream? rendererLock;
    /// <summary>
    /// Cancelled in OnExit to end both the update check and its 15-minute delay.
    /// </summary>
    readonly System.Threading.CancellationTokenSource updating = new();
    [DllImport("user32.dll")]
    static extern short GetAsyncKeyState(int key);
    [DllImport("user32.dll")]
    static extern bool SetWindowPos(nint window, nint after, int x, int y, int width, int height, uint flags);
    [System.STAThread]
    public static void Main(string[] args)
    {
        // Explicit shutdown mode keeps the app alive until Shutdown is called, rather than ending
        // when a window closes.
        var app = new App { ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown };
        app.Startup += (_, _) => app.RunWithArgs(args);
        app.Run();
    }

    async void RunWithArgs(string[] args)
    {
        // Switches are matched by prefix, so a form like "/c:1234" still counts as /c.
        var option = (args.FirstOrDefault() ?? "/s").ToLowerInvariant();
        if (option.StartsWith("/c", System.StringComparison.Ordinal)) { System.Windows.MessageBox.Show("De instellingen van ValnoRex beheer je in valnorex.example. Koppelen gebeurt bij de eerste start van de screensaver.", "ValnoRex-screensaver"); Shutdown(); return; }
        if (option.StartsWith("/p", System.StringComparison.Ordinal)) { Shutdown(); return; }
        full = option.StartsWith("/s", System.StringComparison.Ordinal);
        var bundle = System.IO.Path.Combine(System.AppContext.BaseDirectory, "player");
        // In full mode, failures exit with code 1 and show no message box.
        if (!System.IO.File.Exists(System.IO.Path.Combine(bundle, "index.html"))) { if (!full) System.Windows.MessageBox.Show("Het ValnoRex-spelerpakket ontbreekt.", "ValnoRex-screensaver"); Shutdown(1); return; }
        var primary = System.Windows.Forms.Screen.PrimaryScreen;
        if (primary == null) { Shutdown(1); return; }
        // With two monitors in full mode, two windows are created and only the primary one gets a
        // player.
        var screens = full ? System.Windows.Forms.Screen.AllScreens : new[] { primary };
        foreach (var screen in screens)
        {
            var window = new System.Windows.Window
            {
                Title = "ValnoRex",
                Background = System.Windows.Media.Brushes.Black,
                WindowStyle = full ? System.Windows.WindowStyle.None : System.Windows.WindowStyle.SingleBorderWindow,
                ResizeMode = full ? System.Windows.ResizeMode.NoResize : System.Windows.ResizeMode.CanResize,
                ShowInTaskbar = !full,
                Topmost = full,
                Left = screen.Bounds.Left,
                Top = screen.Bounds.Top,
                Width = full ? screen.Bounds.Width : 1100,
                Height = full ? screen.Bounds.Height : 650
            };
            // After the handle exists, the bounds are reapplied through Win32 because
            // Screen.Bounds is in physical pixels while WPF's Left, Top, Width and Height are
            // device-independent units.
            if (full) window.SourceInitialized += (_, _) =>
                SetWindowPos(new System.Windows.Interop.WindowInteropHelper(window).Handle, System.IntPtr.Zero, screen.Bounds.Left, screen.Bounds.Top, screen.Bounds.Width, screen.Bounds.Height, 0x0040u);
            // Key and mouse-button presses only end the app in full mode, through EndOnActivity.
            window.PreviewKeyDown += (_, _) => EndOnActivity();
            window.PreviewMouseDown += (_, _) => EndOnActivity();
            // In windowed mode, closing the single window therefore ends the app.
            window.Closed += (_, _) => { if (windows.All(w => !w.IsVisible)) Shutdown(); };
            windows.Add(window);
            window.Show();
            // Monitoring starts once, after the first window is shown.
            if (full && activity == null) StartActivity();
            // Windows on secondary screens stay black.
            if (!screen.Primary) continue;
            var view = new Microsoft.Web.WebView2.Wpf.WebView2 { DefaultBackgroundColor = System.Drawing.Color.Black };
            window.Content = view;
            // Because this awaits inside the loop, windows for screens later in the list appear
            // only after the player starts; a failure stops creating the rest.
            try { await StartPlayer(view, bundle); }
            catch (System.Exception exception)
            {
                if (!full) System.Windows.MessageBox.Show("De ValnoRex-speler kon niet starten: " + exception.Message, "ValnoRex-screensaver");
                Shutdown(1);
                break;
            }
        }
    }

    void StartActivity()
    {
        // The cursor is hidden here only, so OnExit shows it again only in full mode.
        System.Windows.Forms.Cursor.Hide();
        startPosition = System.Windows.Forms.Cursor.Position;
        activity = new System.Windows.Threading.DispatcherTimer { Interval = System.TimeSpan.FromMilliseconds(100) };
        activity.Tick += (_, _) =>
        {
            var point = System.Windows.Forms.Cursor.Position;
            // Example: starting at (100,100), a move to (108,100) differs by 8 and ends the app,
            // while (107,100) is tolerated.
            if (System.Math.Abs(point.X - startPosition.X) > 7 || System.Math.Abs(point.Y - startPosition.Y) > 7 ||
                System.Windows.Forms.Control.MouseButtons != System.Windows.Forms.MouseButtons.None) { Shutdown(); return; }
            // Scans virtual-key codes 8 to 254 on every tick; a set high bit means the key is
            // held.
            for (var key = 8; key < 255; key++) if ((GetAsyncKeyState(key) & 0x8000) != 0) { Shutdown(); return; }
        };
        activity.Start();
    }

    async System.Threading.Tasks.Task StartPlayer(Microsoft.Web.WebView2.Wpf.WebView2 view, string bundle)
    {
        var folder = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "ValnoRex", "Screensaver");
        System.IO.Directory.CreateDirectory(folder);
        try
        {
            var owner = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "ValnoRex", "Renderer");
            System.IO.Directory.CreateDirectory(owner);
            // Exclusive lock on the renderer folder, held until OnExit disposes it.
            rendererLock = new(System.IO.Path.Combine(owner, "update.lock"), System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.ReadWrite, System.IO.FileShare.None);
            renderer = new RendererCache(owner, bundle);
            renderer.BeginTrial();
        }
        catch (System.IO.IOException) { renderer = null; }
        // Captured by the request handler, so reassigning it after a rollback redirects later
        // requests.
        var rendererFolder = renderer?.Folder ?? bundle;
        var environment = await Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(userDataFolder: folder);
        await view.EnsureCoreWebView2Async(environment);
        view.CoreWebView2.Settings.IsStatusBarEnabled = false;
        view.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
        view.CoreWebView2.Settings.AreDevToolsEnabled = false;
        view.CoreWebView2.Settings.IsZoomControlEnabled = false;
        // Programmatic Navigate calls to the player path also pass through here and are allowed.
        view.CoreWebView2.NavigationStarting += (_, e) => { if (e.Uri != Origin + "/player") e.Cancel = true; };
        view.CoreWebView2.NewWindowRequested += (_, e) => e.Handled = true;
        view.CoreWebView2.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
        view.CoreWebView2.WebResourceRequested += (_, e) =>
        {
            // Unparsable or non-HTTPS requests get 403.
            if (!System.Uri.TryCreate(e.Request.Uri, System.UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps)
            { e.Response = environment.CreateWebResourceResponse(Stream.Null, 403, "Forbidden", ""); return; }
            // Other hosts, other ports and remote API paths pass through to the network unchanged.
            if (uri.Host != "valnorex.example" || uri.Port != 443) return;
            if (LocalPlayerRoute.IsRemoteApi(uri.AbsolutePath)) return;
            var relative = LocalPlayerRoute.Asset(uri.AbsolutePath);
            if (relative is null) { e.Response = environment.CreateWebResourceResponse(Stream.Null, 403, "Forbidden", ""); return; }
            var path = System.IO.Path.GetFullPath(System.IO.Path.Combine(rendererFolder, relative.Replace('/', System.IO.Path.DirectorySeparatorChar)));
            // A path like "../x" resolves outside the folder and fails the prefix check with 404;
            // the trailing separator keeps a sibling such as "player2" from matching "player".
            if (!path.StartsWith(System.IO.Path.GetFullPath(rendererFolder) + System.IO.Path.DirectorySeparatorChar, System.StringComparison.OrdinalIgnoreCase) || !System.IO.File.Exists(path))
            { e.Response = environment.CreateWebResourceResponse(Stream.Null, 404, "Not Found", ""); return; }
            // no-store keeps WebView2 from reusing cached files, so each request rereads the
            // current folder.
            e.Response = environment.CreateWebResourceResponse(System.IO.File.OpenRead(path), 200, "OK", "Content-Type: " + LocalPlayerRoute.Mime(relative) + "\r\nCache-Control: no-store");
        };
        view.CoreWebView2.Navigate(Origin + "/player");
        if (renderer != null)
        {
            // Runs on the thread pool without being awaited; the listed exceptions are swallowed
            // so one failed check does not end the loop, while any other exception ends it.
            _ = System.Threading.Tasks.Task.Run(async () =>
            {
                while (!updating.IsCancellationRequested)
                {
                    try { await renderer.CheckAsync(updating.Token); }
                    catch (System.Net.Http.HttpRequestException) { }
                    catch (System.IO.IOException) { }
                    catch (System.ArgumentException) { }
                    catch (System.OperationCanceledException) { }
                    catch (System.IO.InvalidDataException) { }
                    try { await System.Threading.Tasks.Task.Delay(System.TimeSpan.FromMinutes(15), updating.Token); }
                    catch (System.OperationCanceledException) { break; }
                }
            });
            // Because unhealthySince starts now, a renderer that never reports healthy is rolled
            // back 20 seconds after start.
            var unhealthySince = System.DateTime.UtcNow; System.DateTime? healthySince = null; var checking = false;
            rendererTimer = new System.Windows.Threading.DispatcherTimer { Interval = System.TimeSpan.FromSeconds(1) };
            rendererTimer.Tick += async (_, _) =>
            {
                // Skips ticks while a script call is still pending, since it can take longer than
                // the one-second interval.
                if (checking) return; checking = true;
                try
                {
                    // The result comes back as JSON text, so a true flag arrives as the string
                    // "true".
                    var health = await view.CoreWebView2.ExecuteScriptAsync("window.trefRendererHealthy===true");
                    // healthySince is set only on the first healthy tick, and unhealthySince keeps
                    // moving, so the 20 seconds count from the last healthy reading.
                    if (health == "true") { healthySince ??= System.DateTime.UtcNow; unhealthySince = System.DateTime.UtcNow; }
                    else
                    {
                        healthySince = null;
                        if (System.DateTime.UtcNow - unhealthySince >= System.TimeSpan.FromSeconds(20))
                        {
                            // The player is reloaded from the rolled-back folder, and the
                            // unhealthy timer restarts so the next rollback needs another 20
                            // seconds.
                            renderer.Rollback(); rendererFolder = renderer.Folder; unhealthySince = System.DateTime.UtcNow;
                            view.CoreWebView2.Navigate(Origin + "/player");
                        }
                    }
                    // After 30 seconds of continuous health, Confirm runs again on every later
                    // healthy tick.
                    if (healthySince is System.DateTime healthy && System.DateTime.UtcNow - healthy >= System.TimeSpan.FromSeconds(30))
                        renderer.Confirm();
                }
                catch (System.Runtime.InteropServices.COMException) { }
                catch (System.ObjectDisposedException) { }
                finally { checking = false; }
            };
            rendererTimer.Start();
        }
    }

    void EndOnActivity()
    {
        if (full) Shutdown();
    }
    protected override void OnExit(System.Windows.ExitEventArgs e)
    {
        // The update loop and health timer stop before the trial is cancelled, and the lock is
        // released only after that.
        updating.Cancel();
        rendererTimer?.Stop();
        try { renderer?.CancelTrial(); } catch (System.IO.IOException) { }
        rendererLock?.Dispose();
        activity?.Stop();
        if (full) System.Windows.Forms.Cursor.Show();
        base.OnExit(e);
    }
}
