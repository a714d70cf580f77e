/*
 * Extracts the embedded zip resource into a per-user Support folder named after the archive's
 * SHA-256, checking each entry's path, size and any existing copy before writing, then keeps every
 * extracted file open. Initialize must run first. It sets Root, Locale, Copies, Support and
 * Config, and it registers ResolveAssembly so that the two WebView2 assemblies recorded during
 * extraction load only from their extracted paths. Text reads localized strings from the embedded
 * copy table. VerifyVendorAssemblies tests the resolver against the recorded identities.
 * EmbeddedConfig reads payload.json directly from the embedded archive without extracting
 * anything.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

/// <summary>Embedded-content verification, support extraction, asset resolution, and localized copy lookup.</summary>
internal static class Bundle {
    /// <summary>
    /// Handles are opened with read-only sharing after each file is checked and are not closed
    /// here, so other processes can read the files but cannot open them for writing.
    /// </summary>
    private static readonly List<FileStream> locks = new List<FileStream>();
    /// <summary>
    /// Maps a full assembly display name to its extracted path. It is filled only for the two
    /// WebView2 DLLs.
    /// </summary>
    private static readonly Dictionary<string, string> assemblies = new Dictionary<string, string>(StringComparer.Ordinal);
    internal static string Locale = "en";
    internal static string Support;
    internal static string Root;
    internal static Payload Config;
    internal static Dictionary<string, Dictionary<string, string>> Copies;

    /// <summary>
    /// Keys get the "desktop.installer." prefix. A missing locale falls back to the "en" value, and
    /// a missing table or key returns a fixed default title.
    /// </summary>
    internal static string Text(string name) {
        var key = "desktop.installer." + name;
        Dictionary<string, string> values;
        if (Copies != null && Copies.TryGetValue(key, out values)) {
            string text;
            return values.TryGetValue(Locale, out text) ? text : values["en"];
        }
        return "Quavolor";
    }

    /// <summary>
    /// A missing resource throws Failure "BUNDLE_RESOURCE" instead of returning null.
    /// </summary>
    private static byte[] Resource(string name) {
        using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name)) {
            if (stream == null) throw new Failure("BUNDLE_RESOURCE");
            using (var memory = new MemoryStream()) { stream.CopyTo(memory); return memory.ToArray(); }
        }
    }

    internal static Payload EmbeddedConfig() {
        using (var archive = new ZipArchive(new MemoryStream(Resource("bundle.zip")), ZipArchiveMode.Read))
        using (var entry = archive.GetEntry("payload.json").Open())
        using (var reader = new StreamReader(entry)) return new JavaScriptSerializer().Deserialize<Payload>(reader.ReadToEnd());
    }

    internal static void Initialize(string root) {
        Root = root;
        // Any UI culture whose two-letter language is zh selects "zh"; every other culture uses
        // "en".
        Locale = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "zh" ? "zh" : "en";
        Copies = new JavaScriptSerializer().Deserialize<Dictionary<string, Dictionary<string, string>>>(Encoding.UTF8.GetString(Resource("copy.json")));
        Owned.DirectoryCheck(root);
        var supportRoot = Path.Combine(root, "Support");
        Owned.DirectoryCheck(supportRoot);
        var bytes = Resource("bundle.zip");
        // The folder name is the lowercase hex SHA-256 of the archive bytes, so a different bundle
        // extracts to its own folder while the same bundle reuses the existing one.
        using (var sha = SHA256.Create()) Support = Path.Combine(supportRoot, BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant());
        Owned.DirectoryCheck(Support);
        using (var archive = new ZipArchive(new MemoryStream(bytes), ZipArchiveMode.Read)) {
            long total = 0;
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var entry in archive.Entries) {
                var path = entry.FullName;
                // Rejects backslashes, a leading slash, "." or ".." segments, colons, names
                // repeated ignoring case, and entries over 10,000,000 bytes or with a negative
                // length.
                if (path.Contains("\\") || path.StartsWith("/") || path.Split('/').Any(x => x == ".." || x == "." || x.Contains(":")) || !names.Add(path) || entry.Length > 10000000 || entry.Length < 0) throw new Failure("BUNDLE_PATH");
                total += entry.Length;
                // The running total caps extraction at 40,000,000 bytes; five 9,000,000-byte
                // entries fail on the fifth.
                if (total > 40000000) throw new Failure("BUNDLE_SIZE");
                var destination = Path.GetFullPath(Path.Combine(Support, path.Replace('/', Path.DirectorySeparatorChar)));
                // The trailing separator stops a sibling such as "Support\abcX" from passing a
                // plain prefix match on "Support\abc".
                if (!destination.StartsWith(Support + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new Failure("BUNDLE_PATH");
                Owned.PathCheck(destination);
                Directory.CreateDirectory(Path.GetDirectoryName(destination));
                byte[] content;
                using (var stream = entry.Open()) using (var memory = new MemoryStream()) { stream.CopyTo(memory); content = memory.ToArray(); }
                // An existing file with identical bytes is reused, and one that differs throws
                // SUPPORT_TAMPERED instead of being overwritten. CreateNew also fails if the file
                // appears between the check and the write.
                if (!File.Exists(destination) || !File.ReadAllBytes(destination).SequenceEqual(content)) {
                    if (File.Exists(destination)) throw new Failure("SUPPORT_TAMPERED");
                    using (var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { output.Write(content, 0, content.Length); output.Flush(true); }
                }
                locks.Add(new FileStream(destination, FileMode.Open, FileAccess.Read, FileShare.Read));
                // Only these exact root-level names are recorded for resolution.
                if (path == "Microsoft.Web.WebView2.Core.dll" || path == "Microsoft.Web.WebView2.WinForms.dll")
                    assemblies.Add(AssemblyName.GetAssemblyName(destination).FullName, destination);
            }
        }
        AppDomain.CurrentDomain.AssemblyResolve += ResolveAssembly;
        var file = Path.Combine(Support, "payload.json");
        Config = new JavaScriptSerializer().Deserialize<Payload>(File.ReadAllText(file));
    }

    internal static Assembly ResolveAssembly(object sender, ResolveEventArgs args) {
        string path;
        // Unknown names return null so normal probing continues. Matching uses the full name,
        // including version and key token.
        if (!assemblies.TryGetValue(new AssemblyName(args.Name).FullName, out path)) return null;
        // Refuses if the same assembly is already loaded from any other path.
        foreach (var loaded in AppDomain.CurrentDomain.GetAssemblies())
            if (loaded.FullName == args.Name && !string.Equals(loaded.Location, path, StringComparison.OrdinalIgnoreCase))
                throw new Failure("SUPPORT_ASSEMBLY_LOCATION");
        var assembly = Assembly.LoadFrom(path);
        if (!string.Equals(assembly.Location, path, StringComparison.OrdinalIgnoreCase)) throw new Failure("SUPPORT_ASSEMBLY_LOCATION");
        return assembly;
    }

    internal static void VerifyVendorAssemblies() {
        foreach (var item in assemblies) {
            var version = new AssemblyName(item.Key);
            version.Version = new Version(0, 0, 0, 0);
            if (ResolveAssembly(null, new ResolveEventArgs(version.FullName)) != null) throw new Failure("SUPPORT_ASSEMBLY_IDENTITY");
            var assembly = ResolveAssembly(null, new ResolveEventArgs(item.Key));
            if (assembly.FullName != item.Key || !string.Equals(assembly.Location, item.Value, StringComparison.OrdinalIgnoreCase)) throw new Failure("SUPPORT_ASSEMBLY_LOCATION");
        }
        // Checked after the loop, so a bundle lacking either DLL fails here.
        if (assemblies.Count != 2) throw new Failure("SUPPORT_ASSEMBLY_MISSING");
    }
}
