using System.Globalization;
using System.Text;
using Titanfall2VR.Host;

namespace Titanfall2VR.Core;

/// <summary>The run log. Every line written here is time-stamped, kept for the log file and
/// mirrored to the echo.</summary>
internal sealed class Log
{
    private readonly IHost host;
    private readonly Action<string>? echo;
    private readonly List<string> lines = new();

    /// <summary>When set, <see cref="Flush"/> also writes the log to this file.</summary>
    public string? ExtraFile;

    /// <summary>When set, <see cref="Flush"/> writes no file into the logs folder.</summary>
    public bool Suppressed;

    public Log(IHost host, Action<string>? echo) { this.host = host; this.echo = echo; }

    public void Write(string line)
    {
        // Only the file copy is stamped; the echo gets the bare line.
        string stamped = host.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture) + "  " + line;
        lock (lines) lines.Add(stamped);
        echo?.Invoke(line);
    }

    /// <summary>Writes the log. Written even when empty: "nothing blocked" is an answer, and the
    /// absence of a log is the worst possible one.</summary>
    public void Flush(Paths p, string mode)
    {
        string[] snap;
        // A snapshot is taken under the lock so writers on other threads can keep adding while the
        // file is written.
        lock (lines) snap = lines.ToArray();
        byte[] bytes = Encoding.UTF8.GetBytes(string.Join("\r\n", snap) + "\r\n");

        // The extra file is written even when Suppressed is set or the install folder is gone.
        if (ExtraFile != null) host.WriteAllBytes(ExtraFile, bytes);
        if (Suppressed || !host.DirExists(p.Install)) return;

        string name = host.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + "-" + mode + ".txt";
        string file = Path.Combine(p.Logs, name);
        // A name already taken gets -2, -3 and so on, so two flushes in the same second never
        // overwrite each other.
        for (int n = 2; host.FileExists(file); n++) file = Path.Combine(p.Logs, Path.GetFileNameWithoutExtension(name) + "-" + n + ".txt");
        host.WriteAllBytes(file, bytes);

        // Names begin with yyyyMMdd-HHmmss, so an ordinal descending sort puts the newest first;
        // all but the 20 newest .txt files are deleted.
        foreach (var old in host.ListFiles(p.Logs, "*.txt", false)
                              .OrderByDescending(f => Path.GetFileName(f), StringComparer.Ordinal).Skip(20).ToList())
            host.DeleteFile(old);                              // bounded
    }
}
