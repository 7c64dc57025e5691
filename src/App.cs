using System.Text.Json;
using Titanfall2VR.Host;

namespace Titanfall2VR.Core;

/// <summary>
/// One run of the bundle: locate, work out what this run should do, do it.
/// </summary>
internal sealed class App
{
    public readonly IHost Host;
    public readonly Options Opt;
    public readonly Paths Paths;
    public readonly Payload Payload;
    public readonly Log Log;

    public const string PendingExplained = "The last install, repair or update was stopped before it finished " +
        "(the window was closed, or the PC stopped). Nothing is lost: this puts back every file it had " +
        "changed, exactly as it was.";

    // The ports-page messages, in one place.
    public const string PortsSavedMessage = "Ports saved. The next Play uses them.";
    public const string PortsStandardSavedMessage = "The standard ports are saved. The next Play uses them.";
    public const string PortsUnchangedMessage = "These ports are already the ones in use. Nothing was changed.";

    public App(IHost host, Options opt, Action<string>? echo = null)
    {
        Host = host;
        Opt = opt;
        Paths = Paths.From(host);
        // A payload folder from the options is honoured only in the sandbox. Every other run uses
        // the payload built into the program.
        Payload = (opt.PayloadDir != null && host.IsSandbox)
            ? Payload.FromDir(host, Path.GetFullPath(opt.PayloadDir))
            : Payload.Embedded();
        Log = new Log(host, echo) { ExtraFile = opt.LogFile };
        Log.Write("Titanfall 2 VR + Motion v" + Payload.Version.ToString(3) + (host.IsSandbox ? " [sandbox " + host.Root + "]" : ""));
    }

    /// <summary>The saved state file. The caller decides what a failure means (<see cref="StateDamagedException"/>).</summary>
    public State LoadState() => State.Load(Host, Paths);

    /// <summary>True when an earlier run wrote down its changes and never finished.</summary>
    public bool HasPending => TxJournal.Exists(Host, Paths);

    /// <summary>Puts back what an earlier, unfinished run changed; deletes the record only when every change is undone. The caller has taken the bundle's lock.</summary>
    public RunResult Recover(IUi ui)
    {
        // Gathered before the record is read, because the busy check below needs the game and
        // motion folders found here. A file in use ends the recovery, as it ends the other runs,
        // before anything is undone.
        Facts facts;
        try { facts = Locator.Gather(Host, Paths); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return new RunResult(Codes.Blocked, FileInUse(e)); }
        TxJournal tx;
        try
        {
            // An unreadable record ends the recovery with code 6. The record is left where it is,
            // so nothing is undone on a guess.
            tx = TxJournal.Load(Host, Paths, Log);
        }
        catch (InvalidDataException e)
        {
            return new RunResult(6, e.Message + " Your saved copies are in " + Paths.Backups + ".");
        }
        // The busy check is told whether any recorded change lies under the motion program's or
        // the game plugin folders, so what must be closed depends on what is being put back.
        string? busy = Installer.Running(facts, tx.Steps.Any(s => TouchesGameLink(s.Target, facts)));
        if (busy != null)
            return new RunResult(Codes.Blocked, "An earlier install did not finish, and its changes must be put back first. " + busy + " Then run this again.");
        ui?.Status("Putting back what the unfinished run changed...");
        Log.Write("recovering an unfinished " + tx.Header.Job + " started " + tx.Header.StartedAt
                  + ": " + tx.Steps.Count + " step(s) to undo");
        // Only a motion link this program made is shut down first.
        if (tx.Steps.Any(s => MotionLink.IsOurs(Paths, s.Target)))
            MotionLink.EndIdleOurs(Host, Paths, Log);
        // Reached only once no blocking program is reported. The record's own steps decide what is
        // restored.
        UndoOutcome outcome = tx.Rollback(Paths);
        if (outcome.Clean)
        {
            // A missing or unrecognised job name is reported as an install. "Repair" or "UPDATE"
            // in any case becomes the lower-case word.
            string what = (tx.Header.Job ?? "").ToLowerInvariant() is "repair" or "update" ? (tx.Header.Job ?? "").ToLowerInvariant() : "install";
            return new RunResult(Codes.OK, "An earlier " + what + " was stopped before it finished. Everything it had changed was put back.");
        }
        // Any failed item leaves the run at code 6. The record stays, so the next run offers the
        // recovery again.
        return new RunResult(6, "An earlier install was stopped before it finished. Most of it was put back, but "
                             + outcome.Failed.Count + " item(s) could not be yet: " + string.Join("; ", outcome.Failed) + ". "
                             + outcome.Advice(tx.Header.BackupDir, tx.FilePath));
    }

