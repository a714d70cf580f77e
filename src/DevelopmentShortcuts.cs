/*
 * Creates or updates the desktop and Start-menu Programs shortcuts that launch Quavolor.exe from a
 * target folder with a per-profile data directory, treating all shortcut paths as one
 * all-or-nothing change. Ensure first plans each destination, switching to a "Quavolor Test.lnk"
 * beside any shortcut that points elsewhere. It then stages each new link in a random sibling
 * file, which Write builds and Verify reads back. Only after every destination is confirmed
 * unchanged does it move or replace the staged files into place. Any failure undoes the committed
 * shortcuts in reverse order using byte snapshots, and the finally block sends shell
 * notifications.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

static class DevelopmentShortcuts {
  /// <summary>
  /// Per-destination record shared by the planning, staging, commit and rollback phases. Original
  /// holds the bytes seen at planning, or null when no file existed, and every later check compares
  /// against it. Written holds the staged link's bytes so rollback can tell whether the file in
  /// place is still the one this code put there. Backup and Recovery are sibling files that briefly
  /// hold the old link and the written link.
  /// </summary>
  sealed class Change {
    internal string Path;
    internal string Temporary;
    internal string Backup;
    internal string Recovery;
    internal byte[] Original;
    internal byte[] Written;
    internal bool Committed;
  }
  [DllImport("shell32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
  static extern void SHChangeNotify(int change, uint flags, string path, IntPtr other);
  /// <summary>
  /// Errors from the shell call are swallowed, so a failed notification never turns a finished
  /// shortcut change into a failure.
  /// </summary>
  static void Notify(string path, int change) {
    try { SHChangeNotify(change, 0x3005, path, IntPtr.Zero); }
    catch { } // best-effort shortcut notification
  }
  /// <summary>
  /// COM interop calls these methods by slot position, so the declaration order must match the
  /// native interface, including members this code never calls.
  /// </summary>
  [ComImport]
  [Guid("000214F9-0000-0000-C000-000000000046")]
  [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  interface IShellLink {
    void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder file, int count, IntPtr data, uint flags);
    void GetIDList(out IntPtr list);
    void SetIDList(IntPtr list);
    void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder text, int count);
    void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string text);
    void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder path, int count);
    void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string path);
    void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder arguments, int count);
    void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string arguments);
    void GetHotkey(out short key);
    void SetHotkey(short key);
    void GetShowCmd(out int command);
    void SetShowCmd(int command);
    void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder path, int count, out int index);
    void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string path, int index);
    void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string path, uint reserved);
    void Resolve(IntPtr window, uint flags);
    void SetPath([MarshalAs(UnmanagedType.LPWStr)] string path);
  }
  /// <summary>
  /// Example: profile C:\Data\P yields --user-data-dir="C:\Data\P". Verify compares the saved
  /// arguments against this exact string, so Write and Verify must both build it here.
  /// </summary>
  internal static string Arguments(string profile) {
    return "--user-data-dir=\"" + profile + "\"";
  }
  internal static void Ensure(string target, string profile, string[] paths = null) {
    string executable = Path.Combine(target, "Quavolor.exe");
    Owned.PathCheck(executable); Owned.PathCheck(profile);
    if (!File.Exists(executable)) throw new Failure("SHORTCUT_TARGET");
    List<Change> changes = new List<Change>();
    // residue is set only when rollback fails. It makes the finally block keep the Backup and
    // Recovery files, which may then hold the only copy of an earlier link.
    bool residue = false;
    // notify becomes true only after every change is committed, so per-file notifications are
    // never sent for a failed run.
    bool notify = false;
    try {
      HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      foreach (string candidate in paths ?? new[] {
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Quavolor.lnk"),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Quavolor.lnk") }) {
        // Full paths let the duplicate check below treat two spellings of one file as the same
        // destination.
        string canonical = Path.GetFullPath(candidate);
        byte[] currentContent = Snapshot(canonical);
        string alternate = Path.Combine(Path.GetDirectoryName(canonical), "Quavolor Test.lnk");
        // A shortcut that exists but points elsewhere is left alone, and the plan moves to
        // "Quavolor Test.lnk" in the same folder. Example: a desktop Quavolor.lnk targeting
        // another program, with no test link present, yields a Change for Quavolor Test.lnk with
        // Original null, so that link is later created rather than replaced.
        if (currentContent != null && !Owns(canonical, executable, currentContent)) {
          canonical = alternate;
          currentContent = Snapshot(canonical);
          if (currentContent != null && !Owns(canonical, executable, currentContent)) throw new Failure("SHORTCUT_CONFLICT");
        } else if (currentContent == null && File.Exists(alternate)) {
          byte[] alternateContent = Snapshot(alternate);
          if (Owns(alternate, executable, alternateContent)) {
            canonical = alternate; currentContent = alternateContent;
          }
        }
        // Two entries that resolve to one file (compared ignoring case) would be committed twice,
        // so this is refused before anything is written.
        if (!seen.Add(canonical)) throw new Failure("SHORTCUT_CONFLICT");
        // A read-only existing link is refused here, before any temporary file is made.
        if (currentContent != null && (File.GetAttributes(canonical) & FileAttributes.ReadOnly) != 0) throw new Failure("SHORTCUT_STATE");
        changes.Add(new Change { Path = canonical, Original = currentContent });
      }
      foreach (Change change in changes) {
        Directory.CreateDirectory(Path.GetDirectoryName(change.Path));
        // Staging in the destination folder keeps the later move or replace inside one directory.
        // Each staged link is read back by Verify, and its bytes are kept in Written for rollback.
        change.Temporary = Sibling(change.Path);
        Write(change.Temporary, target, profile); Verify(change.Temporary, target, profile);
        change.Written = Snapshot(change.Temporary);
      }
      // Every destination is checked against its planned bytes before the first commit, so a
      // change made in the meantime aborts the run with nothing replaced. The check is repeated
      // just before each commit.
      foreach (Change change in changes) Unchanged(change);
      foreach (Change change in changes) {
        Unchanged(change);
        Owned.PathCheck(change.Temporary);
        // A new destination is filled by File.Move, which throws if a file has appeared there. An
        // existing one goes through File.Replace, which keeps the old link in Backup.
        if (change.Original == null) {
          File.Move(change.Temporary, change.Path);
        } else {
          change.Backup = Sibling(change.Path);
          File.Replace(change.Temporary, change.Path, change.Backup);
        }
        // Committed is set before the backup comparison, so if the replaced file turns out not to
        // be the planned one, rollback still undoes this commit.
        change.Committed = true;
        if (change.Original != null && !Equal(change.Original, Snapshot(change.Backup))) throw new Failure("SHORTCUT_CHANGED");
      }
      notify = true;
      return;
    } catch (Exception exception) {
      // A backup left by an uncommitted replace means the old link may now exist only in that
      // backup. The run is therefore treated as a failed rollback, and the backup is kept.
      bool rollback = true;
      foreach (Change unfinished in changes) {
        if (!unfinished.Committed && unfinished.Backup != null && File.Exists(unfinished.Backup)) {
          rollback = false;
        }
      }
      // Commits are undone newest first. The file in place is moved to a Recovery sibling and
      // compared with Written; if another link is there, it is moved back and this change counts
      // as not rolled back. Otherwise the old link returns from Backup, or, for a new shortcut,
      // the path is left empty.
      for (int index = changes.Count - 1; index >= 0; --index) {
        Change change = changes[index];
        if (!change.Committed) continue;
        try {
          Owned.PathCheck(change.Path);
          change.Recovery = Sibling(change.Path);
          File.Move(change.Path, change.Recovery);
          if (!Equal(change.Written, Snapshot(change.Recovery))) {
            File.Move(change.Recovery, change.Path);
            throw new Failure("SHORTCUT_CHANGED");
          }
          if (change.Original != null) {
            Owned.PathCheck(change.Backup);
            File.Move(change.Backup, change.Path);
          }
          Cleanup(change.Recovery);
        } catch {
          rollback = false;
        }
      }
      if (!rollback) {
        residue = true; throw new Failure("SHORTCUT_ROLLBACK_FAILED");
      }
      // Failure codes raised in the try block pass through unchanged; any other exception is
      // reported as SHORTCUT_CREATE.
      if (exception is Failure) throw;
      throw new Failure("SHORTCUT_CREATE");
    } finally {
      // Temporary files are always removed; a committed one no longer exists, so Cleanup skips it.
      // Backup and Recovery files are deleted unless rollback failed.
      foreach (Change change in changes) {
        Cleanup(change.Temporary);
        if (!residue) { Cleanup(change.Backup); Cleanup(change.Recovery); }
      }
      if (notify) {
        foreach (Change change in changes) {
          Notify(change.Path, change.Original == null ? 0x2 : 0x2000);
        }
      }
      // Folder notifications go to each distinct folder where staging began, even when the run
      // failed, since temporary files were created and removed there.
      HashSet<string> dirs =
          new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      foreach (Change change in changes) {
        if (change.Temporary != null) dirs.Add(Path.GetDirectoryName(change.Path));
      }
      foreach (string directory in dirs) Notify(directory, 0x1000);
    }
  }
  /// <summary>
  /// The name uses a new GUID as 32 hex digits, so each temporary, backup or recovery file is
  /// unique within the destination folder.
  /// </summary>
  static string Sibling(string path) {
    string directory = Path.GetDirectoryName(path);
    string sibling = Path.Combine(directory, ".quavolor-shortcut-" + Guid.NewGuid().ToString("N") + ".lnk");
    Owned.PathCheck(sibling);
    return sibling;
  }
  /// <summary>
  /// Errors are swallowed so that cleanup in finally blocks never hides the exception being raised.
  /// A null path means that phase never ran and is skipped.
  /// </summary>
  static void Cleanup(string path) { if (path == null) return; try { Owned.PathCheck(path); if (File.Exists(path)) File.Delete(path); } catch { } }
  /// <summary>
  /// Returns null for a missing file, which Equal and the commit logic read as no shortcut present.
  /// A directory at the path, or a file over 65536 bytes, raises SHORTCUT_STATE instead of being
  /// read.
  /// </summary>
  static byte[] Snapshot(string path) { Owned.PathCheck(path); if (Directory.Exists(path)) throw new Failure("SHORTCUT_STATE"); if (!File.Exists(path)) return null; using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) { if (stream.Length > 65536) throw new Failure("SHORTCUT_STATE"); using (MemoryStream memory = new MemoryStream()) { stream.CopyTo(memory); return memory.ToArray(); } } }
  /// <summary>
  /// Two nulls are equal and a null never equals an array, so a file appearing or disappearing
  /// counts as a change.
  /// </summary>
  static bool Equal(byte[] first, byte[] second) { if (first == null || second == null) return first == second; if (first.Length != second.Length) return false; for (int i = 0; i < first.Length; ++i) if (first[i] != second[i]) return false; return true; }
  /// <summary>
  /// Fails when the destination's current bytes differ from Original, including when a file has
  /// appeared where none was planned.
  /// </summary>
  static void Unchanged(Change change) { if (!Equal(change.Original, Snapshot(change.Path))) throw new Failure("SHORTCUT_CHANGED"); }
  /// <summary>
  /// The file is re-read and must match the bytes passed in, so ownership is judged on the same
  /// content that was snapshotted; a mismatch raises SHORTCUT_CHANGED rather than returning false.
  /// A link counts as owned when its target resolves to this executable, comparing full paths and
  /// ignoring case.
  /// </summary>
  static bool Owns(string path, string executable, byte[] original) { object shell = null; try { using (var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) { using (MemoryStream memory = new MemoryStream()) { input.CopyTo(memory); if (!Equal(original, memory.ToArray())) throw new Failure("SHORTCUT_CHANGED"); } shell = Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("00021401-0000-0000-C000-000000000046"))); ((System.Runtime.InteropServices.ComTypes.IPersistFile)shell).Load(path, 0); IShellLink link = (IShellLink)shell; StringBuilder destination = new StringBuilder(32768); link.GetPath(destination, destination.Capacity, IntPtr.Zero, 0); return string.Equals(Path.GetFullPath(destination.ToString()), Path.GetFullPath(executable), StringComparison.OrdinalIgnoreCase); } } catch (Failure) { throw; } catch (COMException) { return false; } // not ours, never overwrite
    catch (ArgumentException) {
     // malformed/unknown shortcut, refuse before writing
     return false; } finally { if (shell != null) Marshal.FinalReleaseComObject(shell); } }
  /// <summary>
  /// The COM object is released even when saving throws, and the saved file is then checked
  /// separately by Verify.
  /// </summary>
  static void Write(string path, string target, string profile) {
    object shell = null;
    try {
      shell = Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("00021401-0000-0000-C000-000000000046")));
      IShellLink link = (IShellLink)shell;
      link.SetPath(Path.Combine(target, "Quavolor.exe")); link.SetArguments(Arguments(profile));
      link.SetWorkingDirectory(target); link.SetIconLocation(Path.Combine(target, "Quavolor.exe"), 0);
      link.SetShowCmd(1);  // SW_SHOWNORMAL
      ((System.Runtime.InteropServices.ComTypes.IPersistFile)shell).Save(path, true);
    } finally { if (shell != null) Marshal.FinalReleaseComObject(shell); }
  }
  /// <summary>
  /// Target and working directory are compared as full paths ignoring case, and arguments as an
  /// exact string; any difference raises SHORTCUT_VERIFY.
  /// </summary>
  internal static void Verify(string path, string target, string profile) {
    object shell = null;
    try {
      shell = Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("00021401-0000-0000-C000-000000000046")));
      ((System.Runtime.InteropServices.ComTypes.IPersistFile)shell).Load(path, 0);
      IShellLink link = (IShellLink)shell; StringBuilder executable = new StringBuilder(32768); StringBuilder arguments = new StringBuilder(32768); StringBuilder work = new StringBuilder(32768); link.GetPath(executable, executable.Capacity, IntPtr.Zero, 0); link.GetArguments(arguments, arguments.Capacity); link.GetWorkingDirectory(work, work.Capacity);
      if (!string.Equals(Path.GetFullPath(executable.ToString()), Path.GetFullPath(Path.Combine(target, "Quavolor.exe")), StringComparison.OrdinalIgnoreCase) || arguments.ToString() != Arguments(profile) || !string.Equals(Path.GetFullPath(work.ToString()), Path.GetFullPath(target), StringComparison.OrdinalIgnoreCase)) throw new Failure("SHORTCUT_VERIFY");
    } finally { if (shell != null) Marshal.FinalReleaseComObject(shell); }
  }
}
