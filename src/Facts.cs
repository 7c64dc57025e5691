using Titanfall2VR.Host;

namespace Titanfall2VR.Core;

/// <summary>What <see cref="Locator.Gather"/> found on this PC, and what follows from it.</summary>
internal sealed class Facts
{
    public string? SteamPath;
    public List<string> Libraries = new();

    public bool GameInstalled;
    public string? GameDir, GameBuildId;
    public List<string> VrModMissing = new();
    public List<string> DirectXReplaced = new();
    public List<string> OldPackages = new();

    public string? GameLinkDir, GameLinkBetaKey, GamePluginsDir;
    public bool GameLinkInstalled, SettingsDatExists;
    public bool? GameLinkAutoConnect, GameLinkTrackerFileOn;

    public string? OpenXrRuntime;
    public string? OxrmcVersion, OxrmcInstallDir, OxrmcManifest, OxrmcLibrary, OxrmcApiVersion, OxrmcImplVersion;
    public bool? OxrmcLayerEnabled;
    public bool OxrmcDisabledByEnv, OxrmcGlobalIniExists;
    public string? OxrmcGlobalEnabled;

    public string? SimHubDir, SimHubVersion;
    public int? SimHubDirtPort;
    public string? SrsDir, SrsVersion;
    public bool NetCore8;

    public List<ProcInfo> Game = new(), FlatGame = new(), CrashMonitor = new(), GameLink = new(),
        SimHub = new(), Srs = new(), Bridges = new();
    public List<string> OlderBridgesRunning = new();
    public bool LauncherElevatedAlone;

    public bool VrModInstalled => GameInstalled && VrModMissing.Count == 0;
    public bool GameLinkFound => GameLinkDir != null;
    public bool GameLinkOnBeta => GameLinkBetaKey == Bundle.GameLinkBetaBranch;
    public bool SimHubInstalled => SimHubDir != null;
    public bool SrsInstalled => SrsDir != null;
    public bool GameRunning => Game.Count > 0 || FlatGame.Count > 0 || CrashMonitor.Count > 0;
    public bool GameLinkRunning => GameLink.Count > 0;
    public bool SimHubRunning => SimHub.Count > 0;
    public bool SrsRunning => Srs.Count > 0;
    public bool OxrmcNeedsInstall => OxrmcVersion == null
        || !Version.TryParse(OxrmcVersion, out var v) || v < Version.Parse(Bundle.OxrmcVersion);
}

/// <summary>The motion programs, their ids and names, and which one drives the rig.</summary>
internal static class MotionChoice
{
    public static readonly Motion[] Programs = { Motion.GameLink, Motion.SimHub, Motion.Srs };

    public static string Id(Motion m) => m switch
    {
        Motion.GameLink => "gamelink", Motion.SimHub => "simhub", Motion.Srs => "srs", _ => "none",
    };

    public static string Name(Motion m) => m switch
    {
        Motion.GameLink => "YawVR GameLink", Motion.SimHub => "SimHub", Motion.Srs => Bundle.SrsName,
        _ => "no motion program",
    };

    /// <summary>The Motion of an id in any case; anything else ("auto" included) is null.</summary>
    public static Motion? Parse(string? id)
    {
        foreach (Motion m in Programs.Append(Motion.None))
            if (string.Equals(id?.Trim(), Id(m), StringComparison.OrdinalIgnoreCase)) return m;
        return null;
    }

    public static bool Installed(Facts f, Motion m) => m switch
    {
        Motion.GameLink => f.GameLinkInstalled, Motion.SimHub => f.SimHubInstalled, Motion.Srs => f.SrsInstalled,
        _ => false,
    };

    /// <summary>The first installed of <see cref="Programs"/>, else None.</summary>
    public static Motion Detect(Facts f) => Programs.FirstOrDefault(m => Installed(f, m), Motion.None);

    /// <summary>The program on record; null with no record or no choice.</summary>
    public static Motion? OnRecord(State? st) => Parse(st?.MotionProgram) is { } m && m != Motion.None ? m : null;

    /// <summary>The program on record (even if since removed: Play then says so), else the detected one.</summary>
    public static Motion Selected(Facts f, State? st) => OnRecord(st) ?? Detect(f);

    /// <summary>A program named with --motion wins; else <see cref="Selected"/>.</summary>
    public static Motion Resolve(Facts f, State? st, string? motion)
        => Parse(motion) is { } m && m != Motion.None ? m : Selected(f, st);
}
