/*
 * Runs the Play action for Titanfall 2 VR with a motion rig. It gathers facts about the PC and
 * refuses with a RunResult when files have drifted or a prerequisite is missing. It then closes
 * competing motion programs, puts the game's motion-compensation file in the form for the chosen
 * program, and rewrites its copy of the layer file when needed. Next it adopts a running game or
 * starts one through the VR mod's crash_monitor helper, optionally starts the motion link, and
 * polls until the game closes. The ports field is set at the start of Play and read later by
 * StartLink and SrsLightOn, and State is changed and saved along the way.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Titanfall2VR.Host;
using static Titanfall2VR.Core.Bundle;

namespace Titanfall2VR.Core
{
    // Launches the game and the motion link, and watches the game.
    internal sealed class Player
    {
        /// <summary>
        /// Collaborators handed in by the constructor; they are never reassigned.
        /// </summary>
        private readonly IHost host;
        private readonly Paths paths;
        private readonly Payload payload;
        private readonly Log log;
        private readonly Options opt;
        // The motion ports in use for this Play (the install record's, or the standard ones).
        private MotionPorts ports = MotionPorts.Standard;

        /// <summary>
        /// Waits in seconds, plus PollMs in milliseconds: GameLinkWaitS bounds the wait for
        /// GameLink to appear, GameWaitS bounds the wait for the game (shown as 300 / 60 = 5
        /// minutes), and PollMs spaces Watch's passes.
        /// </summary>
        public const int GameLinkWaitS = 60, GameWaitS = 300, PollMs = 2000;
        /// <summary>
        /// OldCopyWaitS bounds the wait on a start already under way, CloseWaitS follows a window
        /// close request, EndWaitS follows a forced end, and LinkEndWaitS is counted from the
        /// moment the game closed.
        /// </summary>
        public const int OldCopyWaitS = 60, CloseWaitS = 5, EndWaitS = 2, LinkEndWaitS = 6;

        /// <summary>
        /// Wording handed to the UI through Status, Tell or a RunResult; this one is returned when
        /// State holds no GameLink plugin record.
        /// </summary>
        public const string GameLinkPluginMissingMessage = "GameLink's motion plugin is not set up yet (GameLink was installed, opened or switched to its beta branch after this package). Press Repair on this page to add it, then press Play again.";
        public const string SrsNotFoundMessage = "Sim Racing Studio was not found on this PC. Install it, then press Repair on this page.";
        public const string SrsRunningMessage = "Sim Racing Studio is running. This program never starts it.";
        public const string SrsNotRunningMessage = "Sim Racing Studio is not running. Start it yourself; this program never starts it. Motion begins a few seconds after it starts.";
        public const string OwnBridgeRunningMessage = "Your own EVROVO Telemetry Bridge is running; it sends Titanfall 2 VR by itself, so Play does not start a second one.";
        public const string StoppedWatchingLinkMessage = "Stopped watching. Motion continues until the game closes.";

        // The motion programs that may drive the rig, by their process names.
        private static readonly (Motion Motion, string Process)[] MotionPrograms =
        {
            (Motion.GameLink, GameLinkProcess),
            (Motion.SimHub, SimHubProcess),
            (Motion.Srs, SrsProcess),
        };

        public Player(IHost host, Paths paths, Payload payload, Log log, Options opt)
        { this.host = host; this.paths = paths; this.payload = payload; this.log = log; this.opt = opt; }

        // Closes every motion program other than the chosen one, so that only one drives the rig.
        private void CloseOtherMotionPrograms(Motion chosen, IUi ui, bool duringRace)
        {
            // With no program chosen nothing is closed; otherwise every motion program would be
            // closed.
            if (chosen == Motion.None) return;
            foreach (var (m, process) in MotionPrograms)
            {
                // The chosen program is the one that stays.
                if (m == chosen) continue;
                var running = host.Processes(process);
                if (running.Count == 0) continue;
                var ok = true;
                // The non-short-circuit &= makes every instance get a close attempt even after one
                // fails; ok ends false if any one stays.
                foreach (var p in running) ok &= CloseOne(p, m, chosen, duringRace);
                // One message per program, not per process, and only when at least one of its
                // processes was found.
                ui?.Tell(ok ? ClosedMessage(m, chosen, duringRace) : CouldNotCloseMessage(m, chosen));
            }
        }

        // Asks one program's window to close, ends it if it does not, and says whether it is gone.
        private bool CloseOne(ProcInfo p, Motion m, Motion chosen, bool duringRace)
        {
            // Suffix shared by every log line below, e.g. " (<chosen> drives the rig; it was
            // started while the game runs)" when duringRace is true.
            var reason = $" ({MotionChoice.Name(chosen)} drives the rig" + (duringRace ? "; it was started while the game runs" : "") + ")";
            // The handle is disposed when the method returns; null means the process could not be
            // held (per the log line, it ended or its pid is now another program's).
            using var held = host.Hold(p);
            if (held is null)
            {
                log.Write($"{MotionChoice.Name(m)} {p} had ended, or that process id now belongs to another program: nothing closed{reason}");
                // With nothing to hold, success is judged by whether a process of that name with
                // that pid is still listed.
                return !host.Processes(p.Name).Any(x => x.Pid == p.Pid);
            }

            // A graceful close is tried first; a false result skips the wait and goes straight to
            // a forced end, logged as having no window to ask.
            var asked = held.CloseMainWindow();
            if (asked)
            {
                // Polls every 250 ms for up to CloseWaitS (5 s).
                var deadline = host.Now.AddSeconds(CloseWaitS);
                while (!held.HasExited && host.Now < deadline) host.Sleep(250);
            }
            if (held.HasExited)
            {
                log.Write($"closed {MotionChoice.Name(m)} ({p.Name}, pid {p.Pid}): graceful, its window was asked to close and it closed{reason}");
                return true;
            }
            // Forced end, then up to EndWaitS (2 s) of 250 ms polls for it to go.
            held.Kill();
            var end = host.Now.AddSeconds(EndWaitS);
            while (!held.HasExited && host.Now < end) host.Sleep(250);
            log.Write($"closed {MotionChoice.Name(m)} ({p.Name}, pid {p.Pid}): forced, " +
                      (asked ? $"it had not closed {CloseWaitS} s after its window was asked" : "it has no window to ask") +
                      (held.HasExited ? ", so it was ended" : "; it could not be ended") + reason);
            // False when the process still had not exited after the kill and its wait.
            return held.HasExited;
        }

        /// <summary>
        /// The GameLink note is added only when GameLink is the program closed.
        /// </summary>
        public static string ClosedMessage(Motion closed, Motion chosen, bool duringRace)
            => $"Closed {MotionChoice.Name(closed)}{(duringRace ? " (it was started during the game)" : "")}: {MotionChoice.Name(chosen)} drives your rig in this game, and two programs must never drive one rig at once." +
               (closed == Motion.GameLink ? " GameLink parks your chair as it closes." : "");
        public static string CouldNotCloseMessage(Motion other, Motion chosen)
            => $"{MotionChoice.Name(other)} could not be closed. Close it yourself: {MotionChoice.Name(chosen)} drives your rig in this game, and two programs must never drive one rig at once.";

        // Files this package wrote that have changed since; tunable files only need to exist.
        public List<string> QuickCheck(State st, Motion motion)
        {
            // Sim Racing Studio and SimHub get the game through the motion link, so only they need
            // the bridge's files.
            var withLink = motion == Motion.Srs || motion == Motion.SimHub;
            var drift = new List<string>();
            // Skips the explicit layer record (ExplicitLayer checks and rewrites it), GameLink
            // records unless GameLink is chosen, and bridge records unless a link program is
            // chosen.
            foreach (var r in st.Files.Where(r => r.Payload != OxrmcExplicitRel
                                                  && (motion == Motion.GameLink || !State.IsGameLink(r))
                                                  && (withLink || !State.IsBridge(r))))
            {
                if (!r.Tunable)
                {
                    // Non-tunable files must match the SHA-256 on record exactly; tunable files
                    // below are only required to exist.
                    if (Hash.Sha256File(host, r.Target) != r.Sha256) drift.Add(Path.GetFileName(r.Target));
                }
                else if (!host.FileExists(r.Target)) drift.Add(Path.GetFileName(r.Target) + " (missing)");
            }
            // Empty means nothing drifted; entries are bare file names, so same-named files in
            // different folders appear as separate entries.
            return drift;
        }

        // Writes a temporary file, then moves it over the target.
        private void WriteWhole(string path, byte[] data)
        {
            // The temporary file sits beside the target, with the target's name plus a suffix.
            var tmp = path + ".evrovo-tmp";
            try
            {
                // A leftover temporary file from an earlier attempt is made writable and removed
                // first, so the new bytes are not mixed with old ones.
                if (host.FileExists(tmp)) { host.MakeWritable(tmp); host.DeleteFile(tmp); }
                host.WriteAllBytesDurable(tmp, data);
                host.MoveFile(tmp, path);
            }
            catch (Exception)
            {
                // Cleanup failures are swallowed so the original exception is the one rethrown; a
                // GuardViolation from cleanup is not swallowed.
                try { host.DeleteFile(tmp); } catch (Exception ex) when (ex is not GuardViolation) { }
                // Rethrows the write or move failure with its stack intact for the caller to
                // handle.
                throw;
            }
        }

        // Where the player's own changes to a motion-compensation form are kept while another form is in place.
        public static string KeptForm(Paths p, string form) => Path.Combine(p.Install, "oxrmc-forms", form + ".ini");

        // Puts the game's motion-compensation file in the form for the chosen motion program.
        public void PutOxrmcForm(State st, Motion motion, IUi ui)
        {
            // No record for the game's motion-compensation file means the package did not place
            // it, so there is no form to switch.
            var gameIni = st.FileFor(OxrmcGameIniRel);
            if (gameIni is null) return;
            // The form name wanted for this motion program; it is compared with the form State
            // says is in place.
            var chosen = State.FormFor(motion);
            var inPlace = st.FormInPlace;
            // Already in the right form: nothing is written or saved.
            if (chosen == inPlace) return;
            var payloadFile = payload.Get(State.FormRel(chosen));
            // The payload has no file for that form, so the file is left as it is.
            if (payloadFile is null) return;
            try
            {
                // cur is null when the game's file is absent; then nothing is kept away.
                var cur = host.FileExists(gameIni.Target) ? host.ReadAllBytes(gameIni.Target) : null;
                var keptAway = KeptForm(paths, inPlace);
                var keptBack = KeptForm(paths, chosen);
                // Bytes that match neither shipped form (GameLink or own) are the player's edits
                // and are kept under the outgoing form's name. Otherwise, any older kept copy for
                // that form is deleted. Example: the own form is in place, the player changed a
                // value, GameLink is chosen; the edited bytes go to oxrmc-forms/<own form>.ini.
                if (!(cur is null || new[] { State.FormGameLink, State.FormOwn }.Any(fm => payload.Get(State.FormRel(fm))?.Sha256 == Hash.Sha256(cur))))
                { WriteWhole(keptAway, cur); log.Write($"motion compensation: your own changes to the {inPlace} form are kept at {keptAway}"); }
                else if (host.FileExists(keptAway)) host.DeleteFile(keptAway);
                // If the player's edits to the incoming form were kept earlier, they are restored
                // instead of the shipped bytes.
                var fromKept = host.FileExists(keptBack);
                var bytes = fromKept ? host.ReadAllBytes(keptBack) : payloadFile.Bytes();
                WriteWhole(gameIni.Target, bytes);
                // The kept copy is removed once restored; switching away again saves it anew if it
                // still differs.
                if (fromKept) host.DeleteFile(keptBack);
                // The record takes the shipped form's hash even when kept bytes were written.
                gameIni.Sha256 = payloadFile.Sha256;
                // State is saved only after the file was written, so a failed write leaves the old
                // form on record.
                st.OxrmcForm = chosen;
                st.Save(host, paths);
                log.Write($"motion compensation: this game's file is now in the {chosen} form for {MotionChoice.Name(motion)}" + (fromKept ? " (your own changes to that form)" : "") + $": {gameIni.Target}");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            { log.Write($"motion compensation: this game's file could not be written: {ex.Message}");
              // Only file and permission errors are caught here: Play goes on with the old form
              // and a status line, and other exceptions propagate.
              ui?.Status($"This game's motion-compensation file could not be set for {MotionChoice.Name(motion)} ({ex.Message.TrimEnd('.')}). Close any program that has it open, then press Play again."); }
        }

        // Writes this program's copy of the layer file again when it differs from the installed one.
        private RunResult ExplicitLayer(State st, Facts f)
        {
            // The layer manifest bytes this program expects, based on the gathered facts; null
            // when the library or its layer file was not found.
            var layerManifest = Locator.ExplicitManifest(f);
            if (layerManifest is null)
                return new RunResult(Codes.Blocked, "OpenXR-MotionCompensation was not found (or its layer file is missing). Install it again, or press Repair on this page, then press Play again.");
            var want = Hash.Sha256(layerManifest);
            // Rewrites only when the copy under the program's paths hashes differently; a matching
            // copy costs no write or save.
            if (Hash.Sha256File(host, paths.OxrmcExplicitJson) != want)
            {
                try
                {
                    WriteWhole(paths.OxrmcExplicitJson, layerManifest);
                    var record = st.FileFor(OxrmcExplicitRel);
                    // The record is created the first time this copy is written.
                    if (record is null)
                    {
                        record = new State.FileRecord { Payload = OxrmcExplicitRel, Target = paths.OxrmcExplicitJson };
                        st.Files.Add(record);
                    }
                    record.Sha256 = want;
                    st.Save(host, paths);
                    log.Write($"motion compensation: this program's copy of the layer file was written again ({f.OxrmcLibrary})");
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                { return new RunResult(Codes.Blocked, $"This program's copy of OpenXR-MotionCompensation's layer file could not be written ({ex.Message.TrimEnd('.')}). Press Repair, then press Play again."); }
            }
            // Null means Play may go on; any other result is returned by Play as its own.
            return null;
        }

        // The start line from the VR mod's launch.json, with the console settings appended.
        // Returns null, with the reason in why, when the file cannot be read as such.
        internal static string? StartLine(byte[] launchJson, string gameDir, string conVars, out string? why)
        {
            // why stays null on success and on the non-list and parse failures it carries a short
            // reason.
            why = null;
            var parts = new List<string>();
            try
            {
                // A JSON literal null parses to a null doc, so both keys are then skipped and only
                // console tokens remain.
                var doc = JsonNode.Parse(IniRead.Text(launchJson));
                // "arguments" is read before "vrArguments"; a missing key adds nothing, so both
                // missing yields only the console tokens.
                foreach (var key in new[] { "arguments", "vrArguments" })
                {
                    if (doc?[key] is not { } node) continue;
                    // A key that exists but is not an array makes the whole line unusable.
                    if (node is not JsonArray array) { why = $"'{key}' is not a list"; return null; }
                    // Each element must be a JSON string (anything else throws
                    // InvalidOperationException, caught below); null elements become empty tokens;
                    // four placeholders are replaced with this package's values.
                    foreach (var a in array)
                        parts.Add((a?.GetValue<string>() ?? "")
                            .Replace("{profile}", VrModProfile)
                            .Replace("{width}", LaunchWidth).Replace("{height}", LaunchHeight)
                            .Replace("{sound}", LaunchSound));
                }
            }
            catch (Exception ex) when (ex is System.Text.Json.JsonException or InvalidOperationException or FormatException)
            { why = ex.Message.Split('.')[0]; return null; }
            // Console tokens follow the mod's own arguments.
            parts.AddRange(ConVarLine.Tokens(conVars));
            var profile = Path.Combine(gameDir, VrModDir);
            // The profile folder and launcher path are quoted, the parts are joined by single
            // spaces without further quoting; e.g. gameDir C:\G gives "C:\G\<VrModDir>"
            // "C:\G\<GameLauncherExe>" a b.
            return $"\"{profile}\" \"{Path.Combine(gameDir, GameLauncherExe)}\" " + string.Join(" ", parts);
        }

        /// <summary>
        /// Polls once a second; true as soon as the process is listed, false on cancel, and one
        /// last check after the deadline catches a start in the final second.
        /// </summary>
        private bool WaitFor(string process, int seconds, IUi ui)
        {
            var deadline = host.Now.AddSeconds(seconds);
            while (host.Now < deadline)
            {
                if (host.Processes(process).Count > 0) return true;
                if (ui != null && ui.Cancelled) return false;
                host.Sleep(1000);
            }
            return host.Processes(process).Count > 0;
        }

        // The most recently started process.
        private static ProcInfo Newest(IEnumerable<ProcInfo> list)
            => list.OrderByDescending(p => p.StartTime ?? DateTime.MinValue).ThenByDescending(p => p.Pid).FirstOrDefault();

        /// <summary>
        /// The order matters: refusals come before anything is changed, competing programs are
        /// closed before the form and layer are written, and the link starts only once a game
        /// process is known.
        /// </summary>
        public RunResult Play(State st, IUi ui)
        {
            // One snapshot of facts; later steps use it, though the waits below query processes
            // afresh.
            var f = Locator.Gather(host, paths);
            // Sets the ports field that StartLink and SrsLightOn read later in this Play.
            ports = MotionPorts.InUse(st);
            var motion = MotionChoice.Selected(f, st);
            var isGameLink = motion == Motion.GameLink;
            var withLink = motion == Motion.Srs || motion == Motion.SimHub;
            log.Write($"motion program (the Play page's choice): {MotionChoice.Name(motion)}");
            // Refused before any check or change when the launcher runs elevated on its own.
            if (f.LauncherElevatedAlone)
                return new RunResult(Codes.ElevatedLauncher, "Please start this normally (double-click it, not 'Run as administrator').");
            // Drift blocks Play before anything is written.
            var drift = QuickCheck(st, motion);
            if (drift.Count > 0)
                return new RunResult(Codes.Blocked, $"Something changed your setup ({string.Join(", ", drift)}). Press Repair.");
            // GameLink needs to be installed, on its beta branch, and to have the plugin files
            // recorded in State.
            if (isGameLink)
            {
                if (!f.GameLinkInstalled) return new RunResult(Codes.Blocked, "YawVR GameLink was not found. Install it from Steam, or choose another motion program on this page.");
                if (!f.GameLinkOnBeta) return new RunResult(Codes.Blocked, GameLinkBetaStepsThen("press Play again"));
                if (!st.Files.Any(State.IsGameLink))
                    return new RunResult(Codes.Blocked, GameLinkPluginMissingMessage);
            }
            if (!f.GameInstalled) return new RunResult(Codes.Blocked, "Titanfall 2 was not found in Steam. Install it from Steam.");
            if (!f.VrModInstalled) return new RunResult(Codes.Blocked, $"The Titanfall 2 VR mod is missing ({string.Join(", ", f.VrModMissing)}). Install it with its own installer, then press Play again.");
            if (!st.Files.Any(State.IsNorthstar)) return new RunResult(Codes.Blocked, "The EVROVO Motion package is not set up yet (the VR mod came after this package). Press Repair on this page, then press Play again.");
            if (f.DirectXReplaced.Count > 0) return new RunResult(Codes.Blocked, Installer.DirectXText(f));
            if (f.FlatGame.Count > 0) return new RunResult(Codes.Blocked, "The flat Titanfall 2 is running. Close it, then press Play again.");
            // A different build only warns, and only when there is a UI; an unknown build id does
            // not warn.
            if (f.GameBuildId != null && f.GameBuildId != TestedGameBuildId && ui != null)
                ui.Status("The game has updated since this package was tested. If VR or motion stops working, look for a newer version of this package.");
            var conVars = st.ConVarsInUse;
            // Refused console settings are dropped for this start only; the record is left
            // unchanged.
            if (ConVarLine.Check(conVars) is { } refused) { ui?.Status($"The console settings on record cannot go on the start line ({refused}), so the game starts without them this time. Change them on this page."); log.Write($"console settings on record refused: {refused}"); conVars = ""; }

            // The newest game process is adopted, so Play does not start a second game.
            var game = Newest(f.Game);
            // A start of the game already under way: wait for it rather than start a second one.
            if (game is null && f.CrashMonitor.Count > 0)
            {
                ui?.Status("A start of the game is already under way. Waiting up to a minute for it...");
                log.Write("the VR mod's start helper (crash_monitor) is running without the game; waiting");
                var waitEnd = host.Now.AddSeconds(OldCopyWaitS);
                // Ends when the game appears, the helper goes away, or OldCopyWaitS (60 s) passes.
                while (host.Now < waitEnd && host.Processes(GameProcess).Count == 0 && host.Processes(CrashMonitorProcess).Count > 0)
                {
                    if (ui != null && ui.Cancelled) return new RunResult(Codes.Blocked, "Cancelled.");
                    host.Sleep(1000);
                }
                // After the wait, the game is re-read from live processes rather than the
                // snapshot.
                game = Newest(host.Processes(GameProcess));
                if (game is null && host.Processes(CrashMonitorProcess).Count > 0)
                    return new RunResult(Codes.Blocked, "The VR mod's start helper (crash_monitor) is running, but the game did not start. Close it in Task Manager, then press Play again.");
            }
            // True when a game was already running before this Play would start one; it decides
            // whether to keep a running link and whether to ask for the chair click.
            var existing = game is not null;
            // Not during a race: the messages do not mention a start while the game runs.
            CloseOtherMotionPrograms(motion, ui, duringRace: false);
            PutOxrmcForm(st, motion, ui);
            // The form is put first; a layer refusal returns after that change has been made.
            var layerRefusal = ExplicitLayer(st, f);
            if (layerRefusal != null) return layerRefusal;
            var startLink = false;
            // SimHub is never started or reconfigured here: a port mismatch is only told, and its
            // running state only reported.
            if (motion == Motion.SimHub)
            {
                if (!f.SimHubInstalled)
                    ui?.Status("SimHub was not found on this PC. Install SimHub, then press Repair on this page.");
                else
                {
                    // Example: SimHub listening on a port other than the link's SimHub port gets a
                    // Tell and a log line, and Play goes on.
                    if (f.SimHubDirtPort is { } port && port != ports.LinkSimHub)
                    { ui?.Tell(Installer.SimHubPortText(f.SimHubDirtPort, ports.LinkSimHub)); log.Write($"SimHub's DiRT Rally UDP port is {port}, not {ports.LinkSimHub}; said (SimHub's settings are never changed)"); }
                    ui?.Status(f.SimHubRunning ? "SimHub is running: choose DiRT Rally in it; it reads the game from the motion link." : "SimHub is not running. Start it yourself and choose DiRT Rally; this program never starts it.");
                }
            }
            // Sim Racing Studio is only reported on, never started.
            if (motion == Motion.Srs)
            {
                if (!f.SrsInstalled)
                    ui?.Status(SrsNotFoundMessage);
                else
                    ui?.Status(f.SrsRunning ? SrsRunningMessage : SrsNotRunningMessage);
            }
            // Decides whether this Play starts the motion link.
            if (withLink)
            {
                foreach (var older in f.OlderBridgesRunning)
                { ui?.Tell(OlderBridgeMessage(older)); log.Write($"{older} is running; said (the link sends nothing while it runs)"); }
                // A bridge whose image path is not this package's counts as the player's own, so
                // no second link is started.
                var theirs = f.Bridges.Where(b => !MotionLink.IsOurs(paths, host.ProcessImagePath(b.Pid))).ToList();
                var ours = f.Bridges.Except(theirs).ToList();
                if (theirs.Count > 0)
                {
                    ui?.Status(OwnBridgeRunningMessage);
                    log.Write($"a EVROVO Telemetry Bridge that is not this package's is running ({string.Join(", ", theirs.Select(b => host.ProcessImagePath(b.Pid) ?? $"{b.Name} {b.Pid}"))}); Play does not start a second one");
                }
                else if (ours.Count > 0 && existing)
                    log.Write("this package's motion link is already running with the game; it is left as it is (it closes by itself when the game closes)");
                else
                {
                    // This package's link is running without a game to follow; the idle ones are
                    // ended before a fresh start.
                    if (ours.Count > 0)
                        MotionLink.EndIdleOurs(host, paths, log);
                    startLink = true;
                }
            }
            else if (motion != Motion.None && f.Bridges.Count > 0)
            {
                // For GameLink, any bridge running only draws a warning, since it may feed another
                // program driving the same rig.
                ui?.Tell(BridgeAlsoRunsMessage(motion));
                log.Write($"a EVROVO Telemetry Bridge is running ({MotionChoice.Name(motion)} drives the rig); said, Play goes on");
            }

            if (isGameLink && !f.GameLinkRunning)
            {
                ui?.Status("Starting GameLink...");
                // GameLink is started through Steam's URL handler, then waited for up to
                // GameLinkWaitS.
                host.OpenUrl("steam://rungameid/" + GameLinkAppId);
                log.Write("started GameLink through Steam");
                if (!WaitFor(GameLinkProcess, GameLinkWaitS, ui)) return new RunResult(Codes.Blocked, "GameLink did not start. Start it from Steam, then press Play again.");
                // The chair prompt is skipped when GameLink connects by itself or a game was
                // already running; without a UI it counts as Continue.
                if (f.GameLinkAutoConnect != true && !existing)
                {
                    var clicked = ui?.Ask("Click your chair in GameLink, then press Continue.", "Continue", "Cancel") ?? true;
                    // Cancel returns code 3 directly.
                    if (!clicked) return new RunResult(3, "Cancelled.");
                }
            }

            // Disposed by the outer finally on every path, including the early returns below.
            IChild? startHelper = null;
            try
            {
                if (game is null)
                {
                    var tools = Path.Combine(Paths.VrModDir(f.GameDir), "tools");
                    var launch = Path.Combine(tools, "launch.json");
                    string startLine;
                    try
                    {
                        // A null start line is turned into a FormatException carrying why, so one
                        // catch handles read and format failures alike.
                        startLine = StartLine(host.ReadAllBytes(launch), f.GameDir, conVars, out var badLine) ?? throw new FormatException(badLine);
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or FormatException)
                    {
                        log.Write($"the VR mod's launch.json could not be read: {ex.Message}");
                        return new RunResult(Codes.Blocked, $"The VR mod's own start settings ({launch}) could not be read ({ex.Message.TrimEnd('.')}). Reinstall the VR mod, then press Play again.");
                    }
                    // These variables go to the helper's environment only, turning on the
                    // motion-compensation layer for this start.
                    var layerEnv = new Dictionary<string, string>
                    { [EnvOpenXr] = "1", [EnvLayerPath] = paths.OxrmcExplicitDir,
                      [EnvEnableLayers] = OxrmcLayerName };
                    var crash = Path.Combine(tools, CrashMonitorProcess + ".exe");
                    ui?.Status("Starting Titanfall 2 VR... Put your headset on.");
                    // A GuardViolation is not caught and propagates out of Play.
                    try { startHelper = host.StartChild(crash, startLine, f.GameDir, layerEnv, EnvScrub, false); }
                    catch (Exception ex) when (ex is not GuardViolation)
                    {
                        log.Write($"the VR mod's start helper (crash_monitor) could not be started: {ex.Message}");
                        return new RunResult(Codes.Blocked, $"The game could not be started ({ex.Message.TrimEnd('.')}). Press Play again; if it keeps happening, start it once from the VR mod's own installer.");
                    }
                    log.Write($"started the game the VR mod's way (crash_monitor pid {startHelper.Pid}), with motion compensation for this start" + (conVars.Length > 0 ? $" and the console settings {ConVarLine.Normal(conVars)}" : "") + $": {crash} {startLine}");
                    // The game has up to GameWaitS (300 s) to appear; cancelling or the helper
                    // ending first stops the wait.
                    var appeared = host.Now.AddSeconds(GameWaitS);
                    while (host.Processes(GameProcess).Count == 0)
                    {
                        if (ui != null && ui.Cancelled) return new RunResult(Codes.Blocked, "Cancelled.");
                        // An exited helper with no game means the start failed; waiting out the
                        // full timeout would be pointless.
                        if (startHelper.HasExited) { log.Write($"the VR mod's start helper (crash_monitor) ended before the game started (exit code {startHelper.ExitCode?.ToString() ?? "unknown"})"); return new RunResult(Codes.Blocked, "The game did not start. Press Play again; if it keeps happening, see 'When something is wrong' in the manual."); }
                        if (host.Now >= appeared) return new RunResult(Codes.Blocked, $"The game did not start within {GameWaitS / 60} minutes. Close it if it is still starting, then press Play again.");
                        host.Sleep(1000);
                    }
                    // The newest game process is the one watched.
                    game = Newest(host.Processes(GameProcess));
                }
                log.Write($"watching the game {game}");
                // Only a definite true warns; an unknown elevation state is passed over.
                if (host.IsProcessElevated(game.Pid) == true)
                {
                    log.Write("the game runs as administrator");
                    ui?.Tell("The game is running as administrator. Close it and Steam, start Steam normally, then press Play again: the motion data may not reach your motion program.");
                }
                // The link is disposed when Watch returns, whatever the outcome.
                var link = startLink ? StartLink(f, motion, ui) : null;
                try { return Watch(ui, motion, game, link); }
                finally { link?.Dispose(); }
            }
            finally { startHelper?.Dispose(); }
        }

        // Starts the motion link; where .NET 8 is missing, it rolls forward to a newer runtime.
        private MotionLink StartLink(Facts f, Motion motion, IUi ui)
        {
            // No extra environment when .NET 8 is present; otherwise DOTNET_ROLL_FORWARD=Major
            // lets it run on a newer major runtime.
            var env = f.NetCore8 ? null : new Dictionary<string, string> { ["DOTNET_ROLL_FORWARD"] = "Major" };
            try
            {
                // The exception text becomes part of the status line below.
                if (!host.FileExists(paths.BridgeExe)) throw new FileNotFoundException("its program file is missing; press Repair");
                // Ports come from the field set at the start of Play; the flag selects SimHub's
                // arguments.
                var args = MotionPorts.BridgeArgs(ports, motion == Motion.SimHub);
                var link = MotionLink.Start(host, log, paths.BridgeExe, paths.Bridge, env, args);
                log.Write($"started the motion link for {MotionChoice.Name(motion)} (pid {link.Child.Pid}), out of sight: {args}" + (env != null ? "; on the newer .NET (no .NET 8)" : ""));
                ui?.Status(LinkStartedMessage(motion));
                return link;
            }
            catch (Exception ex) when (ex is not GuardViolation)
            {
                log.Write($"the motion link could not start: {ex.Message}");
                ui?.Status($"The motion link could not start ({ex.Message.TrimEnd('.')}). VR and the game go on without motion from {MotionChoice.Name(motion)}.");
                // Null lets Play watch the game without a link instead of failing.
                return null;
            }
        }

        // Waits for the game to close, updating the lights and closing any other motion program started meanwhile.
        private RunResult Watch(IUi ui, Motion motion, ProcInfo game, MotionLink link)
        {
            // Shown once, before the polling loop.
            if (ui != null) ui.Status("When you hear OpenXR-MotionCompensation's countdown, sit in your normal position and look straight ahead. Ctrl+Insert switches it off and on. The rig moves only while you are in a Titan.");
            var motionSeen = false; var gameDataSeen = false; var linkReported = false;
            // Follows the adopted pid only; another game instance does not keep the loop going.
            while (host.Processes(GameProcess).Any(p => p.Pid == game.Pid))
            {
                // Telemetry counts as live whenever 4 bytes can be read from its mapping.
                var dataLive = host.ReadMapping(TelemetryMapping, 4) != null;
                var status = host.ReadMapping(OxrmcStatusMapping, 4);
                // OxrmcActivatedBit of the first 32-bit status word marks motion compensation as
                // active, and a mapping shorter than 4 bytes counts as off.
                var ours = status != null && status.Length >= 4 && (BitConverter.ToInt32(status, 0) & OxrmcActivatedBit) != 0;
                // Lights are refreshed every PollMs (2 s).
                ui?.Lights(LightName(motion), ProgramRunning(motion, link), gameData: dataLive, motion: ours);
                // Each first sighting is logged once per Watch.
                if (dataLive && !gameDataSeen) { gameDataSeen = true; log.Write("the EVROVO Motion package publishes the game's data"); }
                if (ours && !motionSeen) { motionSeen = true; log.Write("motion compensation is on"); }
                // Runs every pass, so a competing program started during the game is closed too.
                CloseOtherMotionPrograms(motion, ui, duringRace: true);
                // The link's exit is reported once, and the game keeps running either way.
                if (link != null && !linkReported && link.Child.HasExited)
                {
                    linkReported = true;
                    var code = link.Child.ExitCode; var why = link.LastEvent;
                    log.Write($"the motion link ended while the game runs (exit code {code?.ToString() ?? "unknown"})");
                    // Exit codes 2 and 3 are worded as a failed start; any other code, or none, as
                    // a stop.
                    ui?.Tell(((code == 2 || code == 3) ? "The motion link could not start" : "The motion link stopped")
                        + (string.IsNullOrEmpty(why) ? "." : $": {why.TrimEnd('.')}.")
                        + $" VR and the game go on without motion from {MotionChoice.Name(motion)}.");
                }
                // Closing the window stops only the watching; the game, the link and the motion
                // program are left running.
                if (ui != null && ui.Cancelled)
                {
                    var stillRunning = link != null && !link.Child.HasExited;
                    log.Write("stopped watching (window closed); the game, VR and the chosen motion program are left as they are" + (stillRunning ? "; the motion link keeps running until the game closes" : ""));
                    return new RunResult(Codes.OK, stillRunning ? StoppedWatchingLinkMessage : "Stopped watching.");
                }
                host.Sleep(PollMs);
            }
            // Taken right after the loop so FinishLink's wait counts from the close.
            var gameClosedAt = host.Now;
            ui?.Lights(LightName(motion), ProgramRunning(motion, link), gameData: false, motion: false);
            log.Write("the game closed");
            // Link programs get a summary from FinishLink; GameLink and no program get fixed
            // texts.
            if (motion == Motion.Srs || motion == Motion.SimHub) return new RunResult(Codes.OK, FinishLink(link, gameClosedAt, motion));
            if (motion == Motion.GameLink) return new RunResult(Codes.OK, "Game closed. GameLink is still running; it parks your chair.");
            return new RunResult(Codes.OK, "Game closed.");
        }

        // Gives the motion link a few seconds to close after the game, and ends it if it waits idle with no game running.
        private string FinishLink(MotionLink link, DateTime gameClosedAt, Motion motion)
        {
            var eased = false;
            if (link != null)
            {
                // LinkEndWaitS (6 s) from the close, polled every 250 ms.
                var deadline = gameClosedAt.AddSeconds(LinkEndWaitS);
                while (!link.Child.HasExited && host.Now < deadline) host.Sleep(250);
                if (link.Child.HasExited)
                    log.Write($"the motion link closed by itself (exit code {link.Child.ExitCode?.ToString() ?? "unknown"})");
                else if (host.Processes(GameProcess).Count == 0 && link.Idle)
                {
                    // Ended only if no game is running and the link sent nothing; otherwise it is
                    // left to close by itself.
                    link.Child.Kill();
                    // At most 8 × 250 ms = 2 s for it to go.
                    for (var i = 0; i < 8 && !link.Child.HasExited; i++) host.Sleep(250);
                    log.Write($"the motion link was waiting for a game with none running (it sent nothing); {(link.Child.HasExited ? "it was ended" : "it could not be ended")}");
                }
                else
                    log.Write($"the motion link is still running ({link.LastEvent ?? "no line yet"}); it is left to close by itself when the game closes");
                // Read in every branch, so it is reported whether the link closed or is still
                // running.
                eased = link.EasedToRest;
                if (eased) log.Write("the motion link eased the rig to rest and closed");
            }
            // Only the chosen program is checked; this method is called only for Sim Racing Studio
            // or SimHub.
            var stillUp = host.Processes(motion == Motion.SimHub ? SimHubProcess : SrsProcess).Count > 0;
            // Example: the link eased the rig and SimHub still runs, giving "Game closed. The
            // motion link eased your rig to rest and closed. SimHub is still running; it is yours
            // to close." (with its name from MotionChoice).
            return "Game closed." + (eased ? " The motion link eased your rig to rest and closed." : "") + (stillUp ? $" {MotionChoice.Name(motion)} is still running; it is yours to close." : "");
        }

        /// <summary>
        /// Status texts for the motion link and bridges, shared by Play and Watch.
        /// </summary>
        public static string LinkStartedMessage(Motion m) => $"The motion link is running out of sight: it sends the game to {MotionChoice.Name(m)} and closes by itself when the game closes.";
        public static string OlderBridgeMessage(string name) => $"Close {name}: while it runs, the motion link sends nothing.";
        public static string BridgeAlsoRunsMessage(Motion m)
            => $"A EVROVO Telemetry Bridge is running: it sends this game to Sim Racing Studio and SimHub. If one of them drives the rig that {MotionChoice.Name(m)} drives, close the bridge: two programs must never drive one rig at once.";

        // The light name for each motion program, and whether that program counts as running.
        public static string LightName(Motion m) => m switch { Motion.Srs => "Sim Racing Studio", Motion.SimHub => "SimHub", Motion.GameLink => "GameLink", _ => null };
        /// <summary>
        /// Null for no program. SimHub needs its process and, when a link exists, packets flowing
        /// recently; GameLink needs only its process.
        /// </summary>
        private bool? ProgramRunning(Motion m, MotionLink link) => m switch
        {
            Motion.Srs => SrsLightOn(link),
            Motion.SimHub => host.Processes(SimHubProcess).Count > 0
                && (link == null || link.PacketsFlowing(host.Now)),
            Motion.GameLink => host.Processes(GameLinkProcess).Count > 0,
            _ => null,
        };
        // Sim Racing Studio counts as on only while the link sends and its own process listens on its port.
        private bool SrsLightOn(MotionLink link)
        {
            // Packets flowing means the link is sending, and a Sim Racing Studio process listening
            // on the Sim Racing Studio port in use means the data is being received.
            if (link == null || !link.PacketsFlowing(host.Now)) return false;
            // Pids of the running Sim Racing Studio processes; an empty set turns the light off.
            var srsPids = new HashSet<int>(host.Processes(SrsProcess).Select(p => p.Pid));
            // On only when one of those pids is a UDP listener on the Sim Racing Studio port in
            // use.
            return srsPids.Count > 0 && host.UdpListenerPids(ports.SimRacingStudio).Any(srsPids.Contains);
        }
    }
}
