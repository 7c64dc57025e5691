/*
 * Plans and applies one install, update or repair, and undoes it when the run fails. MakePlan
 * turns gathered Facts and the previous State into a Plan of check rows, notes and one FileStep
 * per payload file. Describe turns that plan into the lines shown before a run. Apply gathers the
 * facts again and opens a TxJournal, then, if the plan needs it, obtains and runs the pinned Oxrmc
 * installer. It then writes the files, parks older package files, makes shortcuts, writes the
 * state file and commits; any exception rolls the journal back. The fields journal, state,
 * backupDir, manifest, gamePlugins, gameDir and oxrmcRan hold one run's state; Apply resets them,
 * so the file helpers work only inside Apply once the journal has begun.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Text.Json;
using Titanfall2VR.Host;

namespace Titanfall2VR.Core;

/// <summary>
/// The whole job: find the game, download the one upstream component, install
/// everything, record it, and undo all of it when a run fails. Nothing here
/// speaks to the screen; it reports through IUi and every change it makes is
/// journalled before it happens.
/// </summary>
internal sealed class Installer(IHost host, Paths paths, Payload payload, Log log, Options opt)
{
    /// <summary>
    /// The primary-constructor parameters are kept in readonly fields, and every method below reads
    /// them from these fields.
    /// </summary>
    private readonly IHost host = host;
    private readonly Paths paths = paths;
    private readonly Payload payload = payload;
    private readonly Log log = log;
    private readonly Options opt = opt;

    /// <summary>
    /// Running returns CloseGameLink and CloseGame, and MakePlan reuses them in its check rows, so
    /// the pre-run block and the plan show the same wording.
    /// </summary>
    public const string CloseGameLink = "Please close GameLink: right-click its icon by the clock, then Exit. This parks your chair safely.";
    public const string CloseGame = "Please close Titanfall 2 (and the VR mod's start helper crash_monitor, if it is still open).";
    public const string NoMotionProgram = "No motion program was found (YawVR GameLink, SimHub or Sim Racing Studio). VR works without one. To add motion later, install one of them, then press Repair on this program's Play page.";
    public const string TrackerFileNote = "GameLink's motion-compensation data file is switched off in GameLink's own settings. OpenXR-MotionCompensation's YAW tracker reads that file, so with GameLink driving a YAW chair, switch it on in GameLink. This package never changes GameLink's settings.";
    public const string OxrmcInstallerSteps = "Windows will ask for permission. Then its own installer opens: read and accept its licence, keep its suggested choices and click Install. It also asks whether to open its readme.";
    /// <summary>
    /// Describe compares its first line with this constant to spot a plan whose only line is this
    /// one, so the text can change but must stay this single shared value.
    /// </summary>
    public const string MotionLine = "Set up the motion links at once: YawVR GameLink's plugin when GameLink is on this PC, and the motion link for Sim Racing Studio and SimHub. On the Play page you choose which program drives your rig, and you can change it any time; choosing never installs or removes anything.";
    public const string OxrmcLine = "Set motion compensation for this game only. Play writes it for the program chosen on the Play page: with GameLink, the chair's centre of rotation is set 14 cm in front of and 30 cm below your headset (measured on one YAW2 rider; the manual shows how to fit your seat); with SimHub or Sim Racing Studio, the settings you made in OpenXR-MotionCompensation itself are used. Your other games are not changed.";
    public const string ExplicitLine = "Put a copy of OpenXR-MotionCompensation's layer file in this program's folder: the VR mod switches motion compensation off in the game, so Play asks for it again for this game only, the way the VR mod's own launch starts the game. Nothing outside this program's folder changes for it.";

    /// <summary>
    /// Shown as the note row when the motion program is installed but not on its beta branch; until
    /// then MakePlan skips every "gamelink/" payload file.
    /// </summary>
    public static readonly string GameLinkBetaNote = "GameLink's motion plugin is built for its beta branch, so it is added once GameLink is on it (everything else is installed now). In Steam, right-click YawVR GameLink > Properties > Betas > choose 'beta', let it update, then press Repair on this program's Play page.";

    /// <summary>
    /// Every timestamp and stamp below is formatted with the invariant culture, so the user's
    /// regional settings never change the backup folder names or the record's dates.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Maps the installer's exit codes 1 to 8 to a reason; RunOxrmcInstaller uses generic text with
    /// the raw number for any other nonzero code.
    /// </summary>
    private static readonly Dictionary<int, string> InnoCodes = new()
    {
        [1] = "its installer could not start",
        [2] = "it was cancelled before it started",
        [3] = "its installer hit an error while preparing",
        [4] = "its installer hit an error while installing",
        [5] = "it was cancelled while installing",
        [6] = "its installer was stopped",
        [7] = "its installer says it cannot install on this PC right now",
        [8] = "its installer says Windows needs a restart first; restart, then run this again",
    };

    // The one component this package uses, pinned exactly.
    public DownloadItem OxrmcItem => new()
    {
        Name = "OpenXR-MotionCompensation",
        Url = Bundle.OxrmcUrl,
        FileName = Bundle.OxrmcFileName,
        Sha256 = Bundle.OxrmcHash(host),
        Size = Bundle.OxrmcInstallerSize(host),
    };

    public State.LicenseRecord LicenseRecordNow(string shownSha256) => new()
    {
        Version = "1.0",
        EffectiveDate = "October 14, 2026",
        Sha256 = shownSha256,
        AcceptedAtUtc = host.Now.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", Inv),
        ExeVersion = payload.Version.ToString(3),
    };

    /// <summary>
    /// What could make this job touch files that are in use right now. A job
    /// that writes GameLink's files waits while GameLink runs.
    /// </summary>
    public static string? Running(Facts f, bool gameLink)
    {
        // The game is checked first, so when both programs run only CloseGame is returned; a job
        // that writes no GameLink files passes gameLink false and is not blocked by that program
        // alone.
        if (f.GameRunning) return CloseGame;
        if (gameLink && f.GameLinkRunning) return CloseGameLink;
        return null;
    }

    // --- the plan ---------------------------------------------------------------

    public Plan MakePlan(Facts f, State? st, Mode mode)
    {
        // A licence must be accepted on Install and Update but not on Repair; From stays null when
        // there is no previous record.
        var p = new Plan { Mode = mode, From = st?.Version, To = payload.Version, LicenseRequired = mode != Mode.Repair };
        var checks = p.Checks;

        // The motion program for this run comes from the facts, the record and the command-line
        // option; MotionBefore keeps the recorded choice, so NeedState can tell whether it
        // changed.
        p.Motion = MotionChoice.Resolve(f, st, opt.Motion);
        p.MotionBefore = MotionChoice.OnRecord(st);
        p.GameLinkFound = f.GameLinkFound;
        p.SimHubFound = f.SimHubInstalled;
        p.SrsFound = f.SrsInstalled;
        // All three must hold: the plugin folder exists, the settings file exists and the beta
        // branch is active. This flag gates every "gamelink/" payload file and the tracker-file
        // note.
        bool gameLinkPieces = f.GameLinkInstalled && f.SettingsDatExists && f.GameLinkOnBeta;
        p.GameLinkPieces = gameLinkPieces;

        if (f.LauncherElevatedAlone)
            checks.Add(new CheckRow("This program", "Action needed",
                "Please start this normally (double-click it, not 'Run as administrator')."));

        // Verify returns the names of damaged embedded parts; any non-empty list adds the row, and
        // the names are joined into the message.
        var broken = payload.Verify();
        if (broken.Count > 0)
            checks.Add(new CheckRow("This file", "Action needed",
                $"It is damaged ({string.Join(", ", broken)}). Please download it again."));

        checks.Add(f.SteamPath != null
            ? new CheckRow("Steam", "OK", f.SteamPath)
            : new CheckRow("Steam", "Action needed", "Steam was not found. Install Steam and sign in, then run this again."));

        checks.Add(f.GameInstalled
            ? new CheckRow("Titanfall 2", "OK", f.GameDir!)
            : new CheckRow("Titanfall 2", "Action needed",
                "Not installed in Steam. Install it from Steam and let it finish downloading."));

        // The VR mod row is added only when the game is installed, because both its text and
        // VrModDir need GameDir.
        if (f.GameInstalled)
        {
            checks.Add(f.VrModInstalled
                ? new CheckRow("Titanfall 2 VR mod", "OK", "found (" + Paths.VrModDir(f.GameDir!) + ")")
                : new CheckRow("Titanfall 2 VR mod", "Action needed", VrModMissingText(f)));
        }
        if (f.DirectXReplaced.Count > 0)
            checks.Add(new CheckRow("Another graphics mod", "Note", DirectXText(f)));

        // Each motion-program row is a Note rather than an error when the program is absent,
        // because VR works without one.
        checks.Add(GameLinkRow(f));
        if (f.GameLinkInstalled)
            checks.Add(f.GameLinkOnBeta
                ? new CheckRow("GameLink beta branch", "OK", "on the 'beta' branch")
                : new CheckRow("GameLink beta branch", "Note", GameLinkBetaNote));
        // The SimHub row compares SimHub's own port with the port the motion link uses for the
        // recorded state.
        checks.Add(SimHubRow(f, MotionPorts.InUse(st).LinkSimHub));
        checks.Add(SrsRow(f));
        // The "no motion program" note appears only when Detect finds none of the supported
        // programs.
        if (MotionChoice.Detect(f) == Motion.None)
            checks.Add(new CheckRow("Motion program", "Note", NoMotionProgram));

        // OpenXrRuntime holds the active runtime's JSON path; RuntimeName turns only its file name
        // into a friendly label.
        if (!string.IsNullOrEmpty(f.OpenXrRuntime))
            checks.Add(new CheckRow("VR runtime", "OK", RuntimeName(f.OpenXrRuntime!)));
        else
            checks.Add(new CheckRow("VR runtime", "Action needed", "Install SteamVR (or your headset's PC app) and run it once."));

        // The versions must be equal as Version values, so "1.2" and "1.2.0" count as different
        // (build -1 against 0), and an unparsable version counts as not matching.
        bool oxrmcOk = f.OxrmcVersion != null && Version.TryParse(f.OxrmcVersion, out var ov) &&
                       ov == Version.Parse(Bundle.OxrmcVersion);
        // Only one row is added for the component, chosen in this order: switched off by the
        // environment variable, needs installing, not registered, settings file missing at the
        // pinned version, settings file missing at another version, or OK.
        if (f.OxrmcDisabledByEnv)
            checks.Add(new CheckRow("OpenXR-MotionCompensation", "Action needed",
                "It is switched off by the Windows setting " + Bundle.OxrmcDisableEnv +
                ". Remove that setting, then run this again."));
        else if (f.OxrmcNeedsInstall)
            checks.Add(new CheckRow("OpenXR-MotionCompensation", "Needed",
                "will be installed (version " + Bundle.OxrmcVersion + ")" +
                (f.OxrmcVersion != null ? "; you have " + f.OxrmcVersion : "")));
        else if (f.OxrmcLayerEnabled == null || f.OxrmcLibrary == null)
            checks.Add(new CheckRow("OpenXR-MotionCompensation", "Action needed",
                "It is installed but not registered with OpenXR (or its layer file is missing). " +
                "Reinstall it, then run this again."));
        else if (!f.OxrmcGlobalIniExists && oxrmcOk)
        {
            // Without its own settings file it will not start; its installer
            // puts that file back.
            p.OxrmcReinstallForIni = true;
            // Only this case sets OxrmcReinstallForIni. The pinned installer is run again only
            // when the installed version equals the pin; other versions get the manual message
            // below.
            checks.Add(new CheckRow("OpenXR-MotionCompensation", "Needed",
                "its own settings file is missing, so it would not start; " +
                "its installer (version " + Bundle.OxrmcVersion + ") will run again to put it back"));
        }
        else if (!f.OxrmcGlobalIniExists)
            checks.Add(new CheckRow("OpenXR-MotionCompensation", "Action needed",
                "Its own settings file (" + paths.OxrmcGlobalIni + ") is missing, so it would not start. " +
                "Reinstall OpenXR-MotionCompensation from its GitHub page, then run this again."));
        else
            checks.Add(new CheckRow("OpenXR-MotionCompensation", "OK",
                "version " + f.OxrmcVersion +
                (f.OxrmcLayerEnabled == false ? " (switched off for other games; this game asks for it by itself)" : "")));

        // A null OxrmcGlobalEnabled means the value was not read and is not flagged; any other
        // value than "1", such as "0", adds the row. The check is skipped when the component is
        // switched off by the environment variable or has no settings file.
        if (!f.OxrmcDisabledByEnv && f.OxrmcGlobalIniExists && f.OxrmcGlobalEnabled != null &&
            f.OxrmcGlobalEnabled != "1")
            checks.Add(new CheckRow("Motion compensation settings", "Action needed",
                "It is switched off for every game in its own settings file (" + paths.OxrmcGlobalIni +
                ", [startup] enabled = " + f.OxrmcGlobalEnabled +
                "), so it would be off in this game too. Open that file in Notepad, set the line to enabled = 1, save it, then run this again."));

        // The note appears only when the tracker file is known to be off (false); an unknown state
        // (null) adds nothing.
        if (gameLinkPieces && f.GameLinkTrackerFileOn == false)
            p.Notes.Add(TrackerFileNote);

        if (f.GameRunning)
            checks.Add(new CheckRow("The game", "Action needed", CloseGame));
        // A null build id (not read) adds no note; only a known id that differs from the tested
        // one does.
        if (f.GameBuildId != null && f.GameBuildId != Bundle.TestedGameBuildId)
            p.Notes.Add("The game has updated since this package was tested. If VR or motion stops working, look for a newer version of this package.");

        // --- what gets written -------------------------------------------------
        var fresh = st == null;
        // The form follows the chosen program when that program is installed, otherwise the
        // detected one, so a choice of a missing program does not pick the settings file.
        var formMotion = MotionChoice.Installed(f, p.Motion) ? p.Motion : MotionChoice.Detect(f);
        // On an existing install the form already in place is kept; only a fresh install, or a
        // record with no form, derives it from formMotion.
        var form = (fresh ? null : st!.FormInPlace) ?? State.FormFor(formMotion);
        p.OxrmcForm = form;

        // The list is a copy, so adding the generated layer-file entry below leaves
        // payload.Installable unchanged.
        var candidates = payload.Installable.ToList();
        // A copy of OpenXR-MotionCompensation's own layer file, so this game can
        // ask for the layer by itself.
        var explicitManifest = Locator.ExplicitManifest(f);
        // When the installed layer's manifest can be read now, its copy is planned like any
        // payload file; otherwise Apply reads it after the installer has run.
        if (explicitManifest != null)
            candidates.Add(Payload.Generated(Bundle.OxrmcExplicitRel, explicitManifest));
        else
            // There is no copy to take yet: it is written once its installer has run.
            p.ExplicitAfterOxrmc = !f.OxrmcDisabledByEnv && f.OxrmcNeedsInstall;

        foreach (var pf in candidates)
        {
            // Payload paths are matched case-sensitively by their first folder: GameLink files
            // need gameLinkPieces and Northstar files need the VR mod.
            if (pf.Rel.StartsWith("gamelink/", StringComparison.Ordinal) && !gameLinkPieces) continue;
            if (pf.Rel.StartsWith("northstar/", StringComparison.Ordinal) && !f.VrModInstalled) continue;
            // TargetFor returns null for a payload file with no place on this machine, and that
            // file gets no step at all.
            var target = paths.TargetFor(pf.Rel, f.GamePluginsDir, f.GameDir);
            if (target == null) continue;

            // For the per-game settings file the bytes written are those of the chosen form, so
            // step hashes compare against the form's contents, not the placeholder.
            var content = ContentFor(pf, form);
            var step = new FileStep
            {
                File = pf, Content = content, Target = target,
                CurrentSha = Hash.Sha256File(host, target),
                Tunable = Payload.IsTunable(pf.Rel),
            };
            // Without a record (a fresh install, or a file this package never wrote) an existing
            // target is treated as someone else's and replaced with a backup.
            var rec = fresh ? null : st!.FileFor(pf.Rel);
            // The first match wins. A target whose hash equals the new contents is Same even if it
            // is tunable, and a missing target is Create. Only a recorded tunable file goes
            // through the tunable rules; every other existing file is Replace.
            if (step.CurrentSha == content.Sha256) step.Action = FileAction.Same;
            else if (step.CurrentSha == null) step.Action = FileAction.Create;
            else if (fresh || rec == null) step.Action = FileAction.Replace;   // already there, not ours
            else if (step.Tunable)
            {
                // Example: recorded A, on disk B, new contents C. Update with A≠C gives Replace;
                // Repair with A≠B and no reset gives KeepTuned; with A=B the user changed nothing
                // and it is Replace.
                bool youAdjusted = rec.Sha256 != step.CurrentSha;
                bool freshChanged = rec.Sha256 != content.Sha256;
                // Updating refreshes a tunable whose standard contents changed;
                // otherwise your own changes are kept unless a reset was chosen.
                if (mode == Mode.Update && freshChanged) step.Action = FileAction.Replace;
                else if (youAdjusted && !opt.ResetTuned) step.Action = FileAction.KeepTuned;
                else step.Action = FileAction.Replace;
            }
            else step.Action = FileAction.Replace;
            // Every candidate with a target gets a step, including Same ones; Apply records Same
            // files it has no record for.
            p.Files.Add(step);

            // A recorded target that now resolves elsewhere (different full path, ignoring case)
            // is listed, so Apply updates the record's Target.
            if (rec != null && rec.Target != null && !SamePath(rec.Target, target))
                p.MovedTargets.Add(pf.Rel);
        }

        // Files of an older EVROVO Motion package are moved aside, and Uninstall
        // moves them back: two of them must not load together.
        if (f.VrModInstalled)
            foreach (var folder in f.OldPackages)
                p.Park.AddRange(host.ListFiles(folder, "*", recurse: true));

        // This row is added only when the plan writes GameLink files, mirroring the gameLink flag
        // given to Running.
        if (p.TouchesGameLink && f.GameLinkRunning)
            checks.Add(new CheckRow("GameLink", "Action needed", CloseGameLink));

        // An environment-variable switch-off suppresses both a first install and the reinstall
        // that puts the settings file back.
        p.NeedOxrmc = (f.OxrmcNeedsInstall || p.OxrmcReinstallForIni) && !f.OxrmcDisabledByEnv;
        p.OxrmcCached = CachedValid(OxrmcItem);
        // Shortcuts are planned when any one of the three link files is missing; Apply then
        // recreates all three.
        p.NeedShortcuts = !host.FileExists(paths.DesktopLink) || !host.FileExists(paths.StartMenuLink) ||
                          !host.FileExists(paths.StartMenuUninstallLink);
        // No copy is planned when the program already runs from the installed path. Otherwise it
        // copies when the installed file is missing or its hash differs from the running program's
        // bytes.
        p.NeedSelfCopy = !SamePath(host.SelfExePath, paths.InstalledExe) &&
                         (!host.FileExists(paths.InstalledExe) ||
                          Hash.Sha256File(host, paths.InstalledExe) != Hash.Sha256(host.SelfExeBytes()));
        // The record is rewritten on a fresh install, on a different bundle version, on a changed
        // motion choice (a missing previous choice counts as None) or on a changed form.
        p.NeedState = fresh || st!.BundleVersion != payload.Version.ToString(3) ||
                      MotionChoice.Id(p.Motion) != MotionChoice.Id(p.MotionBefore ?? Motion.None) ||
                      st.OxrmcForm != p.OxrmcForm;

        // On a reset of an existing install, the user's kept copies of both forms that exist on
        // disk are listed; Apply backs them up and deletes them.
        if (!fresh && opt.ResetTuned)
            p.KeptFormsOut.AddRange(new[] { State.FormGameLink, State.FormOwn }.Select(fm => Player.KeptForm(paths, fm)).Where(host.FileExists));

        return p;
    }

    // what this package writes for a payload file: the chosen form of the
    // per-game motion-compensation settings, or the file itself
    private PayloadFile ContentFor(PayloadFile pf, string form)
    {
        // Only the per-game settings file is swapped for the chosen form; if the payload has no
        // file for that form the placeholder entry itself is used.
        if (pf.Rel == Bundle.OxrmcGameIniRel)
            return payload.Get(State.FormRel(form)) ?? pf;
        return pf;
    }

    private static string VrModMissingText(Facts f) =>
        "CircuitLord's Titanfall 2 VR mod was not found in the game folder (missing: " +
        string.Join(", ", f.VrModMissing) + "). Install it with its own installer, then run this again. " +
        "This package works with that mod; it does not include it.";

    internal static string DirectXText(Facts f) =>
        "Another mod replaced " + string.Join(", ", f.DirectXReplaced) +
        ", which breaks VR rendering in this game. Remove it before you play (the VR mod's own launcher refuses it too).";

    /// <summary>
    /// The checks run in order (found, plugin folder, settings file), so the first missing piece
    /// decides the note, and OK needs all three.
    /// </summary>
    private static CheckRow GameLinkRow(Facts f)
    {
        if (!f.GameLinkFound)
            return new CheckRow("YawVR GameLink", "Note", "not found on this PC (needed only if GameLink drives your rig).");
        if (!f.GameLinkInstalled)
            return new CheckRow("YawVR GameLink", "Note",
                "found, but its plugin folder is missing. Open GameLink once, then press Repair on this program's Play page to add its motion plugin.");
        if (!f.SettingsDatExists)
            return new CheckRow("YawVR GameLink", "Note",
                "found, but it has not been opened yet on this Windows account. Open GameLink once and connect your chair, then press Repair on this program's Play page to add its motion plugin.");
        return new CheckRow("YawVR GameLink", "OK", f.GameLinkDir!);
    }

    private static CheckRow SrsRow(Facts f)
    {
        if (!f.SrsInstalled)
            return new CheckRow("Sim Racing Studio", "Note",
                "not found on this PC (needed only if Sim Racing Studio drives your rig). The motion link is set up anyway and waits for it.");
        // The version is shown only when it was read.
        return new CheckRow("Sim Racing Studio", "OK", "found" + (f.SrsVersion != null ? " (version " + f.SrsVersion + ")" : ""));
    }

    private static CheckRow SimHubRow(Facts f, int linkPort)
    {
        // The row is a Note only when SimHub's port is known and differs from the link port; an
        // unknown port gives OK.
        if (!f.SimHubInstalled)
            return new CheckRow("SimHub", "Note", "not found on this PC (needed only if SimHub drives your rig).");
        var version = f.SimHubVersion != null ? " (version " + f.SimHubVersion + ")" : "";
        if (f.SimHubDirtPort.HasValue && f.SimHubDirtPort.Value != linkPort)
            return new CheckRow("SimHub", "Note", "found" + version + ". " + SimHubPortText(f.SimHubDirtPort, linkPort));
        return new CheckRow("SimHub", "OK", "found" + version);
    }

    /// <summary>
    /// With now null the parenthesis naming the current port is dropped and only the target port is
    /// given.
    /// </summary>
    internal static string SimHubPortText(int? now, int linkPort) =>
        "SimHub reads Titanfall 2 as \"DiRT Rally\" from the motion link on UDP port " + linkPort +
        (now.HasValue ? " (SimHub's DiRT Rally port is " + now + " now)" : "") +
        ". In SimHub, open the DiRT Rally game settings and set its UDP port to " + linkPort +
        ". This package never changes SimHub's settings.";

    private static string RuntimeName(string json)
    {
        // Matching uses the lower-cased file name only, and the first rule that fits wins. A name
        // no rule knows is shown unchanged, in its original case.
        var n = Path.GetFileName(json).ToLowerInvariant();
        if (n.StartsWith("steamxr", StringComparison.Ordinal)) return "SteamVR";
        if (n.Contains("oculus", StringComparison.Ordinal)) return "Meta Quest Link";
        if (n.Contains("virtualdesktop", StringComparison.Ordinal)) return "Virtual Desktop";
        if (n.Contains("pimax", StringComparison.Ordinal)) return "Pimax";
        if (n.Contains("wmr", StringComparison.Ordinal) || n.Contains("mixedreality", StringComparison.Ordinal)) return "Windows Mixed Reality";
        return Path.GetFileName(json);
    }


    /// <summary>
    /// Two paths count as the same only when both are non-null and their full forms match ignoring
    /// case. A path GetFullPath rejects counts as different rather than throwing.
    /// </summary>
    private static bool SamePath(string? a, string? b)
    {
        if (a == null || b == null) return false;
        try { return Path.GetFullPath(a).Equals(Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase); }
        catch { return false; }
    }

    /// <summary>
    /// A shortcut this package made: it points at the installed launcher.
    /// </summary>
    private bool IsOurShortcut(string lnk) =>
        host.FileExists(lnk) && SamePath(host.ShortcutTarget(lnk), paths.InstalledExe);

    /// <summary>
    /// A new Downloader is made just to check that the file already in the downloads folder matches
    /// the pinned item.
    /// </summary>
    private bool CachedValid(DownloadItem item) =>
        new Downloader(host, paths, log).Matches(item, Path.Combine(paths.Downloads, item.FileName));

    // --- describing a plan (what goes on the screen) --------------------------------

    public List<string> Describe(Plan plan)
    {
        var o = new List<string>();
        // From is read with "!" because an Update plan always comes from an existing record.
        if (plan.Mode == Mode.Update)
            o.Add("Update from v" + plan.From!.ToString(3) + " to v" + plan.To.ToString(3) + ".");

        // The motion line is shown on a first install (no recorded motion choice) and on every
        // update, but not on a repair that keeps the choice.
        if (plan.MotionBefore == null || plan.Mode == Mode.Update)
            o.Add(MotionLine);

        if (plan.NeedOxrmc)
            o.Add((plan.OxrmcReinstallForIni
                      ? "Run the installer of OpenXR-MotionCompensation " + Bundle.OxrmcVersion + " again, to put back its missing settings file. "
                      : "Install OpenXR-MotionCompensation " + Bundle.OxrmcVersion + " (by BuzzteeBear, licence: GNU LGPL 2.1) from its official GitHub page. ") +
                  OxrmcInstallerSteps);

        // Writes holds only steps that change a file, so Same and KeepTuned files are not counted
        // here.
        var packageFiles = plan.Writes.Where(s => s.File.Rel.StartsWith("northstar/", StringComparison.Ordinal)).ToList();
        if (packageFiles.Count > 0)
            o.Add("Add the EVROVO Motion package (" + Bundle.NorthstarPackage + ", " + packageFiles.Count +
                  " file(s)) to the VR mod's Northstar packages folder. It reads the game's motion while you play; it changes nothing of the VR mod." +
                  (packageFiles.Any(s => s.Action == FileAction.Replace) ? " The files already there are backed up first." : ""));

        // Parked files are listed by their package folder name, with duplicates removed ignoring
        // case, so a package with many files appears once.
        if (plan.Park.Count > 0)
            o.Add("Move the older EVROVO Motion package (" +
                  string.Join(", ", plan.Park.Select(PackageOf).Distinct(StringComparer.OrdinalIgnoreCase)) +
                  ") into the backup: two of them must not load together. Uninstall puts it back.");

        var gameLinkFiles = plan.Writes.Where(s => s.File.Rel.StartsWith("gamelink/Gameplugins/", StringComparison.Ordinal)).ToList();
        if (gameLinkFiles.Count > 0)
            o.Add("Add the Titanfall 2 motion plugin and its tuning file to GameLink." +
                  (gameLinkFiles.Any(s => s.Action == FileAction.Replace) ? " The ones already there are backed up and replaced." : "") +
                  " GameLink's own settings are never changed.");

        var bridgeFiles = plan.Writes.Where(s => s.File.Rel.StartsWith("bridge/", StringComparison.Ordinal)).ToList();
        // The bridge sentence depends on the executable being written, and the settings-file
        // sentence on the tuning file, so each can appear without the other.
        if (bridgeFiles.Any(s => s.File.Rel == Bundle.BridgeExeRel))
            o.Add("Put the motion link (the EVROVO Telemetry Bridge, which sends the game's motion to Sim Racing Studio or SimHub) in " + paths.Bridge +
                  ". With Sim Racing Studio or SimHub chosen on the Play page, Play starts it out of sight once the game is running, and it closes by itself when the game closes.");
        if (bridgeFiles.Any(s => s.File.Rel == Bundle.BridgeTuningRel))
            o.Add("Put its motion settings file (" + Path.GetFileName(Bundle.BridgeTuningRel) + ") there too." +
                  (bridgeFiles.Any(s => s.File.Rel == Bundle.BridgeTuningRel && s.Action == FileAction.Replace)
                      ? " Your current one is backed up first." : ""));

        if (plan.Writes.Any(s => s.File.Rel.StartsWith("oxrmc/", StringComparison.Ordinal)))
            o.Add(OxrmcLine +
                  (plan.Writes.Any(s => s.File.Rel.StartsWith("oxrmc/", StringComparison.Ordinal) && s.Action == FileAction.Replace)
                      ? " Your current file for this game is backed up first." : ""));

        // The layer copy is mentioned whether it is written now or will be written only after the
        // installer runs (ExplicitAfterOxrmc).
        if (plan.Writes.Any(s => s.File.Rel == Bundle.OxrmcExplicitRel) || plan.ExplicitAfterOxrmc)
            o.Add(ExplicitLine);

        foreach (var s in plan.Files.Where(s => s.Action == FileAction.KeepTuned))
            o.Add("Keep your own changes to " + Path.GetFileName(s.Target) +
                  " (tick 'Reset to the standard settings' to replace it).");
        if (plan.KeptFormsOut.Count > 0)
            o.Add("Let go of your own changes to this game's motion-compensation file for the motion program that is not chosen now (a copy is kept in the backups).");
        if (plan.MovedTargets.Count > 0)
            o.Add("Note the new place of " + plan.MovedTargets.Count + " file(s) in the install record (they are no longer where they were installed; for example, GameLink was moved to another Steam library), so Play and Uninstall look there.");
        if (plan.NeedShortcuts)
            o.Add("Put \"Titanfall 2 VR Motion\" on your desktop and in the Start menu.");
        // The copy line appears when docs or the licence text are written, or when the program
        // must copy itself.
        if (plan.Writes.Any(s => s.File.Rel.StartsWith("docs/", StringComparison.Ordinal) || s.File.Rel == "EVROVO-EULA.txt") || plan.NeedSelfCopy)
            o.Add("Copy this program, its manual and the license agreement to " + paths.Install + ".");

        // A plan whose only line is the motion line and that has nothing to do gets "already in
        // place" added. An empty list gets only that line, and any other list ends with the backup
        // and uninstall line.
        if (o.Count == 1 && o[0] == MotionLine && plan.NothingToDo)
            o.Add("Everything is already in place. Nothing needs to change.");
        else if (o.Count == 0)
            o.Add("Everything is already in place. Nothing needs to change.");
        else
            o.Add("Everything that is changed is backed up to " + paths.Backups + ". 'Uninstall' puts it all back and removes everything this package added.");
        return o;
    }

    private static string PackageOf(string file)
    {
        // Example: "...\packages\Some.Pkg\mod\x.nut" gives "Some.Pkg"; without a "packages"
        // segment followed by another segment, the name of the file's parent folder is used
        // instead.
        var parts = Path.GetFullPath(file).Split(Path.DirectorySeparatorChar);
        int i = Array.FindIndex(parts, x => x.Equals("packages", StringComparison.OrdinalIgnoreCase));
        if (i < 0 || i + 1 >= parts.Length) return Path.GetFileName(Path.GetDirectoryName(file));
        return parts[i + 1];
    }

    /// <summary>
    /// The downloads are kept over a failed run; said in the run's own result
    /// text, next to "Nothing else was changed".
    /// </summary>
    internal static string KeptDownloads(string installFolder) =>
        "The files already downloaded are kept in " + installFolder + " for the next try, with a log of this run.";

    // --- applying ---------------------------------------------------------------

    private string BackupRel(string path)
    {
        // Maps a path to a relative path inside the backup, so files from different roots cannot
        // collide.
        string full = Path.GetFullPath(path);
        string? Under(string? root, string label)
        {
            // The separator is added to the root before comparing, so a root "C:\Games\T" does not
            // match a file under "C:\Games\T2".
            if (root == null || !full.StartsWith(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return null;
            return Path.Combine(label, full[(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar).Length + 1)..]);
        }
        // The first matching root wins, in this order. A path under none of them has its drive
        // colon and leading separators removed, so "D:\x\y.txt" becomes "D\x\y.txt".
        return Under(paths.AppData, "APPDATA")
            ?? Under(paths.LocalAppData, "LOCALAPPDATA")
            ?? Under(gamePlugins, "GameLink-Gameplugins")
            ?? Under(gameDir, "Titanfall2")
            ?? full.Replace(":", "").TrimStart(Path.DirectorySeparatorChar);
    }
    /// <summary>
    /// Set by Apply from the facts gathered at its start; BackupRel and PackageFolder read them.
    /// </summary>
    private string? gamePlugins, gameDir;
    /// <summary>
    /// Set only after the installer exits with 0, so the failure message can say the component
    /// stays installed.
    /// </summary>
    private bool oxrmcRan;

    // The backup folder is created on the job's first backup, so a run stopped
    // before it touched anything leaves no folder behind.
    private string backupDir = null!;
    /// <summary>
    /// Creates the backup folder, with journalled undo steps, on the first call of a run; later
    /// calls find it there.
    /// </summary>
    private string BackupDirNow()
    {
        EnsureDir(backupDir);
        return backupDir;
    }
    private TxJournal journal = null!;
    private State state = null!;
    /// <summary>
    /// One entry per backed-up or parked file; Apply writes the list as manifest.json in the backup
    /// folder if that folder was made.
    /// </summary>
    private readonly List<object> manifest = [];
    private readonly List<string> applyNotes = [];

    /// Copies a file into the backup and returns where it went and its proof.
    private (string BackupPath, string Sha256) BackupCopy(string path, string why)
    {
        // The copy is written durably, then read back and hashed against the bytes taken from the
        // original. A mismatch throws before the manifest entry is added, so the manifest lists
        // only verified copies.
        string rel = BackupRel(path);
        string dest = Path.Combine(BackupDirNow(), "files", rel);
        byte[] data = host.ReadAllBytes(path);
        host.WriteAllBytesDurable(dest, data);
        string sha = Hash.Sha256(data);
        if (Hash.Sha256File(host, dest) != sha)
            throw new ApplyError(6, "The backup copy of " + path + " did not read back correctly.");
        manifest.Add(new { original = path, stored = dest, sha256 = sha, why });
        return (dest, sha);
    }

    private void EnsureDir(string dir)
    {
        // Only the part of the path that does not exist is created, and only that
        // part is recorded: a removal must never wipe something this package did
        // not make.
        var created = new List<string>();
        // Walks up from dir until it reaches an existing folder, inserting at the front so parents
        // come before their children; an existing dir yields nothing.
        for (string? d = dir; d != null && !host.DirExists(d); d = Path.GetDirectoryName(d))
            created.Insert(0, d);
        foreach (var d in created)
        {
            // The undo step is journalled before the folder is created, so a failure right after
            // creating it still removes it on rollback.
            journal.Add(new UndoStep { Kind = "remove-empty-dir", Target = d });
            host.CreateDir(d);
            // A folder already recorded as ours is not recorded twice.
            if (state != null && !state.CreatedDirs.Contains(d, StringComparer.OrdinalIgnoreCase))
                state.CreatedDirs.Add(d);
        }
    }

    /// <summary>
    /// Writes a file through a staging copy and reads it back before trusting it.
    /// </summary>
    private void WriteVerified(string target, byte[] data)
    {
        // The target's folder is made (and journalled) before staging, since the staging file sits
        // next to the target.
        EnsureDir(Path.GetDirectoryName(target)!);
        string tmp = target + ".evrovo-tmp";
        try
        {
            // The bytes go first to a staging file that is then moved over the target, so a failed
            // write leaves the target untouched.
            host.WriteAllBytesDurable(tmp, data);
            host.MoveFile(tmp, target);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // A failed rename leaves the staging file behind; it is ours and may
            // be only half-written, so it goes too.
            try { host.MakeWritable(tmp); host.DeleteFile(tmp); } catch (Exception clean) when (clean is not GuardViolation) { }
            throw new ApplyError(6, "Windows would not let this program change " + target + " (" + e.Message.TrimEnd('.') + "). " +
                "If another program has it open, close that program; if the file is set to read-only, clear that. Then run this again.", e);
        }
        // The target is hashed again after the move, and a mismatch fails the run, which then
        // rolls back.
        string got = Hash.Sha256File(host, target);
        if (got != Hash.Sha256(data))
            throw new ApplyError(6, "Writing " + target + " did not stick (read back " + Hash.Short(got) + ", wrote " + Hash.Short(Hash.Sha256(data)) + ").");
    }

    /// <summary>
    /// Puts a file in place: anything already there is copied into the backup
    /// first, byte for byte, together with the attributes to keep, and the undo
    /// restores it byte for byte.
    /// </summary>
    private (string? Backup, string? Sha, int? Attributes) PutFile(string target, byte[] data, string why)
    {
        (string? Backup, string? Sha, int? Attributes) result = (null, null, null);
        // For an existing file, the attributes are read before the backup and then the restore
        // step is journalled; a missing file gets a delete step instead. In both cases the undo
        // step comes before WriteVerified touches the target.
        if (host.FileExists(target))
        {
            result.Attributes = Undo.MarksToKeep(host, target);
            (result.Backup, result.Sha) = BackupCopy(target, why);
            journal.Add(new UndoStep { Kind = "restore-file", Target = target, From = result.Backup, Sha256 = result.Sha, Attributes = result.Attributes });
        }
        else
            journal.Add(new UndoStep { Kind = "delete-file", Target = target });
        WriteVerified(target, data);
        log.Write("wrote " + target + " sha256 " + Hash.Sha256(data));
        return result;
    }

    /// <summary>
    /// Refuses if the game or GameLink was started after the last look at them.
    /// </summary>
    private void EnsureStillClosed(bool gameLink)
    {
        // The GameLink check runs only for jobs that touch its files, and wins when both are
        // running. The game counts as started if any of its three process names is running.
        string? busy =
            gameLink && host.Processes(Bundle.GameLinkProcess).Count > 0 ? "GameLink was started" :
            host.Processes(Bundle.GameProcess).Count > 0 || host.Processes(Bundle.FlatGameProcess).Count > 0 || host.Processes(Bundle.CrashMonitorProcess).Count > 0 ? "The game was started" :
            null;
        if (busy != null)
            throw new ApplyError(6, busy + " while this was installing, so it stopped. Close it, then run this again.");
    }

    private void RemoveFile(string target, string why)
    {
        // The attributes to keep are taken before the file is backed up and removed.
        var keep = Undo.MarksToKeep(host, target);
        // The restore step carries the attributes read before the backup, so rollback puts back
        // the file with its original marks.
        var (backup, sha) = BackupCopy(target, why);
        journal.Add(new UndoStep { Kind = "restore-file", Target = target, From = backup, Sha256 = sha, Attributes = keep });
        host.MakeWritable(target);
        host.DeleteFile(target);
        log.Write("took out " + target);
    }

    /// <summary>
    /// The record of one file, created where it has no record yet.
    /// </summary>
    private void Record(FileStep step, (string? Backup, string? Sha, int? Attributes) b)
    {
        // Original backup, hash and attributes are set only when the record is first created, so
        // later runs keep the state from before the first install.
        var rec = state.FileFor(step.File.Rel);
        if (rec == null)
        {
            rec = new State.FileRecord
            {
                Payload = step.File.Rel, Target = step.Target,
                Tunable = step.Tunable, ExistedBefore = b.Backup != null,
                OriginalBackup = b.Backup, OriginalSha256 = b.Sha,
                OriginalAttributes = b.Backup != null ? b.Attributes : null,
            };
            state.Files.Add(rec);
        }
        // Target and hash are updated on every write, so the record follows moved targets and new
        // contents.
        rec.Target = step.Target;
        rec.Sha256 = step.Content.Sha256;
    }

    // Northstar's list of enabled mods: its exact bytes are kept in the backup
    // and its EVROVO.Motion entries recorded before the install.
    private State.EnabledModsRecord NoteEnabledMods()
    {
        // EnabledMods may return null, which counts as the file not existing.
        var path = Paths.EnabledMods(gameDir!);
        var rec = new State.EnabledModsRecord { Existed = path != null && host.FileExists(path) };
        if (!rec.Existed) return rec;
        (rec.Saved, rec.Sha256) = BackupCopy(path!, "Northstar's list of enabled mods before the install");
        // Versions stays null when the list has no entry for this package, and the log reports
        // that case.
        rec.Versions = EnabledMods.Versions(host.ReadAllBytes(path!));
        log.Write("Northstar's list of enabled mods before the install: " +
                  (rec.Versions == null ? "no EVROVO.Motion entry" : "EVROVO.Motion " + string.Join(", ", rec.Versions)));
        return rec;
    }

    /// <summary>
    /// The order is fixed: checks, then the journal begins, then the installer runs, then files,
    /// parking, the self-copy, shortcuts and the record are written, then commit. Any exception
    /// after the journal begins is rolled back in the catch below.
    /// </summary>
    public RunResult Apply(Plan plan, Facts? planFacts, State? st, IUi? ui)
    {
        // The run re-reads the machine itself before the first change: anything
        // no longer as planned stops the run before anything is changed.
        var nowFacts = Locator.Gather(host, paths);
        var block = Running(nowFacts, plan.TouchesGameLink)
                  ?? (nowFacts.LauncherElevatedAlone ? "Please start this normally (double-click it, not 'Run as administrator')." : null);
        if (block != null) return new RunResult(Codes.Blocked, block + " Then run this again. Nothing was changed.");
        // An unfinished journal from an earlier run blocks this one; the message says the next
        // start puts that run's changes back first.
        if (TxJournal.Exists(host, paths))
            return new RunResult(Codes.Blocked, "An earlier run did not finish. Start this program again: it first puts back what that run changed. Nothing was changed.");
        if (plan.LicenseRequired && plan.LicenseAccepted == null)
            return new RunResult(3, "The EVROVO Studios License Agreement was not accepted. Nothing was changed.");

        // Per-run fields are reset, so a second Apply on the same instance does not carry over
        // manifest entries, notes or the installer flag.
        manifest.Clear();
        applyNotes.Clear();
        oxrmcRan = false;
        // The current facts win; the plan's facts are used only for a folder that cannot be found
        // now.
        gamePlugins = nowFacts.GamePluginsDir ?? planFacts?.GamePluginsDir;
        gameDir = nowFacts.GameDir ?? planFacts?.GameDir;
        bool fresh = st == null;
        // A fresh install starts a new State stamped with the install time; otherwise the run
        // works on st.Clone() rather than on st itself.
        state = st?.Clone() ?? new State { InstalledAt = host.Now.ToString("s", Inv) };

        // The backup folder is planned up front but made only on the job's
        // first backup (BackupDirNow).
        var mode = plan.Mode;
        bool installFolderExisted = host.DirExists(paths.Install);
        var newDirs = new List<string>();
        // Lists every missing folder down to the install folder, outermost first, before any is
        // created.
        for (string? d = paths.Install; d != null && !host.DirExists(d); d = Path.GetDirectoryName(d))
            newDirs.Insert(0, d);

        // The folder name is the local time as yyyyMMdd-HHmmss plus the lower-cased mode; if it
        // exists, "-2", "-3" and so on are tried until a free name is found.
        var stamp = host.Now.ToString("yyyyMMdd-HHmmss", Inv) + "-" + mode.ToString().ToLowerInvariant();
        backupDir = Path.Combine(paths.Backups, stamp);
        for (int n = 2; host.DirExists(backupDir); n++) backupDir = Path.Combine(paths.Backups, stamp + "-" + n);

        try
        {
            // The install folder is created before the journal begins, and its topmost new folder
            // goes into the header as CreatedTop.
            if (!installFolderExisted) host.CreateDir(paths.Install);
            journal = TxJournal.Begin(host, paths, log, new JournalHeader
            {
                Job = mode.ToString(), StartedAt = host.Now.ToString("s", Inv), BackupDir = backupDir,
                CreatedTop = newDirs.FirstOrDefault(),
            });
        }
        catch (Exception e) when (e is not GuardViolation)
        {
            // If the journal could not begin, the folders just made are cleaned up directly, since
            // there is no journal to undo them.
            if (newDirs.Count > 0) try { Undo.CleanEmpty(host, newDirs[0]); } catch (Exception clean) when (clean is not GuardViolation) { }
            return new RunResult(6, "Could not start: " + e.Message.TrimEnd('.') + ". Nothing was changed.");
        }
        // The new install folders are recorded as created by this package, so uninstall may remove
        // them.
        foreach (var d in newDirs)
            if (!state.CreatedDirs.Contains(d, StringComparer.OrdinalIgnoreCase)) state.CreatedDirs.Add(d);

        try
        {
            // What was there before this package, noted only on the first install.
            if (fresh)
            {
                state.EnabledModsBefore = NoteEnabledMods();
                state.GameLinkProfileExistedBefore = host.FileExists(paths.GameLinkProfile);
            }
            if (plan.NeedOxrmc) EnsureDir(paths.Downloads);
            var dl = new Downloader(host, paths, log);
            string? oxrmcExe = null;
            // The file is obtained before the installer runs, so a failed download stops the run
            // before anything is installed.
            if (plan.NeedOxrmc)
                oxrmcExe = Obtain(dl, OxrmcItem, opt.OxrmcInstaller, ui);

            // The installer runs before any file of this package is touched: a
            // refusal or a failed install stops the run with nothing of this
            // package written yet.
            if (plan.NeedOxrmc)
            {
                RunOxrmcInstaller(dl, oxrmcExe!, ui);
                // Once true the flag stays true; it becomes true only when no installed version
                // was seen before this run.
                state.OxrmcInstalledByUs = state.OxrmcInstalledByUs || nowFacts.OxrmcVersion == null;
            }
            if (ui != null) ui.Status("Setting up the files...");
            // Checked again after the installer, which can take a long time, just before the first
            // file of this package is written.
            EnsureStillClosed(plan.TouchesGameLink);
            if (plan.TouchesBridge)
                MotionLink.EndIdleOurs(host, paths, log);

            var writes = plan.Writes.ToList();
            var keeps = plan.Files.Where(s => s.Action == FileAction.Same).ToList();
            // The layer copy is planned here, after the installer has put the layer's manifest in
            // place, and gets the same Same, Create or Replace choice as any other file.
            if (plan.ExplicitAfterOxrmc)
            {
                // Read only now, from the copy its installer has just put in place.
                var layerManifest = Locator.ExplicitManifest(Locator.Gather(host, paths));
                if (layerManifest == null)
                    throw new ApplyError(6, "OpenXR-MotionCompensation's layer file could not be read, so this game could not be set up to use it. " +
                        "Please reinstall OpenXR-MotionCompensation from its GitHub page, then run this again.");
                var content = Payload.Generated(Bundle.OxrmcExplicitRel, layerManifest);
                var step = new FileStep { File = content, Content = content, Target = paths.OxrmcExplicitJson,
                    CurrentSha = Hash.Sha256File(host, paths.OxrmcExplicitJson) };
                step.Action = step.CurrentSha == content.Sha256 ? FileAction.Same : step.CurrentSha == null ? FileAction.Create : FileAction.Replace;
                if (step.Action == FileAction.Same) keeps.Add(step); else writes.Add(step);
            }
            // Each write is backed up, journalled, verified and then recorded; Replace steps are
            // noted in the backup with the payload name as the reason.
            foreach (var step in writes)
            {
                var put = PutFile(step.Target, step.Content.Bytes(),
                    step.Action == FileAction.Replace ? "replaced by " + step.Content.Rel : "new");
                Record(step, put);
            }
            // A file already in place byte for byte is backed up and noted as
            // there before, so the uninstall leaves it.
            const string NowInPlaceWhy = "there before this package, byte for byte its own file";
            // Only Same files with no record are added; those already recorded keep their original
            // backup data.
            foreach (var step in keeps.Where(s => state.FileFor(s.File.Rel) == null))
            {
                int? attrs = Undo.MarksToKeep(host, step.Target);
                var (b, sha) = BackupCopy(step.Target, NowInPlaceWhy);
                log.Write("already in place, found there (noted as there before; the uninstall leaves it): " + step.Target);
                state.Files.Add(new State.FileRecord
                {
                    Payload = step.File.Rel, Target = step.Target, Sha256 = step.Content.Sha256,
                    Tunable = step.Tunable, ExistedBefore = true, OriginalBackup = b, OriginalSha256 = sha,
                    OriginalAttributes = attrs,
                });
            }
            // Your own changes to forms that a reset lets go of.
            foreach (var kept in plan.KeptFormsOut)
                if (host.FileExists(kept)) RemoveFile(kept, "your own changes to a form of this game's motion-compensation file (Reset to the standard settings)");
            // Targets that moved between runs are noted in the record.
            foreach (var step in plan.Files.Where(s => plan.MovedTargets.Contains(s.File.Rel)))
            {
                var r = state.FileFor(step.File.Rel);
                // The record is updated only when the path still differs, so a plan made before a
                // repeat run does not log a move twice.
                if (r != null && !SamePath(r.Target, step.Target))
                {
                    log.Write("moved since the install: " + r.Target + " -> " + step.Target + " (record updated)");
                    r.Target = step.Target;
                }
            }

            // Checked again before moving package files, since a game started meanwhile would be
            // loading them.
            if (plan.Park.Count > 0)
                EnsureStillClosed(plan.TouchesGameLink);
            var parkedFolders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var parked in plan.Park)
            {
                // A file that has disappeared since the plan was made is skipped rather than
                // failing the run.
                if (!host.FileExists(parked)) continue;
                var stored = Path.Combine(BackupDirNow(), "parked", BackupRel(parked));
                var sha = Hash.Sha256File(host, parked);
                // The unpark step is journalled before the move, so rollback moves the file back
                // from the backup.
                journal.Add(new UndoStep { Kind = "unpark", Target = parked, From = stored, Sha256 = sha });
                host.MakeWritable(parked);
                host.MoveFile(parked, stored);
                state.Parked.Add(new State.ParkRecord { Original = parked, Stored = stored, Sha256 = sha });
                manifest.Add(new { original = parked, stored, sha256 = sha, why = "an older version of the EVROVO Motion package (moved aside)" });
                log.Write("moved aside " + parked);
                if (PackageFolder(parked) is { } folder) parkedFolders.Add(folder);
            }
            // A package folder whose files were all moved aside goes too.
            foreach (var folder in parkedFolders)
                Undo.CleanEmpty(host, folder);

            // The program copies itself to where it is installed, so the
            // shortcuts point at a file that is there.
            if (plan.NeedSelfCopy)
                PutFile(paths.InstalledExe, host.SelfExeBytes(), "launcher");

            if (plan.NeedShortcuts)
            {
                foreach (var (lnk, args, label) in new[]
                {
                    (paths.DesktopLink, "", "Play Titanfall 2 in VR with motion"),
                    (paths.StartMenuLink, "", "Play Titanfall 2 in VR with motion"),
                    (paths.StartMenuUninstallLink, "--uninstall", "Uninstall Titanfall 2 VR + Motion"),
                })
                {
                    if (host.FileExists(lnk))
                    {
                        int? attrs = Undo.MarksToKeep(host, lnk);
                        var (b, sha) = BackupCopy(lnk, "shortcut");
                        journal.Add(new UndoStep { Kind = "restore-file", Target = lnk, From = b, Sha256 = sha, Attributes = attrs });
                        // A shortcut kept as the user's own original is one not listed in
                        // Shortcuts, not already saved and not pointing at the installed launcher,
                        // and only its first backup is kept.
                        if (!state.Shortcuts.Contains(lnk, StringComparer.OrdinalIgnoreCase) &&
                            !state.ShortcutOriginals.ContainsKey(lnk) && !IsOurShortcut(lnk))
                            state.ShortcutOriginals[lnk] = b;
                    }
                    else
                        journal.Add(new UndoStep { Kind = "delete-file", Target = lnk });
                    // The folder can have gone since the plan was made; a refusal
                    // is reported as the run's own error.
                    EnsureDir(Path.GetDirectoryName(lnk)!);
                    // Shortcut creation can also fail with a COM exception, and that error is
                    // reported with the same wording as a file write.
                    try { host.CreateShortcut(lnk, paths.InstalledExe, args, paths.Install, label); }
                    catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Runtime.InteropServices.COMException)
                    {
                        throw new ApplyError(6, "Windows would not let this program change " + lnk + " (" + e.Message.TrimEnd('.') + "). " +
                            "If another program has it open, close that program; if the file is set to read-only, clear that. Then run this again.");
                    }
                    if (!state.Shortcuts.Contains(lnk, StringComparer.OrdinalIgnoreCase)) state.Shortcuts.Add(lnk);
                }
            }

            state.BundleVersion = payload.Version.ToString(3);
            state.MotionProgram = MotionChoice.Id(plan.Motion);
            state.OxrmcForm = plan.OxrmcForm;
            // A repair carries no new acceptance, so the licence already on record is kept.
            state.License = plan.LicenseAccepted ?? state.License;
            state.UninstallIncomplete = false;
            if (!fresh) state.UpdatedAt = host.Now.ToString("s", Inv);
            // The manifest is written only if some backup happened; a run that backed up nothing
            // leaves no backup folder and no entry in Backups.
            if (host.DirExists(backupDir))
            {
                host.WriteAllBytesDurable(Path.Combine(backupDir, "manifest.json"),
                    System.Text.Encoding.UTF8.GetBytes(JsonSerializer.Serialize(manifest, new JsonSerializerOptions { WriteIndented = true })));
                if (!state.Backups.Contains(backupDir)) state.Backups.Add(backupDir);
            }

            // The record is written and backed up by the same journal rule as
            // everything else, then the run is committed.
            PutFile(paths.StateFile, state.ToBytes(), "install record before this run");

            journal.Commit();
            log.Write("committed");
            string msg = mode switch
            {
                Mode.Install => "Done. Use the 'Titanfall 2 VR Motion' icon to play.",
                Mode.Update => "Updated to v" + payload.Version.ToString(3) + ".",
                _ => "Repaired.",
            };
            if (applyNotes.Count > 0) msg += " " + string.Join(" ", applyNotes);
            return new RunResult(Codes.OK, msg);
        }
        catch (Exception e)
        {
            log.Write("FAILED: " + e.Message + " - undoing this run");
            // Rollback runs before a GuardViolation is rethrown, so even that error leaves this
            // run undone.
            var outcome = journal.Rollback(paths);
            if (e is GuardViolation) throw;
            // Exit codes: an ApplyError keeps its own code, a hash mismatch gives 5, a failed
            // download 4, and anything else 6.
            int code = e is ApplyError applyError ? applyError.Code : e is HashMismatchException ? 5 : e is DownloadFailedException ? 4 : 6;
            string msg = e is ApplyError || e is HashMismatchException || e is DownloadFailedException
                ? e.Message
                : "Something went wrong: " + e.Message.TrimEnd('.') + ".";
            // The downloaded installers are not removed on failure: a downloaded
            // file that hashed correctly is good on the next try too.
            bool keptDownload = host.DirExists(paths.Downloads) && host.ListFiles(paths.Downloads, "*").Any();
            var keptParts = new List<string>();
            if (oxrmcRan) keptParts.Add("OpenXR-MotionCompensation stays installed.");
            if (keptDownload) keptParts.Add(KeptDownloads(paths.Install));
            string keptText = keptParts.Count == 0 ? " Nothing was changed." : " " + string.Join(" ", keptParts) + " Nothing else was changed.";
            if (outcome.Clean)
            {
                // A message that already says nothing was changed gets the kept text only if
                // something was kept. Example: "...Nothing was changed." with the component
                // installed becomes "... OpenXR-MotionCompensation stays installed. Nothing else
                // was changed."
                if (!Regex.IsMatch(msg, @"\s*Nothing (else )?was (changed|installed)\."))
                    msg += keptText;
                else if (keptParts.Count > 0)
                    msg = Regex.Replace(msg, @"\s*Nothing (else )?was (changed|installed)\.", "") + keptText;
                return new RunResult(code, msg);
            }
            // When rollback left items behind, any claim that nothing changed is removed, and the
            // code is always 6, with the failed items and advice pointing at the backup folder and
            // journal file.
            msg = Regex.Replace(msg, @"\s*Nothing (else )?was (changed|installed)\.", "");
            return new RunResult(6, msg + " Most of this run was undone, but " + outcome.Failed.Count +
                " item(s) could not be put back yet: " + string.Join("; ", outcome.Failed) + ". " +
                outcome.Advice(journal.Header.BackupDir, journal.FilePath));
        }
    }

    /// <summary>The package (a folder directly under the packages folder) a
    /// file lies in, or null for a file that is not inside one.</summary>
    private string? PackageFolder(string file)
    {
        // Example: "<packages>\Pkg\mod\a.nut" gives "<packages>\Pkg"; a file directly in the
        // packages folder, or one outside it, gives null.
        var root = Paths.Packages(gameDir!);
        if (root == null) return null;
        var full = Path.GetFullPath(file);
        var rootFull = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (!full.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase)) return null;
        var rest = full[rootFull.Length..];
        int slash = rest.IndexOf(Path.DirectorySeparatorChar);
        return slash > 0 ? Path.Combine(root, rest[..slash]) : null;
    }

    /// <summary>
    /// Takes the file to install: a file chosen by hand is checked exactly like
    /// a download. Without a choice the normal download runs, and when it fails
    /// the user gets one chance to choose a file instead.
    /// </summary>
    private string Obtain(Downloader dl, DownloadItem item, string? chosenFile, IUi? ui)
    {
        // A file given on the command line skips the download entirely, but Adopt checks it
        // against the same pin.
        if (chosenFile != null) return dl.Adopt(item, chosenFile);
        try { return dl.Fetch(item, ui); }
        catch (DownloadFailedException e)
        {
            // The user is offered one file choice after a failed download; cancelling, or having
            // no UI, fails the run with code 4 and the download's message.
            var picked = ui?.ChooseFile("Choose " + item.FileName, item.Name);
            if (picked == null) throw new ApplyError(4, e.Message, e);
            return dl.Adopt(item, picked);
        }
    }

    /// <summary>
    /// Refuses when the file no longer matches the pin at the moment of
    /// starting it.
    /// </summary>
    private void StillThePinnedFile(Downloader dl, DownloadItem item, string exe)
    {
        // The file is checked again right before it is started, so a file changed after the
        // download or adoption is not run.
        if (dl.Matches(item, exe)) return;
        log.Write(item.Name + " installer at " + exe + " no longer matches its pin at the moment of starting it; REFUSED");
        // The bad copy is removed, so the next attempt downloads it again.
        try { host.DeleteFile(exe); } catch (Exception cleanUp) when (cleanUp is not GuardViolation) { }
        throw new HashMismatchException(item.Name);
    }

    private void RunOxrmcInstaller(Downloader dl, string exe, IUi? ui)
    {
        if (ui != null) ui.Status("Installing OpenXR-MotionCompensation: " + OxrmcInstallerSteps);
        // Each attempt gets its own installer log, named by local time, in the logs folder.
        var installerLog = Path.Combine(paths.Logs, "oxrmc-install-" + host.Now.ToString("yyyyMMdd-HHmmss", Inv) + ".log");
        EnsureDir(paths.Logs);
        StillThePinnedFile(dl, OxrmcItem, exe);
        // The switches skip the installer's startup prompt, forbid a restart and write its log;
        // the call waits for the installer to exit.
        int code = host.RunShellAndWait(exe, "/SP- /NORESTART /LOG=\"" + installerLog + "\"");
        log.Write("OpenXR-MotionCompensation installer exit code " + code);
        // This one exit code is reported as permission not given; every other nonzero code goes
        // through InnoCodes.
        if (code == -1223) throw new ApplyError(6, "Motion compensation is required, and Windows was not given permission to install it.");
        if (code != 0)
        {
            var reason = InnoCodes.TryGetValue(code, out var r) ? r : "its installer stopped with code " + code;
            throw new ApplyError(6, "OpenXR-MotionCompensation was not installed: " + reason + ".");
        }
        // The flag is set before the checks below, so if one of them fails the failure message
        // still says the component stays installed.
        oxrmcRan = true;
        // Facts are gathered again so that registration, the settings file and its enabled switch
        // are checked as the installer left them.
        var after = Locator.Gather(host, paths);
        if (after.OxrmcNeedsInstall || after.OxrmcLayerEnabled == null)
            throw new ApplyError(6, "OpenXR-MotionCompensation's installer finished, but it is not registered with OpenXR. " +
                "Please reinstall it from its GitHub page.");
        if (!after.OxrmcGlobalIniExists)
            throw new ApplyError(6, "OpenXR-MotionCompensation's installer finished, but its own settings file (" + paths.OxrmcGlobalIni +
                ") is still missing, so it would not start. Please reinstall it from its GitHub page.");
        // A missing enabled value (null) passes; any other value than "1" fails the run.
        if (after.OxrmcGlobalEnabled != null && after.OxrmcGlobalEnabled != "1")
            throw new ApplyError(6, "OpenXR-MotionCompensation is installed, but switched off for every game in its own settings file (" +
                paths.OxrmcGlobalIni + "). Set [startup] enabled = 1 there, then run this again.");
        log.Write("OpenXR-MotionCompensation " + after.OxrmcVersion + " installed");
    }
}
