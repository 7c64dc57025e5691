namespace Titanfall2VR.Host;

/// <summary>
/// The PC as the program sees it. Every read and change of files, the registry, processes and the
/// network goes through here: RealHost is the real Windows PC, SandboxHost a sandbox PC in a folder.
/// </summary>
internal interface IHost
{
    DateTime Now { get; }
    void Sleep(int ms);
    string? Env(string name);
    string DesktopDir();
    string StartMenuProgramsDir();

    /// <summary>A string or an int (DWORD), null when absent. wow reads the 32-bit view.</summary>
    object? RegRead(Hive hive, string key, string name, bool wow = false);
    IEnumerable<string> RegValueNames(Hive hive, string key, bool wow);

    bool FileExists(string path);
    bool DirExists(string path);
    long FileSize(string path);
    byte[] ReadAllBytes(string path);
    void WriteAllBytes(string path, byte[] data);
    /// <summary>Written and flushed to disk before it returns.</summary>
    void WriteAllBytesDurable(string path, byte[] data);
    Stream OpenRead(string path);
    Stream CreateFile(string path);
    void CopyFile(string from, string to, bool overwrite);
    /// <summary>Moves a file, replacing the target in one step when there is one.</summary>
    void MoveFile(string from, string to);
    void DeleteFile(string path);
    /// <summary>Clears the read-only mark.</summary>
    void MakeWritable(string path);
    /// <summary>A file's attributes (System.IO.FileAttributes as a number).</summary>
    int GetAttributes(string path);
    void SetAttributes(string path, int attributes);
    void CreateDir(string path);
    void DeleteDirIfEmpty(string path);
    void DeleteDirTree(string path);
    /// <summary>Empty for a missing folder.</summary>
    IEnumerable<string> ListFiles(string dir, string pattern, bool recurse = false);
    /// <summary>Empty for a missing folder.</summary>
    IEnumerable<string> ListDirs(string dir, string pattern);

    List<ProcInfo> Processes(string name);
    string? ProcessImagePath(int pid);
    /// <summary>Null when it can't tell.</summary>
    bool? IsProcessElevated(int pid);
    /// <summary>Null when that process has ended or its id now belongs to another program.</summary>
    IChild? Hold(ProcInfo p);
    bool SelfElevated();
    bool ShellElevated();
    string? SelfExePath { get; }
    byte[] SelfExeBytes();

    bool IsSandbox { get; }
    string? Root { get; }
    /// <summary>A test's replacement for a pinned value; null keeps the real one.</summary>
    string? TestPin(string key);

    /// <summary>Throws OfflineException without a connection, NotFoundException for a 404.</summary>
    Stream OpenDownload(string url, out long advertised);
    /// <summary>Runs a program through the shell, elevated, and waits: its exit code, -1223 when
    /// Windows' permission prompt is declined.</summary>
    int RunShellAndWait(string exe, string args);
    void CreateShortcut(string lnk, string target, string args, string folder, string description);
    string? ShortcutTarget(string lnk);
    void OpenUrl(string url);
    /// <summary>Starts a program with environment changes; the variables named in scrub (a trailing
    /// * is a prefix) are removed from what it inherits.</summary>
    IChild StartChild(string exe, string args, string folder, IDictionary<string, string>? env, string[] scrub, bool hidden);
    /// <summary>Starts a program out of sight, each line of its standard output to onLine.</summary>
    IChild StartHidden(string exe, string args, string folder, IDictionary<string, string>? env, Action<string> onLine);
    /// <summary>A named shared-memory block, null when there is none.</summary>
    byte[]? ReadMapping(string name, int size);
    /// <summary>The processes listening on a UDP port.</summary>
    IEnumerable<int> UdpListenerPids(int port);
    /// <summary>Removes the file, then the folder and its parent when empty, once this program has ended.</summary>
    void DeleteAfterExit(string file, string? folder, string? parent);
}

internal enum Hive { CurrentUser, LocalMachine }

/// <summary>A running process as it was seen.</summary>
internal sealed class ProcInfo(string name, int pid, DateTime? startTime)
{
    public string Name = name;
    public int Pid = pid;
    public DateTime? StartTime = startTime;
    public override string ToString() => "(" + Name + ", pid " + Pid + ")";
}

/// <summary>A process this program started or holds.</summary>
internal interface IChild : IDisposable
{
    int Pid { get; }
    bool HasExited { get; }
    int? ExitCode { get; }
    void Kill();
    /// <summary>Asks its window to close; false when it has none.</summary>
    bool CloseMainWindow();
}

/// <summary>What a started program inherits, in both hosts.</summary>
internal static class ChildEnvironment
{
    /// <summary>Removes the inherited variables that scrub names (a trailing * is a prefix, any
    /// case), then sets the overrides.</summary>
    public static void Prepare(System.Diagnostics.ProcessStartInfo psi, IDictionary<string, string>? env, string[] scrub)
    {
        foreach (string key in psi.Environment.Keys.ToList())
            if (scrub.Any(pat => pat.EndsWith("*")
                    ? key.StartsWith(pat.TrimEnd('*'), StringComparison.OrdinalIgnoreCase)
                    : key.Equals(pat, StringComparison.OrdinalIgnoreCase)))
                psi.Environment.Remove(key);
        if (env != null) foreach (var kv in env) psi.Environment[kv.Key] = kv.Value;
    }
}

/// <summary>A sandbox run tried to reach outside its root.</summary>
internal sealed class GuardViolation(string message) : Exception(message);

/// <summary>No connection; the message says why.</summary>
internal sealed class OfflineException(string message) : Exception(message);

/// <summary>The address answered 404.</summary>
internal sealed class NotFoundException(string message) : Exception(message);
