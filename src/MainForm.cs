/*
 * Hosts the launcher's web interface in a borderless WinForms window backed by WebView2, serving
 * every page from embedded resources under a private origin. The constructor indexes the "ui/"
 * manifest resources and wires events. Load runs InitAsync, which creates the browser environment,
 * restricts settings and navigation, installs the resource handler and finally calls LoadTheme.
 * FitToDpi sizes the window from a theme-dependent base size, the DPI and the screen's working
 * area. It runs again on DPI or display changes and after a restore from minimized. Page messages
 * go to Bridge, and PostJson sends JSON back, marshalling onto the UI thread first.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace MelvaVia
{
public sealed class MainForm : Form
{
    /// <summary>
    /// Every served URL and every allowed navigation must start with this prefix; OnResource maps
    /// the path after it to an embedded resource.
    /// </summary>
    const string Origin = "https://dorrira.launcher/";
    readonly Config cfg;
    readonly Options opts;
    readonly Bridge bridge;
    readonly WebView2 web = new WebView2 { Dock = DockStyle.Fill };
    /// <summary>
    /// Maps a page-relative path to its manifest resource name, for example "img/logo.png" to
    /// "ui/img/logo.png"; case-insensitive so URL casing need not match.
    /// </summary>
    readonly Dictionary<string, string> resources = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Set by InitAsync before any navigation, so OnResource can always use it to build responses.
    /// </summary>
    CoreWebView2Environment env;
    /// <summary>
    /// Window state seen at the previous resize; OnResize compares against it to detect a restore
    /// from minimized.
    /// </summary>
    FormWindowState lastState;
    /// <summary>
    /// Set when a fit is requested while minimized; the next restore performs the deferred fit.
    /// </summary>
    bool fitPending;
    /// <summary>
    /// Makes DevHooksAsync do its work on the first completed navigation only.
    /// </summary>
    bool devDone;

    public MainForm(Config cfg, Client client, string webviewVersion, Options opts)
    {
        this.cfg = cfg;
        this.opts = opts;
        this.bridge = new Bridge(this, cfg, client, webviewVersion);
        Text = Program.WindowTitle;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        AutoScaleMode = AutoScaleMode.None;
        BackColor = Color.FromArgb(20, 16, 40);
        // If the icon cannot be extracted, the window keeps its default icon.
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch (Exception) { }
        Controls.Add(web);
        // Only resources named with a "ui/" prefix are indexed; the prefix is cut and backslashes
        // become slashes, so "ui/img\logo.png" is keyed as "img/logo.png".
        foreach (string name in Assembly.GetExecutingAssembly().GetManifestResourceNames())
        {
            if (name.StartsWith("ui/", StringComparison.Ordinal))
                resources[name.Substring(3).Replace('\\', '/')] = name;
        }
        Load += async (s, e) => await InitAsync();
        DpiChanged += (s, e) => FitToDpi(e.DeviceDpiNew);
        // BeginInvoke needs a window handle, hence the IsHandleCreated check; the fit itself then
        // runs on the UI thread.
        EventHandler display = (s, e) => { if (IsHandleCreated) BeginInvoke(new Action(() => FitToDpi(DeviceDpi))); };
        Microsoft.Win32.SystemEvents.DisplaySettingsChanged += display;
        // SystemEvents is static and would otherwise keep this closed form's handler alive.
        FormClosed += (s, e) => Microsoft.Win32.SystemEvents.DisplaySettingsChanged -= display;
    }

    /// <summary>
    /// Theme "s" uses a 1200x680 base layout, any other theme 1024x640; FitToDpi scales these
    /// values.
    /// </summary>
    int BaseWidth { get { return cfg.Theme == "s" ? 1200 : 1024; } }
    int BaseHeight { get { return cfg.Theme == "s" ? 680 : 640; } }

    /// <summary>
    /// Adds window and class styles on top of the borderless form, so it keeps a minimize box, a
    /// system menu and a drop shadow.
    /// </summary>
    protected override CreateParams CreateParams
    {
        get
        {
            CreateParams cp = base.CreateParams;
            cp.Style |= 0x000A0000; // WS_MINIMIZEBOX | WS_SYSMENU
            cp.ClassStyle |= 0x00020000; // CS_DROPSHADOW
            return cp;
        }
    }

    [DllImport("user32.dll")] static extern bool ReleaseCapture();
    [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr hwnd, int msg, IntPtr wp, IntPtr lp);
    [DllImport("dwmapi.dll")] static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // Fitting as soon as the handle exists sizes and centres the window before its first show,
        // through FitToDpi's not-visible branch.
        FitToDpi(DeviceDpi);
        int corners = 2; // DWMWA_WINDOW_CORNER_PREFERENCE : DWMWCP_ROUND
        // The call's result is ignored, so a failure just leaves default corners.
        DwmSetWindowAttribute(Handle, 33, ref corners, 4);
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        FormWindowState before = lastState;
        lastState = WindowState;
        // Only a transition out of Minimized continues: ordinary resizes, minimizing, and any
        // resize before WebView2 exists return here.
        if (WindowState == FormWindowState.Minimized || before != FormWindowState.Minimized || web.CoreWebView2 == null)
            return;
        // Plusieurs écrans sont possibles en restaurant : repassée sur un autre écran après la
        // restauration, la fenêtre doit recalculer sa taille et son échelle, sans attendre un clic.
        if (fitPending) { fitPending = false; FitToDpi(DeviceDpi); }
        // Toggling Visible re-shows the web view so its content is drawn again after the restore.
        web.Visible = false; web.Visible = true;
        // Posted so the liveness check runs after this resize has finished.
        BeginInvoke(new Action(async () => await CheckPageAliveAsync()));
    }

    // Sortir du jeu plein écran peut rendre une page muette : le processus rendu meurt en fond
    // sans que l'hôte le voie, et l'événement ProcessFailed arrive après le retour. On tâte donc
    // la page au retour : si elle ne répond plus, on la recharge.
    async Task CheckPageAliveAsync()
    {
        try
        {
            Task<string> ping = web.CoreWebView2.ExecuteScriptAsync("document.body && document.body.childElementCount > 0 ? 1 : 0");
            // ExecuteScriptAsync returns JSON, so a page whose body has children answers the
            // string "1"; a "0", a null answer or no answer within 1500 ms counts as dead.
            bool alive = await Task.WhenAny(ping, Task.Delay(1500)) == ping && ping.Result == "1";
            if (alive) { web.Invalidate(); return; }
            Log.Write("Retour au lanceur : page muette ou vide, rechargement");
        }
        catch (Exception ex)
        {
            Log.Write("Retour au lanceur : " + ex.Message + ", rechargement");
        }
        // Both a dead page and a failing script reach this reload of the theme page.
        LoadTheme();
    }

    void FitToDpi(int dpi)
    {
        // Sizes taken while minimized are meaningless, so the fit waits for OnResize to run it on
        // restore.
        if (WindowState == FormWindowState.Minimized) { fitPending = true; return; }
        double dpiscale = dpi / 96.0;
        Rectangle area = Screen.FromControl(this).WorkingArea;
        // The 16 px margin keeps the window inside the working area. Example at 144 dpi with base
        // 1024x640 on a 1280x680 area: dpiscale 1.5, fit = min(1264/1024, 664/640) = 1.0375,
        // factor 1.0375, window 1062x664.
        double fit = Math.Min((area.Width - 16.0) / BaseWidth, (area.Height - 16.0) / BaseHeight);
        double factor = Math.Min(dpiscale, fit);
        Size = new Size((int)Math.Round(BaseWidth * factor), (int)Math.Round(BaseHeight * factor));
        // Zoom is factor/dpiscale: 1 when the full DPI size fits, otherwise the page shrinks like
        // the window, 1.0375/1.5 ≈ 0.69 in the example above.
        if (web.CoreWebView2 != null) web.ZoomFactor = factor / dpiscale;
        if (Visible)
        {
            // WM_DPICHANGED a déjà replacé la fenêtre au centre de l'écran choisi par Windows ;
            // on ne force un centrage que si la fenêtre dépasse encore la zone de travail.
            Location = new Point(
                Math.Max(area.Left, Math.Min(Left, area.Right - Width)),
                Math.Max(area.Top, Math.Min(Top, area.Bottom - Height)));
        }
        else
        {
            // Manual placement stops CenterScreen from replacing the position computed on the next
            // line.
            StartPosition = FormStartPosition.Manual;
            Location = new Point(area.Left + (area.Width - Width) / 2, area.Top + (area.Height - Height) / 2);
        }
    }

    async Task InitAsync()
    {
        try
        {
            // These browser flags disable native occlusion detection and background throttling, so
            // a covered window's renderer keeps running.
            CoreWebView2EnvironmentOptions options = new CoreWebView2EnvironmentOptions(
                "--disable-features=CalculateNativeWinOcclusion --disable-backgrounding-occluded-windows --disable-renderer-backgrounding");
            // The profile lives under the local data folder; when another launcher already holds
            // it, the creation fails with the error handled below.
            string dataDir = Path.Combine(Config.LocalDataDir, "WebView2");
            try
            {
                env = await CoreWebView2Environment.CreateAsync(null, dataDir, options);
                await web.EnsureCoreWebView2Async(env);
            }
            catch (COMException ex)
                when (ex.HResult == unchecked((int)0x8007139F)) // ERROR_INVALID_STATE : profil déjà ouvert
            {
                Log.Write("WebView2 : profil déjà ouvert par un autre lanceur, second profil");
                // The fallback profile is a sibling folder with a "-2" suffix; if it fails too,
                // the outer catch reports and closes.
                env = await CoreWebView2Environment.CreateAsync(null, dataDir + "-2", options);
                await web.EnsureCoreWebView2Async(env);
            }
        }
        catch (Exception ex)
        {
            Log.Write("WebView2 : " + ex);
            // Any other setup failure is shown to the user and closes the form.
            MessageBox.Show(this, ex.Message, Program.WindowTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
            Close();
            return;
        }
        var core = web.CoreWebView2;
        var settings = core.Settings;
        // Dev tools, the default context menu and browser shortcut keys are only enabled with
        // --dev.
        settings.AreDevToolsEnabled = opts.Dev;
        settings.AreDefaultContextMenusEnabled = opts.Dev;
        settings.AreBrowserAcceleratorKeysEnabled = opts.Dev;
        settings.IsStatusBarEnabled = false;
        settings.IsZoomControlEnabled = false;
        settings.IsPinchZoomEnabled = false;
        settings.IsSwipeNavigationEnabled = false;
        settings.IsGeneralAutofillEnabled = false;
        settings.IsPasswordAutosaveEnabled = false;
        // Every request under Origin, of any resource type, is answered by OnResource.
        core.AddWebResourceRequestedFilter(Origin + "*", CoreWebView2WebResourceContext.All);
        core.WebResourceRequested += OnResource;
        // Navigation outside Origin is cancelled and new windows are swallowed, so only embedded
        // pages can be shown.
        core.NavigationStarting += (s, e) => { if (!e.Uri.StartsWith(Origin, StringComparison.Ordinal)) e.Cancel = true; };
        core.NewWindowRequested += (s, e) => e.Handled = true;
        core.WebMessageReceived += (s, e) => bridge.Handle(e.WebMessageAsJson);
        // Runs after every navigation; DevHooksAsync returns at once unless dev options apply and
        // it has not yet run.
        core.NavigationCompleted += async (s, e) => await DevHooksAsync();
        core.ProcessFailed += (s, e) =>
        {
            Log.Write(string.Format("WebView2 : processus arrêté ({0}, {1}, code {2})",
                e.ProcessFailedKind, e.Reason, e.ExitCode));
            // When the browser process exits, the launcher restarts itself with the same arguments
            // plus --apres-maj and closes; that flag makes the new instance wait for the mutex
            // this one still holds.
            if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.BrowserProcessExited)
            {
                BeginInvoke(new Action(() =>
                {
                    List<string> rearg = new List<string>(Program.Args);
                    if (!rearg.Contains("--apres-maj")) rearg.Add("--apres-maj");
                    Process.Start(new ProcessStartInfo(Application.ExecutablePath,
                        string.Join(" ", rearg.ConvertAll(Program.Quote))) { UseShellExecute = false });
                    Close();
                }));
            }
            else if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessExited
                || e.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessUnresponsive)
            {
                // A crashed or hung renderer is recovered by reloading the theme page.
                BeginInvoke(new Action(LoadTheme));
            }
        };
        LoadTheme();
    }

    public void LoadTheme()
    {
        // Refitting first applies the current theme's base size; navigation is skipped while the
        // web view does not exist.
        FitToDpi(DeviceDpi);
        web.CoreWebView2?.Navigate(Origin + cfg.Theme + ".html");
    }

    void OnResource(object sender, CoreWebView2WebResourceRequestedEventArgs e)
    {
        // For Origin + "s.html" the path is "s.html"; the lookup key is unescaped, so "%20"
        // matches a space in a resource name.
        string path = new Uri(e.Request.Uri).AbsolutePath.TrimStart('/');
        Stream stream = null;
        string manifest;
        if (resources.TryGetValue(Uri.UnescapeDataString(path), out manifest))
            stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(manifest);
        // Unknown paths and missing streams get an empty 404.
        if (stream == null)
        {
            e.Response = env.CreateWebResourceResponse(null, 404, "Not Found", "");
            return;
        }
        // no-store makes every load read the assembly again. The policy allows scripts and styles
        // only from the origin plus inline code, and images also from data URIs and one external
        // site. connect-src 'none' blocks page-initiated network connections, so the page talks to
        // the host through web messages.
        string headers = "Content-Type: " + Mime(path) + "\r\nCache-Control: no-store\r\nContent-Security-Policy: "
            + "default-src 'self'; img-src 'self' data: https://gamesite.example https://*.gamesite.example; "
            + "style-src 'self' 'unsafe-inline'; script-src 'self' 'unsafe-inline'; connect-src 'none'";
        e.Response = env.CreateWebResourceResponse(stream, 200, "OK", headers);
    }

    /// <summary>
    /// Chooses the Content-Type from the extension, case-insensitively; unlisted extensions fall
    /// back to a generic binary type.
    /// </summary>
    static string Mime(string path)
    {
        switch (Path.GetExtension(path).ToLowerInvariant())
        {
            case ".html": return "text/html; charset=utf-8";
            case ".css": return "text/css; charset=utf-8";
            case ".js": return "text/javascript; charset=utf-8";
            case ".png": return "image/png";
            case ".jpeg": case ".jpg": return "image/jpeg";
            case ".svg": return "image/svg+xml";
            case ".webp": return "image/webp";
            default: return "application/octet-stream";
        }
    }

    /// <summary>
    /// Callable from any thread: off the UI thread it re-posts itself; nothing is sent once
    /// disposed or before the web view exists.
    /// </summary>
    public void PostJson(string json)
    {
        if (IsDisposed) return;
        if (InvokeRequired) { BeginInvoke(new Action(() => PostJson(json))); return; }
        web.CoreWebView2?.PostWebMessageAsJson(json);
    }

    /// <summary>
    /// Releases the current mouse capture, then sends a message to this window's own handle;
    /// SendMessage is synchronous and returns once the window has handled it.
    /// </summary>
    public void BeginDrag()
    {
        ReleaseCapture();
        SendMessage(Handle, 0xA1, (IntPtr)2, IntPtr.Zero);
    }

    /// <summary>Pilote de test interne : script --dev-script exécuté sur la page, capture PNG --dev-capture.</summary>
    async Task DevHooksAsync()
    {
        // Runs at most once, and only with --dev plus a script or capture path.
        if (!opts.Dev || devDone) return;
        if (opts.DevScript == null && opts.DevCapture == null) return;
        devDone = true;
        // The delays give the page time to render after navigation and after the script has run.
        await Task.Delay(1500);
        if (opts.DevScript != null && File.Exists(opts.DevScript))
        {
            // The script's JSON result is written to the log.
            Log.Write("Script de test : " + await web.CoreWebView2.ExecuteScriptAsync(File.ReadAllText(opts.DevScript)));
            await Task.Delay(1200);
        }
        if (opts.DevCapture != null)
        {
            // Attente d'une page prête ; le script peut retarder la capture avec window.__devWait.
            for (int i = 0; i < 240; i++)
            {
                string waiting = await web.CoreWebView2.ExecuteScriptAsync(
                    "(document.querySelector('.launcher').classList.contains('is-ready')"
                    + " || !!document.querySelector('.toast.show')"
                    + " || !!document.querySelector('#install.open'))"
                    + " && !window.__devWait");
                if (waiting == "true") break;
                await Task.Delay(500);
            }
            await Task.Delay(600);
            try
            {
                using (FileStream fs = File.Create(opts.DevCapture))
                    await web.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, fs);
            }
            catch (Exception ex) { Log.Write("Capture de test : " + ex.Message); }
            // Closing after the capture ends the run, whether or not the capture succeeded.
            Close();
        }
    }
}
}
