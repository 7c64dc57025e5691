/*
 * Runs each job of the program headlessly against a sandbox PC: install, update, repair,
 * uninstall, recover, play, select, convars, ports, dry run and the refusals. Each test checks the
 * exit code, the printed MESSAGE, STATUS, LIGHTS and PLAN lines, the install record and the files
 * on disk. Most tests first install unattended through Installed, then tamper with files or the
 * record before running the next job. File contents are compared by SHA-256 against the embedded
 * payload, and record entries are found by their Payload path.
 */
using System.Text.Json.Nodes;

namespace Titanfall2VR.Tests;

/// <summary>Each job through the program as Program joins it: a headless run over a sandbox PC.</summary>
public class JobTests
{
    /// <summary>
    /// Loaded once for the class. Each entry's Sha256 is the expected hash of a file that a job
    /// should put in place.
    /// </summary>
    private static readonly Payload Shipped = Payload.Embedded();

    /// <summary>
    /// Gives null for a missing file, so comparing it with an expected hash fails the assertion
    /// instead of throwing on a deleted target.
    /// </summary>
    private static string? Sha(string path) => File.Exists(path) ? Hash.Sha256(File.ReadAllBytes(path)) : null;
    private static string Sha(byte[] bytes) => Hash.Sha256(bytes);
    /// <summary>
    /// Hashes a string's UTF-8 bytes so the test can forge record hashes for text it writes itself.
    /// File.WriteAllText writes UTF-8 without a BOM, so Text("mine") equals the hash of a file
    /// written with exactly "mine".
    /// </summary>
    private static string Text(string s) => Sha(System.Text.Encoding.UTF8.GetBytes(s));
    /// <summary>
    /// Single throws when no entry, or more than one, carries that Payload path, so each payload
    /// file must appear exactly once in the record's Files array.
    /// </summary>
    private static JsonNode Rec(JsonNode st, string rel) => st["Files"]!.AsArray().Single(f => (string?)f!["Payload"] == rel)!;
    /// <summary>
    /// This is the mod manifest's payload path. The install puts it under TF2VR/packages rather
    /// than under northstar, as the first test checks.
    /// </summary>
    private const string Mod = "northstar/EVROVO-Motion-0.3.1/mod.json";

    /// <summary>
    /// Requires exit code 0 from an unattended install, so a test built on it stops here if the
    /// install itself fails.
    /// </summary>
    private static Pc Installed(params string[] layout)
    {
        var pc = new Pc(layout);
        Assert.Equal(0, pc.Run("--yes"));
        return pc;
    }

    [Fact]
    public void Install_puts_every_file_in_place_with_the_record_shortcuts_licence_and_motion_compensation()
    {
        using var pc = Installed("--gamelink");
        Assert.Contains("MESSAGE: Done. Use the 'Titanfall 2 VR Motion' icon to play.", pc.Out);
        var st = pc.State;
        // For every shipped file, the target named in its record entry must hash the same as the
        // embedded copy.
        foreach (var rel in new[] { Mod, Bundle.GameLinkPluginRel, Bundle.GameLinkTuningRel, Bundle.BridgeExeRel, Bundle.BridgeTuningRel, Bundle.LicenseFile, Bundle.OxrmcGameIniRel })
            Assert.Equal(Shipped.Get(rel).Sha256, Sha((string)Rec(st, rel)["Target"]!));
        Assert.Equal(pc.Game("TF2VR/packages/EVROVO-Motion-0.3.1/mod.json"), (string?)Rec(st, Mod)["Target"]);
        Assert.Equal("1.0.0", (string?)st["BundleVersion"]);
        Assert.Equal("gamelink", (string?)st["MotionProgram"]);
        Assert.Equal(Shipped.Get(Bundle.LicenseFile).Sha256, (string?)st["License"]!["Sha256"]);
        // Each recorded shortcut is read as JSON and must target the launcher in the install
        // folder. The count is checked separately so that an empty list cannot pass the loop.
        foreach (var lnk in st["Shortcuts"]!.AsArray())
            Assert.Equal(pc.Install("Titanfall 2 VR Motion.exe"), (string?)JsonNode.Parse(File.ReadAllText((string)lnk!))!["target"]);
        Assert.Equal(3, st["Shortcuts"]!.AsArray().Count);
        // OpenXR-MotionCompensation came from the net dir and its installer ran.
        Assert.True(File.Exists(pc.Install("downloads/" + Bundle.OxrmcFileName)));
        // Exactly one installer log must exist, which shows the installer ran once.
        Assert.Single(Directory.GetFiles(pc.Install("logs"), "oxrmc-install-*.log"));
        Assert.True(st["OxrmcInstalledByUs"]!.GetValue<bool>());
        Assert.True(File.Exists(pc.Install("oxrmc-explicit/" + Bundle.OxrmcLayerJson)));
    }

