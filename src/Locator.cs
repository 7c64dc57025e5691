/*
 * Builds a read-only snapshot of the machine as a Facts object, querying the registry, files,
 * environment and process list through an IHost. Gather runs in a fixed order: Steam and its
 * library folders come first, because FindApp searches those libraries for the game and for
 * GameLink, and the game-folder checks depend on its result. The layer manifest path is found in
 * the registry before ReadOxrmcManifest runs, since that method starts from the path stored on the
 * Facts. ExplicitManifest then builds its JSON from the library and versions that method stored.
 * The parse and I/O errors each step catches leave the matching facts unset rather than ending the
 * gather.
 */
using System.Text;
using Titanfall2VR.Core.Edit;
using Titanfall2VR.Host;

namespace Titanfall2VR.Core;

/// <summary>Gathers the <see cref="Facts"/> for a <see cref="Paths"/>. Reads only.</summary>
internal static class Locator
{
    /// <summary>
    /// Runs all checks in one pass and returns the filled Facts. Registry, file and process reads
    /// all go through the host.
    /// </summary>
    public static Facts Gather(IHost host, Paths paths)
    {
        var f = new Facts();

        // 1. Steam.
        string? steamRaw = (host.RegRead(Hive.CurrentUser, @"Software\Valve\Steam", "SteamPath") as string)
            ?? (host.RegRead(Hive.LocalMachine, @"SOFTWARE\Valve\Steam", "InstallPath", true) as string);
        if (!string.IsNullOrWhiteSpace(steamRaw))
            try { f.SteamPath = Path.GetFullPath(steamRaw.Replace('/', Path.DirectorySeparatorChar)); } catch { f.SteamPath = null; }

        if (f.SteamPath != null && host.DirExists(f.SteamPath))
        {
            // The Steam folder itself is always the first library, so FindApp checks it before any
            // folder listed in libraryfolders.vdf.
            f.Libraries.Add(f.SteamPath);
            string vdf = Path.Combine(f.SteamPath, "steamapps", "libraryfolders.vdf");
            if (host.FileExists(vdf))
            {
                try
                {
                    var lib = Vdf.Parse(Encoding.UTF8.GetString(host.ReadAllBytes(vdf))).Child("libraryfolders");
                    if (lib != null)
                        foreach (var item in lib)
                        {
                            string p;
                            // Two entry shapes are accepted: a child node carrying a "path" value,
                            // or a numeric key whose value is the path string itself; any other
                            // entry is skipped.
                            if (item.Value is Vdf.Node d) p = d.Str("path");
                            else if (int.TryParse(item.Key, out _) && item.Value is string s) p = s;
                            else continue;
                            if (string.IsNullOrWhiteSpace(p)) continue;
                            try { p = Path.GetFullPath(p.Replace('/', Path.DirectorySeparatorChar)); } catch { continue; }
                            // Duplicates are dropped case-insensitively, so a library that also
                            // appears in the file as the Steam folder is searched only once.
                            if (!f.Libraries.Any(x => x.Equals(p, StringComparison.OrdinalIgnoreCase))) f.Libraries.Add(p);
                        }
                }
                catch (FormatException) { }    // an unreadable library list costs nothing
            }
        }

        // 2. The game.
        var app = FindApp(host, f.Libraries, Bundle.GameAppId);
        if (app != null) { f.GameInstalled = true; f.GameDir = app.Value.Dir; f.GameBuildId = app.Value.BuildId; }
        if (f.GameDir != null)
        {
            string vr = Paths.VrModDir(f.GameDir);
            foreach (string rel in Bundle.VrModFiles)
                if (!host.FileExists(Path.Combine(vr, rel))) f.VrModMissing.Add(Bundle.VrModDir + "\\" + rel);
            // Missing VR mod files are reported as the mod folder joined with the relative name
            // and a backslash, while a missing launcher is reported by its bare name.
            if (!host.FileExists(Path.Combine(f.GameDir, Bundle.GameLauncherExe))) f.VrModMissing.Add(Bundle.GameLauncherExe);

            // The replacement DLL names are looked for both in the game root and in
            // bin\x64_retail, and every hit is recorded with its full path.
            foreach (string dir in new[] { f.GameDir, Path.Combine(f.GameDir, "bin", "x64_retail") })
                foreach (string name in Bundle.DirectXReplacements)
                    if (host.FileExists(Path.Combine(dir, name))) f.DirectXReplaced.Add(Path.Combine(dir, name));

            // Any package folder matching the old prefix counts as old except the one whose name
            // equals the current package name, compared without case.
            foreach (string old in host.ListDirs(Paths.Packages(f.GameDir), Bundle.NorthstarOldPrefix + "*"))
                if (!Path.GetFileName(old).Equals(Bundle.NorthstarPackage, StringComparison.OrdinalIgnoreCase)) f.OldPackages.Add(old);
        }

        // 3. YawVR GameLink.
        var gl = FindApp(host, f.Libraries, Bundle.GameLinkAppId);
        if (gl != null)
        {
            // The folder and beta key are kept even when Gameplugins is absent; only
            // GameLinkInstalled and GamePluginsDir wait on that folder.
            f.GameLinkDir = gl.Value.Dir;
            f.GameLinkBetaKey = gl.Value.BetaKey;
            string plugins = Path.Combine(gl.Value.Dir, "Gameplugins");
            if (host.DirExists(plugins)) { f.GameLinkInstalled = true; f.GamePluginsDir = plugins; }
        }

        // 4. config.
        f.SettingsDatExists = host.FileExists(paths.SettingsDat);
        if (f.SettingsDatExists)
        {
            try
            {
                var d = new SettingsDat(host.ReadAllBytes(paths.SettingsDat));
                if (d.Usable)
                {
                    string? auto = d.Raw("TryAutoConnect"), tracker = d.Raw("MotionComp.TrackerMemoryFile");
                    // Each setting is three-valued: null when the key is absent, true only for the
                    // exact text "true", and false for anything else, so "True" reads as false.
                    f.GameLinkAutoConnect = auto == null ? null : auto == "true";
                    f.GameLinkTrackerFileOn = tracker == null ? null : tracker == "true";
                }
            }
            catch (IOException) { }            // left unknown rather than false
        }

        // 5. OpenXR, SimHub, SRS, .NET, processes.
        f.OpenXrRuntime = host.RegRead(Hive.LocalMachine, Bundle.OpenXrKey, "ActiveRuntime") as string;
        // The plain view is tried before the one selected by the true flag; the first that has a
        // DisplayVersion string supplies both version and install folder.
        foreach (bool wow in new[] { false, true })
            if (host.RegRead(Hive.LocalMachine, Bundle.OxrmcUninstallKey, "DisplayVersion", wow) is string v)
            {
                f.OxrmcVersion = v;
                f.OxrmcInstallDir = host.RegRead(Hive.LocalMachine, Bundle.OxrmcUninstallKey, "InstallLocation", wow) as string;
                break;
            }
        string? expectedManifest = f.OxrmcInstallDir == null ? null : Path.Combine(f.OxrmcInstallDir, Bundle.OxrmcLayerJson);
        // Registry value names here are manifest paths. With a known install folder only the exact
        // expected path matches; otherwise any name ending in a separator plus the layer file name
        // does. The loop does not stop, so the last match wins.
        foreach (string name in host.RegValueNames(Hive.LocalMachine, Bundle.ImplicitLayersKey, false))
            if (expectedManifest != null ? name.Equals(expectedManifest, StringComparison.OrdinalIgnoreCase) : name.EndsWith(Path.DirectorySeparatorChar + Bundle.OxrmcLayerJson, StringComparison.OrdinalIgnoreCase))
            {
                object? val = host.RegRead(Hive.LocalMachine, Bundle.ImplicitLayersKey, name, false);
                // A DWORD of 0 means the layer is enabled and any other number means disabled; a
                // value that is not an int leaves the state unknown.
                f.OxrmcLayerEnabled = val is int i ? i == 0 : null;
                f.OxrmcManifest = name;
            }
        // The library path inside the manifest is what the runtime actually loads.
        ReadOxrmcManifest(host, f);
        // Any non-empty value of the variable counts as disabled.
        f.OxrmcDisabledByEnv = !string.IsNullOrEmpty(host.Env(Bundle.OxrmcDisableEnv));
        f.OxrmcGlobalIniExists = host.FileExists(paths.OxrmcGlobalIni);
        if (f.OxrmcGlobalIniExists)
            try { f.OxrmcGlobalEnabled = IniRead.Get(IniRead.Text(host.ReadAllBytes(paths.OxrmcGlobalIni)), "startup", "enabled"); }
            catch (IOException) { f.OxrmcGlobalEnabled = null; }

        // SimHub candidates are tried in the order current user, then the plain uninstall view,
        // then the flagged one.
        var sim = new List<(string? Dir, string? Version)>
        {
            { (host.RegRead(Hive.CurrentUser, Bundle.SimHubUserKey, "InstallDirectory") as string, host.RegRead(Hive.CurrentUser, Bundle.SimHubUserKey, "LastInstalledVersion") as string) },
        };
        foreach (bool wow in new[] { false, true })
            sim.Add((host.RegRead(Hive.LocalMachine, Bundle.SimHubUninstallKey, "InstallLocation", wow) as string, host.RegRead(Hive.LocalMachine, Bundle.SimHubUninstallKey, "DisplayVersion", wow) as string));
        foreach (var (reg, version) in sim)
        {
            // Version and folder are picked independently: the first non-blank version and the
            // first folder holding the SimHub executable, which may come from different entries.
            if (f.SimHubVersion == null && !string.IsNullOrWhiteSpace(version)) f.SimHubVersion = version.Trim();
            if (f.SimHubDir == null && !string.IsNullOrWhiteSpace(reg))
            {
                string dir;
                try { dir = Path.GetFullPath(reg.Trim().Trim('"')); }
                catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException) { continue; }
                if (host.FileExists(Path.Combine(dir, Bundle.SimHubExe))) f.SimHubDir = dir;
            }
        }
        if (f.SimHubDir != null)
            f.SimHubDirtPort = SimHubDirtPort(host, Path.Combine(f.SimHubDir, Bundle.SimHubGameSettingsRel));

