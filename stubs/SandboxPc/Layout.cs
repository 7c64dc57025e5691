// The tool that lays out a sandbox PC in a folder - a stand-in machine, not a real PC: Steam with
// Titanfall 2 and the VR mod (whose game and start helper are this program's stand-ins), and by
// choice GameLink, SimHub, Sim Racing Studio, programs running, OpenXR-MotionCompensation, .NET 8
// and a folder holding OpenXR-MotionCompensation's installer stand-in.
using System.Globalization;
using System.Security.Cryptography;

namespace SandboxPc;

internal static class Layout
{
    public const string Usage = "usage: mono SandboxPc.exe <root> [--gamelink] [--simhub] [--srs] [--running gamelink,simhub,srs] " +
        "[--simhub-port N] [--srs-port N] [--oxrmc] [--net8] [--net-dir DIR] [--game-seconds N] [--elevated]";

    public static int Run(string[] args)
    {
        string? root = null, netDir = null;
        var on = new HashSet<string>();
        var running = new List<string>();
        int simHubPort = 20779, srsPort = 33001;
        double seconds = 6;
        try
        {
            for (var i = 0; i < args.Length; i++)
            {
                string Next() => i + 1 < args.Length ? args[++i] : throw new FormatException(args[i] + " needs a value.");
                switch (args[i])
                {
                    case "--gamelink": case "--simhub": case "--srs": case "--oxrmc": case "--net8": case "--elevated":
                        on.Add(args[i].Substring(2)); break;
                    case "--running":
                        foreach (var n in Next().Split(','))
                            running.Add(n is "gamelink" or "simhub" or "srs" ? n : throw new FormatException($"--running takes gamelink, simhub, srs; not '{n}'."));
                        break;
                    case "--simhub-port": simHubPort = Port(Next()); break;
                    case "--srs-port": srsPort = Port(Next()); break;
                    case "--net-dir": netDir = Path.GetFullPath(Next()); break;
                    case "--game-seconds":
                        if (!double.TryParse(Next(), NumberStyles.Float, CultureInfo.InvariantCulture, out seconds) || seconds < 0)
                            throw new FormatException("--game-seconds takes a number of seconds.");
                        break;
                    default:
                        if (args[i].StartsWith("-") || root != null) throw new FormatException($"unknown argument '{args[i]}'.");
                        root = args[i]; break;
                }
            }
            if (root == null) throw new FormatException("the sandbox root folder is missing.");
        }
        catch (FormatException e) { Console.WriteLine(e.Message); Console.WriteLine(Usage); return 2; }

        root = Path.GetFullPath(root);
        var pf = Sandbox.ProgramFiles(root);
        foreach (var d in new[] { Sandbox.AppData(root), Sandbox.LocalAppData(root), pf, Path.Combine(root, "Users", "Player", "Desktop"),
                                  Path.Combine(Sandbox.AppData(root), "Microsoft", "Windows", "Start Menu", "Programs"),
                                  Sandbox.Sb(root, "procs"), Sandbox.Sb(root, "mappings") })
            Directory.CreateDirectory(d);
        Sandbox.WriteText(Sandbox.Sb(root, "env.json"), "{}");
        Sandbox.WriteJson(Sandbox.Sb(root, "machine.json"), new Dictionary<string, object> { ["selfElevated"] = on.Contains("elevated"), ["shellElevated"] = false });
        Sandbox.WriteJson(Sandbox.Sb(root, "game.json"), new Dictionary<string, object> { ["seconds"] = seconds });

        // Steam, the game and the VR mod.
        var steam = Path.Combine(root, "Steam");
        var apps = Path.Combine(steam, "steamapps");
        Sandbox.SetReg(root, @"HKCU\Software\Valve\Steam", "SteamPath", steam);
        // A real Steam libraryfolders.vdf also lists each library's installed apps and sizes. This
        // one holds only library 0's path, so a reader looking for the app list finds none.
        Sandbox.WriteText(Path.Combine(apps, "libraryfolders.vdf"), $"\"libraryfolders\"\n{{\n\t\"0\"\n\t{{\n\t\t\"path\"\t\t{Q(steam)}\n\t}}\n}}\n");
        Acf(apps, "1237970", "Titanfall2", "10350970", "");
        var game = Path.Combine(apps, "common", "Titanfall2");
        var vr = Path.Combine(game, "TF2VR");
        Directory.CreateDirectory(Path.Combine(vr, "packages"));
        Copy(Sandbox.Self, Path.Combine(game, "Titanfall2VRLauncher.exe"));
        Copy(Sandbox.Self, Path.Combine(vr, "tools", "crash_monitor.exe"));
        Sandbox.WriteText(Path.Combine(vr, "tools", "launch.json"),
            "{ \"arguments\": [\"-novid\", \"-vrprofile\", \"{profile}\"],\n  \"vrArguments\": [\"-w\", \"{width}\", \"-h\", \"{height}\", \"+sound\", \"{sound}\"] }\n");
        Placeholder(Path.Combine(vr, "plugins", "Titanfall2VR.dll"));
        Placeholder(Path.Combine(vr, "Northstar.dll"));
        Sandbox.WriteText(Path.Combine(vr, "enabledmods.json"), "{ \"Northstar.Client\": { \"1.16.0\": true } }\n");
        var runtime = Path.Combine(apps, "common", "SteamVR", "steamxr_win64.json");
        // No library is written at library_path, unlike a real SteamVR install. The runtime can be
        // found through the registry key but not loaded.
        Sandbox.WriteText(runtime, "{ \"file_format_version\": \"1.0.0\", \"runtime\": { \"name\": \"SteamVR\", \"library_path\": \"./vrclient_x64.dll\" } }\n");
        Sandbox.SetReg(root, @"HKLM\SOFTWARE\Khronos\OpenXR\1", "ActiveRuntime", runtime);
        var said = new List<string> { "Titanfall 2 with the VR mod" };

        // The motion programs.
        var gameLinkExe = Path.Combine(apps, "common", "YawVR GameLink", "YawVR GameLink.exe");
        var simHubExe = Path.Combine(pf, "SimHub", "SimHubWPF.exe");
        var srsExe = Path.Combine(pf, "Sim Racing Studio", "simracingstudio.exe");
        if (on.Contains("gamelink"))
        {
            Acf(apps, "3376270", "YawVR GameLink", "1", "\t\"MountedConfig\"\n\t{\n\t\t\"BetaKey\"\t\t\"beta\"\n\t}\n");
            Placeholder(gameLinkExe);
            Directory.CreateDirectory(Path.Combine(Path.GetDirectoryName(gameLinkExe)!, "Gameplugins"));
            Sandbox.WriteText(Path.Combine(Sandbox.AppData(root), "YawVR_GameLink", "settings.dat"), "{ \"TryAutoConnect\": true, \"MotionComp\": { \"TrackerMemoryFile\": true } }");
            said.Add("GameLink");
        }
        if (on.Contains("simhub"))
        {
            Sandbox.SetReg(root, @"HKCU\SOFTWARE\SimHub", "InstallDirectory", Path.GetDirectoryName(simHubExe)!);
            Sandbox.SetReg(root, @"HKCU\SOFTWARE\SimHub", "LastInstalledVersion", "9.6.0");
            Placeholder(simHubExe);
            Sandbox.WriteText(Path.Combine(pf, "SimHub", "PluginsData", "GameSettings.json"), $"{{ \"CodemastersDirtRally\": {{ \"UDPPort\": {simHubPort} }} }}\n");
            said.Add($"SimHub (DiRT Rally port {simHubPort})");
        }
        if (on.Contains("srs"))
        {
            const string key = @"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Studio Simulateur de Course Inc. Sim Racing Studio";
            Sandbox.SetReg(root, key, "InstallLocation", Path.GetDirectoryName(srsExe)!);
            Sandbox.SetReg(root, key, "DisplayVersion", "2.5");
            Placeholder(srsExe);
            said.Add("Sim Racing Studio");
        }
        foreach (var r in running)
        {
            var pid = Sandbox.NextListedPid(root);
            if (r == "gamelink") Sandbox.WriteProc(root, pid, "YawVR GameLink", gameLinkExe, false);
            if (r == "simhub") Sandbox.WriteProc(root, pid, "SimHubWPF", simHubExe, false);
            if (r == "srs") Sandbox.WriteProc(root, pid, "simracingstudio", srsExe, false, new[] { srsPort });
        }
        if (running.Count > 0) said.Add("running: " + string.Join(",", running) + (running.Contains("srs") ? $" (Sim Racing Studio listens on {srsPort})" : ""));

        // The rest by choice.
        if (on.Contains("oxrmc")) { OxrmcInstaller.Install(root, null); said.Add("OpenXR-MotionCompensation 0.3.10.0"); }
        if (on.Contains("net8")) { Directory.CreateDirectory(Path.Combine(pf, "dotnet", "shared", "Microsoft.NETCore.App", "8.0.11")); said.Add(".NET 8"); }
        if (netDir != null)
        {
            var installer = Path.Combine(netDir, "Install_OpenXR-MotionCompensation_0.3.10.0.exe");
            Copy(Sandbox.Self, installer);
            using var sha = SHA256.Create();
            var hash = string.Concat(sha.ComputeHash(File.ReadAllBytes(installer)).Select(b => b.ToString("x2")));
            Sandbox.WriteJson(Sandbox.Sb(root, "pins.json"), new Dictionary<string, object>
                { ["oxrmc.sha256"] = hash, ["oxrmc.size"] = new FileInfo(installer).Length.ToString(CultureInfo.InvariantCulture) });
            said.Add("net dir " + netDir);
        }
        if (on.Contains("elevated")) said.Add("started elevated alone");
        Console.WriteLine($"sandbox PC at {root}: " + string.Join("; ", said) + $"; the game runs {seconds.ToString(CultureInfo.InvariantCulture)} s.");
        return 0;
    }

    private static int Port(string s)
        => int.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out var p) && p is >= 1 and <= 65535 ? p : throw new FormatException($"'{s}' is not a port.");

    // A quoted VDF string.
    private static string Q(string s) => "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";

    private static void Acf(string apps, string appId, string installDir, string buildId, string more)
        => Sandbox.WriteText(Path.Combine(apps, $"appmanifest_{appId}.acf"),
            $"\"AppState\"\n{{\n\t\"appid\"\t\t\"{appId}\"\n\t\"StateFlags\"\t\t\"4\"\n\t\"installdir\"\t\t{Q(installDir)}\n\t\"buildid\"\t\t\"{buildId}\"\n{more}}}\n");

    /// <summary>
    /// Writes one line of text where the real program has a binary executable or library, so only
    /// the file's presence at that path can be checked.
    /// </summary>
    private static void Placeholder(string path) => Sandbox.WriteText(path, "placeholder for " + Path.GetFileName(path) + " on a sandbox PC\n");

    private static void Copy(string from, string to)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(to)!);
        File.Copy(from, to, true);
    }
}