    [Fact]
    public void Update_replaces_changed_files_and_a_tuned_file_whose_standard_changed()
    {
        using var pc = Installed("--gamelink");
        string mod = pc.Game("TF2VR/packages/EVROVO-Motion-0.3.1/mod.json"), tuning = pc.GameLink("Gameplugins/titanfall2-tuning.cfg");
        File.WriteAllText(mod, "the older package");
        File.WriteAllText(tuning, "my tuning");
        // The record is made to claim 0.9.0, with a mod hash that matches the text now on disk, so
        // the mod looks like an untouched older copy. The tuning's recorded hash matches neither
        // the disk nor the shipped copy, so that file looks user-edited against an older standard.
        pc.EditState(st =>
        {
            st["BundleVersion"] = "0.9.0";
            Rec(st, Mod)["Sha256"] = Text("the older package");
            Rec(st, Bundle.GameLinkTuningRel)["Sha256"] = Text("the older standard tuning");
        });
        // The update must replace both files: the mod because it is untouched, and the tuning
        // because its standard changed. The user's tuning must survive somewhere under backups.
        Assert.Equal(0, pc.Run("--yes"));
        Assert.Contains("job: update", pc.Out);
        Assert.Contains("MESSAGE: Updated to v1.0.0.", pc.Out);
        Assert.Equal(Shipped.Get(Mod).Sha256, Sha(mod));
        Assert.Equal(Shipped.Get(Bundle.GameLinkTuningRel).Sha256, Sha(tuning));
        Assert.Contains(Directory.GetFiles(pc.Install("backups"), "*", SearchOption.AllDirectories), f => File.ReadAllText(f) == "my tuning");
        Assert.Equal("1.0.0", (string?)pc.State["BundleVersion"]);
    }

    [Fact]
    public void Repair_puts_back_a_deleted_file_keeps_a_tuned_one_and_resets_it_when_asked()
    {
        using var pc = Installed("--srs");
        string mod = pc.Game("TF2VR/packages/EVROVO-Motion-0.3.1/mod.json"), tuning = pc.Install("bridge/titanfall2-srs-tuning.cfg");
        File.Delete(mod);
        File.WriteAllText(tuning, "my tuning");
        // A plain repair restores the deleted mod but keeps the user's tuning. Only --reset-tuned
        // brings back the shipped tuning.
        Assert.Equal(0, pc.Run("--repair", "--yes"));
        Assert.Contains("MESSAGE: Repaired.", pc.Out);
        Assert.Equal(Shipped.Get(Mod).Sha256, Sha(mod));
        Assert.Equal("my tuning", File.ReadAllText(tuning));
        Assert.Equal(0, pc.Run("--repair", "--reset-tuned", "--yes"));
        Assert.Equal(Shipped.Get(Bundle.BridgeTuningRel).Sha256, Sha(tuning));
    }

