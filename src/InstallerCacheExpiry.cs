/*
 * Expires files from an installer download cache, touching only names that match the cache's own
 * patterns. Touch rewrites a marker whose write time Sweep reads. Sweep deletes a matching file
 * only when both the marker and the file are at least seven days older than now. Clear deletes
 * every matching file with no age test.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;

internal static class InstallerCacheExpiry
{
    internal static bool Eligible(string name)
    {
        return Regex.IsMatch(name, "^[a-f0-9]{64}\\.(partial|7z|zip)$|^(rejected|rejected-archive|range-rejected)-[A-Fa-f0-9-]{32,36}$");
    }
    internal static void Touch(string cache)
    {
        string marker = Path.Combine(cache, "download-last-open");
        Owned.PathCheck(marker);
        File.WriteAllText(marker, "1");
    }
    internal static int Sweep(string cache, DateTime now)
    {
        Owned.DirectoryCheck(cache);
        int skippedUnownedLocks = 0;
        string marker = Path.Combine(cache, "download-last-open");
        Owned.PathCheck(marker);
        DateTime last = File.Exists(marker) ? File.GetLastWriteTimeUtc(marker) : DateTime.MinValue;
        foreach (string path in Directory.GetFiles(cache))
            if (Eligible(Path.GetFileName(path)))
            {
                Owned.PathCheck(path);
                if (last <= now.AddDays(-7) && File.GetLastWriteTimeUtc(path) <= now.AddDays(-7))
                {
                    try
                    {
                        // Opening with FileShare.None throws IOException while any other handle is
                        // open, so in-use files are counted and left. The count returned also
                        // includes files that are too new.
                        using (new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None)) { }
                        File.Delete(path);
                    }
                    catch (IOException) { skippedUnownedLocks++; }
                }
                else
                    skippedUnownedLocks++;
            }
        return skippedUnownedLocks;
    }
    internal static void Clear(string cache)
    {
        Owned.DirectoryCheck(cache);
        foreach (string path in Directory.GetFiles(cache))
            if (Eligible(Path.GetFileName(path)))
            {
                Owned.PathCheck(path);
                File.Delete(path);
            }
    }
}
