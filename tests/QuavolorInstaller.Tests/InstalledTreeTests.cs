/*
 * Builds a temporary App tree beside an Outside folder, adds symbolic links through libc, and
 * checks that InstalledTree.Check accepts a directory link staying under the root but throws a
 * Failure coded REPARSE_PATH for one leading out or for a file link. The constructor gives each
 * test a fresh tree and Dispose deletes it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Xunit;

public class InstalledTreeTests : IDisposable
{
    [DllImport("libc", SetLastError = true)]
    private static extern int symlink(string target, string link);

    private readonly string top = Path.Combine(Path.GetTempPath(), "quavolor-tree-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Maps each created link path to its target; Check gets a resolver returning the mapped
    /// target, or the path itself when it is no link.
    /// </summary>
    private readonly Dictionary<string, string> links = new Dictionary<string, string>();
    private readonly string root;

    public InstalledTreeTests()
    {
        root = Path.Combine(top, "App");
        Directory.CreateDirectory(Path.Combine(root, "resources"));
        Directory.CreateDirectory(Path.Combine(top, "Outside"));
        File.WriteAllText(Path.Combine(root, "resources", "app.asar"), "x");
    }

    public void Dispose() { Directory.Delete(top, true); }

    private void Link(string name, string target)
    {
        var link = Path.Combine(root, name);
        // symlink returns 0 on success, so a failed link stops the test before Check runs.
        Assert.Equal(0, symlink(target, link));
        links[link] = target;
    }

    private void Check()
    {
        InstalledTree.Check(root, CancellationToken.None, path => { }, path => links.ContainsKey(path) ? links[path] : path);
    }

    [Fact]
    public void AcceptsADirectoryLinkThatStaysInside()
    {
        Link("current", Path.Combine(root, "resources"));
        Check();
    }

    [Fact]
    public void RejectsADirectoryLinkThatLeadsOut()
    {
        Link("escape", Path.Combine(top, "Outside"));
        Assert.Equal("REPARSE_PATH", Assert.Throws<Failure>(() => Check()).Code);
    }

    [Fact]
    public void RejectsAFileLink()
    {
        // The target lies inside the root, so the rejection comes only from this being a file
        // link.
        Link("app.asar", Path.Combine(root, "resources", "app.asar"));
        Assert.Equal("REPARSE_PATH", Assert.Throws<Failure>(() => Check()).Code);
    }
}