    [Fact]
    public void Uninstall_puts_every_replaced_file_back_and_removes_what_it_added()
    {
        // The machine is not installed yet. The tuning written next counts as a file that was
        // there before, which the install then replaces and the uninstall must restore.
        using var pc = new Pc("--gamelink");
        string tuning = pc.GameLink("Gameplugins/titanfall2-tuning.cfg"), mods = pc.Game("TF2VR/enabledmods.json");
        File.WriteAllText(tuning, "the tuning that was there before");
        byte[] modsBefore = File.ReadAllBytes(mods);
        Assert.Equal(0, pc.Run("--yes"));
        Assert.NotEqual("the tuning that was there before", File.ReadAllText(tuning));
        // Northstar adds the package to its list when the game starts.
        File.WriteAllText(mods, "{\"Northstar.Client\": {\"1.16.0\": true}, \"EVROVO.Motion\": {\"0.3.1\": true}}");

        // The uninstall must restore enabledmods.json byte for byte even though it changed after
        // the install. It must also remove the added plugin, the package folder, the desktop
        // shortcut and the local EVROVO folder.
        Assert.Equal(0, pc.Run("--uninstall", "--yes"));
        Assert.Contains(pc.Out, l => l.StartsWith("MESSAGE: Uninstalled. Everything was put back", StringComparison.Ordinal));
        Assert.Equal("the tuning that was there before", File.ReadAllText(tuning));
        Assert.Equal(modsBefore, File.ReadAllBytes(mods));
        Assert.False(File.Exists(pc.GameLink("Gameplugins/Titanfall2Plugin.dll")));
        Assert.False(Directory.Exists(pc.Game("TF2VR/packages/EVROVO-Motion-0.3.1")));
        Assert.False(File.Exists(Path.Combine(pc.Root, "Users", "Player", "Desktop", "Titanfall 2 VR Motion.lnk")));
        Assert.False(Directory.Exists(pc.Local("EVROVO")));
    }

    [Fact]
    public void Recover_rolls_back_the_journal_of_a_stopped_run()
    {
        using var pc = new Pc("--gamelink");
        string tuning = pc.GameLink("Gameplugins/titanfall2-tuning.cfg"), added = pc.Game("TF2VR/packages/EVROVO-Motion-0.3.1/mod.json");
        File.WriteAllText(tuning, "mine");
        // The run's own journal, as Installer.Apply writes it, left behind when the run was stopped.
        var host = new SandboxHost(pc.Root, null);
        var paths = Paths.From(host);
        // This is where the user's tuning is backed up, inside the journal's backup folder.
        var saved = pc.Install("backups/x/files/tuning.cfg");
        // The header opens a journal as though an Update had started. The steps added after it are
        // what recovery must undo.
        var tx = TxJournal.Begin(host, paths, new Log(host, null), new JournalHeader { Job = "Update", StartedAt = "now", BackupDir = pc.Install("backups/x") });
        host.CopyFile(tuning, saved, true);
        // The step records the hash of the saved content, "mine", alongside the path of the backup
        // copy.
        tx.Add(new UndoStep { Kind = "restore-file", Target = tuning, From = saved, Sha256 = Text("mine") });
        File.WriteAllText(tuning, "the package's");
        // A new file's step, then its new folder's, as Installer.PutFile writes them; the write was cut.
        tx.Add(new UndoStep { Kind = "delete-file", Target = added });
        tx.Add(new UndoStep { Kind = "remove-empty-dir", Target = Path.GetDirectoryName(added) });
        // Both a leftover temporary file and a partly written target exist. Recovery must clear
        // the temporary file too, or the folder could not be removed as asserted below.
        host.WriteAllBytes(added + ".evrovo-tmp", [1, 2, 3]);
        host.WriteAllBytes(added, [1, 2, 3]);

        // A game file in use while the PC is checked: said, blocked, nothing undone yet.
        var said = new List<string>();
        // FileShare.None makes any other open of the app manifest fail while the using block
        // lasts. The run is built directly through App so that its lines go into said.
        using (File.Open(Path.Combine(pc.Root, "Steam", "steamapps", "appmanifest_1237970.acf"), FileMode.Open, FileAccess.Read, FileShare.None))
            Assert.Equal(Codes.Blocked, new App(host, Options.Parse(["--root", pc.Root, "--recover"], out _)!).RunHeadless(new HeadlessUi(said.Add, false), said.Add));
        Assert.Contains(said, l => l.StartsWith("MESSAGE: A file this program needs to read is in use", StringComparison.Ordinal));
        Assert.True(TxJournal.Exists(host, paths));

        // Once the lock is released, the same recovery succeeds: the tuning reads "mine" again,
        // the folder of the cut write is gone and the journal is removed.
        Assert.Equal(0, pc.Run("--recover"));
        Assert.Contains("MESSAGE: An earlier update was stopped before it finished. Everything it had changed was put back.", pc.Out);
        Assert.Equal("mine", File.ReadAllText(tuning));
        Assert.False(Directory.Exists(Path.GetDirectoryName(added)));
        Assert.False(TxJournal.Exists(host, paths));
    }