    /// <summary>
    /// True when the path lies inside GameLink's data folder, the game's plugin folder or GameLink's install folder.
    /// </summary>
    private bool TouchesGameLink(string? path, Facts f)
    {
        // The path may name a place with a forbidden shape (Windows rejects a colon, a trailing
        // dot or a bare device name): that exception must not stop a recovery that was already
        // agreed to. Such a path is treated as touching the game's folder, the safe side.
        bool Under(string? root)
        {
            // The added backslash stops a sibling such as C:\Games\X2 from matching the root
            // C:\Games\X. TrimEnd keeps a root given as C:\Games\X\ from gaining a second
            // backslash. The root itself does not count as inside, and a null root or path never
            // matches. Case is ignored, as Windows paths ignore it.
            try { return root != null && path != null && Path.GetFullPath(path).StartsWith(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase); }
            catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException) { return true; }
        }
        return Under(Paths.GameLinkData) || Under(f.GamePluginsDir) || Under(f.GameLinkDir);
    }

    /// <summary>A file the run needed could not be read (in use, or denied). Said in one clear way, with what to do next.</summary>
    public static string FileInUse(Exception e) =>
        "A file this program needs to read is in use or could not be read (" + e.Message.TrimEnd('.') +
        "). Close the game, GameLink and any program that has that file open, then run this again. Nothing was changed.";

    /// <summary>Why a newer install is refused, in the headless run and the window alike.</summary>
    public static string NewerMessage(State st) =>
        "A newer version (v" + st.BundleVersion + ") is already installed. This file is older; it was not used.";

    /// <summary>The job this run is for, given what is installed.</summary>
    public Job Decide(State? st)
    {
        // The order of these tests is the precedence of the options. Uninstall wins over
        // everything, and a newer install refuses every other job.
        if (Opt.Uninstall) return Job.Uninstall;
        // previous uninstall ended in failure: only Uninstall may run
        if (st != null && st.UninstallIncomplete) return Job.Uninstall;
        // A newer install is refused before any other option is read, so an older copy of this
        // program never changes or plays it. Only uninstall gets past.
        if (st != null && st.Version > Payload.Version) return Job.RefuseNewer;
        if (Opt.Select != null) return Job.Select;
        // Settings given together with Play are saved by the Play branch instead, just before the
        // game starts.
        if (Opt.ConVars != null && !Opt.Play) return Job.ConVars;
        if (Opt.Ports != null) return Job.Ports;
        if (Opt.Play) return Job.Play;
        // Repair and Install resolve the same way. Nothing installed gives Install, an older
        // install gives Update, and the same version gives Repair. A newer one was refused above.
        if (Opt.Repair) return st == null ? Job.Install : (st.Version < Payload.Version ? Job.Update : Job.Repair);
        if (Opt.Install) return st == null ? Job.Install : (st.Version < Payload.Version ? Job.Update : Job.Repair);
        if (st == null) return Job.Install;
        // With no option, an up-to-date install just plays.
        return st.Version < Payload.Version ? Job.Update : Job.Play;
    }

    /// <summary>
    /// Every job other than Update and Repair maps to Install mode. Only the install, update and
    /// repair jobs reach the planner.
    /// </summary>
    public static Mode ModeOf(Job j) => j == Job.Update ? Mode.Update : j == Job.Repair ? Mode.Repair : Mode.Install;

    /// <summary>Records the player's chosen motion program (Play page). Nothing external is touched: the next Play uses the choice, no setup step depends on it.</summary>
    public RunResult Select(State st, Facts f, Motion m)
    {
        // An unknown program is refused with code 91 before the version gate.
        if (Array.IndexOf(MotionChoice.Programs, m) < 0)
            return new RunResult(91, "Choose YawVR GameLink, SimHub or Sim Racing Studio.");
        if (st.Version < Payload.Version)
            return new RunResult(Codes.Blocked, "Update first (run this program's new version once), then choose the motion program.");
        if (!MotionChoice.Installed(f, m))
            return new RunResult(Codes.Blocked, MotionChoice.Name(m) + " is not installed on this PC, so it cannot be chosen.");
        // Read before the change, only for the "was" part of the log line.
        Motion before = MotionChoice.Selected(f, st);
        // Compares the stored id. The save is skipped only when this exact id is already recorded,
        // whatever Selected reported.
        if (st.MotionProgram == MotionChoice.Id(m))
            return new RunResult(Codes.OK, MotionChoice.Name(m) + " is chosen. Nothing was changed.");
        string previous = st.MotionProgram;
        st.MotionProgram = MotionChoice.Id(m);
        try { st.Save(Host, Paths); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Puts the old value back, so the caller's State agrees with "Nothing was changed".
            st.MotionProgram = previous;
            return new RunResult(6, "The choice could not be saved (" + e.Message.TrimEnd('.') + "). Nothing was changed.");
        }
        Log.Write("motion program chosen on the Play page: " + MotionChoice.Name(m) + " (was " + MotionChoice.Name(before) + "); no file installed or removed");
        return new RunResult(Codes.OK, MotionChoice.Name(m) + " is chosen. The next Play uses it.");
    }

    /// <summary>Records the console settings used on the game's start line.</summary>
    public RunResult SetConVars(State st, string? text)
    {
        // Bad text is refused with code 91 before the version gate.
        string? bad = ConVarLine.Check(text);
        if (bad != null)
            return new RunResult(91, "These console settings cannot go on the game's start line: " + bad);
        if (st.Version < Payload.Version)
            return new RunResult(Codes.Blocked, "Update first (run this program's new version once), then change the console settings.");
        string value = ConVarLine.Normal(text);
        string previous = st.ConVars;
        // Compared with ConVarsInUse rather than ConVars, because ConVars is null whenever the
        // defaults are saved (see below).
        string shown = st.ConVarsInUse;
        if (shown == value)
            return new RunResult(Codes.OK, "The console settings are already these. Nothing was changed.");
        // Defaults are stored as null, so the record holds no copy of them. An empty line is
        // stored as an empty string, which stays distinct from null and means no extra settings.
        st.ConVars = value == Bundle.DefaultConVars ? null : value;
        try { st.Save(Host, Paths); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Restores the old field, so the caller's State agrees with "Nothing was changed".
            st.ConVars = previous;
            return new RunResult(6, "The console settings could not be saved (" + e.Message.TrimEnd('.') + "). Nothing was changed.");
        }
        Log.Write("console settings for the next Play: " + (value.Length == 0 ? "(none)" : value));
        return new RunResult(Codes.OK, value.Length == 0
            ? "The game starts without extra console settings from the next Play."
            : "The next Play starts the game with: " + value);
    }

    /// <summary>Records the chosen motion ports (Ports page). Nothing external is touched: only the install record changes, and the next Play applies them.</summary>
    public RunResult SetPorts(State st, MotionPorts? ports)
    {
        // Here the version gate comes before any check of the ports themselves.
        if (st.Version < Payload.Version)
            return new RunResult(Codes.Blocked, "Update first (run this program's new version once), then choose the ports.");
        string? bad = ports?.Refusal();
        // A null ports value gets a plain prompt. Otherwise the refusal's own text is shown.
        if (ports == null || bad != null)
            return new RunResult(Codes.Blocked, bad ?? "Choose the ports.");
        // The standard GameLink ports are stored as no port record at all, so leaving the
        // Custom option again is an ordinary saved change, and the shown line is the default.
        MotionPorts? chosen = ports.IsStandard ? null : ports.Copy();
        MotionPorts? previous = st.Ports;
        // && binds tighter than ||. Nothing has changed when both are standard, or when both are
        // custom with the same Describe text. Two records that describe alike count as equal.
        if (previous == null && chosen == null || previous != null && chosen != null && previous.Describe() == chosen.Describe())
            return new RunResult(Codes.OK, PortsUnchangedMessage);
        st.Ports = chosen;
        try { st.Save(Host, Paths); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            st.Ports = previous;
            return new RunResult(6, "The ports could not be saved (" + e.Message.TrimEnd('.') + "). Nothing was changed.");
        }
        // Logs ports.Describe() because chosen is null for the standard ports.
        Log.Write("ports chosen on the Ports page: " + ports.Describe() + (chosen == null ? " (the standard ports)" : "") + "; no file written (the next Play applies them)");
        return new RunResult(Codes.OK, chosen == null ? PortsStandardSavedMessage : PortsSavedMessage);
    }

    // --- One run (the bundle's in-code mode: CI and sandbox) ---

    public Installer NewInstaller() => new Installer(Host, Paths, Payload, Log, Opt);

    public int RunHeadless(IUi ui, Action<string> print)
    {
        // Every line is printed, but PLANJSON lines are kept out of the log.
        int code = RunHeadlessInner(ui, line =>
        {
            print(line);
            if (!line.StartsWith("PLANJSON:", StringComparison.Ordinal)) Log.Write(line);
        }, out string mode);
        Log.Write("exit code " + code);
        // A dry run writes no log file. mode is whatever the inner run last set, and "check" when
        // it stopped early.
        if (!Opt.DryRun) Log.Flush(Paths, mode);
        return code;
    }

    private int RunHeadlessInner(IUi ui, Action<string> print, out string mode)
    {
        // Stays "check" for runs that end before a job is known.
        mode = "check";
        // An unfinished earlier run is put back before anything else.
        if (HasPending)
        {
            // A dry run stops here with OK. It never undoes changes and plans nothing while they
            // are outstanding.
            if (Opt.DryRun)
            {
                print("PLAN: " + PendingExplained);
                print("MESSAGE: Run this without --dry-run to put those files back first.");
                return Codes.OK;
            }
            mode = "recover";
            RunResult got = Recover(ui);
            print("MESSAGE: " + got.Message);
            // A failed recovery stops the run. With --recover the run ends after recovering;
            // otherwise it goes on to the job the options ask for.
            if (got.Code != Codes.OK || Opt.Recover) return got.Code;
        }
        else if (Opt.Recover)
        {
            print("MESSAGE: Nothing to put back: no unfinished run was found.");
            return Codes.OK;
        }
        State st;
        try { st = LoadState(); }
        catch (StateDamagedException e) { print("MESSAGE: " + e.Message); return 10; }
        // A null state means there is no install record. Each branch below that needs one checks
        // for it.
        Job job = Decide(st);
        mode = job.ToString().ToLowerInvariant();
        print("job: " + mode);
        if (job == Job.RefuseNewer)
        {
            // RefuseNewer only comes from a non-null state, hence st!.
            print("MESSAGE: " + NewerMessage(st!));
            return Codes.RefuseNewer;
        }
        Facts f;
        try { f = Locator.Gather(Host, Paths); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // A game file may be in use mid-launch: report it the same way the other two headless
            // paths do, not as an unexplained crash.
            print("MESSAGE: " + FileInUse(e));
            return Codes.Blocked;
        }
        // An elevated launcher blocks real runs only. A dry run still prints its plan.
        if (f.LauncherElevatedAlone && !Opt.DryRun)
        {
            print("MESSAGE: Please start this normally (double-click it, not 'Run as administrator').");
            return Codes.ElevatedLauncher;
        }

        if (job == Job.Uninstall)
        {
            if (st == null) { print("MESSAGE: Titanfall 2 VR + Motion is not installed."); return Codes.NotInstalled; }
            var un = new Uninstaller(Host, Paths, Log, Payload);
            var blockers = un.Blockers(f, st);
            foreach (var b in blockers) print("BLOCKER: " + b);
            foreach (var p in un.Describe(st)) print("PLAN: " + p);
            // A dry run reports whether blockers exist and stops before consent.
            if (Opt.DryRun) return blockers.Count > 0 ? Codes.Blocked : Codes.OK;
            if (blockers.Count > 0) return Codes.Blocked;
            // Without --yes the run ends with 3 before anything is removed.
            if (!Opt.Yes) { print("MESSAGE: consent needed"); return 3; }
            RunResult ur = un.Run(st, f, ui);
            print("MESSAGE: " + ur.Message);
            // Scheduled whenever the uninstaller set a path, whatever the uninstall's code.
            if (un.DeleteAtExit != null) Host.DeleteAfterExit(un.DeleteAtExit, un.DeleteAtExitFolder, un.DeleteAtExitParent);
            return ur.Code;
        }
        if (job == Job.ConVars)
        {
            if (st == null) { print("MESSAGE: Titanfall 2 VR + Motion is not installed. Run it once to install."); return Codes.NotInstalled; }
            if (Opt.DryRun) { print("PLAN: the next Play starts the game with the console settings: " + ConVarLine.Normal(Opt.ConVars)); return Codes.OK; }
            RunResult cv = SetConVars(st, Opt.ConVars);
            print("MESSAGE: " + cv.Message);
            return cv.Code;
        }
        if (job == Job.Ports)
        {
            if (st == null) { print("MESSAGE: Titanfall 2 VR + Motion is not installed. Run it once to install."); return Codes.NotInstalled; }
            MotionPorts? chosen = MotionPorts.Parse(Opt.Ports, MotionPorts.InUse(st), out string? refusal);
            if (chosen == null) { print("MESSAGE: " + refusal); return Codes.Blocked; }
            // A parsed set can still be refused. The dry run then returns Blocked, as SetPorts
            // would.
            if (Opt.DryRun) { print("PLAN: ports " + chosen.Describe() + " for the next Play (only the install record changes; no file is written)."); return chosen.Refusal() == null ? Codes.OK : Codes.Blocked; }
            RunResult pr = SetPorts(st, chosen);
            print("MESSAGE: " + pr.Message);
            return pr.Code;
        }
        if (job == Job.Select)
        {
            if (st == null) { print("MESSAGE: Titanfall 2 VR + Motion is not installed. Run it once to install."); return Codes.NotInstalled; }
            // An unknown name becomes None, which Select refuses with code 91.
            Motion want = MotionChoice.Parse(Opt.Select) ?? Motion.None;
            if (Opt.DryRun)
            {
                print("PLAN: choose " + MotionChoice.Name(want) + " for the next Play (only the install record changes; no file is installed or removed).");
                return MotionChoice.Installed(f, want) ? Codes.OK : Codes.Blocked;
            }
            RunResult sel = Select(st, f, want);
            print("MESSAGE: " + sel.Message);
            return sel.Code;
        }
        if (job == Job.Play)
        {
            if (st == null) { print("MESSAGE: Titanfall 2 VR + Motion is not installed. Run it once to install."); return Codes.NotInstalled; }
            Motion? asked = MotionChoice.Parse(Opt.Motion);
            // A program named with Play is saved before the game starts, and a failed save stops
            // the start. None or no name keeps the saved choice.
            if (asked is { } wanted && wanted != Motion.None && !Opt.DryRun)
            {
                RunResult sel = Select(st, f, wanted);
                print("MESSAGE: " + sel.Message);
                if (sel.Code != Codes.OK) return sel.Code;
            }
            // Console settings given with Play (Decide sends them here) are saved first. A refusal
            // stops the start.
            if (Opt.ConVars != null && !Opt.DryRun)
            {
                RunResult cv = SetConVars(st, Opt.ConVars);
                print("MESSAGE: " + cv.Message);
                if (cv.Code != Codes.OK) return cv.Code;
            }
            if (Opt.DryRun)
            {
                // Takes a named program if there is one, otherwise the one Selected reports for
                // the install record.
                Motion would = (MotionChoice.Parse(Opt.Motion) is { } w && w != Motion.None) ? w : MotionChoice.Selected(f, st);
                switch (would)
                {
                    case Motion.GameLink: print("PLAN: start GameLink if needed, start the game the VR mod's way with motion compensation and the console settings, watch until the game exits."); break;
                    case Motion.SimHub:
                    case Motion.Srs: print("PLAN: start the game the VR mod's way with motion compensation and the console settings, start the motion link for " + MotionChoice.Name(would) + " out of sight once the game runs, watch until the game exits (the other motion programs are closed; " + MotionChoice.Name(would) + " is never started or closed)."); break;
                    default: print("PLAN: start the game the VR mod's way with motion compensation and the console settings, watch until the game exits."); break;
                }
                return Codes.OK;
            }
            var pl = new Player(Host, Paths, Payload, Log, Opt);
            RunResult rr = pl.Play(st, ui);
            print("MESSAGE: " + rr.Message);
            return rr.Code;
        }
        // Only Install, Update and Repair reach this point.
        var inst = NewInstaller();
        Plan plan;
        try { plan = inst.MakePlan(f, st, ModeOf(job)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // A VR mod file may be in use: report it the same way the other paths do, not as an unexplained crash.
            print("MESSAGE: " + FileInUse(e));
            return Codes.Blocked;
        }
        foreach (var c in plan.Checks) print("CHECK: " + c.Label + ": " + c.Status + (string.IsNullOrEmpty(c.Detail) ? "" : " - " + c.Detail));
        foreach (var n in plan.Notes) print("NOTE: " + n);
        foreach (var line in inst.Describe(plan)) print("PLAN: " + line);
        if (plan.LicenseRequired)
        {
            var lic = Payload.Get(Bundle.LicenseFile);
            // A missing licence file is shown as "(missing)" and is never recorded as accepted.
            string licHash = lic == null ? "(missing)" : Hash.Sha256(lic.Bytes());
            print("LICENSE: " + Bundle.LicenseTitle + " v" + Bundle.LicenseVersion
                  + " (effective " + Bundle.LicenseEffective + "), sha256 " + licHash
                  + (Opt.DryRun ? " - shown before the install (not recorded by --dry-run)" : Opt.Yes ? " - accepted (--yes)" : " - acceptance needed"));
            // Acceptance is recorded before blockers are looked at, so a --yes run that is then
            // blocked has still recorded it.
            if (!Opt.DryRun && Opt.Yes && lic != null) plan.LicenseAccepted = inst.LicenseRecordNow(licHash);
        }
        if (Opt.DryRun)
        {
            // Only a dry run prints the JSON plan. Its exit code still tells whether the plan is
            // blocked.
            print("PLANJSON: " + JsonSerializer.Serialize(PlanJson(plan)));
            return plan.Blocked ? Codes.Blocked : Codes.OK;
        }
        if (plan.Blocked)
        {
            foreach (var b in plan.Blockers) print("BLOCKER: " + b);
            return Codes.Blocked; // every blocker is named above
        }
        // Nothing to do ends with OK before the consent check, so no --yes is needed.
        if (plan.NothingToDo) { print("MESSAGE: Everything is already in place. Nothing was changed."); return Codes.OK; }
        if (!Opt.Yes) { print("MESSAGE: consent needed"); return 3; }
        RunResult res = inst.Apply(plan, f, st, ui);
        print("MESSAGE: " + res.Message);
        return res.Code;
    }

    /// <summary>
    /// System.Text.Json keeps member names as written. Most keys are camelCase because they are
    /// named so, but the five copied p.* members and the check fields Label, Status and Detail come
    /// out in PascalCase. Renaming a member renames its key.
    /// </summary>
    public static object PlanJson(Plan p) => new
    {
        mode = p.Mode.ToString(),
        blocked = p.Blocked,
        blockers = p.Blockers.ToList(),
        checks = p.Checks.Select(c => new { c.Label, c.Status, c.Detail }).ToList(),
        notes = p.Notes,
        files = p.Files.Select(f => new { rel = f.File.Rel, target = f.Target, action = f.Action.ToString() }).ToList(),
        park = p.Park,
        motion = MotionChoice.Id(p.Motion),
        motionBefore = p.MotionBefore == null ? null : MotionChoice.Id(p.MotionBefore.Value),
        gameLinkFound = p.GameLinkFound,
        simHubFound = p.SimHubFound,
        srsFound = p.SrsFound,
        gameLinkPieces = p.GameLinkPieces,
        oxrmcForm = p.OxrmcForm,
        keptFormsOut = p.KeptFormsOut,
        p.NeedOxrmc,
        p.ExplicitAfterOxrmc,
        p.NeedShortcuts,
        p.NeedSelfCopy,
        p.NeedState,
        licenseRequired = p.LicenseRequired,
        nothingToDo = p.NothingToDo,
    };
}

