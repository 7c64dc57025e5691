/*
 * Answers the program's questions about the real machine and acts on it: files and folders,
 * registry values, processes and their elevation, downloads, shortcuts, shared memory and the UDP
 * table. Most members pass straight to .NET. The Windows-only parts go through Native's P/Invoke
 * calls or a late-bound WScript.Shell object, and they catch the exceptions raised where those
 * libraries are absent. Processes that are found or started come back wrapped in Child, which owns
 * the Process and must be disposed by the caller.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO.MemoryMappedFiles;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32;

namespace Titanfall2VR.Host;

/// <summary>
/// The real PC, through .NET Framework. It also runs under Mono on Linux: where a Windows call
/// can't answer there, a member gives its "unknown" (null, empty, false) instead of throwing.
/// </summary>
internal sealed class RealHost : IHost
{
    /// <summary>
    /// One client serves every download. A request that outlasts the client's timeout surfaces as
    /// TaskCanceledException, which OpenDownload turns into OfflineException.
    /// </summary>
    private static readonly HttpClient Http = new();

    public DateTime Now => DateTime.Now;
    public void Sleep(int ms) => Thread.Sleep(ms);
    public string? Env(string name) => Environment.GetEnvironmentVariable(name);
    public string DesktopDir() => Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
    // Mono has no Programs folder: there it is the Windows layout under the roaming folder.
    public string StartMenuProgramsDir() => Environment.GetFolderPath(Environment.SpecialFolder.Programs) is { Length: > 0 } d ? d
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Windows", "Start Menu", "Programs");

    public object? RegRead(Hive hive, string key, string name, bool wow = false)
    {
        using var k = OpenKey(hive, key, wow);
        // Only string and 32-bit integer values come back; any other kind, such as binary or
        // multi-string, gives null, and so does a missing key or value. The key is disposed when
        // the method returns.
        return k?.GetValue(name) switch { string s => s, int i => i, _ => null };
    }

    public IEnumerable<string> RegValueNames(Hive hive, string key, bool wow)
    {
        using var k = OpenKey(hive, key, wow);
        // A key that is absent or may not be read gives an empty list.
        return k?.GetValueNames() ?? [];
    }

    // Null when the key is absent or may not be read.
    private static RegistryKey? OpenKey(Hive hive, string key, bool wow)
    {
        try
        {
            // The wow flag picks the 32-bit registry view, otherwise the 64-bit one. The base key
            // is disposed once the subkey is open, and the caller owns the subkey.
            using var root = RegistryKey.OpenBaseKey(hive == Hive.CurrentUser ? RegistryHive.CurrentUser : RegistryHive.LocalMachine,
                                                     wow ? RegistryView.Registry32 : RegistryView.Registry64);
            return root.OpenSubKey(key);
        }
        catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException or IOException) { return null; }
    }

    public bool FileExists(string path) => File.Exists(path);
    public bool DirExists(string path) => Directory.Exists(path);
    /// <summary>
    /// Throws when the file is missing, as FileInfo.Length does.
    /// </summary>
    public long FileSize(string path) => new FileInfo(path).Length;
    public byte[] ReadAllBytes(string path) => File.ReadAllBytes(path);
    public void WriteAllBytes(string path, byte[] data) { MakeParent(path); File.WriteAllBytes(path, data); }

    /// <summary>
    /// FileMode.Create truncates an existing file. Write-through together with Flush(true) asks the
    /// OS to put the bytes on disk before returning, not only in its cache.
    /// </summary>
    public void WriteAllBytesDurable(string path, byte[] data)
    {
        MakeParent(path);
        using var fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough);
        fs.Write(data, 0, data.Length);
        fs.Flush(true);
    }

    public Stream OpenRead(string path) => File.OpenRead(path);
    public Stream CreateFile(string path) { MakeParent(path); return File.Create(path); }
    public void CopyFile(string from, string to, bool overwrite) { MakeParent(to); File.Copy(from, to, overwrite); }

    public void MoveFile(string from, string to)
    {
        MakeParent(to);
        // File.Move refuses a target that exists, so an existing target is swapped in with
        // File.Replace, which keeps no backup.
        if (File.Exists(to)) File.Replace(from, to, null);
        else File.Move(from, to);
    }

    public void DeleteFile(string path) => File.Delete(path);
    /// <summary>
    /// Clears only the read-only bit and keeps every other attribute.
    /// </summary>
    public void MakeWritable(string path) => File.SetAttributes(path, File.GetAttributes(path) & ~FileAttributes.ReadOnly);
    public int GetAttributes(string path) => (int)File.GetAttributes(path);
    public void SetAttributes(string path, int attributes) => File.SetAttributes(path, (FileAttributes)attributes);
    public void CreateDir(string path) => Directory.CreateDirectory(path);

    public void DeleteDirIfEmpty(string path)
    {
        // Any file or subfolder keeps the folder; a missing folder is ignored.
        if (Directory.Exists(path) && !Directory.EnumerateFileSystemEntries(path).Any()) Directory.Delete(path);
    }

    public void DeleteDirTree(string path) { if (Directory.Exists(path)) Directory.Delete(path, true); }

    /// <summary>
    /// A missing folder gives an empty list rather than DirectoryNotFoundException.
    /// </summary>
    public IEnumerable<string> ListFiles(string dir, string pattern, bool recurse = false) =>
        Directory.Exists(dir) ? Directory.GetFiles(dir, pattern, recurse ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly) : [];

    public IEnumerable<string> ListDirs(string dir, string pattern) => Directory.Exists(dir) ? Directory.GetDirectories(dir, pattern) : [];

    private static void MakeParent(string path)
    {
        // Resolving the full path gives even a bare file name a parent folder; a drive root has
        // none, so nothing is created.
        string? dir = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
    }

    public List<ProcInfo> Processes(string name)
    {
        var list = new List<ProcInfo>();
        // Each Process is disposed right after its name, id and start time are copied out.
        foreach (var p in Process.GetProcessesByName(name))
            using (p) list.Add(new ProcInfo(p.ProcessName, p.Id, StartTime(p)));
        return list;
    }

    /// <summary>
    /// Reading the start time of a process that belongs to another user, or has higher rights, can
    /// be refused; the result is then null.
    /// </summary>
    private static DateTime? StartTime(Process p) { try { return p.StartTime; } catch (Exception) { return null; } }

    public string? ProcessImagePath(int pid)
    {
        // QueryFullProcessImageName also answers for elevated and 64-bit processes; MainModule is
        // the fallback where kernel32 is missing (Mono on Linux).
        try
        {
            var h = Native.OpenProcess(Native.QueryLimitedInformation, false, pid);
            if (h == IntPtr.Zero) return null;
            try
            {
                // The buffer holds the longest extended-length path. size goes in as the capacity
                // in characters and comes back as the length written.
                var sb = new System.Text.StringBuilder(32768);
                int size = sb.Capacity;
                return Native.QueryFullProcessImageName(h, 0, sb, ref size) ? sb.ToString() : null;
            }
            finally { Native.CloseHandle(h); }
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
        {
            try { using var p = Process.GetProcessById(pid); return p.MainModule?.FileName; }
            catch (Exception) { return null; }
        }
    }

    public bool? IsProcessElevated(int pid)
    {
        IntPtr proc = IntPtr.Zero, token = IntPtr.Zero;
        try
        {
            proc = Native.OpenProcess(Native.QueryLimitedInformation, false, pid);
            // Both handles are closed in the finally block whichever way the method leaves. Null
            // means unknown, not unelevated.
            if (proc == IntPtr.Zero || !Native.OpenProcessToken(proc, Native.TokenQuery, out token)) return null;
            // TokenElevation fills a four-byte value that is nonzero for an elevated token.
            return Native.GetTokenInformation(token, Native.TokenElevation, out int elevated, 4, out _) ? elevated != 0 : null;
        }
        catch (Exception) { return null; }
        finally
        {
            if (token != IntPtr.Zero) Native.CloseHandle(token);
            if (proc != IntPtr.Zero) Native.CloseHandle(proc);
        }
    }

    /// <summary>
    /// Ties a ProcInfo seen earlier to its process again. Besides the id, the name and the start
    /// time must match, so an id now taken by another program gives null; a null start time on both
    /// sides counts as a match.
    /// </summary>
    public IChild? Hold(ProcInfo p)
    {
        Process proc;
        try { proc = Process.GetProcessById(p.Pid); }
        catch (ArgumentException) { return null; }                          // it has ended
        var child = new Child(proc);
        bool same;
        try { same = !child.HasExited && proc.ProcessName.Equals(p.Name, StringComparison.OrdinalIgnoreCase) && StartTime(proc) == p.StartTime; }
        catch (InvalidOperationException) { same = false; }                 // it ended meanwhile
        if (same) return child;
        child.Dispose();
        return null;
    }

    public bool SelfElevated()
    {
        try
        {
            using var me = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(me).IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch (Exception) { return false; }
    }

    public bool ShellElevated()
    {
        // The shell of this logon session; where none is found or it can't be told, this
        // process's own answer, so that only a shell known to run unelevated refuses a start.
        int session = Process.GetCurrentProcess().SessionId;
        // The first explorer in this session whose elevation can be read decides, and the others
        // are not looked at.
        foreach (var shell in Process.GetProcessesByName("explorer"))
            using (shell)
                if (shell.SessionId == session && IsProcessElevated(shell.Id) is bool elevated) return elevated;
        return SelfElevated();
    }

    // The entry assembly: under Mono the process's main module is mono itself.
    public string? SelfExePath => Assembly.GetEntryAssembly()?.Location;
    public byte[] SelfExeBytes() => File.ReadAllBytes(SelfExePath!);

    public bool IsSandbox => false;
    public string? Root => null;
    public string? TestPin(string key) => null;

    /// <summary>
    /// Reading only the headers before returning lets the body be streamed rather than buffered.
    /// The returned stream belongs to the caller. advertised is -1 when the server sends no
    /// Content-Length. A 404 is told apart from other failures by NotFoundException.
    /// </summary>
    public Stream OpenDownload(string url, out long advertised)
    {
        HttpResponseMessage r;
        try { r = Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead).GetAwaiter().GetResult(); }
        catch (Exception e) when (e is HttpRequestException or WebException or IOException) { throw new OfflineException(e.GetBaseException().Message); }
        catch (TaskCanceledException) { throw new OfflineException("The server did not answer in time."); }
        if (r.StatusCode == HttpStatusCode.NotFound) { r.Dispose(); throw new NotFoundException(url + " answered 404 (not found)."); }
        if (!r.IsSuccessStatusCode)
        {
            r.Dispose();
            throw new OfflineException("The server answered " + (int)r.StatusCode + " " + r.ReasonPhrase + ".");
        }
        advertised = r.Content.Headers.ContentLength ?? -1;
        return r.Content.ReadAsStreamAsync().GetAwaiter().GetResult();
    }

    public int RunShellAndWait(string exe, string args)
    {
        try
        {
            // The runas verb asks the shell for elevation, and this call blocks until the program
            // ends and then returns its exit code.
            using var p = Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = true, Verb = "runas" })
                          ?? throw new InvalidOperationException(exe + " did not start.");
            p.WaitForExit();
            return p.ExitCode;
        }
        catch (Win32Exception e) when (e.NativeErrorCode == 1223) { return -1223; }   // the permission prompt was declined
    }

    public void CreateShortcut(string lnk, string target, string args, string folder, string description)
    {
        // Late binding reaches the COM object's properties without a type library; Save writes the
        // shortcut at lnk.
        dynamic link = ScriptShell().CreateShortcut(lnk);
        link.TargetPath = target;
        link.Arguments = args;
        link.WorkingDirectory = folder;
        link.Description = description;
        link.Save();
    }

    public string? ShortcutTarget(string lnk)
    {
        if (!File.Exists(lnk)) return null;
        // Any failure, including the Script Host being unavailable, gives null.
        try { return (string)ScriptShell().CreateShortcut(lnk).TargetPath; }
        catch (Exception) { return null; }
    }

    // The Windows Script Host shell object, late bound.
    private static dynamic ScriptShell()
    {
        try { if (Type.GetTypeFromProgID("WScript.Shell") is { } type) return Activator.CreateInstance(type)!; }
        catch (NotImplementedException) { }                               // Mono has no COM
        throw new COMException("Windows Script Host is not available");
    }

    /// <summary>
    /// The shell opens the address with its default handler; the Process, when one is returned, is
    /// only disposed and never waited for.
    /// </summary>
    public void OpenUrl(string url) => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose();

    /// <summary>
    /// With shell execute off, Process.Start returns the new process or throws.
    /// </summary>
    public IChild StartChild(string exe, string args, string folder, IDictionary<string, string>? env, string[] scrub, bool hidden) =>
        new Child(Process.Start(StartInfo(exe, args, folder, env, scrub, hidden))!);

    /// <summary>
    /// The handler is attached before Start, and reading begins after it, as Process requires.
    /// Lines arrive on another thread without their line ending, and the final null that marks the
    /// end of output is dropped.
    /// </summary>
    public IChild StartHidden(string exe, string args, string folder, IDictionary<string, string>? env, Action<string> onLine)
    {
        var si = StartInfo(exe, args, folder, env, [], true);
        si.RedirectStandardOutput = true;
        var p = new Process { StartInfo = si };
        p.OutputDataReceived += (_, e) => { if (e.Data != null) onLine(e.Data); };
        p.Start();
        p.BeginOutputReadLine();
        return new Child(p);
    }

    // The scrubbed variables (a trailing * is a prefix) are removed before the overrides are set.
    private static ProcessStartInfo StartInfo(string exe, string args, string folder, IDictionary<string, string>? env, string[] scrub, bool hidden)
    {
        // Shell execute must be off for the environment changes and the redirection to apply;
        // hidden only suppresses the console window.
        var si = new ProcessStartInfo(exe, args) { UseShellExecute = false, WorkingDirectory = folder, CreateNoWindow = hidden };
        ChildEnvironment.Prepare(si, env, scrub);
        return si;
    }

    public byte[]? ReadMapping(string name, int size)
    {
        try
        {
            // The view covers exactly size bytes from the start, so a mapping that is missing,
            // smaller than size or refused gives null.
            using var map = MemoryMappedFile.OpenExisting(name, MemoryMappedFileRights.Read);
            using var view = map.CreateViewAccessor(0, size, MemoryMappedFileAccess.Read);
            var data = new byte[size];
            view.ReadArray(0, data, 0, size);
            return data;
        }
        catch (Exception) { return null; }                                 // none, or no named mappings here
    }

    public IEnumerable<int> UdpListenerPids(int port)
    {
        var pids = new List<int>();
        try
        {
            int size = 0;
            // The first call, with no buffer, only reports in size how much room is needed; its
            // return value is ignored.
            Native.GetExtendedUdpTable(IntPtr.Zero, ref size, false, Native.AfInet, Native.UdpTableOwnerPid, 0);
            size += 64 * 12;                                               // room for rows added meanwhile
            IntPtr buf = Marshal.AllocHGlobal(size);
            try
            {
                if (Native.GetExtendedUdpTable(buf, ref size, false, Native.AfInet, Native.UdpTableOwnerPid, 0) != 0) return pids;
                // MIB_UDPTABLE_OWNER_PID: a count, then rows of (address, port in network byte order, pid).
                for (int i = 0, rows = Marshal.ReadInt32(buf); i < rows; i++)
                {
                    // Each row is 12 bytes after the 4-byte count, so row i's port sits at 4 +
                    // i*12 + 4 and its pid at 4 + i*12 + 8. The low two bytes of the port field
                    // hold the port in network order: port 1234 (0x04D2) is stored as bytes 04 D2,
                    // read as raw 0xD204, and (0x04 << 8) | 0xD2 gives back 1234. Only IPv4 rows
                    // are requested.
                    int raw = Marshal.ReadInt32(buf, 4 + i * 12 + 4);
                    if ((((raw & 0xFF) << 8) | ((raw >> 8) & 0xFF)) == port) pids.Add(Marshal.ReadInt32(buf, 4 + i * 12 + 8));
                }
            }
            finally { Marshal.FreeHGlobal(buf); }
        }
        catch (Exception) { }                                              // no iphlpapi here
        // Any failure, such as iphlpapi being absent, leaves the list empty.
        return pids;
    }

    public void DeleteAfterExit(string file, string? folder, string? parent)
    {
        // A hidden cmd waits about two seconds for this program to end, then deletes; rd removes
        // only empty folders.
        string cmd = "/c ping -n 3 127.0.0.1 >nul & del /f /q \"" + file + "\"" +
                     (folder != null ? " & rd \"" + folder + "\"" : "") + (parent != null ? " & rd \"" + parent + "\"" : "");
        // If cmd fails to start, the error is ignored and the files stay in place.
        try { Process.Start(new ProcessStartInfo("cmd.exe", cmd) { UseShellExecute = false, CreateNoWindow = true })?.Dispose(); }
        catch (Exception) { }
    }

    /// <summary>A started or held process.</summary>
    private sealed class Child(Process p) : IChild
    {
        public int Pid => p.Id;
        // WaitForExit(0) needs only the right to wait, so it also answers for an elevated program,
        // where HasExited is refused.
        public bool HasExited => p.WaitForExit(0);
        /// <summary>
        /// Null while the program runs, or when its exit code may not be read.
        /// </summary>
        public int? ExitCode { get { try { return HasExited ? p.ExitCode : null; } catch (Exception) { return null; } } }
        // A program that may not be ended (elevated) or has just ended is left; HasExited tells.
        public void Kill() { try { p.Kill(); } catch (Exception e) when (e is Win32Exception or InvalidOperationException) { } }
        /// <summary>
        /// False when the process has no main window or has ended.
        /// </summary>
        public bool CloseMainWindow() { try { return p.CloseMainWindow(); } catch (Exception) { return false; } }
        /// <summary>
        /// Frees only the Process object; the program itself keeps running.
        /// </summary>
        public void Dispose() => p.Dispose();
    }

    private static class Native
    {
        /// <summary>
        /// AfInet limits the UDP table to IPv4, and UdpTableOwnerPid asks for rows that carry the
        /// owning pid.
        /// </summary>
        public const int QueryLimitedInformation = 0x1000, TokenQuery = 0x0008, TokenElevation = 20;
        public const int AfInet = 2, UdpTableOwnerPid = 1;

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern IntPtr OpenProcess(int access, bool inherit, int pid);
        [DllImport("kernel32.dll")]
        public static extern bool CloseHandle(IntPtr handle);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool QueryFullProcessImageName(IntPtr process, int flags, System.Text.StringBuilder name, ref int size);
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool OpenProcessToken(IntPtr process, int access, out IntPtr token);
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool GetTokenInformation(IntPtr token, int infoClass, out int info, int length, out int returned);
        [DllImport("iphlpapi.dll")]
        public static extern int GetExtendedUdpTable(IntPtr table, ref int size, bool order, int af, int tableClass, int reserved);
    }
}
