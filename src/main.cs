/*
 * Chooses the process mode from its arguments and guards it with a per-user mutex, so a second
 * launch only signals the existing window. After Bundle.Initialize it runs one of three paths: a
 * protocol self-test, a headless install that prints each state as JSON, or the WinForms UI. Any
 * exception reaching Main is logged as a code to a temp file and shown as a fatal message, and
 * Main returns 1. Code turns exceptions into the short codes used by the UI and by engine reports.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;
using System.Web.Script.Serialization;

/// <summary>Process entry, single-instance activation, and deterministic protocol self-test.</summary>
internal static class Entry {
    [STAThread]
    private static int Main(string[] args) {
        try {
            // These switches enable strong cryptography, system-default TLS versions and modern
            // long-path handling.
            AppContext.SetSwitch("Switch.System.Net.DontEnableSchUseStrongCrypto", false);
            AppContext.SetSwitch("Switch.System.Net.DontEnableSystemDefaultTlsVersions", false);
            AppContext.SetSwitch("Switch.System.IO.UseLegacyPathHandling", false);
            AppContext.SetSwitch("Switch.System.IO.BlockLongPaths", false);
            // Passing a test root turns off desktop integration, which the form hands to the
            // engine as CreateDevelopmentShortcuts.
            DesktopIntegration = Argument(args, "--test-root") == null;
            // Reads the embedded config before Initialize so development builds get a separate
            // folder under LocalApplicationData.
            var root = Argument(args, "--test-root") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Bundle.EmbeddedConfig().development ? "Quavolor Installer Test" : "Quavolor Installer");
            // The name includes the user's SID in the Local namespace, so each user has its own
            // instance.
            var mutexName = @"Local\QuavolorInstallerTrial-" + WindowsIdentity.GetCurrent().User.Value;
            bool created;
            using (var instance = new Mutex(true, mutexName, out created)) {
                // The second instance posts the activation message to handle 0xffff and exits with
                // 0.
                if (!created) { Native.PostMessage(new IntPtr(0xffff), Native.ActivationMessage, IntPtr.Zero, IntPtr.Zero); return 0; }
                // A headless install without an explicit test root throws instead of using the
                // default location.
                if (args.Contains("--verify-install") && Argument(args, "--test-root") == null) throw new Failure("TEST_ROOT_REQUIRED");
                Bundle.Initialize(Path.GetFullPath(root));
                // The language override is honoured only with a test root, and only for "zh" or
                // "en".
                if (Argument(args, "--test-root") != null && new[] { "zh", "en" }.Contains(Argument(args, "--language"))) Bundle.Locale = Argument(args, "--language");
                if (args.Contains("--protocol-test")) { Bundle.VerifyVendorAssemblies(); return ProtocolSelfTest(); }
                if (args.Contains("--verify-install")) {
                    var engine = new InstallerEngine(Bundle.Config, Bundle.Root, Bundle.Support, value => Console.WriteLine(new JavaScriptSerializer().Serialize(value)));
                    // The value is in invariant-culture seconds, so "2.5" cancels after 2500 ms;
                    // without it the timer never fires.
                    using (var timer = new System.Threading.Timer(_ => engine.Cancel(), null, Argument(args, "--cancel-after") == null ? Timeout.Infinite : (int)(double.Parse(Argument(args, "--cancel-after"), System.Globalization.CultureInfo.InvariantCulture) * 1000), Timeout.Infinite))
                    try { engine.Install().GetAwaiter().GetResult(); return 0; }
                    catch (Exception error) { engine.State("error", "code", Code(error), "failedPhase", engine.Phase); return 1; }
                }
                RunUi();
                return 0;
            }
        }
        catch (Exception error) { try { File.AppendAllText(Path.Combine(Path.GetTempPath(), "quavolor-installer-startup.log"), DateTime.UtcNow.ToString("o") + " " + Code(error) + "\n"); } catch { } MessageBox.Show(Bundle.Text("fatalBody"), Bundle.Text("titleWindows"), MessageBoxButtons.OK, MessageBoxIcon.Error); return 1; }
    }

    internal static bool DesktopIntegration = false;

    /// <summary>
    /// Returns the token after the first exact match of key, or null when the key is absent or is
    /// the last argument.
    /// </summary>
    internal static string Argument(string[] args, string key) {
        var index = Array.IndexOf(args, key);
        return index >= 0 && index + 1 < args.Length ? args[index + 1] : null;
    }

    internal static string Code(Exception error) {
        var failure = error as Failure;
        if (failure != null) return failure.Code;
        var native = error as System.ComponentModel.Win32Exception;
        // Win32 codes 225 and 226 map to SECURITY_BLOCKED. So do HRESULTs whose low 16 bits match,
        // as 0x800700E1 has a low word of 0xE1, which is 225.
        if (native != null && (native.NativeErrorCode == 225 || native.NativeErrorCode == 226)) return "SECURITY_BLOCKED";
        if ((error.HResult & 0xffff) == 225 || (error.HResult & 0xffff) == 226) return "SECURITY_BLOCKED";
        if (error is OperationCanceledException) return "CANCELLED";
        // Exceptions not matched above report their type name.
        return error.GetType().Name;
    }

    /// <summary>
    /// NoInlining keeps this body, with its InstallerForm reference, out of Main's compilation, so
    /// UI types load only when it runs, after Bundle.Initialize.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void RunUi() {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new InstallerForm());
    }

    /// <summary>
    /// Feeds a valid two-frame sequence to ProgressFrames and then gives seven single-change
    /// variants to fresh parsers. The changes are a foreign session, seq 2, completed 3, total 3,
    /// phase "extracted", trailing text and schema 2. passed ends at 8 and is written under Root.
    /// </summary>
    private static int ProtocolSelfTest() {
        var session = Guid.NewGuid().ToString();
        var start = "{\"schema_version\":1,\"session_id\":\"" + session + "\",\"seq\":1,\"phase\":\"extracting\",\"completed_files\":0,\"total_files\":2}";
        var frames = new ProgressFrames(session, 2);
        frames.Parse(start);
        frames.Parse(start.Replace("\"seq\":1", "\"seq\":2").Replace("extracting", "extracted").Replace("\"completed_files\":0", "\"completed_files\":2"));
        frames.Finish();
        var cases = new[] { start.Replace(session, Guid.NewGuid().ToString()), start.Replace("\"seq\":1", "\"seq\":2"), start.Replace("\"completed_files\":0", "\"completed_files\":3"), start.Replace("\"total_files\":2", "\"total_files\":3"), start.Replace("extracting", "extracted"), start + "x", start.Replace("schema_version\":1", "schema_version\":2") };
        int passed = 1;
        // If any variant is accepted, PROTOCOL_SELF_TEST is thrown. Exceptions other than Failure
        // reach Main's handler.
        foreach (var bad in cases) { var rejected = false; try { new ProgressFrames(session, 2).Parse(bad); } catch (Failure) { rejected = true; } if (!rejected) throw new Failure("PROTOCOL_SELF_TEST"); passed++; }
        File.WriteAllText(Path.Combine(Bundle.Root, "protocol-results.json"), "{\"passed\":" + passed + "}");
        return 0;
    }
}
