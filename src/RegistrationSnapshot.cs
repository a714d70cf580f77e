/*
 * Records and restores the per-user registry values and shortcut files that an install may change,
 * and checks the installed result. Capture reads the two key names from a receipt in the stage
 * folder, then saves the listed values of each key and the bytes of the two default shortcuts.
 * Restore writes that state back. VerifyResult uses the saved KeepShortcuts value and which
 * shortcuts existed to decide which shortcuts VerifyInstalled must find.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

internal sealed class RegistrationSnapshot {
  /// <summary>
  /// Only these values are captured, restored or deleted; any other values under the keys are left
  /// untouched.
  /// </summary>
  static readonly string[] Fields = new[] {
    "InstallLocation", "KeepShortcuts", "ShortcutName", "MenuDirectory", "DisplayName",
    "UninstallString", "QuietUninstallString", "DisplayVersion", "DisplayIcon",
    "Publisher", "NoModify", "NoRepair", "EstimatedSize" };
  readonly Dictionary<string, Dictionary<string, Value>> keys = new Dictionary<string, Dictionary<string, Value>>();
  readonly Dictionary<string, byte[]> shortcuts = new Dictionary<string, byte[]>();
  /// <summary>
  /// Keys that did not exist at capture; Restore deletes their whole subtree instead of rewriting
  /// values.
  /// </summary>
  readonly HashSet<string> absent = new HashSet<string>();
  sealed class Value { internal object Data; internal RegistryValueKind Kind; }
  static string[] Shortcuts() {
    return new[] {
      Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Quavolor.lnk"),
      Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Quavolor.lnk") };
  }
  internal static RegistrationSnapshot Capture(string stage, Payload payload) {
    string receipt = Path.Combine(stage, "quavolor-registration-keys.txt");
    Owned.PathCheck(receipt);
    // The receipt must exist, be at most 2048 bytes, and hold exactly the install key then the
    // uninstall key named by the payload, in that order.
    if (!File.Exists(receipt) || new FileInfo(receipt).Length > 2048) {
      throw new Failure("REGISTRATION_RECEIPT");
    }
    string[] lines = File.ReadAllLines(receipt);
    if (lines.Length != 2 ||
        lines[0] != payload.install_registry_key ||
        lines[1] != payload.uninstall_registry_key) {
      throw new Failure("REGISTRATION_RECEIPT");
    }
    RegistrationSnapshot snapshot = new RegistrationSnapshot();
    // Every key gets an entry in keys, empty when the key is absent, so later lookups by either
    // payload key succeed.
    foreach (string key in lines) {
      Dictionary<string, Value> values = new Dictionary<string, Value>();
      using (RegistryKey current = Registry.CurrentUser.OpenSubKey(key)) {
        if (current != null) {
          foreach (string field in Fields) {
            if (current.GetValueNames().Contains(field)) {
              // Environment names stay unexpanded and the value kind is stored, so Restore writes
              // back the same string form and type.
              values[field] = new Value {
                Data = current.GetValue(field, null,
                    RegistryValueOptions.DoNotExpandEnvironmentNames),
                Kind = current.GetValueKind(field) };
            }
          }
        } else {
          snapshot.absent.Add(key);
        }
      }
      snapshot.keys[key] = values;
    }
    foreach (string shortcut in Shortcuts()) {
      Owned.PathCheck(shortcut);
      // Uses the same 65536-byte limit as the shortcut code; a missing shortcut is recorded as
      // null.
      if (File.Exists(shortcut) && new FileInfo(shortcut).Length > 65536) {
        throw new Failure("SHORTCUT_STATE");
      }
      snapshot.shortcuts[shortcut] = File.Exists(shortcut)
          ? File.ReadAllBytes(shortcut) : null;
    }
    return snapshot;
  }
  /// <summary>
  /// Errors do not stop the loops: every key and shortcut is attempted, and only after all of them
  /// is a single REGISTRATION_ROLLBACK_FAILED raised.
  /// </summary>
  internal void Restore() {
    Exception failure = null;
    foreach (KeyValuePair<string, Dictionary<string, Value>> item in keys) {
      try {
        if (absent.Contains(item.Key)) {
          Registry.CurrentUser.DeleteSubKeyTree(item.Key, false);
          continue;
        }
        using (RegistryKey current = Registry.CurrentUser.CreateSubKey(item.Key)) {
          // Captured fields are written back with their stored kind; listed fields that were
          // absent at capture are deleted if the install added them.
          foreach (string field in Fields) {
            Value value;
            if (item.Value.TryGetValue(field, out value)) {
              current.SetValue(field, value.Data, value.Kind);
            } else {
              current.DeleteValue(field, false);
            }
          }
        }
      } catch (Exception unexpected) {
        failure = unexpected;
      }
    }
    foreach (KeyValuePair<string, byte[]> shortcut in shortcuts) {
      try {
        Owned.PathCheck(shortcut.Key);
        // A shortcut absent at capture is deleted; otherwise its captured bytes are written back.
        if (shortcut.Value == null) {
          if (File.Exists(shortcut.Key)) {
            File.Delete(shortcut.Key);
          }
        } else {
          File.WriteAllBytes(shortcut.Key, shortcut.Value);
        }
      } catch (Exception unexpected) {
        failure = unexpected;
      }
    }
    if (failure != null) {
      throw new Failure("REGISTRATION_ROLLBACK_FAILED");
    }
  }
  /// <summary>
  /// Example: version 2.1 accepts "Quavolor" or "Quavolor 2.1"; null matches neither.
  /// </summary>
  static bool DisplayNameMatches(string value, string version) {
    return value == "Quavolor" || value == "Quavolor " + version;
  }
  /// <summary>
  /// Null, empty or malformed paths make GetFullPath throw, which is reported as no match.
  /// </summary>
  static bool SamePath(string a, string b) {
    try { return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase); }
    catch { return false; }
  }
  /// <summary>
  /// keep comes from the value captured before installation. When it was "true", a shortcut that
  /// was absent then must still be absent, and only shortcuts that existed then are required;
  /// otherwise both default shortcuts are required. Example: with keep true, a missing desktop link
  /// and an existing Start-menu link, the desktop link must stay missing and the Start-menu link
  /// must point at target.
  /// </summary>
  internal void VerifyResult(string target, Payload payload) {
    Value keepValue;
    bool keep = keys[payload.install_registry_key].TryGetValue("KeepShortcuts", out keepValue) &&
        string.Equals(keepValue.Data as string, "true", StringComparison.OrdinalIgnoreCase);
    if (keep) {
      foreach (KeyValuePair<string, byte[]> shortcut in shortcuts) {
        if (shortcut.Value == null && File.Exists(shortcut.Key)) {
          throw new Failure("REGISTRATION_VERIFY");
        }
      }
    }
    VerifyInstalled(target, payload, keep ? shortcuts.Where(p => p.Value != null).Select(p => p.Key) : Shortcuts());
  }
  /// <summary>
  /// Missing numeric values default to 0, so NoModify and NoRepair must be present and equal 1, and
  /// EstimatedSize must be present and positive.
  /// </summary>
  internal static void VerifyInstalled(string target, Payload payload,
      IEnumerable<string> required = null) {
    using (RegistryKey install = Registry.CurrentUser.OpenSubKey(payload.install_registry_key))
    using (RegistryKey uninst = Registry.CurrentUser.OpenSubKey(payload.uninstall_registry_key)) {
      string uninstaller = Path.Combine(target, "Uninstall Quavolor.exe");
      if (install == null || uninst == null ||
          !SamePath(install.GetValue("InstallLocation") as string, target) ||
          !string.Equals(install.GetValue("KeepShortcuts") as string, "true", StringComparison.OrdinalIgnoreCase) ||
          (install.GetValue("ShortcutName") as string) != "Quavolor" ||
          !DisplayNameMatches(uninst.GetValue("DisplayName") as string, payload.version) ||
          (uninst.GetValue("DisplayVersion") as string) != payload.version ||
          !string.Equals(uninst.GetValue("UninstallString") as string, "\"" + uninstaller + "\" /currentuser", StringComparison.OrdinalIgnoreCase) ||
          !string.Equals(uninst.GetValue("QuietUninstallString") as string, "\"" + uninstaller + "\" /currentuser /S", StringComparison.OrdinalIgnoreCase) ||
          Convert.ToInt32(uninst.GetValue("NoModify", 0)) != 1 ||
          Convert.ToInt32(uninst.GetValue("NoRepair", 0)) != 1 ||
          Convert.ToInt64(uninst.GetValue("EstimatedSize", 0)) <= 0) {
        throw new Failure("REGISTRATION_VERIFY");
      }
    }
    // With no required list, only default shortcuts that currently exist are checked. Any error
    // while loading or reading a link, including the mismatch failure itself, is reported as
    // REGISTRATION_VERIFY.
    foreach (string shortcut in required ?? Shortcuts().Where(File.Exists)) {
      if (!File.Exists(shortcut)) {
        throw new Failure("REGISTRATION_VERIFY");
      }
      object shell = null;
      try {
        shell = Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("00021401-0000-0000-C000-000000000046")));
        ((System.Runtime.InteropServices.ComTypes.IPersistFile)shell).Load(shortcut, 0);
        StringBuilder path = new StringBuilder(32768);
        ((IShellLink)shell).GetPath(path, path.Capacity, IntPtr.Zero, 0);
        if (!SamePath(path.ToString(), Path.Combine(target, "Quavolor.exe"))) {
          throw new Failure("REGISTRATION_VERIFY");
        }
      } catch {
        throw new Failure("REGISTRATION_VERIFY");
      } finally {
        if (shell != null) {
          Marshal.FinalReleaseComObject(shell);
        }
      }
    }
  }
  /// <summary>
  /// Declaring only the first slot is enough because COM calls by position. PreserveSig returns the
  /// status code instead of throwing, and the caller looks only at the path buffer.
  /// </summary>
  [ComImport]
  [Guid("000214F9-0000-0000-C000-000000000046")]
  [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  interface IShellLink {
    [PreserveSig]
    int GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder file, int count,
        IntPtr data, uint flags);
  }
}