        // SRS candidates are tried in this order; unlike SimHub, the version is read from the same
        // entry whose folder holds the executable, and the search stops there.
        foreach (var (h, wow) in new[] { (Hive.LocalMachine, false), (Hive.LocalMachine, true), (Hive.CurrentUser, false) })
        {
            string? raw = host.RegRead(h, Bundle.SrsUninstallKey, "InstallLocation", wow) as string;
            if (string.IsNullOrWhiteSpace(raw)) continue;
            string dir;
            try { dir = Path.GetFullPath(raw.Trim().Trim('"')); }
            catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException) { continue; }
            if (!host.FileExists(Path.Combine(dir, Bundle.SrsExe))) continue;
            f.SrsDir = dir;
            f.SrsVersion = (host.RegRead(h, Bundle.SrsUninstallKey, "DisplayVersion", wow) as string)?.Trim();
            break;
        }
        if (paths.DotNetShared != null)
            f.NetCore8 = host.ListDirs(Path.Combine(paths.DotNetShared, "Microsoft.NETCore.App"), "8.*").Any();

        f.Game = host.Processes(Bundle.GameProcess);
        f.FlatGame = host.Processes(Bundle.FlatGameProcess);
        f.CrashMonitor = host.Processes(Bundle.CrashMonitorProcess);
        f.GameLink = host.Processes(Bundle.GameLinkProcess);
        f.SimHub = host.Processes(Bundle.SimHubProcess);
        f.Srs = host.Processes(Bundle.SrsProcess);
        f.Bridges = host.Processes(Bundle.BridgeProcess);
        f.OlderBridgesRunning = Bundle.OlderBridges.Where(n => host.Processes(n).Count > 0).ToList();

        // 6. Our own posture, reported rather than guessed.
        f.LauncherElevatedAlone = host.SelfElevated() && !host.ShellElevated();
        return f;
    }

    /// <summary>Reads the OpenXR motion-compensation layer manifest: which library it loads, from
    /// where, and at what API level. The library stays null when the manifest is not there or
    /// is not in a shape we recognise.</summary>
    private static void ReadOxrmcManifest(IHost host, Facts f)
    {
        if (f.OxrmcManifest == null) return;
        try
        {
            if (!host.FileExists(f.OxrmcManifest)) return;
            var layer = System.Text.Json.Nodes.JsonNode.Parse(IniRead.Text(host.ReadAllBytes(f.OxrmcManifest)))?["api_layer"];
            string? lib = layer?["library_path"]?.GetValue<string>();
            // A relative library path is resolved against the manifest's own folder; for example a
            // manifest in C:\L with library "bin\x.dll" yields C:\L\bin\x.dll.
            if (string.IsNullOrWhiteSpace(lib)) return;               // absence is the default, not data
            // A relative library path is resolved against the manifest's own folder, the way the
            // loader resolves it - taking it literally would misreport a working install as
            // having nothing under it.
            if (!Path.IsPathRooted(lib)) lib = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(f.OxrmcManifest)!, lib));
            if (!host.FileExists(lib)) return;                        // a layer with nothing to load is not installed
            f.OxrmcLibrary = lib;
            // Missing version fields fall back to "1.0" for the API and "1" for the
            // implementation.
            f.OxrmcApiVersion = layer?["api_version"]?.ToString() ?? "1.0";
            f.OxrmcImplVersion = layer?["implementation_version"]?.ToString() ?? "1";
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Text.Json.JsonException
                                    or InvalidOperationException or ArgumentException or NotSupportedException)
        { f.OxrmcLibrary = null; }
    }

    /// <summary>The explicit-layer manifest this project writes, pointing at the library of the
    /// motion-compensation layer. The library path is the absolute one found in its manifest.</summary>
    public static byte[]? ExplicitManifest(Facts f)
    {
        // Without a library found by ReadOxrmcManifest there is nothing to point at, so no
        // manifest is produced.
        if (f.OxrmcLibrary == null) return null;
        var layer = new System.Text.Json.Nodes.JsonObject
        {
            ["file_format_version"] = "1.0.0",
            ["api_layer"] = new System.Text.Json.Nodes.JsonObject
            {
                ["name"] = Bundle.OxrmcLayerName,
                ["library_path"] = f.OxrmcLibrary,
                ["api_version"] = f.OxrmcApiVersion,
                ["implementation_version"] = f.OxrmcImplVersion,
                ["description"] = "OpenXR Motion Compensation (explicit-layer copy for Titanfall 2 VR + Motion)",
            },
        };
        // The JSON is indented, ends in CRLF and is encoded as UTF-8 with no byte-order mark.
        return new UTF8Encoding(false).GetBytes(layer.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true }) + "\r\n");
    }

    /// <summary>
    /// Returns the UDPPort value under the SimHub dirt key in the settings JSON, or null when the
    /// file, key or value is missing or unreadable.
    /// </summary>
    private static int? SimHubDirtPort(IHost host, string file)
    {
        try
        {
            if (!host.FileExists(file)) return null;
            var port = System.Text.Json.Nodes.JsonNode.Parse(IniRead.Text(host.ReadAllBytes(file)))?[Bundle.SimHubDirtKey]?["UDPPort"];
            // GetValue<int> throws on a non-integer value; those throws are among the ones caught
            // below and turn into null.
            return port?.GetValue<int>();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Text.Json.JsonException
                                    or InvalidOperationException or FormatException) { return null; }
    }

    /// <summary>
    /// Returns the first library, in list order, holding a fully installed copy of the app, with
    /// its folder, build id and beta key.
    /// </summary>
    private static (string Dir, string BuildId, string? BetaKey)? FindApp(IHost host, List<string> libs, string appId)
    {
        foreach (string root in libs)
        {
            string acf = Path.Combine(root, "steamapps", "appmanifest_" + appId + ".acf");
            if (!host.FileExists(acf)) continue;
            try
            {
                var state = Vdf.Parse(Encoding.UTF8.GetString(host.ReadAllBytes(acf))).Child("AppState");
                if (state == null) continue;
                // Bit 4 of StateFlags must be set: "4" and "1030" (1024+4+2) pass, while "1026"
                // (1024+2) or non-numeric text skips this library.
                if (!int.TryParse(state.Str("StateFlags"), out int flags) || (flags & 4) == 0) continue;    // fully installed
                string install = state.Str("installdir");
                if (string.IsNullOrEmpty(install)) continue;
                string dir = Path.Combine(root, "steamapps", "common", install);
                // A manifest whose install folder is not on disk does not count, and the search
                // moves on to the next library.
                if (!host.DirExists(dir)) continue;
                return (dir, state.Str("buildid"), BetaKey(state));
            }
            catch (FormatException) { }          // an unreadable manifest in one library must not hide the install in the next
        }
        return null;
    }

    /// <summary>Which beta branch a game is on, or null when it is on none.</summary>
    public static string? BetaKey(Vdf.Node? appState)
    {
        if (appState == null) return null;
        var cfg = appState.Child("MountedConfig") ?? appState.Child("UserConfig");
        // When MountedConfig exists its BetaKey is used even if blank, with no fall back to
        // UserConfig; UserConfig is read only when MountedConfig is absent.
        string? key = appState.Child("MountedConfig") is Vdf.Node m ? m.Str("BetaKey") : cfg?.Str("BetaKey");
        // A blank or whitespace key means no beta branch; any other key is returned trimmed.
        return string.IsNullOrWhiteSpace(key) ? null : key.Trim();
    }
}
