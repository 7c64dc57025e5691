// The stand-ins for the outside programs on a sandbox PC, and the tool that lays one out: one
// program that acts by the name it is run under. None of them is the real program.

namespace SandboxPc;

internal static class Program
{
    private static int Main(string[] args)
    {
        var name = Path.GetFileNameWithoutExtension(Sandbox.Self);
        if (name.StartsWith("Install_OpenXR-MotionCompensation_", StringComparison.OrdinalIgnoreCase)) return OxrmcInstaller.Run(args);
        switch (name.ToLowerInvariant())
        {
            case "sandboxpc": return Layout.Run(args);
            case "crash_monitor": return CrashMonitor.Run(args);
            case "titanfall2vrlauncher": return Game.Run(args);
            case "evrovo-telemetry-bridge": return Bridge.Run(args);
            default: Console.WriteLine($"{name}: no stand-in goes by this name."); return 2;
        }
    }
}
