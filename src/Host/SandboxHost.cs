using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.Json.Nodes;
using Titanfall2VR.Core.Edit;

namespace Titanfall2VR.Host;

/// <summary>
/// The drive harness's sandbox PC: a PC laid out in a folder (the format is the sandbox protocol),
/// for headless runs, tests and snapshots. Every answer comes from that folder, and the guard
/// throws GuardViolation before anything outside it is changed, started or read.
/// </summary>
internal sealed class SandboxHost : IHost
{
    /// <summary>
    /// Paths are compared without case where the separator is a backslash, and exactly elsewhere.
    /// </summary>
    private static readonly StringComparison PathCmp =
        Path.DirectorySeparatorChar == '\\' ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
    /// <summary>
    /// Makes property lookups in every parsed file ignore case, so a key written selfElevated also
    /// matches SelfElevated.
    /// </summary>
    private static readonly JsonNodeOptions NoCase = new() { PropertyNameCaseInsensitive = true };

    private readonly string root;
    private readonly string? netDir;
    /// <summary>
    /// Triples queued by DeleteAfterExit, already guarded, for RunAtExit to delete.
    /// </summary>
    private readonly List<(string File, string? Folder, string? Parent)> atExit = [];

    public SandboxHost(string root, string? netDir)
    {
        string full = Path.GetFullPath(root);
        // A drive root such as C:\ is refused, because Change would then allow the whole drive.
        if (Path.GetPathRoot(full) == full || !Directory.Exists(full))
            throw new GuardViolation("The sandbox root " + full + " must be an existing folder that is not a drive's root.");
        // Trailing separators are trimmed so Under can append exactly one.
        this.root = full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // Kept as a full path so that Read's prefix test compares like with like.
        this.netDir = netDir == null ? null : Path.GetFullPath(netDir);
    }

    /// <summary>The --payload-dir folder, whose files may be read too; the caller sets it.</summary>
    public string? PayloadDir { get; set; }

    public bool IsSandbox => true;
    public string? Root => root;
    /// <summary>The program's own file: the assembly that holds this code (also when a test drives the window).</summary>
    public string? SelfExePath { get; } = typeof(SandboxHost).Assembly.Location;
    public byte[] SelfExeBytes() => File.ReadAllBytes(SelfExePath!);

    public DateTime Now => DateTime.Now;
    public void Sleep(int ms) => Thread.Sleep(ms);

    // ---- the guard

    /// <summary>True when full is dir or lies in it (a sibling such as R2 of R does not).</summary>
    private static bool Under(string full, string? dir)
    {
        // Null stands for an unset folder, which contains nothing. With dir R:\S, both R:\S and
        // R:\S\a pass, while R:\S2\a fails because R:\S\ is not its prefix.
        if (dir == null) return false;
        dir = dir.TrimEnd(Path.DirectorySeparatorChar);
        return full.TrimEnd(Path.DirectorySeparatorChar).Equals(dir, PathCmp) || full.StartsWith(dir + Path.DirectorySeparatorChar, PathCmp);
    }

    /// <summary>A path this run may change or start: inside the root only.</summary>
    private string Change(string path, string member)
    {
        // GetFullPath resolves .. first, so R\..\x is judged as a folder beside R and refused.
        string full = Path.GetFullPath(path);
        return Under(full, root) ? full : throw new GuardViolation(member + " would change or start " + full + ", outside the sandbox " + root);
    }

    /// <summary>A path this run may read: the root, the net and payload folders, and the program's own file.</summary>
    private string Read(string path, string member)
    {
        string full = Path.GetFullPath(path);
        // PayloadDir is resolved on every call because it may be set after construction. The
        // program's own file must match exactly; folders under it do not count.
        bool ok = Under(full, root) || Under(full, netDir) ||
                  Under(full, PayloadDir == null ? null : Path.GetFullPath(PayloadDir)) ||
                  (SelfExePath != null && full.Equals(Path.GetFullPath(SelfExePath), PathCmp));
        return ok ? full : throw new GuardViolation(member + " would read " + full + ", outside the sandbox " + root);
    }

