/*
 * Wraps the Win32 calls an installer needs: resolving a directory's final path, reading version
 * strings from a payload, checking Authenticode signatures, identifying a named-pipe peer, and
 * running a child inside a job object. Native holds the P/Invoke declarations and the structures
 * they marshal. ControlledChild uses the job and process calls to start a child, wait for it with
 * a time limit, and kill and drain its job on Dispose. Failures surface as a thrown Failure
 * carrying a short code, not as return values.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32.SafeHandles;

internal static class Native
{
    /// <summary>
    /// DIR_BACKUP is passed as the open flags so CreateFile can return a handle to a directory,
    /// which DirectoryFinalPath needs.
    /// </summary>
    private const uint FILE_SHARE = 7, OPEN_EXISTING = 3, DIR_BACKUP = 0x02000000;
    [DllImport("kernel32.dll", SetLastError=true, CharSet=CharSet.Unicode)]
    private static extern SafeFileHandle CreateFile(string path, uint access, uint share, IntPtr security,
        uint creation, uint flags, IntPtr template);
    [DllImport("kernel32.dll", SetLastError=true, CharSet=CharSet.Unicode)]
    private static extern uint GetFinalPathNameByHandle(SafeFileHandle handle, StringBuilder path, uint count, uint flags);
    [DllImport("version.dll", CharSet=CharSet.Unicode)]
    private static extern uint GetFileVersionInfoSize(string file, out uint handle);
    [DllImport("version.dll", CharSet=CharSet.Unicode)]
    private static extern bool GetFileVersionInfo(string file, uint handle, uint size, byte[] data);
    [DllImport("version.dll", CharSet=CharSet.Unicode)]
    private static extern bool VerQueryValue(IntPtr data, string key, out IntPtr value, out uint length);
    [DllImport("shell32.dll")]
    private static extern int SHGetKnownFolderPath([In] ref Guid folder, uint flags, IntPtr token, out IntPtr path);
    [DllImport("user32.dll", CharSet=CharSet.Unicode)] internal static extern uint RegisterWindowMessage(string name);
    [DllImport("user32.dll")] internal static extern bool PostMessage(IntPtr window, uint message, IntPtr wparam, IntPtr lparam);
    [DllImport("user32.dll")] internal static extern bool ShowWindow(IntPtr window, int command);
    [DllImport("user32.dll")] internal static extern bool SetForegroundWindow(IntPtr window);
    [DllImport("kernel32.dll", SetLastError=true)] internal static extern bool GetNamedPipeClientProcessId(IntPtr pipe, out uint pid);
    [DllImport("kernel32.dll", SetLastError=true)] internal static extern bool GetNamedPipeServerProcessId(IntPtr pipe, out uint pid);
    [DllImport("kernel32.dll", SetLastError=true, CharSet=CharSet.Unicode)]
    internal static extern bool QueryFullProcessImageName(IntPtr process, int flags, StringBuilder name, ref int size);
    [DllImport("kernel32.dll", SetLastError=true)] internal static extern IntPtr OpenProcess(uint access, bool inherit, uint pid);
    [DllImport("kernel32.dll")] internal static extern bool CloseHandle(IntPtr value);
    [DllImport("kernel32.dll")] internal static extern bool ProcessIdToSessionId(uint pid, out uint session);
    /// <summary>
    /// Mirrors the basic process information block; only parent is read, by PeerImage. All fields
    /// are pointer-sized, so offsets follow the process bitness.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct BasicInfo { internal IntPtr reserved0, peb, reserved1, reserved2, pid, parent; }
    [DllImport("ntdll.dll")]
    internal static extern int NtQueryInformationProcess(IntPtr process, int info, ref BasicInfo value,
        int bytes, out int returned);
    [DllImport("wintrust.dll", SetLastError=false, CharSet=CharSet.Unicode, ExactSpelling=true)]
    private static extern int WinVerifyTrust(IntPtr window, [In] ref Guid action, [In, Out] ref TrustData data);
    /// <summary>
    /// VerifySignature fills this and copies it to unmanaged memory; path points at a Unicode copy
    /// of the file name, and handle and subject stay zero.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)]
    private struct TrustFile { internal uint size; internal IntPtr path, handle, subject; }
    /// <summary>
    /// Field order and widths must match the native trust data structure, because the call reads it
    /// through size and fixed offsets.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)]
    private struct TrustData
    {
        internal uint size; internal IntPtr callback, sip;
        internal uint ui, revocation, choice;
        internal IntPtr file; internal uint action; internal IntPtr state, url;
        internal uint flags, context;
        internal IntPtr signatureSettings;
    }
    [DllImport("kernel32.dll", SetLastError=true, CharSet=CharSet.Unicode)]
    internal static extern IntPtr CreateJobObject(IntPtr security, string name);
    [DllImport("kernel32.dll", SetLastError=true)]
    internal static extern bool SetInformationJobObject(IntPtr job, int info, ref Extended limits, int bytes);
    [DllImport("kernel32.dll", SetLastError=true)] internal static extern bool AssignProcessToJobObject(IntPtr job, IntPtr process);
    [DllImport("kernel32.dll", SetLastError=true, CharSet=CharSet.Unicode)]
    internal static extern bool CreateProcess(string app, StringBuilder args, IntPtr processSecurity,
        IntPtr threadSecurity, bool inherit, uint flags, IntPtr env, string cwd, ref Startup startup, out ProcessInfo info);
    [DllImport("kernel32.dll")] internal static extern uint ResumeThread(IntPtr thread);
    [DllImport("kernel32.dll")] internal static extern uint WaitForSingleObject(IntPtr handle, uint ms);
    [DllImport("kernel32.dll")] internal static extern bool GetExitCodeProcess(IntPtr process, out uint exit);
    [DllImport("kernel32.dll")] internal static extern bool TerminateProcess(IntPtr process, uint code);
    [DllImport("kernel32.dll", SetLastError=true)]
    internal static extern bool QueryInformationJobObject(IntPtr job, int info, out Accounting accounting, int bytes, IntPtr returned);
    [DllImport("kernel32.dll")] internal static extern bool TerminateJobObject(IntPtr job, uint code);
    /// <summary>
    /// Opens the directory with no access rights and asks the system for the final path behind the
    /// handle, returning it without the \\?\ prefix. An unopenable path, a name that does not fit,
    /// and any UNC result all throw REPARSE_PATH, so callers only ever get local drive paths back.
    /// </summary>
    internal static string DirectoryFinalPath(string path)
    {
        using (SafeFileHandle handle = CreateFile(Owned.Extended(path), 0, FILE_SHARE, IntPtr.Zero, OPEN_EXISTING,
            DIR_BACKUP, IntPtr.Zero))
        {
            if (handle.IsInvalid) throw new Failure("REPARSE_PATH");
            var value = new StringBuilder(32768);
            uint n = GetFinalPathNameByHandle(handle, value, (uint)value.Capacity, 0);
            // When the buffer is too small the call returns the size it needs rather than a
            // length, so a result at or above capacity is treated as failure.
            if (n == 0 || n >= value.Capacity) throw new Failure("REPARSE_PATH");
            string final = value.ToString();
            if (!final.StartsWith(@"\\?\", StringComparison.Ordinal) || final.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase))
                throw new Failure("REPARSE_PATH");
            return final.Substring(4);
        }
    }
    /// <summary>
    /// Accepts the file only if one language block of its version strings holds the protocol value
    /// "1" and a helper hash exactly equal to helper; otherwise it throws PAYLOAD_PROTOCOL. Two
    /// fixed blocks are tried first, then every block the file's translation table names.
    /// </summary>
    internal static void VerifyOnlineProtocol(string file, string helper)
    {
        uint handle; uint size = GetFileVersionInfoSize(file, out handle);
        // A zero size means the file has no version resource; anything over 1 MiB is refused
        // before the buffer is allocated.
        if (size == 0 || size > 1048576) throw new Failure("PAYLOAD_PROTOCOL");
        var data = new byte[(int)size];
        if (!GetFileVersionInfo(file, 0, size, data)) throw new Failure("PAYLOAD_PROTOCOL");
        // VerQueryValue returns pointers into this buffer, so it stays pinned until every string
        // has been read.
        var pin = GCHandle.Alloc(data, GCHandleType.Pinned);
        try
        {
            IntPtr root = pin.AddrOfPinnedObject();
            IntPtr translations; uint translationBytes;
            var block = new System.Collections.Generic.List<string> { "040904b0", "040904e4" };
            // Each translation entry is 4 bytes holding two 16-bit values, each written as 4 hex
            // digits and joined; 0x0409 and 0x04b0 give "040904b0". The 512-byte cap allows at
            // most 128 entries.
            if (VerQueryValue(root, @"\VarFileInfo\Translation", out translations, out translationBytes) &&
                translationBytes <= 512)
                for (int i = 0; i + 4 <= translationBytes; i += 4)
                block.Add(((ushort)Marshal.ReadInt16(translations, i)).ToString("x4") +
                    ((ushort)Marshal.ReadInt16(translations, i + 2)).ToString("x4"));
            foreach (string lang in block)
            {
                IntPtr protocol, sha; uint protocolBytes, shaBytes;
                // The length caps bound each string before it is read. The == comparison is
                // ordinal, so a hash in different letter case does not match.
                if (VerQueryValue(root, @"\StringFileInfo\" + lang + @"\OrlinoOnlineProtocol",
                    out protocol, out protocolBytes) && protocolBytes <= 16 &&
                    Marshal.PtrToStringUni(protocol) == "1" &&
                    VerQueryValue(root, @"\StringFileInfo\" + lang + @"\OrlinoOnlineHelperSHA256", out sha, out shaBytes) &&
                    shaBytes <= 65 && Marshal.PtrToStringUni(sha) == helper) return;
            }
            throw new Failure("PAYLOAD_PROTOCOL");
        }
        finally { pin.Free(); }
    }
    /// <summary>
    /// Returns the per-user programs folder from the shell, or Programs under local application
    /// data when the call fails. The shell's buffer is freed in finally whatever the result.
    /// </summary>
    internal static string UserPrograms()
    {
        Guid folder = new Guid("5CD7AEE2-2219-4A67-B85D-6C9CE15660CB");
        IntPtr pointer; int result = SHGetKnownFolderPath(ref folder, 0x00008000, IntPtr.Zero, out pointer);
        try { return result == 0 ? Marshal.PtrToStringUni(pointer) :
            System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs"); }
        finally { if (pointer != IntPtr.Zero) Marshal.FreeCoTaskMem(pointer); }
    }
    /// <summary>
    /// The message name includes the current user's SID, so processes of the same user register the
    /// same message number while other users get a different one.
    /// </summary>
    internal static uint ActivationMessage
    {
        get { using (var identity = WindowsIdentity.GetCurrent())
                return RegisterWindowMessage("QuavolorInstaller.Activate.v1." + identity.User.Value); }
    }
    /// <summary>
    /// Returns the peer's full image path only if its parent id equals expectedParent and it runs
    /// in the same session as this process. Each failed step throws its own code, and the process
    /// handle is closed in finally on every path.
    /// </summary>
    internal static string PeerImage(uint pid, uint expectedParent)
    {
        IntPtr process = OpenProcess(0x1400, false, pid); if (process == IntPtr.Zero) throw new Failure("PIPE_PEER_ACCESS");
        try
        {
            var path = new StringBuilder(32768); int size = path.Capacity;
            if (!QueryFullProcessImageName(process, 0, path, ref size))
                throw new Failure("PIPE_PEER_IMAGE");
            BasicInfo info = new BasicInfo();
            int returned;
            // A nonzero status and a parent mismatch are both reported as PIPE_PEER_PARENT.
            if (NtQueryInformationProcess(process, 0, ref info, Marshal.SizeOf(typeof(BasicInfo)), out returned) != 0 ||
            info.parent.ToInt64() != expectedParent)
                throw new Failure("PIPE_PEER_PARENT");
            uint peerSession;
            uint current = (uint)System.Diagnostics.Process.GetCurrentProcess().Id, currentSession;
            if (!ProcessIdToSessionId(pid, out peerSession) ||
                !ProcessIdToSessionId(current, out currentSession) || peerSession != currentSession)
                throw new Failure("PIPE_PEER_SESSION");
            return path.ToString();
        }
        finally { CloseHandle(process); }
    }
    /// <summary>
    /// Any nonzero result from WinVerifyTrust throws AUTHENTICODE. The path string and the copied
    /// file structure live in unmanaged memory, freed in finally.
    /// </summary>
    internal static void VerifySignature(string path)
    {
        IntPtr pointer = Marshal.StringToCoTaskMemUni(path), copy = IntPtr.Zero;
        Guid action = new Guid("00AAC56B-CD44-11D0-8CC2-00C04FC295EE");
        TrustData data = new TrustData();
        try
        {
            var file = new TrustFile { size = (uint)Marshal.SizeOf(typeof(TrustFile)), path = pointer };
            copy = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(TrustFile)));
            Marshal.StructureToPtr(file, copy, false);
            data.size = (uint)Marshal.SizeOf(typeof(TrustData));
            data.ui = 2; data.choice = 1; data.file = copy; data.action = 1;
            data.flags = 0x1010;
            if (WinVerifyTrust(new IntPtr(-1), ref action, ref data) != 0)
                throw new Failure("AUTHENTICODE");
        }
        finally
        {
            // data.size is set only after the structure is filled, so this second call with action
            // 2 runs only once the first was attempted, including when that call failed.
            if (data.size != 0) { data.action = 2; WinVerifyTrust(new IntPtr(-1), ref action, ref data); }
            if (copy != IntPtr.Zero) Marshal.FreeCoTaskMem(copy);
            Marshal.FreeCoTaskMem(pointer);
        }
    }
    /// <summary>
    /// Layouts passed to the job and process calls; pointer-sized members use IntPtr or UIntPtr so
    /// offsets follow the process bitness.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] internal struct Limits
    { internal long processTime, jobTime; internal uint flags; internal UIntPtr min, max;
      internal uint active; internal UIntPtr affinity; internal uint priority, scheduling; }
    [StructLayout(LayoutKind.Sequential)] internal struct Io
    { internal ulong readOps, writeOps, otherOps, readBytes, writeBytes, otherBytes; }
    /// <summary>
    /// SetInformationJobObject receives this whole structure, although ControlledChild sets only
    /// basic.flags.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] internal struct Extended
    { internal Limits basic; internal Io io; internal UIntPtr processMemory, jobMemory, peakProcess, peakJob; }
    /// <summary>
    /// Dispose reads active to learn when no process remains in the job.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] internal struct Accounting
    { internal long user, kernel, periodUser, periodKernel;
      internal uint faults, total, active, terminated; }
    [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)] internal struct Startup
    { internal uint size; internal string reserved, desktop, title;
      internal uint x, y, width, height, xchars, ychars, fill, flags;
      internal ushort show, reserved2; internal IntPtr reserved3, input, output, error; }
    [StructLayout(LayoutKind.Sequential)] internal struct ProcessInfo
    { internal IntPtr process, thread; internal uint pid, tid; }
}
/// <summary>
/// Runs one child process inside its own job. PID is set once the process exists. Drained becomes
/// true only when Dispose sees the job's active count reach zero.
/// </summary>
internal sealed class ControlledChild : IDisposable
{
    private IntPtr job, process; internal uint PID; internal bool Drained;
    internal ControlledChild(string executable, System.Collections.Generic.IDictionary<string, string> overrides,
        string cwd, string arguments = "/S")
    {
        // The job is created first so that the outer catch can Dispose it whichever later step
        // fails.
        job = Native.CreateJobObject(IntPtr.Zero, null);
        if (job == IntPtr.Zero) throw new Failure("JOB_CREATE");
        try
        {
            var info = new Native.Extended();
            info.basic.flags = 0x2000;
            if (!Native.SetInformationJobObject(job, 9, ref info, Marshal.SizeOf(typeof(Native.Extended))))
                throw new Failure("JOB_LIMIT");
            // The child gets this process's environment with overrides laid on top. Keys compare
            // case-insensitively, so PATH and Path collapse into one entry, the override wins, and
            // the block is written in sorted key order.
            var environment = new System.Collections.Generic.SortedDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (System.Collections.DictionaryEntry entry in Environment.GetEnvironmentVariables())
                environment[(string)entry.Key] = (string)entry.Value;
            foreach (var entry in overrides) environment[entry.Key] = entry.Value;
            var block = new StringBuilder();
            foreach (var entry in environment) block.Append(entry.Key).Append('=').Append(entry.Value).Append('\0');
            // Each entry ends with a NUL and one extra NUL ends the block, so an empty environment
            // still yields a valid terminator.
            block.Append('\0');
            IntPtr environmentPointer = Marshal.StringToHGlobalUni(block.ToString());
            var startup = new Native.Startup();
            startup.size = (uint)Marshal.SizeOf(typeof(Native.Startup));
            startup.flags = 1;
            startup.show = 0;
            Native.ProcessInfo processInfo;
            try
            {
                // The executable is quoted as the first token so paths with spaces parse;
                // arguments default to /S. The command line goes in a StringBuilder because
                // CreateProcess may write into that buffer.
                if (!Native.CreateProcess(executable, new StringBuilder("\"" + executable + "\" " + arguments), IntPtr.Zero, IntPtr.Zero, false,
                    0x08000404, environmentPointer, cwd, ref startup, out processInfo))
                {
                    int error = Marshal.GetLastWin32Error();
                    throw new Failure(error == 225 || error == 226 ? "SECURITY_BLOCKED" : "CHILD_CREATE");
                }
            }
            finally { Marshal.FreeHGlobal(environmentPointer); }
            // From here this object owns the process handle, so the outer catch's Dispose closes
            // it.
            process = processInfo.process; PID = processInfo.pid;
            try
            {
                // The main thread is resumed only after the process joins the job. If either step
                // fails the process is terminated before rethrowing, and the thread handle is
                // closed on every path.
                if (!Native.AssignProcessToJobObject(job, process)) throw new Failure("CHILD_JOB");
                if (Native.ResumeThread(processInfo.thread) == uint.MaxValue) throw new Failure("CHILD_RESUME");
            }
            catch { Native.TerminateProcess(process, 10); throw; }
            finally { Native.CloseHandle(processInfo.thread); }
        }
        catch { Dispose(); throw; }
    }
    /// <summary>
    /// Polls with a zero timeout every 25 ms while the wait keeps returning 258, then reads the
    /// exit code. Cancellation and exceeding limit both throw, but neither stops the child; that
    /// takes Stop or Dispose.
    /// </summary>
    internal async System.Threading.Tasks.Task<uint> Wait(System.Threading.CancellationToken token, TimeSpan limit)
    {
        var clock = System.Diagnostics.Stopwatch.StartNew();
        while (Native.WaitForSingleObject(process, 0) == 258)
        {
            token.ThrowIfCancellationRequested();
            if (clock.Elapsed > limit) throw new Failure("CHILD_TIMEOUT");
            await System.Threading.Tasks.Task.Delay(25, token);
        }
        uint value; if (!Native.GetExitCodeProcess(process, out value)) throw new Failure("CHILD_EXIT");
        return value;
    }
    /// <summary>
    /// Ends every process in the job with exit code 10 without waiting.
    /// </summary>
    internal void Stop() { if (job != IntPtr.Zero) Native.TerminateJobObject(job, 10); }
    /// <summary>
    /// Kills the job, then polls its accounting every 25 ms for up to 15 seconds until no process
    /// is active. The handles are closed in finally even when the query fails or the wait runs out,
    /// and they are zeroed, so a second Dispose does nothing.
    /// </summary>
    public void Dispose()
    {
        try
        {
            if (job != IntPtr.Zero)
            {
                Stop();
                var clock = System.Diagnostics.Stopwatch.StartNew();
                Native.Accounting accounting;
                while (true) {
                    if (!Native.QueryInformationJobObject(job, 1, out accounting,
                        Marshal.SizeOf(typeof(Native.Accounting)), IntPtr.Zero)) break;
                    if (accounting.active == 0) { Drained = true; break; }
                    if (clock.Elapsed > TimeSpan.FromSeconds(15)) break;
                    System.Threading.Thread.Sleep(25);
                }
            }
        }
        finally
        {
            if (job != IntPtr.Zero) { Native.CloseHandle(job); job = IntPtr.Zero; }
            if (process != IntPtr.Zero) { Native.CloseHandle(process); process = IntPtr.Zero; }
        }
    }
}
