// Stand-in for OpenXR-MotionCompensation's installer (Install_OpenXR-MotionCompensation_<version>.exe)
// on a sandbox PC - not the real installer: given /SP- /NORESTART /LOG="file" it registers the
// motion-compensation layer in the sandbox registry, puts its files in place, and writes its log.
namespace SandboxPc;

internal static class OxrmcInstaller
{
    private const string Layer = "XR_APILAYER_NOVENDOR_motion_compensation";

    public static int Run(string[] args)
    {
        var root = Sandbox.Root();
        if (root == null) return 1;
        var log = args.FirstOrDefault(a => a.StartsWith("/LOG=", StringComparison.OrdinalIgnoreCase))?.Substring(5).Trim('"');
        Install(root, log);
        return 0;
    }

    /// <summary>Installs version 0.3.10.0 into the sandbox; the log goes to log when one is given.</summary>
    public static void Install(string root, string? log)
    {
        var lines = new List<string>();
        void Note(string s) => lines.Add(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "   " + s);
        Note("Setup version: OpenXR-MotionCompensation 0.3.10.0 (sandbox stand-in)");
        var dir = Path.Combine(Sandbox.ProgramFiles(root), "OpenXR-MotionCompensation");
        var manifest = Path.Combine(dir, Layer + ".json");
        Note("Dest filename: " + manifest);
        Sandbox.WriteText(manifest, "{\r\n  \"file_format_version\": \"1.0.0\",\r\n  \"api_layer\": {\r\n" +
            $"    \"name\": \"{Layer}\",\r\n    \"library_path\": \"./{Layer}.dll\",\r\n" +
            "    \"api_version\": \"1.0\",\r\n    \"implementation_version\": \"1\",\r\n" +
            "    \"description\": \"OpenXR motion compensation layer (sandbox stand-in)\",\r\n" +
            $"    \"disable_environment\": \"DISABLE_{Layer}\"\r\n  }}\r\n}}\r\n");
        var dll = Path.Combine(dir, Layer + ".dll");
        Note("Dest filename: " + dll);
        Sandbox.WriteText(dll, "placeholder for " + Layer + ".dll on a sandbox PC\n");
        // Its settings file is made only when missing, so one the player switched off stays off.
        var ini = Path.Combine(Sandbox.LocalAppData(root), "OpenXR-MotionCompensation", "OpenXR-MotionCompensation.ini");
        if (!File.Exists(ini)) { Note("Dest filename: " + ini); Sandbox.WriteText(ini, "[startup]\r\nenabled = 1\r\n"); }
        else Note("Keeping the existing settings file: " + ini);
        const string uninstall = @"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{A6E4E3AB-454E-4B79-BDCD-A11B4E1AAF4D}_is1";
        Sandbox.SetReg(root, uninstall, "DisplayVersion", "0.3.10.0");
        Sandbox.SetReg(root, uninstall, "InstallLocation", dir);
        Sandbox.SetReg(root, @"HKLM\SOFTWARE\Khronos\OpenXR\1\ApiLayers\Implicit", manifest, 0);
        Note("Registered the implicit API layer: " + manifest);
        Note("Installation process succeeded.");
        if (log == null) return;
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(log))!);
        File.WriteAllLines(log, lines);
    }
}
