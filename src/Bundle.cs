using Titanfall2VR.Host;

namespace Titanfall2VR.Core;

/// <summary>Names, ids, ports and the small choices of this bundle's install.</summary>
internal static class Bundle
{
    public const string Title = "Titanfall 2 VR + Motion";
    public const string ExeName = "Titanfall 2 VR Motion.exe";
    public const string ShortcutName = "Titanfall 2 VR Motion";
    /// <summary>The VR credit, as this bundle's shipped text says it.</summary>
    public const string VrModCredit = "VR by CircuitLord's Titanfall 2 VR mod (installed separately)";
    /// <summary>The VR mod files this install checks for.</summary>
    public static readonly string[] VrModFiles =
    {
        "tools\\crash_monitor.exe", "tools\\launch.json", "plugins\\Titanfall2VR.dll", "Northstar.dll",
    };
    /// <summary>DirectX files a mod can place in the game folder.</summary>
    public static readonly string[] DirectXReplacements = { "dxgi.dll", "d3d11.dll" };
    /// <summary>The credit lines, word for word where the users see them.</summary>
    public const string Credit =
        "Titanfall 2 VR + Motion by EVROVO Studios. VR by CircuitLord's Titanfall 2 VR mod (installed separately).";
    public const string Subtitle = "An unofficial fan mod for Titanfall 2. VR by CircuitLord's Titanfall 2 VR mod (installed separately).";
    public const string Disclaimer =
        "Unofficial fan-made mod. Not affiliated with or endorsed by Electronic Arts, Respawn Entertainment, Valve, " +
        "CircuitLord, the Northstar project, ShallXR, YawVR, SimHub, Sim Racing Studio or BuzzteeBear. " +
        "Titanfall is a trademark of Electronic Arts Inc.";

    public const string LicenseTitle = "EVROVO Studios License Agreement";
    public const string LicenseFile = "EVROVO-EULA.txt";
    public const string LicenseVersion = "1.0";
    public const string LicenseEffective = "October 14, 2026";
    /// <summary>SHA-256 of EVROVO-EULA.txt exactly as shipped.</summary>
    public const string LicenseSha256 = "ee0cc0d61ac9208745b02f9d6e79b290ac9be0ba8536fe66cd3ff363ada920a1";
    /// <summary>
    /// Same sentences as LicenseTicks below. Change both together.
    /// </summary>
    public const string LicenseTick1 = "I have read and agree to the EVROVO Studios License Agreement";
    public const string LicenseTick2 = "I accept the motion risks in Section 5 and the release in Section 7(b)";
    public static readonly string[] LicenseTicks =
    {
        "I have read and agree to the EVROVO Studios License Agreement",
        "I accept the motion risks in Section 5 and the release in Section 7(b)",
    };
    public const string LicenseStatement =
        "This is an unofficial fan mod, not affiliated with or endorsed by Electronic Arts, Respawn Entertainment, " +
        "the VR mod's author (CircuitLord), ShallXR/YawVR or the OpenXR-MotionCompensation author.";

    public const string GameAppId = "1237970";
    public const string GameName = "Titanfall 2";
    /// <summary>Process names are without ".exe".</summary>
    public const string GameProcess = "Titanfall2VRLauncher";   // the shipped VR launcher's process
    public const string GameLauncherExe = GameProcess + ".exe";
    public const string FlatGameProcess = "Titanfall2";         // the game itself, if the launcher runs it
    public const string CrashMonitorProcess = "crash_monitor"; // the watchdog the VR mod starts

    public const string TestedGameBuildId = "10350970";
    /// <summary>
    /// A test pin from the host wins. When TestPin gives null, the real value is used.
    /// </summary>
    public static string Pin(IHost host, string key, string real) => host.TestPin(key) ?? real;
    public static string OxrmcHash(IHost h) => Pin(h, "oxrmc.sha256", OxrmcSha256);
    /// <summary>
    /// A pinned size must be a whole number, or long.Parse throws.
    /// </summary>
    public static long OxrmcInstallerSize(IHost h) => long.Parse(Pin(h, "oxrmc.size", OxrmcSize.ToString()));
    public static string GameLinkBetaStepsThen(string then) =>
        "Our plugin needs GameLink's beta branch. In Steam, right-click YawVR GameLink > Properties > Betas > choose '" + GameLinkBetaBranch + "', let it update, then " + then + ".";

    // The Northstar package for this game.
    public const string NorthstarPackage = "EVROVO-Motion-0.3.1";
    public const string NorthstarModName = "EVROVO.Motion";
    public const string NorthstarModVersion = "0.3.1";
    public const string NorthstarOldPrefix = "EVROVO-Motion-";          // the previous package name, removed on update
    public const string NorthstarEnabledMods = "enabledmods.json";    // Northstar's mod list

    // VR (CircuitLord's mod's shape)
    public const string VrModDir = "TF2VR";
    public const string VrModProfile = "TF2VR";
    /// <summary>The game's start line values.</summary>
    public const string LaunchWidth = "1280";
    public const string LaunchHeight = "720";
    public const string LaunchSound = "1";
    public const string EnvOpenXr = "TF2VR_OPENXR";
    public const string EnvLayerPath = "XR_API_LAYER_PATH";
    public const string EnvEnableLayers = "XR_ENABLE_API_LAYERS";
    /// <summary>+tf2vr_titan_gun_turn 0 stops a Titan's weapon swinging around with head turn; +tf2vr_turn_speed 120 is the player field's starting value.</summary>
    public const string DefaultConVars = "+tf2vr_titan_gun_turn 0 +tf2vr_turn_speed 120";
    /// <summary>Environment variables that could redirect the game, cleared for its child processes.</summary>
    public static readonly string[] EnvScrub = { "TF2VR_*", "VR_PATHREG_OVERRIDE", "VR_CONFIG_PATH", "VR_LOG_PATH", "XR_RUNTIME_JSON" };