/// <summary>The in-code UI for headless runs: every status, question and light change becomes a printed line.</summary>
internal sealed class HeadlessUi(Action<string> print, bool yes) : IUi
{
    public void Status(string line) => print("STATUS: " + line);
    public void Progress(int percent) { }
    /// <summary>
    /// The answer follows --yes, and the printed line shows which answer was taken.
    /// </summary>
    public bool Ask(string message, string y, string n) { print("ASK: " + message + " -> " + (yes ? y : n)); return yes; }
    public void Tell(string message) => print("TELL: " + message);
    /// <summary>
    /// No file can be picked in a headless run, so every choice comes back empty.
    /// </summary>
    public string? ChooseFile(string title, string what) { print("CHOOSE-FILE: " + what + " -> (none)"); return null; }
    // Changes only, so repeated updates do not flood the output.
    public void Lights(string? program, bool? running, bool? gameData, bool? motion)
    {
        string line = (program != null ? program + " " + On(running) + ", " : "")
            + "game data " + On(gameData) + ", motion compensation " + On(motion);
        // lastLights starts null, so the first call always prints.
        if (line != lastLights) { print("LIGHTS: " + line); lastLights = line; }
    }
    private string? lastLights;
    private static string On(bool? b) => b == true ? "on" : b == false ? "off" : "?";
    public bool Cancelled => false;
}
