// Stand-in for the VR mod's start helper (TF2VR/tools/crash_monitor.exe) on a sandbox PC - not the
// real helper: started as crash_monitor "<G>/TF2VR" "<G>/Titanfall2VRLauncher.exe" <arguments...>,
// it starts the game with the arguments after those two and the environment it got, lists the
// game in the sandbox's procs/ while it runs, and exits with the game's exit code.
using System.Diagnostics;
using System.Text;

namespace SandboxPc;

internal static class CrashMonitor
{
    public static int Run(string[] args)
    {
        if (args.Length < 2) { Console.WriteLine("usage: crash_monitor.exe <TF2VR folder> <game exe> [arguments...]"); return 2; }
        var root = Sandbox.Root();
        if (root == null) return 1;
        var exe = Path.GetFullPath(args[1]);
        var start = new ProcessStartInfo(exe, string.Join(" ", args.Skip(2).Select(Quote)))
            { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(exe) };
        using var game = Process.Start(start)!;
        Sandbox.WriteProc(root, game.Id, Path.GetFileNameWithoutExtension(exe), exe, real: true);
        try { game.WaitForExit(); return game.ExitCode; }
        finally { File.Delete(Sandbox.ProcFile(root, game.Id)); }
    }

    // One argument as Windows reads a command line: quoted when it holds a space, a quote or a
    // backslash, with the backslashes before a quote doubled.
    private static string Quote(string a)
    {
        if (a.Length > 0 && !a.Any(c => c is ' ' or '\t' or '"' or '\'' or '\\')) return a;
        var s = new StringBuilder("\"");
        var slashes = 0;
        foreach (var c in a)
        {
            if (c == '\\') { slashes++; continue; }
            s.Append('\\', c == '"' ? slashes * 2 + 1 : slashes).Append(c);
            slashes = 0;
        }
        return s.Append('\\', slashes * 2).Append('"').ToString();
    }
}
