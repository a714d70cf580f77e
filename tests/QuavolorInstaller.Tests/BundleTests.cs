/*
 * Checks the installer's embedded resources: the configuration payload from Bundle.EmbeddedConfig,
 * the entry layout of the bundle.zip archive, and the copy.json text table that Bundle.Text reads
 * through the static Bundle.Copies and Bundle.Locale fields. The text test writes those static
 * fields itself, so any later reader of them sees the values it leaves behind.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

public class BundleTests
{
    private static Stream Resource(string name) { return typeof(Bundle).Assembly.GetManifestResourceStream(name); }

    [Fact]
    public void EmbeddedConfigIsTheProductionPayload()
    {
        var payload = Bundle.EmbeddedConfig();
        Assert.Equal("production", payload.environment);
        Assert.False(payload.development);
        Assert.Equal(-1, payload.file_count);
        // The install key must be the literal prefix followed by 36 hex digits or dashes, the
        // shape of a hyphenated GUID.
        Assert.Matches("^Software\\\\[0-9a-fA-F-]{36}$", payload.install_registry_key);
        // Substring(9) drops the nine-character prefix "Software\", so the uninstall key must end
        // with that same GUID.
        Assert.EndsWith(payload.install_registry_key.Substring(9), payload.uninstall_registry_key);
        Assert.Matches("^[a-f0-9]{64}$", payload.helper_sha256);
        Assert.Matches("^[a-f0-9]{64}$", payload.sha256);
        Assert.True(payload.size > 0);
        Assert.Equal("https://cloud.backend.example/gateway/v1/download/windows-x64/full", payload.url);
    }

    [Fact]
    public void BundleHoldsThePageAndTheWebViewFilesAtItsRoot()
    {
        using (var archive = new ZipArchive(Resource("bundle.zip"), ZipArchiveMode.Read))
        {
            var names = archive.Entries.Select(entry => entry.FullName).ToArray();
            Assert.Subset(new HashSet<string>(names), new HashSet<string> { "payload.json", "ui/index.html", "Microsoft.Web.WebView2.Core.dll", "Microsoft.Web.WebView2.WinForms.dll", "WebView2Loader.dll" });
            // Entry names must use forward slashes as separators, never backslashes.
            Assert.DoesNotContain(names, name => name.Contains("\\"));
        }
    }

    [Fact]
    public void EveryTextTheCodeAsksForHasEnglishAndChinese()
    {
        string json;
        using (var reader = new StreamReader(Resource("copy.json"), Encoding.UTF8)) json = reader.ReadToEnd();
        Bundle.Copies = new JavaScriptSerializer().Deserialize<Dictionary<string, Dictionary<string, string>>>(json);
        Assert.All(Bundle.Copies.Values, values => Assert.True(values.ContainsKey("en") && values.ContainsKey("zh")));
        foreach (var name in new[] { "titleWindows", "fatalBody", "runtimeMissing", "fullInstaller" })
        {
            Bundle.Locale = "en";
            var english = Bundle.Text(name);
            Bundle.Locale = "zh";
            Assert.NotEqual("Quavolor", english);
            Assert.NotEqual(english, Bundle.Text(name));
        }
        // Locale is still "zh" after the loop, so this checks that the placeholder survives in the
        // Chinese text.
        Assert.Contains("{total}", Bundle.Text("fullInstaller"));
    }
}
