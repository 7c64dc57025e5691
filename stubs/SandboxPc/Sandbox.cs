// Shared helpers of the sandbox PC stand-ins (not part of any real program): where a sandbox
// root's folders lie, and its JSON files, registry and process entries (/tmp/sandbox-protocol.md).
using System.Diagnostics;
using System.Reflection;
using System.Text;
using System.Web.Script.Serialization;

namespace SandboxPc;

internal static class Sandbox
{
    private static readonly JavaScriptSerializer Json = new();

    /// <summary>This program's own file, whatever name it was copied under.</summary>
    public static string Self => Assembly.GetEntryAssembly()!.Location;

    /// <summary>The sandbox root from EVROVO_SANDBOX_ROOT; null, with a line said, when unset.</summary>
    public static string? Root()
    {
        var r = Environment.GetEnvironmentVariable("EVROVO_SANDBOX_ROOT");
        if (!string.IsNullOrEmpty(r)) return r;
        Console.WriteLine("EVROVO_SANDBOX_ROOT is not set: this stand-in runs only on a sandbox PC.");
        return null;
    }

    public static string Sb(string root, params string[] parts) => Path.Combine(new[] { root, "sandbox" }.Concat(parts).ToArray());
    public static string AppData(string root) => Path.Combine(root, "Users", "Player", "AppData", "Roaming");
    public static string LocalAppData(string root) => Path.Combine(root, "Users", "Player", "AppData", "Local");
    public static string ProgramFiles(string root) => Path.Combine(root, "Program Files");
    /// <summary>The file of a named shared-memory block, e.g. "Local_OXRMC_Status".</summary>
    public static string Mapping(string root, string name) => Sb(root, "mappings", name);

    /// <summary>A JSON object file, null when the file is missing.</summary>
    public static Dictionary<string, object>? ReadJson(string path)
        => File.Exists(path) ? Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(path)) : null;

    public static void WriteJson(string path, object value) => WriteAtomic(path, Encoding.UTF8.GetBytes(Json.Serialize(value)));
    public static void WriteText(string path, string text) => WriteAtomic(path, Encoding.UTF8.GetBytes(text));

    /// <summary>Writes a temporary file beside the target and renames it over, so readers never see half a file.</summary>
    public static void WriteAtomic(string path, byte[] data)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var tmp = path + "." + Process.GetCurrentProcess().Id + ".tmp";
        File.WriteAllBytes(tmp, data);
        if (File.Exists(path)) File.Replace(tmp, path, null); else File.Move(tmp, path);
    }

    /// <summary>Sets one value in registry.json; key is "HKLM\\..." etc., keys and names match case-insensitively.</summary>
    public static void SetReg(string root, string key, string name, object value)
    {
        var file = Sb(root, "registry.json");
        var reg = ReadJson(file) ?? new Dictionary<string, object>();
        var k = reg.Keys.FirstOrDefault(x => x.Equals(key, StringComparison.OrdinalIgnoreCase));
        var values = k != null ? (Dictionary<string, object>)reg[k] : new Dictionary<string, object>();
        reg[k ?? key] = values;
        if (values.Keys.FirstOrDefault(x => x.Equals(name, StringComparison.OrdinalIgnoreCase)) is { } old) values.Remove(old);
        values[name] = value;
        WriteJson(file, reg);
    }

    public static string ProcFile(string root, int pid) => Sb(root, "procs", pid + ".json");

    /// <summary>Writes a program's procs entry; real ones (running on this machine) carry their OS pid.</summary>
    public static void WriteProc(string root, int pid, string name, string image, bool real, int[]? udp = null)
    {
        var e = new Dictionary<string, object>
        {
            ["name"] = name, ["pid"] = pid, ["image"] = image, ["elevated"] = false,
            ["started"] = DateTime.UtcNow.ToString("o"),
        };
        if (udp != null) e["udp"] = udp;
        if (real) e["ospid"] = pid;
        WriteJson(ProcFile(root, pid), e);
    }

    /// <summary>The pid for a new listed program: the highest in procs/ + 1, at least 50000.</summary>
    public static int NextListedPid(string root)
        => Math.Max(50000, Directory.GetFiles(Sb(root, "procs"), "*.json")
            .Select(f => int.TryParse(Path.GetFileNameWithoutExtension(f), out var p) ? p : 0).DefaultIfEmpty(0).Max() + 1);
}