    [Fact]
    public void Play_with_GameLink_starts_the_game_with_the_layer_and_console_settings_and_watches_it()
    {
        using var pc = Installed("--gamelink");
        // The run's output lines are the failure message, so a failed play shows what it printed.
        Assert.True(0 == pc.Run("--play", "--convars", "+tf2vr_turn_speed 90"), string.Join("\n", pc.Out));
        // The sandbox's game start helper records its environment and command line in
        // game-start.json.
        var start = JsonNode.Parse(File.ReadAllText(pc.Sandbox("game-start.json")))!;
        Assert.Equal(pc.Install("oxrmc-explicit"), (string?)start["env"]!["XR_API_LAYER_PATH"]);
        Assert.Equal(Bundle.OxrmcLayerName, (string?)start["env"]!["XR_ENABLE_API_LAYERS"]);
        // The launch.json vrArguments are filled with width 1280, height 720 and sound 1, and the
        // convars given for this run follow them.
        Assert.EndsWith("-w 1280 -h 720 +sound 1 +tf2vr_turn_speed 90", (string?)start["commandLine"]);
        Assert.Contains("STATUS: Starting GameLink...", pc.Out);
        Assert.Contains("LIGHTS: GameLink on, game data on, motion compensation on", pc.Out);
        Assert.Equal("MESSAGE: Game closed. GameLink is still running; it parks your chair.", pc.Out.Last());
    }

    [Fact]
    public void Play_with_SimHub_starts_the_motion_link_on_the_chosen_ports()
    {
        // SimHub is running with its game settings on port 20800. Sim Racing Studio is installed
        // but not running.
        using var pc = Installed("--simhub", "--srs", "--running", "simhub", "--simhub-port", "20800");
        Assert.Equal(0, pc.Run("--ports", "srs=34000,simhub=20800"));
        Assert.Equal(0, pc.Run("--play", "--motion", "simhub"));
        Assert.Contains("LIGHTS: SimHub on, game data on, motion compensation on", pc.Out);
        Assert.Equal("MESSAGE: Game closed. The motion link eased your rig to rest and closed. SimHub is still running; it is yours to close.", pc.Out.Last());
        Assert.Contains("--no-auto --dirt on --exit-after-game --srs-port 34000 --out 127.0.0.1:20800", PlayLog(pc));
    }

    /// <summary>
    /// Max picks the last path in ordinal order, which is the newest log only while the file names
    /// sort by time.
    /// </summary>
    private static string PlayLog(Pc pc) => File.ReadAllText(Directory.GetFiles(pc.Install("logs"), "*-play.txt").Max());

    [Fact]
    public void Play_with_Sim_Racing_Studio_lights_it_only_while_it_listens_on_the_port_in_use()
    {
        // Sim Racing Studio runs and listens on its standard port, 33001.
        using var pc = Installed("--srs", "--running", "srs");
        Assert.Equal(0, pc.Run("--play"));
        Assert.Contains("LIGHTS: Sim Racing Studio on, game data on, motion compensation on", pc.Out);
        // On the standard port no --srs-port flag is passed, and the semicolon right after the
        // flags shows that nothing follows them.
        Assert.Contains("--no-auto --dirt off --exit-after-game;", PlayLog(pc));
        Assert.Equal("MESSAGE: Game closed. The motion link eased your rig to rest and closed. Sim Racing Studio is still running; it is yours to close.", pc.Out.Last());

        // After 34000 is saved, the motion link is told that port, but Sim Racing Studio still
        // listens on 33001, so its light must stay off.
        Assert.Equal(0, pc.Run("--ports", "srs=34000"));
        Assert.Equal(0, pc.Run("--play"));
        Assert.Contains("--no-auto --dirt off --exit-after-game --srs-port 34000;", PlayLog(pc));
        Assert.DoesNotContain(pc.Out, l => l.StartsWith("LIGHTS: Sim Racing Studio on", StringComparison.Ordinal));
    }