    /// <summary>Creates a target's missing parent folder.</summary>
    private static string WithParent(string full)
    {
        // The path is full and lies below an existing root, so it always has a parent to create.
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        return full;
    }

    // ---- the sandbox files

    private string Sb(params string[] parts) => Path.Combine([root, "sandbox", .. parts]);
    private string UserDir(string rel) => Path.Combine(root, "Users", "Player", rel);

    /// <summary>
    /// A missing file gives null, so every lookup built on it falls back to null or false;
    /// malformed JSON throws.
    /// </summary>
    private JsonNode? Json(string file) => File.Exists(file) ? JsonNode.Parse(File.ReadAllText(file), NoCase) : null;

    private static string? Str(JsonNode? n) => n is JsonValue v && v.TryGetValue(out string? s) ? s : null;

    /// <summary>
    /// A flag is true only when machine.json holds true for it; a missing file or key, or a
    /// non-boolean value, reads as false.
    /// </summary>
    private bool Flag(string name) => Json(Sb("machine.json"))?[name] is JsonValue v && v.TryGetValue(out bool b) && b;

    /// <summary>
    /// The four names get fixed folders whatever their case; any other name is looked up in
    /// env.json, and a missing entry gives null. For example, Env("ProgramW6432") gives R/Program
    /// Files.
    /// </summary>
    public string? Env(string name) => name.ToUpperInvariant() switch
    {
        "APPDATA" => UserDir(Path.Combine("AppData", "Roaming")),
        "LOCALAPPDATA" => UserDir(Path.Combine("AppData", "Local")),
        "PROGRAMFILES" or "PROGRAMW6432" => Path.Combine(root, "Program Files"),
        _ => Str(Json(Sb("env.json"))?[name]),
    };

    public string DesktopDir() => UserDir("Desktop");
    public string StartMenuProgramsDir() =>
        UserDir(Path.Combine("AppData", "Roaming", "Microsoft", "Windows", "Start Menu", "Programs"));

    /// <summary>
    /// Each registry.json property names one key: the hive, 32 for the 32-bit view, a backslash and
    /// the path, as in HKLM32\Software\A. Its object holds the values by name.
    /// </summary>
    private JsonObject? RegKey(Hive hive, string key, bool wow) =>
        Json(Sb("registry.json"))?[(hive == Hive.CurrentUser ? "HKCU" : "HKLM") + (wow ? "32" : "") + "\\" + key] as JsonObject;

    /// <summary>
    /// Integers are tried before strings, so 5 gives the int 5 and "5" gives the string; any other
    /// JSON kind gives null.
    /// </summary>
    public object? RegRead(Hive hive, string key, string name, bool wow = false) =>
        RegKey(hive, key, wow)?[name] is not JsonValue v ? null
        : v.TryGetValue(out int i) ? i
        : v.TryGetValue(out string? s) ? s : null;

    public IEnumerable<string> RegValueNames(Hive hive, string key, bool wow) =>
        RegKey(hive, key, wow)?.Select(p => p.Key).ToList() ?? [];

    public bool SelfElevated() => Flag("selfElevated");
    public bool ShellElevated() => Flag("shellElevated");
    /// <summary>
    /// Test pins come from pins.json, and a missing pin gives null.
    /// </summary>
    public string? TestPin(string key) => Str(Json(Sb("pins.json"))?[key]);

    // ---- files

    public bool FileExists(string path) => File.Exists(Read(path, nameof(FileExists)));
    /// <summary>
    /// Members that only look go through Read. Those that write, create, move or delete go through
    /// Change, and through WithParent where a file is made.
    /// </summary>
    public bool DirExists(string path) => Directory.Exists(Read(path, nameof(DirExists)));
    public long FileSize(string path) => new FileInfo(Read(path, nameof(FileSize))).Length;
    public byte[] ReadAllBytes(string path) => File.ReadAllBytes(Read(path, nameof(ReadAllBytes)));
    public Stream OpenRead(string path) => File.OpenRead(Read(path, nameof(OpenRead)));
    public void WriteAllBytes(string path, byte[] data) => File.WriteAllBytes(WithParent(Change(path, nameof(WriteAllBytes))), data);

