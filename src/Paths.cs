/*
 * Builds every fixed location the installer uses from the host's environment variables and shell
 * folders, then derives the rest with Path.Combine. From runs the checks and fills the fields in
 * order; the link, bridge and profile properties are computed from those fields on each read.
 * TargetFor maps a payload-relative path, written with forward slashes, to where that file is
 * written. It returns null for files that are not installed this way and for files whose
 * destination folder is not known. The static game-folder helpers likewise pass a null game folder
 * through as null.
 */
using System;
using System.IO;
using System.Linq;

namespace Titanfall2VR.Core
{
    // Every fixed location the installer knows about. The AppData folders come
    // from the environment; when Windows gives none, this throws with a clear
    // message rather than silently writing to the wrong place.
    internal sealed class Paths
    {
        public string AppData, LocalAppData, ProgramFiles;
        public string GameLinkData, SettingsDat, GameLinkProfiles;
        public string OxrmcDir, OxrmcGameIni, OxrmcGlobalIni;
        public string Install, InstalledExe, StateFile, Downloads, Backups, Logs, License;
        public string Desktop, StartMenu, DotNetShared;

        public static Paths From(Host.IHost host)
        {
            // Both AppData values are checked before Path.GetFullPath, which would otherwise throw
            // its own less helpful error on an empty value.
            var appData = host.Env("APPDATA");
            var localAppData = host.Env("LOCALAPPDATA");
            if (string.IsNullOrEmpty(appData) || string.IsNullOrEmpty(localAppData))
                throw new InvalidOperationException("Windows did not give this program its AppData folders.");

            // The ?? only falls back to ProgramW6432 when ProgramFiles is null, so ProgramFiles
            // can still end up null or empty; DotNetShared is set to null in that case.
            var p = new Paths
            {
                AppData = Path.GetFullPath(appData),
                LocalAppData = Path.GetFullPath(localAppData),
                ProgramFiles = host.Env("ProgramFiles") ?? host.Env("ProgramW6432"),
            };
            // The order of these assignments matters: each path is built from ones set above it,
            // so SettingsDat and GameLinkProfiles need GameLinkData, and everything from
            // InstalledExe to Logs needs Install.
            p.GameLinkData = Path.Combine(p.AppData, "YawVR_GameLink");
            p.SettingsDat = Path.Combine(p.GameLinkData, "settings.dat");
            p.GameLinkProfiles = Path.Combine(p.GameLinkData, "Profiles");
            p.OxrmcDir = Path.Combine(p.LocalAppData, "OpenXR-MotionCompensation");
            p.OxrmcGameIni = Path.Combine(p.OxrmcDir, Bundle.OxrmcGameIniName);
            p.OxrmcGlobalIni = Path.Combine(p.OxrmcDir, "OpenXR-MotionCompensation.ini");
            p.Install = Path.Combine(p.LocalAppData, "EVROVO", "Titanfall2VR");
            p.InstalledExe = Path.Combine(p.Install, Bundle.ExeName);
            p.StateFile = Path.Combine(p.Install, "state.json");
            p.License = Path.Combine(p.Install, "EVROVO-EULA.txt");
            p.Downloads = Path.Combine(p.Install, "downloads");
            p.Backups = Path.Combine(p.Install, "backups");
            p.Logs = Path.Combine(p.Install, "logs");
            p.Desktop = host.DesktopDir();
            p.StartMenu = host.StartMenuProgramsDir();
            p.DotNetShared = string.IsNullOrEmpty(p.ProgramFiles) ? null
                : Path.Combine(p.ProgramFiles, "dotnet", "shared");
            return p;
        }

        public string DesktopLink => Path.Combine(Desktop, Bundle.ShortcutName + ".lnk");
        public string StartMenuLink => Path.Combine(StartMenu, Bundle.ShortcutName + ".lnk");
        public string StartMenuUninstallLink => Path.Combine(StartMenu, Bundle.ShortcutName + " - Uninstall.lnk");

        // Our installed bridge ("payload bridge/...")
        public string Bridge => Path.Combine(Install, "bridge");
        /// <summary>
        /// GetFileName drops "bridge/", so this is the same place TargetFor sends that payload file.
        /// </summary>
        public string BridgeExe => Path.Combine(Bridge, Path.GetFileName(Bundle.BridgeExeRel));

        public string OxrmcExplicitDir => Path.Combine(Install, "oxrmc-explicit");
        public string OxrmcExplicitJson => Path.Combine(OxrmcExplicitDir, Bundle.OxrmcLayerJson);

        public string GameLinkProfile => Path.Combine(GameLinkProfiles, Bundle.GameLinkProfileName);

        // ---------- under the game ----------
        public static string VrModDir(string gameDir) => gameDir == null ? null : Path.Combine(gameDir, Bundle.VrModDir);
        /// <summary>
        /// Northstar payload files land here, inside the game's VrModDir; see the "northstar/" rule
        /// in TargetFor.
        /// </summary>
        public static string Packages(string gameDir) => gameDir == null ? null : Path.Combine(gameDir, Bundle.VrModDir, "packages");
        public static string EnabledMods(string gameDir) => gameDir == null ? null : Path.Combine(gameDir, Bundle.VrModDir, Bundle.NorthstarEnabledMods);

        public static bool IsOxrmcForm(string rel) => rel == Bundle.OxrmcOwnTrackerRel;

        // Returns null when the file has no target (not installed this way, or the folder it goes to is not known).
        public string TargetFor(string rel, string gamePluginsDir, string gameDir)
        {
            // Sub drops the prefix and switches to the platform separator, so "bridge/x/y.dll"
            // with prefix "bridge/" becomes x\y.dll on Windows.
            string Sub(string prefix) => rel.Substring(prefix.Length).Replace('/', Path.DirectorySeparatorChar);

            if (IsOxrmcForm(rel)) return null;
            if (rel.StartsWith("art/", StringComparison.Ordinal)) return null; // not installed
            // This exact-path test sits before the prefix rules, so the file goes to
            // OxrmcExplicitJson even if its path also starts with one of the prefixes below.
            if (rel == Bundle.OxrmcExplicitRel) return OxrmcExplicitJson;
            if (rel.StartsWith("bridge/", StringComparison.Ordinal)) return Path.Combine(Bridge, Sub("bridge/"));
            // Files that belong under the game or the GameLink plugins folder get null while that
            // folder is unknown, instead of a path relative to nothing.
            if (rel.StartsWith("northstar/", StringComparison.Ordinal))
                return gameDir == null ? null : Path.Combine(Packages(gameDir), Sub("northstar/"));
            // Prefixes are matched with ordinal comparison, so case counts:
            // "gamelink/GamePlugins/" would not match this rule.
            if (rel.StartsWith("gamelink/Gameplugins/", StringComparison.Ordinal))
                return gamePluginsDir == null ? null : Path.Combine(gamePluginsDir, Sub("gamelink/Gameplugins/"));
            if (rel.StartsWith("oxrmc/", StringComparison.Ordinal)) return Path.Combine(OxrmcDir, Sub("oxrmc/"));
            if (rel.StartsWith("docs/", StringComparison.Ordinal)) return Path.Combine(Install, Sub("docs/"));
            if (rel == "EVROVO-EULA.txt") return License;
            return null;
        }
    }
}