    [Fact]
    public void Play_with_no_motion_program_starts_the_game_and_says_when_it_closed()
    {
        // Installed with no layout options, so no motion program is present.
        using var pc = Installed();
        Assert.Equal(0, pc.Run("--play"));
        Assert.True(File.Exists(pc.Sandbox("game-start.json")));
        Assert.Contains("LIGHTS: game data on, motion compensation on", pc.Out);
        Assert.Equal("MESSAGE: Game closed.", pc.Out.Last());
    }

    [Fact]
    public void Select_records_an_installed_program_and_refuses_a_missing_one()
    {
        using var pc = Installed("--gamelink", "--srs");
        Assert.Equal(0, pc.Run("--select", "srs"));
        Assert.Contains("MESSAGE: Sim Racing Studio is chosen. The next Play uses it.", pc.Out);
        Assert.Equal("srs", (string?)pc.State["MotionProgram"]);
        // A program that is not installed is refused with Blocked, and the recorded choice stays
        // srs.
        Assert.Equal(Codes.Blocked, pc.Run("--select", "simhub"));
        Assert.Contains("MESSAGE: SimHub is not installed on this PC, so it cannot be chosen.", pc.Out);
        Assert.Equal("srs", (string?)pc.State["MotionProgram"]);
    }

    [Fact]
    public void ConVars_are_recorded_for_the_next_play_and_the_defaults_are_not()
    {
        using var pc = Installed();
        // Runs of spaces and the newline collapse to single spaces: "+tf2vr_turn_speed
        // 90\n+cl_fovScale 1.2" is saved as "+tf2vr_turn_speed 90 +cl_fovScale 1.2".
        Assert.Equal(0, pc.Run("--convars", "+tf2vr_turn_speed   90\n+cl_fovScale 1.2"));
        Assert.Equal("+tf2vr_turn_speed 90 +cl_fovScale 1.2", (string?)pc.State["ConVars"]);
        // Giving exactly the defaults removes the ConVars entry instead of saving a copy of them.
        Assert.Equal(0, pc.Run("--convars", Bundle.DefaultConVars));
        Assert.Null(pc.State["ConVars"]);
    }

    [Fact]
    public void Ports_are_saved_refused_with_the_reason_and_put_back_to_the_standard()
    {
        using var pc = Installed();
        // With --dry-run the plan is printed and the record still has no Ports.
        Assert.Equal(0, pc.Run("--ports", "srs=34000,simhub=20800", "--dry-run"));
        Assert.Contains("PLAN: ports srs 34000, simhub 20800 for the next Play (only the install record changes; no file is written).", pc.Out);
        Assert.Null(pc.State["Ports"]);
        Assert.Equal(0, pc.Run("--ports", "srs=34000,simhub=20800"));
        Assert.Contains("MESSAGE: " + App.PortsSavedMessage, pc.Out);
        Assert.Equal(34000, (int)pc.State["Ports"]!["SimRacingStudio"]!);
        // simhub=34000 clashes with the Sim Racing Studio port already saved, so it is refused
        // with Blocked. The earlier SimHub port, 20800, stays.
        Assert.Equal(Codes.Blocked, pc.Run("--ports", "simhub=34000"));
        Assert.Contains(pc.Out, l => l.EndsWith("are both 34000: each port must be different.", StringComparison.Ordinal));
        Assert.Equal(20800, (int)pc.State["Ports"]!["LinkSimHub"]!);
        // "default" drops the saved ports, so the record goes back to having no Ports entry.
        Assert.Equal(0, pc.Run("--ports", "default"));
        Assert.Contains("MESSAGE: " + App.PortsStandardSavedMessage, pc.Out);
        Assert.Null(pc.State["Ports"]);
    }

