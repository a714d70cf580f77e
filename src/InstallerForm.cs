/*
 * Hosts the installer UI in a WebView2 control that may show only the extracted index.html, and
 * relays the page's string messages to an InstallerEngine created on load. The engine runs on a
 * worker thread and reports state through a callback that marshals to the UI thread, stores the
 * value in last and pushes it to the page through Render. The flags busy, finished and ready
 * coordinate install and launch. The closeRequested, draining and drained flags coordinate
 * shutdown: closing during work asks the engine to cancel, and an idle close first drains
 * telemetry. Startup failures show a native dialog that offers the full-package download.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

/// <summary>Installer window with strict WebView origin and action bridge plus a minimal startup diagnostic path.</summary>
internal sealed class InstallerForm : Form {
    private readonly WebView2 web = new WebView2();
    private InstallerEngine engine;
    private bool busy;
    private bool finished;
    private bool ready;
    private double dpi = 1;
    /// <summary>
    /// Holds the latest engine state, which is replayed once the page is ready because Render
    /// ignores calls before then.
    /// </summary>
    private Dictionary<string, object> last = new Dictionary<string, object> { { "phase", "loading" } };
    private bool closeRequested;
    private bool draining;
    private bool drained;
    protected override void WndProc(ref Message message) {
        // Another instance posts ActivationMessage, and this restores the window and brings it to
        // the foreground.
        if (message.Msg == (int)Native.ActivationMessage) { Native.ShowWindow(Handle, 9); Native.SetForegroundWindow(Handle); }
        base.WndProc(ref message);
    }

    internal InstallerForm() {
        Text = Bundle.Text("titleWindows");
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        ClientSize = new Size(640, 402); FormBorderStyle = FormBorderStyle.FixedSingle; MaximizeBox = false; StartPosition = FormStartPosition.CenterScreen;
        // Automatic scaling is off; Loaded scales the window by the measured DPI instead.
        AutoScaleMode = AutoScaleMode.None; web.Dock = DockStyle.Fill; Controls.Add(web); Load += Loaded; FormClosing += OnClosing;
    }

    private async void Loaded(object sender, EventArgs args) {
        try {
            // The factor is relative to 96 DPI, so at 144 DPI the client area becomes 960 by 603
            // pixels.
            using (var graphics = Graphics.FromHwnd(Handle)) dpi = graphics.DpiX / 96.0;
            ClientSize = new Size((int)(640 * dpi), (int)(402 * dpi));
            // Engine reports may arrive on any thread. BeginInvoke moves them to the UI thread,
            // and reports are dropped before the handle exists or after disposal.
            engine = new InstallerEngine(Bundle.Config, Bundle.Root, Bundle.Support, value => { if (!IsDisposed && IsHandleCreated) BeginInvoke((Action)(() => { last = value; Render(value); })); });
            engine.CreateDevelopmentShortcuts = Entry.DesktopIntegration;
            engine.InitializeReporting();
            engine.State("loading");
            // The loader DLL comes from the Support folder, and browser data is kept under
            // Root\WebView.
            CoreWebView2Environment.SetLoaderDllFolderPath(Bundle.Support);
            var environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(Bundle.Root, "WebView"));
            await web.EnsureCoreWebView2Async(environment);
            web.CoreWebView2.Settings.AreDevToolsEnabled = false; web.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false; web.CoreWebView2.Settings.IsStatusBarEnabled = false;
            var index = new Uri(Path.Combine(Bundle.Support, "ui", "index.html")).AbsoluteUri;
            // Cancels every navigation whose URI is not exactly the index page.
            web.CoreWebView2.NavigationStarting += (s, e) => { if (e.Uri != index) e.Cancel = true; };
            // During an install, a browser crash cancels the install and the form closes once
            // cancellation ends. Otherwise it shows the fatal message and closes at once. The
            // second argument tells whether the page was still loading.
            web.CoreWebView2.ProcessFailed += (s, e) => {
                engine.StartupFailure("WEBVIEW_PROCESS_FAILED", !ready);
                engine.State("error", "code", "WEBVIEW_PROCESS_FAILED", "failedPhase", engine.Phase);
                if (busy) { if (engine.Cancel()) closeRequested = true; }
                else { MessageBox.Show(Bundle.Text("fatalBody"), Text, MessageBoxButtons.OK, MessageBoxIcon.Error); Close(); }
            };
            web.CoreWebView2.NewWindowRequested += (s, e) => { e.Handled = true; };
            web.CoreWebView2.PermissionRequested += (s, e) => { e.State = CoreWebView2PermissionState.Deny; };
            web.CoreWebView2.DownloadStarting += (s, e) => { e.Cancel = true; };
            // Ignores messages from any other source and non-string messages. The "event:" prefix
            // forwards the rest to the engine, and "launch" only acts after a finished install.
            web.CoreWebView2.WebMessageReceived += (s, e) => {
                if (e.Source != index) return;
                string message;
                try { message = e.TryGetWebMessageAsString(); }
                catch { return; }
                if (message.StartsWith("event:", StringComparison.Ordinal)) { engine.Business(message.Substring(6)); return; }
                if (message == "retry") { engine.Action("retry"); StartInstall(); return; }
                // Asks a running install to retry immediately, or starts a new one if idle.
                if (message == "retry-now") { if (busy) engine.RetryNow(); else StartInstall(); return; }
                if (message == "launch" && finished) Launch();
                else if (message == "fallback") { engine.Action("fallback"); Open(engine.FullPackageUrl); }
                else if (message == "requirements") Open(Bundle.Config.environment == "test" ? "https://test.app-vendor.example/resources.html#download" : "https://www.app-vendor.example/desktop-download/");
                else if (message == "update-installer") Open(Bundle.Config.BackendOrigin + "/gateway/v1/download/windows-x64");
                else if (message == "help") { engine.Action("help"); Open(Bundle.Config.BackendOrigin + "/"); }
            };
            web.CoreWebView2.NavigationCompleted += (s, e) => {
                // Only the first completed navigation sets up the page.
                if (ready) return;
                if (!e.IsSuccess) { engine.State("error", "code", "WEBVIEW_NAVIGATION_FAILED", "failedPhase", "loading"); ShowStartupFallback("WEBVIEW_NAVIGATION_FAILED", false); Close(); return; }
                ready = true;
                // The init frame sends the whole copy table plus metadata, and openCount defaults
                // to 1 when the engine has no identity.
                Render(new Dictionary<string, object> { { "phase", "init" }, { "copy", Bundle.Copies }, { "locale", Bundle.Locale }, { "metadata", new Dictionary<string, object> { { "openCount", engine.Identity == null ? 1 : engine.Identity.open_count }, { "platform", "windows" }, { "version", Bundle.Config.version }, { "total", Bundle.Config.size }, { "architecture", "x64" }, { "development", Bundle.Config.development }, { "location", engine.Target } } } });
                // Replays state that may have arrived before the page was ready.
                Render(last);
                StartInstall();
            };
            web.CoreWebView2.Navigate(index);
        } catch (Exception error) {
            if (engine != null) engine.State("error", "code", Entry.Code(error));
            // A missing WebView2 runtime gets its own code and message text.
            ShowStartupFallback(error is WebView2RuntimeNotFoundException ? "WEBVIEW_RUNTIME_MISSING" : Entry.Code(error), error is WebView2RuntimeNotFoundException);
            Close();
        }
    }

    private void ShowStartupFallback(string code, bool missing) {
        if (engine != null) engine.StartupFailure(code, true);
        using (var fallback = new Form { Text = Text, ClientSize = new Size(500, 180), StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false }) {
            var text = new Label { Text = Bundle.Text(missing ? "runtimeMissing" : "fatalBody"), Location = new Point(20, 20), Size = new Size(460, 85) };
            // The size is shown in MiB, rounded, so 157286400 bytes shows as "150".
            var button = new Button { Text = Bundle.Text("fullInstaller").Replace("{total}", Math.Round(Bundle.Config.size / 1048576.0).ToString(CultureInfo.InvariantCulture)), Location = new Point(20, 115), Size = new Size(460, 40) };
            // Errors from reporting or opening the URL are swallowed so the dialog still closes.
            button.Click += (a, b) => { try { if (engine != null) engine.FullPackageClicked(); Open(engine == null ? "https://www.app-vendor.example/" : engine.FullPackageUrl); } catch { } fallback.Close(); };
            fallback.Controls.Add(text); fallback.Controls.Add(button); fallback.ShowDialog(this);
        }
    }

    private static void Open(string url) { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
    /// <summary>
    /// The script returns the body's scroll height. The height is clamped to 402–470 logical pixels
    /// and scaled by dpi; at dpi 1.25 a 500-pixel page gives 587. Unparsable results and script
    /// errors are ignored.
    /// </summary>
    private async void Render(Dictionary<string, object> value) {
        if (!ready || web.CoreWebView2 == null) return;
        try {
            double height;
            if (double.TryParse(await web.ExecuteScriptAsync("window.render(" + new JavaScriptSerializer().Serialize(value) + "); document.body.scrollHeight"), NumberStyles.Number, CultureInfo.InvariantCulture, out height)) {
                var next = (int)(Math.Max(402, Math.Min(470, height)) * dpi);
                if (ClientSize.Height != next) ClientSize = new Size((int)(640 * dpi), next);
            }
        } catch { }
    }

    private async void StartInstall() {
        if (busy) return;
        // Clearing closeRequested keeps a cancel from an earlier run from closing the window after
        // a retry.
        busy = true; finished = false; closeRequested = false; engine.Reset();
        // The install runs on the thread pool, and success launches automatically. A cancellation
        // closes the form only when a close asked for it.
        try { await Task.Run(async () => { await engine.Install(); }); busy = false; finished = true; Launch(); }
        catch (Exception error) { var failedPhase = engine.Phase; busy = false; engine.State(error is OperationCanceledException ? "cancelled" : "error", "code", Entry.Code(error), "failedPhase", failedPhase); if (closeRequested && error is OperationCanceledException) Close(); }
    }

    private async void Launch() {
        // Prevents a double launch and a launch before the install finishes. Setting busy also
        // makes closing request cancellation during launch.
        if (busy || !finished) return;
        engine.Action("launch"); busy = true;
        // Waits one second after a successful launch before closing.
        try { await Task.Run(engine.Launch); busy = false; await Task.Delay(1000); Close(); }
        catch (Exception error) { busy = false; engine.State("launch-error", "code", Entry.Code(error)); }
    }

    /// <summary>
    /// While busy, closing is refused and cancellation is requested instead. When idle, the first
    /// close is cancelled and telemetry is drained, then Close runs again and passes because
    /// drained is set. The draining flag ignores repeated closes during the drain.
    /// </summary>
    private async void OnClosing(object sender, FormClosingEventArgs e) {
        if (busy) { e.Cancel = true; if (engine.Cancel()) closeRequested = true; return; }
        if (engine == null || drained) return;
        e.Cancel = true;
        if (draining) return;
        draining = true;
        engine.Closed();
        await engine.DrainTelemetry();
        drained = true;
        Close();
    }
}