    public void WriteAllBytesDurable(string path, byte[] data)
    {
        using var fs = new FileStream(WithParent(Change(path, nameof(WriteAllBytesDurable))), FileMode.Create, FileAccess.Write, FileShare.None);
        fs.Write(data, 0, data.Length);
        fs.Flush(true);
    }

    public Stream CreateFile(string path) => File.Create(WithParent(Change(path, nameof(CreateFile))));

    /// <summary>
    /// The source only needs to be readable, so it may come from the payload or net folder; the
    /// copy always lands inside R.
    /// </summary>
    public void CopyFile(string from, string to, bool overwrite) =>
        File.Copy(Read(from, nameof(CopyFile)), WithParent(Change(to, nameof(CopyFile))), overwrite);

    public void MoveFile(string from, string to)
    {
        // Both ends of a move go through Change, since taking away the source changes it too. An
        // existing target is replaced, because File.Move would refuse it.
        string src = Change(from, nameof(MoveFile)), dest = WithParent(Change(to, nameof(MoveFile)));
        if (File.Exists(dest)) File.Replace(src, dest, null);
        else File.Move(src, dest);
    }

    public void DeleteFile(string path) => File.Delete(Change(path, nameof(DeleteFile)));

    public void MakeWritable(string path)
    {
        string full = Change(path, nameof(MakeWritable));
        File.SetAttributes(full, File.GetAttributes(full) & ~FileAttributes.ReadOnly);
    }

    public int GetAttributes(string path) => (int)File.GetAttributes(Read(path, nameof(GetAttributes)));
    public void SetAttributes(string path, int attributes) => File.SetAttributes(Change(path, nameof(SetAttributes)), (FileAttributes)attributes);
    public void CreateDir(string path) => Directory.CreateDirectory(Change(path, nameof(CreateDir)));

    public void DeleteDirIfEmpty(string path)
    {
        string full = Change(path, nameof(DeleteDirIfEmpty));
        if (Directory.Exists(full) && !Directory.EnumerateFileSystemEntries(full).Any()) Directory.Delete(full);
    }

    public void DeleteDirTree(string path)
    {
        string full = Change(path, nameof(DeleteDirTree));
        if (Directory.Exists(full)) Directory.Delete(full, true);
    }

    public IEnumerable<string> ListFiles(string dir, string pattern, bool recurse = false)
    {
        // A missing folder gives an empty list; the returned paths are full paths.
        string full = Read(dir, nameof(ListFiles));
        return Directory.Exists(full)
            ? Directory.GetFiles(full, pattern, recurse ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly)
            : [];
    }

    public IEnumerable<string> ListDirs(string dir, string pattern)
    {
        string full = Read(dir, nameof(ListDirs));
        return Directory.Exists(full) ? Directory.GetDirectories(full, pattern) : [];
    }

    // ---- processes: the entries in R/sandbox/procs

    private sealed record Proc(string File, string Name, int Pid, string? Image, bool Elevated, DateTime? Started, int[] Udp, int? OsPid);

    /// <summary>The entries of running programs; an entry whose OS process is gone is deleted.</summary>
    private List<Proc> Live()
    {
        // Entries are read on every call. An entry that fails to parse is skipped and left alone.
        // One without ospid is a listed program that lives as long as its file. One whose ospid
        // has ended is deleted here, so every call also cleans up.
        var list = new List<Proc>();
        string dir = Sb("procs");
        if (!Directory.Exists(dir)) return list;
        foreach (string file in Directory.GetFiles(dir, "*.json"))
        {
            Proc p;
            try
            {
                var j = JsonNode.Parse(File.ReadAllText(file), NoCase)!;
                // started is parsed as a round-trip stamp and turned into local time, the form
                // Process.StartTime uses.
                p = new Proc(file, Str(j["name"]) ?? "", (int)j["pid"]!,
                    Str(j["image"]), j["elevated"] is JsonValue e && e.TryGetValue(out bool b) && b,
                    Str(j["started"]) is string s ? DateTime.Parse(s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind).ToLocalTime() : null,
                    j["udp"] is JsonArray u ? u.Select(x => (int)x!).ToArray() : [],
                    (int?)j["ospid"]);
            }
            catch (Exception ex) when (ex is IOException or FormatException or InvalidOperationException or System.Text.Json.JsonException)
            {
                continue;                                     // being written or removed just now
            }
            if (p.OsPid is int os && !Alive(os)) { TryDelete(file); continue; }
            list.Add(p);
        }
        return list;
    }