    [Fact]
    public void Dry_run_prints_the_plan_and_changes_nothing()
    {
        using var pc = new Pc("--gamelink");
        // Snapshots of every file, taken before and after, show that the dry run writes nothing.
        var before = pc.Files();
        Assert.Equal(0, pc.Run("--dry-run"));
        // Substring(10) strips the ten-character "PLANJSON: " prefix.
        var plan = JsonNode.Parse(pc.Out.Single(l => l.StartsWith("PLANJSON: ", StringComparison.Ordinal)).Substring(10))!;
        Assert.Equal("Install", (string?)plan["mode"]);
        Assert.True(plan["NeedOxrmc"]!.GetValue<bool>());
        Assert.Contains(plan["files"]!.AsArray(), f => (string?)f!["rel"] == Mod && (string?)f["action"] == "Create");
        Assert.Equal(before, pc.Files());
    }

    [Fact]
    public void A_newer_install_is_refused_and_left_as_it_is()
    {
        using var pc = Installed();
        // 9.0.0 is newer than the shipped 1.0.0, so the repair must refuse with RefuseNewer and
        // leave the record's bytes as they were.
        pc.EditState(st => st["BundleVersion"] = "9.0.0");
        byte[] record = File.ReadAllBytes(pc.Install("state.json"));
        Assert.Equal(Codes.RefuseNewer, pc.Run("--repair", "--yes"));
        Assert.Contains("MESSAGE: A newer version (v9.0.0) is already installed. This file is older; it was not used.", pc.Out);
        Assert.Equal(record, File.ReadAllBytes(pc.Install("state.json")));
    }

    [Fact]
    public void A_damaged_record_and_a_start_as_administrator_are_refused_and_change_nothing()
    {
        using var pc = Installed();
        // The JSON is cut off, so the record cannot be parsed.
        File.WriteAllText(pc.Install("state.json"), "{\"BundleVersion\": ");
        // Everything but the program's own log of the run.
        Dictionary<string, string> Files() => pc.Files().Where(f => !f.Key.StartsWith(pc.Install("logs"), StringComparison.Ordinal)).ToDictionary(f => f.Key, f => f.Value);
        var before = Files();
        // A damaged record ends with exit code 10, and only the run's own logs may change.
        Assert.Equal(10, pc.Run("--repair", "--yes"));
        Assert.Contains(pc.Out, l => l.StartsWith("MESSAGE: This program's install record (" + pc.Install("state.json") + ") is damaged", StringComparison.Ordinal));
        Assert.Equal(before, Files());

        // --elevated lays out a machine.json with selfElevated true, so the program starts as
        // administrator and must refuse before writing anything.
        using var elevated = new Pc("--gamelink", "--elevated");
        before = elevated.Files();
        Assert.Equal(Codes.ElevatedLauncher, elevated.Run("--yes"));
        Assert.Contains("MESSAGE: Please start this normally (double-click it, not 'Run as administrator').", elevated.Out);
        Assert.Equal(before, elevated.Files());
    }

    [Fact]
    public void A_run_that_reaches_outside_its_root_stops_at_the_guard()
    {
        using var pc = new Pc();
        string reg = File.ReadAllText(pc.Sandbox("registry.json"));
        // The sandbox registry's Steam path is pointed at the system temp folder, outside the
        // sandbox root. Any run that follows it must stop with 90 and a GUARD line.
        File.WriteAllText(pc.Sandbox("registry.json"), reg.Replace(pc.Root + "/Steam", Path.GetTempPath().TrimEnd('/')));
        Assert.Equal(90, pc.Run("--yes"));
        Assert.Contains(pc.Out, l => l.StartsWith("GUARD: ", StringComparison.Ordinal));
        // A root of "/" is refused by the same guard with 90.
        Assert.Equal(90, pc.Run("--root", "/"));
    }
}