    // GameLink
    public const string GameLinkAppId = "3376270";
    public const string GameLinkBetaBranch = "beta";
    public const string GameLinkProcess = "YawVR GameLink";
    public const string GameLinkPluginRel = "gamelink/Gameplugins/Titanfall2Plugin.dll";
    public const string GameLinkTuningRel = "gamelink/Gameplugins/titanfall2-tuning.cfg";
    public const string GameLinkProfileName = "Titanfall 2 VR.yawprofile";

    // SimHub
    public const string SimHubProcess = "SimHubWPF";             // the GUI app's process
    public const string SimHubExe = SimHubProcess + ".exe";
    public const string SimHubUserKey = "SOFTWARE\\SimHub";       // HKCU: holds the install path
    public const string SimHubUninstallKey = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\{019253FE-5A17-42BE-A6B8-D71A729FA5DE}_is1";
    public const int SimHubDirtPort = 20779;                      // UDP port for DiRT telemetry
    public const string SimHubGameSettingsRel = "PluginsData\\GameSettings.json";
    public const string SimHubDirtKey = "CodemastersDirtRally";   // the DiRT game's id

    // YawVR motion compensation (OpenXR-MotionCompensation)
    public const string OxrmcVersion = "0.3.10.0";
    /// <summary>
    /// Both carry OxrmcVersion. Change them together with the pinned hash and size.
    /// </summary>
    public const string OxrmcUrl = "https://github.com/BuzzteeBear/OpenXR-MotionCompensation/releases/download/v" + OxrmcVersion + "-beta/" + OxrmcFileName;
    public const string OxrmcFileName = "Install_OpenXR-MotionCompensation_" + OxrmcVersion + ".exe";
    /// <summary>
    /// Private, and read only through OxrmcHash and OxrmcInstallerSize, so a test pin can replace
    /// them.
    /// </summary>
    private const string OxrmcSha256 = "05a936b9a00aebf3914e89f3deb725a37698d066030a33ecf642b8016fc80a98";
    private const long OxrmcSize = 3534376L;
    public const string OxrmcUninstallKey =
        "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\{A6E4E3AB-454E-4B79-BDCD-A11B4E1AAF4D}_is1";
    public const string OxrmcLayerName = "XR_APILAYER_NOVENDOR_motion_compensation";
    public const string OxrmcLayerJson = OxrmcLayerName + ".json";
    public const string OxrmcDisableEnv = "DISABLE_" + OxrmcLayerName;
    // OpenXR API-layer discovery (HKLM Khronos registry).
    public const string OpenXrKey = "SOFTWARE\\Khronos\\OpenXR\\1";
    public const string ImplicitLayersKey = OpenXrKey + "\\ApiLayers\\Implicit";
    public const string OxrmcGameIniName = "Titanfall2VR.ini";            // the ready-made game configuration
    public const string OxrmcGameIniRel = "oxrmc/Titanfall2VR.ini";       // what the bundle ships beside its middleware
    public const string OxrmcOwnTrackerRel = "oxrmc/own-tracker/Titanfall2VR.ini";
    public const string OxrmcExplicitRel = "oxrmc-explicit/" + OxrmcLayerJson; // the layer record read by launched games through XR_API_LAYER_PATH

    // Sim Racing Studio
    public const string SrsName = "Sim Racing Studio";
    public const string SrsProcess = "simracingstudio";
    public const string SrsExe = SrsProcess + ".exe";
    public const string SrsUninstallKey = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\Studio Simulateur de Course Inc. Sim Racing Studio";
    public const int SrsApiPort = 33001;

    // The telemetry bridge (shipped with this bundle)
    public const string BridgeProcess = "EVROVO-Telemetry-Bridge";
    /// <summary>
    /// Built from BridgeProcess, so the file name and the process name cannot drift apart.
    /// </summary>
    public const string BridgeExeRel = "bridge/" + BridgeProcess + ".exe";
    public const string BridgeTuningRel = "bridge/titanfall2-srs-tuning.cfg";
    /// <summary>Started by the bundle out of sight once the game is playing; it closes with the game (--exit-after-game).</summary>
    public const string BridgeArgsSrs = "--no-auto --dirt off --exit-after-game";
    /// <summary>
    /// Differs from BridgeArgsSrs only in the --dirt switch.
    /// </summary>
    public const string BridgeArgsSimHub = "--no-auto --dirt on --exit-after-game";
    /// <summary>Bridge processes of earlier bundles.</summary>
    public static readonly string[] OlderBridges = { "GalacticRacer-Telemetry-Bridge", "FlatOut4-Telemetry-Bridge" };
    // The bridge's decoded-sample area, read while the motion link is running from it.
    public const string TelemetryMapping = "Local\\Titanfall2TelemetryV1";
    // The bridge console's wait and end lines.
    public const string BridgeWaitingLine = "Waiting for a game...";
    public const string BridgeGameFoundLine = "Titanfall 2 VR found.";
    public const string BridgeGameClosedLine = "Titanfall 2 VR closed.";
    public const string BridgeExitLine = "The game has closed, so the bridge closes too (--exit-after-game).";

    // Motion compensation's status mapping and the bit that marks it active.
    public const string OxrmcStatusMapping = "Local\\OXRMC_Status";
    /// <summary>
    /// 1 &lt;&lt; 2 is 4, the third bit from the lowest.
    /// </summary>
    public const int OxrmcActivatedBit = 1 << 2;
}
