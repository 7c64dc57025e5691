/*
 * Builds a throwaway sandbox PC for end-to-end tests and runs the program against it as separate
 * mono processes. The constructor runs the SandboxPc stub with a fresh Root and a sibling Net
 * folder, so the stub must already be built before any Pc is made. Run then launches the program
 * with the same Root and Net. Said and Files read back what the program printed and what it left
 * on disk, while State and EditState read and rewrite the install record. Dispose deletes both
 * folders.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;

namespace Titanfall2VR.Tests;

/// <summary>A sandbox PC laid out by stubs/SandboxPc, and the program run on it as the README runs it.</summary>
internal sealed class Pc : IDisposable
{
    /// <summary>
    /// A new GUID for each instance keeps tests that run in parallel out of each other's folders;
    /// the "N" format gives 32 hex digits with no dashes.
    /// </summary>
    public readonly string Root = Path.Combine(Path.GetTempPath(), "tf2vr-" + Guid.NewGuid().ToString("N"));
    public readonly string Net;
    public List<string> Out = new();

    public Pc(params string[] layout)
    {
        // Net sits beside Root, not inside it, so Files never sees its contents. The stub and
        // every Run get the same --net-dir, so both processes use one folder.
        Net = Root + "-net";
        // The stub gets four game seconds plus the caller's layout switches. A non-zero exit fails
        // the test here, before any Run.
        Assert.Equal(0, Mono(Find("stubs/SandboxPc/bin"), [Root, "--net-dir", Net, "--game-seconds", "4", .. layout], out _));
    }

    public string Local(string rel) => Path.Combine(Root, "Users", "Player", "AppData", "Local", rel);
    public string Install(string rel = "") => Path.Combine(Local("EVROVO"), "Titanfall2VR", rel);
    public string Game(string rel) => Path.Combine(Root, "Steam", "steamapps", "common", "Titanfall2", rel);
    public string GameLink(string rel) => Path.Combine(Root, "Steam", "steamapps", "common", "YawVR GameLink", rel);
    public string Sandbox(string rel) => Path.Combine(Root, "sandbox", rel);
    /// <summary>
    /// Parses state.json again on every read, so it reflects the latest run; it throws if no run
    /// has written the file yet.
    /// </summary>
    public JsonNode State => JsonNode.Parse(File.ReadAllText(Install("state.json")))!;

    /// <summary>Runs the program with --root on this PC: its exit code; its lines in Out.</summary>
    public int Run(params string[] args)
    {
        // The program's exe must sit beside the test assembly, so the test build has to copy it
        // there.
        string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Titanfall 2 VR Motion.exe");
        // Out is replaced rather than appended to, so Said only sees the latest run.
        return Mono(exe, ["--root", Root, "--net-dir", Net, .. args], out Out);
    }

    /// <summary>
    /// An ordinal prefix match over every captured line, stdout and stderr alike.
    /// </summary>
    public bool Said(string start) => Out.Any(l => l.StartsWith(start, StringComparison.Ordinal));

    /// <summary>Rewrites the install record.</summary>
    public void EditState(Action<JsonNode> change)
    {
        var st = State;
        change(st);
        // Writes the whole file back as compact JSON with no merging, so anything changed on disk
        // since State was read is lost.
        File.WriteAllText(Install("state.json"), st.ToJsonString());
    }

    /// <summary>Every file under the root with its bytes, to tell whether a run changed anything.</summary>
    public Dictionary<string, string> Files() => Directory.GetFiles(Root, "*", SearchOption.AllDirectories)
        .Where(f => !f.Contains(Path.DirectorySeparatorChar + "procs" + Path.DirectorySeparatorChar))
        .ToDictionary(f => f, f => Convert.ToBase64String(File.ReadAllBytes(f)));

    /// <summary>
    /// Each argument is wrapped in double quotes so that paths with spaces arrive as one argument.
    /// MONO_IOMAP=all lets Mono resolve Windows-style paths and paths whose case does not match.
    /// </summary>
    private static int Mono(string exe, string[] args, out List<string> lines)
    {
        var psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")))
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        psi.EnvironmentVariables["MONO_IOMAP"] = "all";
        using var p = Process.Start(psi)!;
        // Stderr is drained in the background while stdout is read to the end. Reading the two
        // pipes one after the other could stall if the child filled the stderr buffer.
        var err = p.StandardError.ReadToEndAsync();
        // Trailing carriage returns are trimmed and empty lines dropped, so output with Windows
        // line endings compares equal.
        lines = p.StandardOutput.ReadToEnd().Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Length > 0).ToList();
        p.WaitForExit();
        // Stderr lines go after every stdout line, so the order between the two streams is lost;
        // their carriage returns are not trimmed.
        lines.AddRange(err.Result.Split('\n').Where(l => l.Length > 0));
        return p.ExitCode;
    }

    /// <summary>The SandboxPc.exe the build made, found from the repository's root.</summary>
    private static string Find(string under)
    {
        // Climbs from the test binary's folder until it reaches a directory that holds
        // release/bundle.json.
        var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "release", "bundle.json"))) dir = dir.Parent!;
        // Of all the SandboxPc.exe files under that folder, the one written most recently is used,
        // so an older build elsewhere under bin is not picked.
        return Directory.GetFiles(Path.Combine(dir.FullName, under), "SandboxPc.exe", SearchOption.AllDirectories).OrderBy(File.GetLastWriteTimeUtc).Last();
    }

    public void Dispose()
    {
        // A missing folder throws DirectoryNotFoundException, which is an IOException, so it is
        // ignored along with files still held open.
        foreach (var d in new[] { Root, Net })
            try { Directory.Delete(d, true); } catch (IOException) { }
    }
}