    private static bool Alive(int ospid)
    {
        // An id that no longer exists throws ArgumentException; either exception counts as ended.
        try { using var p = Process.GetProcessById(ospid); return !p.HasExited; }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException) { return false; }
    }

    private static void TryDelete(string file)
    {
        try { File.Delete(file); } catch (IOException) { }
    }

    /// <summary>
    /// The procs folder is created first, so the first entry may be written into an empty sandbox.
    /// </summary>
    private void WriteEntry(string file, JsonObject entry)
    {
        Directory.CreateDirectory(Sb("procs"));
        File.WriteAllText(file, entry.ToJsonString());
    }

    public List<ProcInfo> Processes(string name) =>
        Live().Where(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
              .Select(p => new ProcInfo(p.Name, p.Pid, p.Started)).ToList();

    public string? ProcessImagePath(int pid) => Live().FirstOrDefault(p => p.Pid == pid)?.Image;
    public bool? IsProcessElevated(int pid) => Live().FirstOrDefault(p => p.Pid == pid)?.Elevated;
    /// <summary>
    /// Ports come from each entry's udp array; an entry without one listens on none.
    /// </summary>
    public IEnumerable<int> UdpListenerPids(int port) => Live().Where(p => p.Udp.Contains(port)).Select(p => p.Pid).ToList();

    public IChild? Hold(ProcInfo p)
    {
        // Only the id and the name have to match here; the start time is not compared.
        var e = Live().FirstOrDefault(x => x.Pid == p.Pid && x.Name.Equals(p.Name, StringComparison.OrdinalIgnoreCase));
        if (e == null) return null;
        // An entry without ospid has no real process behind it. One whose process is gone is
        // deleted, and the method gives null.
        if (e.OsPid is not int os) return new ListedChild(e.Pid, e.File);
        try { return new RunChild(Process.GetProcessById(os), e.File); }
        catch (ArgumentException) { TryDelete(e.File); return null; }
    }

    /// <summary>A listed program: it runs while its entry is there.</summary>
    private sealed class ListedChild(int pid, string file) : IChild
    {
        public int Pid => pid;
        /// <summary>
        /// Ending a listed program means deleting its entry, so Kill and CloseMainWindow both make
        /// HasExited true.
        /// </summary>
        public bool HasExited => !File.Exists(file);
        public int? ExitCode => null;
        public void Kill() => TryDelete(file);
        public bool CloseMainWindow() { TryDelete(file); return true; }
        public void Dispose() { }
    }

    /// <summary>A program really running on this machine; its entry goes when it is seen to have ended.</summary>
    private sealed class RunChild(Process process, string file) : IChild
    {
        public int Pid => process.Id;

        public bool HasExited
        {
            get
            {
                // Reading HasExited also removes the entry once the process is seen to have ended,
                // the same cleanup Live does.
                if (!process.HasExited) return false;
                TryDelete(file);
                return true;
            }
        }

        public int? ExitCode
        {
            get
            {
                if (!HasExited) return null;
                try { return process.ExitCode; } catch (InvalidOperationException) { return null; }   // not our child
            }
        }

        public void Kill()
        {
            // A process that ends between the check and Kill throws InvalidOperationException,
            // which is swallowed just like a refusal.
            try { if (!process.HasExited) process.Kill(); }
            catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception) { }
        }

        public bool CloseMainWindow()
        {
            try { return process.CloseMainWindow(); } catch (Exception) { return false; }
        }

        public void Dispose() => process.Dispose();
    }

    // ---- starting programs

    /// <summary>Starts a program inside the root for real, with its procs entry while it lives.</summary>
    private (Process Process, string Entry) Start(string exe, string args, string folder, IDictionary<string, string>? env,
        string[] scrub, bool hidden, Action<string>? onLine, string member)
    {
        // Only a program inside R may be started.
        string full = Change(exe, member);
        var psi = new ProcessStartInfo(full, args)
        {
            UseShellExecute = false, WorkingDirectory = folder, CreateNoWindow = hidden,
            RedirectStandardOutput = onLine != null,
        };
        ChildEnvironment.Prepare(psi, env, scrub);
        // Set after Prepare, so neither the overrides nor the scrub list can drop or change it.
        psi.Environment["EVROVO_SANDBOX_ROOT"] = root;

        // EnableRaisingEvents makes Exited fire, which removes the entry when the program ends.
        var process = new Process { StartInfo = psi, EnableRaisingEvents = true };
        if (onLine != null) process.OutputDataReceived += (_, e) => { if (e.Data != null) onLine(e.Data); };
        process.Start();
        // The entry is named after the OS pid, and both pid and ospid hold that id, so the program
        // is listed under its real id.
        string entry = Sb("procs", process.Id + ".json");
        process.Exited += (_, _) => TryDelete(entry);
        WriteEntry(entry, new JsonObject
        {
            ["name"] = Path.GetFileNameWithoutExtension(full), ["pid"] = process.Id, ["image"] = full,
            ["started"] = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture), ["ospid"] = process.Id,
        });
        if (process.HasExited) TryDelete(entry);                // ended before its entry was written
        // Output reading starts only after the entry is written; earlier lines wait in the pipe
        // until then.
        if (onLine != null) process.BeginOutputReadLine();
        return (process, entry);
    }

    public IChild StartChild(string exe, string args, string folder, IDictionary<string, string>? env, string[] scrub, bool hidden)
    {
        var (p, entry) = Start(exe, args, folder, env, scrub, hidden, null, nameof(StartChild));
        return new RunChild(p, entry);
    }

    public IChild StartHidden(string exe, string args, string folder, IDictionary<string, string>? env, Action<string> onLine)
    {
        var (p, entry) = Start(exe, args, folder, env, [], true, onLine, nameof(StartHidden));
        return new RunChild(p, entry);
    }

    public int RunShellAndWait(string exe, string args)
    {
        // Runs in the program's own folder with no elevation prompt. The entry is deleted after
        // the wait as well, in case Exited has not yet fired.
        var (p, entry) = Start(exe, args, Path.GetDirectoryName(Path.GetFullPath(exe))!, null, [], false, null, nameof(RunShellAndWait));
        using (p)
        {
            p.WaitForExit();
            TryDelete(entry);
            return p.ExitCode;
        }
    }

    /// <summary>steam://rungameid/&lt;appid&gt; lists the app's program as running; any other address
    /// is written down in R/sandbox/urls.txt.</summary>
    public void OpenUrl(string url)
    {
        const string run = "steam://rungameid/";
        if (!url.StartsWith(run, StringComparison.OrdinalIgnoreCase))
        {
            Directory.CreateDirectory(Sb());
            File.AppendAllText(Sb("urls.txt"), url + Environment.NewLine);
            return;
        }
        // The SteamPath value comes from the sandbox registry; without it, nothing happens.
        if (RegRead(Hive.CurrentUser, @"Software\Valve\Steam", "SteamPath") is not string steam) return;
        string apps = Path.Combine(steam, "steamapps");
        string acf = Read(Path.Combine(apps, "appmanifest_" + url.Substring(run.Length).Trim('/') + ".acf"), nameof(OpenUrl));
        if (!File.Exists(acf)) return;
        string? installDir = Vdf.Parse(File.ReadAllText(acf)).Child("AppState")?.Str("installdir");
        if (installDir == null) return;
        string dir = Read(Path.Combine(apps, "common", installDir), nameof(OpenUrl));
        // The first .exe the listing returns is used; a missing folder, or one with no .exe, adds
        // no entry.
        string? exe = Directory.Exists(dir) ? Directory.GetFiles(dir, "*.exe").FirstOrDefault() : null;
        if (exe == null) return;
        // The new pid is above 49999 and above every live pid: with nothing listed it is 50000,
        // and with 50003 listed it is 50004. The entry has no ospid, so the program counts as
        // running until its file is deleted.
        int pid = Math.Max(49999, Live().Select(p => p.Pid).DefaultIfEmpty(0).Max()) + 1;
        WriteEntry(Sb("procs", pid + ".json"), new JsonObject
        {
            ["name"] = Path.GetFileNameWithoutExtension(exe), ["pid"] = pid, ["image"] = exe,
            ["started"] = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
        });
    }

    // ---- the network, shared memory, shortcuts

    public Stream OpenDownload(string url, out long advertised)
    {
        // Without a net folder, every download fails as offline.
        if (netDir == null) throw new OfflineException("There is no internet connection (sandbox without --net-dir).");
        string file = Read(Path.Combine(netDir, url.Substring(url.LastIndexOf('/') + 1)), nameof(OpenDownload));
        if (!File.Exists(file)) throw new NotFoundException("Not found: " + url);
        // The advertised length is always the file's own size here.
        advertised = new FileInfo(file).Length;
        return File.OpenRead(file);
    }

    public byte[]? ReadMapping(string name, int size)
    {
        byte[] bytes;
        // Backslashes become underscores, so Local\Map reads sandbox/mappings/Local_Map.
        try { bytes = File.ReadAllBytes(Sb("mappings", name.Replace('\\', '_'))); }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException) { return null; }
        // A longer file is cut to size, and a shorter one comes back shorter, not padded.
        if (bytes.Length > size) Array.Resize(ref bytes, size);
        return bytes;
    }

    /// <summary>
    /// The shortcut is written as a UTF-8 JSON file at lnk's path, which ShortcutTarget reads back.
    /// </summary>
    public void CreateShortcut(string lnk, string target, string args, string folder, string description) =>
        File.WriteAllText(WithParent(Change(lnk, nameof(CreateShortcut))), new JsonObject
        {
            ["target"] = target, ["args"] = args, ["folder"] = folder, ["description"] = description,
        }.ToJsonString(), Encoding.UTF8);

    public string? ShortcutTarget(string lnk)
    {
        string full = Read(lnk, nameof(ShortcutTarget));
        // A missing file, a file that is not JSON, or one without a target string gives null.
        try { return Str(Json(full)?["target"]); }
        catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException) { return null; }
    }

    // ---- after this program ends

    public void DeleteAfterExit(string file, string? folder, string? parent)
    {
        // All three paths are checked now, while a GuardViolation can still reach the caller.
        atExit.Add((Change(file, nameof(DeleteAfterExit)),
            folder == null ? null : Change(folder, nameof(DeleteAfterExit)),
            parent == null ? null : Change(parent, nameof(DeleteAfterExit))));
        // The exit handler is attached only with the first entry; later entries join the same
        // list.
        if (atExit.Count == 1) AppDomain.CurrentDomain.ProcessExit += (_, _) => RunAtExit();
    }

    private void RunAtExit()
    {
        // A failure skips only the remaining steps of its own triple. The folder goes with all its
        // contents and the parent only when empty, in that order, so removing the folder can leave
        // the parent empty.
        foreach (var (file, folder, parent) in atExit)
            try
            {
                File.Delete(file);
                if (folder != null && Directory.Exists(folder)) Directory.Delete(folder, true);
                if (parent != null && Directory.Exists(parent) && !Directory.EnumerateFileSystemEntries(parent).Any())
                    Directory.Delete(parent);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
