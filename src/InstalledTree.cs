/*
 * Walks an installed directory tree and hands every path it reaches to a caller-supplied check,
 * refusing links that lead outside the tree. Check resolves the root's final location once through
 * finalDirectory. Walk then recurses depth first, passing original paths to checkPath but
 * comparing reparse-point targets against that resolved root. Cancellation is tested before each
 * directory and each entry.
 */
using System;
using System.IO;
using System.Threading;

internal static class InstalledTree
{
    internal static void Check(string root, CancellationToken token, Action<string> checkPath,
        Func<string, string> finalDirectory)
    {
        checkPath(root);
        // TrimEnd makes "C:\app\" and "C:\app" equal, so the later prefix test with root plus one
        // separator matches correctly.
        string originalRoot = Path.GetFullPath(finalDirectory(root)).TrimEnd(Path.DirectorySeparatorChar);
        Walk(Path.GetFullPath(root), originalRoot, token, checkPath, finalDirectory);
    }
    private static void Walk(string directory, string root, CancellationToken token,
        Action<string> checkPath, Func<string, string> finalDirectory)
    {
        token.ThrowIfCancellationRequested();
        checkPath(directory);
        foreach (string child in Directory.EnumerateFileSystemEntries(Environment.OSVersion.Platform == PlatformID.Win32NT ? @"\\?\" + directory : directory))
        {
            token.ThrowIfCancellationRequested();
            // On Windows the entries come back with the \\?\ prefix, so it is stripped before
            // checking or recursing; Walk adds it again for the next enumeration.
            string originalChild = child.StartsWith(@"\\?\", StringComparison.Ordinal) ? child.Substring(4) : child;
            FileAttributes attributes = File.GetAttributes(child);
            if ((attributes & FileAttributes.ReparsePoint) != 0) {
                // A reparse point that is not a directory is always refused; a directory link is
                // accepted only when its resolved target is the root itself or lies under root,
                // and it is checked but never entered.
                if ((attributes & FileAttributes.Directory) == 0) throw new Failure("REPARSE_PATH");
                string final = Path.GetFullPath(finalDirectory(originalChild)).TrimEnd(Path.DirectorySeparatorChar);
                                if (!string.Equals(final, root, StringComparison.OrdinalIgnoreCase) &&
                    !final.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    throw new Failure("REPARSE_PATH");
                checkPath(final);
            } else {
            checkPath(originalChild);
            if ((attributes & FileAttributes.Directory) != 0) Walk(originalChild, root, token, checkPath, finalDirectory);
            }
        }
    }
}
