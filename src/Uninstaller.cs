using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using Titanfall2VR.Host;

namespace Titanfall2VR.Core;

/// <summary>
/// Rolls the installation back, using only what State.Files, State.Parked, Shortcuts and ShortcutOriginals name.
/// The order is:
/// 1) end the motion link;
/// 2) put back the files the install replaced, and move the files it added into the backup folder;
/// 3) put back what an older package had parked aside;
/// 4) clean the VR mod's list of enabled mods;
/// 5) remove the GameLink profile the install made;
/// 6) remove the downloads;
/// 7) remove the shortcuts;
/// 8) remove the launcher;
/// 9) remove the empty folders this package made;
/// 10) remove the package's own folder, last of all.
/// </summary>
internal sealed class Uninstaller
    {
        private readonly Host.IHost host;
        private readonly Paths paths;
        private readonly Log log;
        private readonly Payload payload;

        /// <summary>What uninstalling removes — exactly the same for every package, since the package names its own files.</summary>
        public const string Summary =
            "This removes Titanfall 2 VR + Motion and puts back the settings and files you had before.";

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        private string dir;
        private bool keptCopies;
        private readonly List<object> manifest = new List<object>();
        private readonly List<string> retry = new List<string>();
        private readonly List<string> notes = new List<string>();
        private readonly List<string> kept = new List<string>();

        public Uninstaller(Host.IHost host, Paths paths, Log log, Payload payload)
        {
            this.host = host;
            this.paths = paths;
            this.log = log;
            this.payload = payload;
        }

        /// <summary>Things that make uninstalling unsafe right now. From a fresh scan — the record's view of them is out of date by then.</summary>
        public List<string> Blockers(Facts f, State st)
        {
            List<string> b = [];
            if (f.LauncherElevatedAlone)
                b.Add("Please start this normally (double-click it, not 'Run as administrator').");
            if (f.GameRunning)
                b.Add(Installer.CloseGame);
            if (f.GameLinkRunning && (st == null || st.TouchesGameLink))
                b.Add(Installer.CloseGameLink);
            return b;
        }

        /// <summary>What will happen, for the question asked first.</summary>
        public List<string> Describe(State st)
        {
            List<string> d = [];
            if (st.UninstallIncomplete)
                d.Add("Finish the uninstall that could not put everything back last time.");
            int back = st.Files.Count(r => r.ExistedBefore), own = st.Files.Count - back;
            if (back > 0)
                d.Add($"Put back {back} file(s) exactly as they were before the install.");
            if (own > 0)
                d.Add($"Remove the {own} file(s) this package added (the EVROVO Motion package, the motion plugin, the motion link and this game's motion-compensation file included).");
            if (st.Parked.Count > 0)
                d.Add($"Put back the older EVROVO Motion package it moved aside ({st.Parked.Count} file(s)).");
            d.Add("Take this package's entry out of the VR mod's list of enabled mods (Northstar adds it when the game starts), and remove the profile GameLink made for this game if it was not there before.");
            d.Add($"Remove its shortcuts{(st.ShortcutOriginals != null && st.ShortcutOriginals.Count > 0 ? " (a shortcut of the same name from before the install is put back)" : "")}.");
            d.Add($"Last, remove its own folder ({paths.Install}) with its backups and logs, so nothing of it is left on this PC. If something cannot be put back, the backups stay and the result says where.");
            d.Add("OpenXR-MotionCompensation stays installed, because other games may use it. The VR mod, the game and your motion programs' own settings are not touched.");
            return d;
        }

        /// <summary>
        /// The installed launcher, set when it is the copy that is running (Windows will not delete a program that is
        /// running). The host removes it once the console has closed, together with the folder below.
        /// </summary>
        public string DeleteAtExit { get; private set; }

        /// <summary>The folder to remove once <see cref="DeleteAtExit"/> is gone.</summary>
        public string DeleteAtExitFolder { get; private set; }

        /// <summary>The parent folder this package created, to remove after the folder above when it is empty.</summary>
        public string DeleteAtExitParent { get; private set; }

        /// <summary>Set once the rollback itself has finished, before the package's own folder is removed.</summary>
        public bool Completed { get; private set; }


        public RunResult Run(State st, Facts planFacts, IUi ui)
        {
            Facts fresh = Locator.Gather(host, paths);
            List<string> blockers = Blockers(fresh, st);
            if (blockers.Count > 0)
                return new RunResult(Codes.Blocked, string.Join(" ", blockers) + " Then run Uninstall again. Nothing was changed.");

            if (st.UninstallRestored)
            {
                log.Write("an earlier uninstall put everything back and was stopped while it removed this package's own folder; finishing that");
                // Completed is set before the folder removal so a host that checks it treats the
                // rollback as finished even if the removal below stops part way.
                Completed = true; // nothing left to roll back, and it must not be redone
                return RemoveOwnFolder(st, "", false, Tail(st));
            }

            string stamp = host.Now.ToString("yyyyMMdd-HHmmss", Inv) + "-uninstall";
            dir = Path.Combine(paths.Backups, stamp);
            // Two uninstalls in the same second get separate folders, "-2", "-3" and so on, so no
            // earlier backup is ever overwritten or mixed with this run's.
            for (int n = 2; host.DirExists(dir); n++) dir = Path.Combine(paths.Backups, stamp + "-" + n);
            host.CreateDir(dir);

            // The plugins folder is taken from the fresh scan first, then derived from GameLink's
            // folder, and only then from the facts of the plan, because GameLink may have moved or
            // been reinstalled since the plan was made.
            string gamePlugins = fresh.GamePluginsDir
                        ?? (fresh.GameLinkDir != null ? Path.Combine(fresh.GameLinkDir, "Gameplugins") : null)
                        ?? planFacts?.GamePluginsDir;
            string gameDir = fresh.GameDir ?? planFacts?.GameDir;

            ui?.Status("Uninstalling...");

            // From the first change on, the record says the uninstall is under way; only a finished rollback
            // clears that mark.
            st.UninstallIncomplete = true;
            // A failure to write the mark is logged, not fatal: the rollback still runs, and a
            // rerun without the mark still finds the record of files.
            try { WriteState(st); }
            catch (Exception e) when (e is not GuardViolation) { log.Write("could not mark the record 'uninstall under way': " + e.Message); }

            Step("the motion link", () => MotionLink.EndIdleOurs(host, paths, log));
            foreach (State.FileRecord r in st.Files)
            {
                string now = paths.TargetFor(r.Payload, gamePlugins, gameDir);
                // A file is followed to its new place only when the recorded one is missing and
                // the package's current target differs; comparing without case matches Windows
                // paths.
                if (!host.FileExists(r.Target) && now != null && !now.Equals(r.Target, StringComparison.OrdinalIgnoreCase))
                {
                    log.Write("moved since the install: " + r.Target + " -> " + now);
                    r.Target = now; // the recorded place is gone; the file is followed to where it is now
                }

                // GameLink removed since the install: a file that was there before cannot be put back into a
                // program that is gone, so that is noted instead of being retried.
                bool programGone = now == null && r.Payload.StartsWith("gamelink/Gameplugins/", StringComparison.Ordinal);
                Step(r.Target, () =>
                {
                // This check comes before the hash check, so a missing program yields a note
                // rather than a failed step that would be retried forever.
                if (r.ExistedBefore && programGone && !host.FileExists(r.Target))
                {
                    notes.Add(r.Target + ": YawVR GameLink is no longer installed, so the file that was there before the install was not put back; its copy is kept at "
                              + (r.OriginalBackup ?? paths.Backups));
                    log.Write("GameLink is gone; not put back: " + r.Target);
                    return;
                }
                if (r.ExistedBefore)
                {
                    // Either already back (by an uninstall that then stopped part way), or to be put back from the
                    // copy taken before the install.
                    if (r.OriginalSha256 != null && Hash.Sha256File(host, r.Target) == r.OriginalSha256)
                    {
                        Undo.Tidy(host, r.Target);
                        log.Write("already as before: " + r.Target);
                        return;
                    }
                    if (r.OriginalBackup == null || !host.FileExists(r.OriginalBackup))
                    {
                        // Only a file still byte for byte the package's own is removed; a file the
                        // user changed since the install is left in place and only noted.
                        if (host.FileExists(r.Target) && Hash.Sha256File(host, r.Target) == r.Sha256)
                        {
                            Stash(r.Target, gamePlugins, "this package's copy; the saved copy of the original is missing");
                            notes.Add(r.Target + ": this package's copy was removed, but the file that was there before the install could not be put back (its saved copy is missing from the backup folder)");
                            return;
                        }
                        notes.Add(r.Target + ": the saved copy of the original is missing and the file has been changed since the install, so it was left as it is");
                        return;
                    }
                    // The package's copy is moved aside before the original goes back, so the
                    // target never holds a mix and the package's copy stays recoverable.
                    Stash(r.Target, gamePlugins, "this package's copy, replaced by the original");
                    Undo.PutWhole(host, r.OriginalBackup, r.Target, r.OriginalAttributes);
                    // A hash mismatch after the restore is only noted; the file is left as
                    // written, not retried.
                    if (r.OriginalSha256 != null && Hash.Sha256File(host, r.Target) != r.OriginalSha256)
                        notes.Add(r.Target + ": restored, but it does not match the original's hash");
                    log.Write("restored " + r.Target);
                    return;
                }
                Stash(r.Target, gamePlugins, "added by this package");
                log.Write("removed (moved to backup) " + r.Target);
                });
            }

            // Files of an older package that the install parked aside go back to their places.
            foreach (State.ParkRecord p in st.Parked)
            Step(p.Original, () =>
            {
                if (!host.FileExists(p.Stored))
                {
                    // A missing stored copy with the original already in place, matching the hash
                    // when one was recorded, means a previous run already moved it back.
                    if (host.FileExists(p.Original) && (p.Sha256 == null || Hash.Sha256File(host, p.Original) == p.Sha256))
                    {
                        log.Write("already back: " + p.Original);
                        return;
                    }
                    notes.Add(p.Original + ": its saved copy is missing");
                    return;
                }
                // Whatever now sits at the original place is stashed first, because a move onto an
                // existing file would fail.
                if (host.FileExists(p.Original))
                    Stash(p.Original, gamePlugins, "was in the way of the older package's file");
                host.MoveFile(p.Stored, p.Original);
                log.Write("put back " + p.Original);
            });

            Step("the VR mod's list of enabled mods", () => CleanEnabledMods(st, gameDir));

            // The profile GameLink made for this game's plugin: removed only when it was not there before the
            // install.
            if (st.GameLinkProfileExistedBefore == false)
                Step(paths.GameLinkProfile, () =>
                {
                if (!host.FileExists(paths.GameLinkProfile)) return;
                Stash(paths.GameLinkProfile, gamePlugins, "the profile GameLink made for this game's plugin");
                log.Write("removed the profile GameLink made for this game's plugin: " + paths.GameLinkProfile);
                });

            Step("downloads", () => host.DeleteDirTree(paths.Downloads));

            // The shortcuts, the program file and its folder are removed only when everything above is back, so
            // a rerun still finds this program to finish putting things back.
            string tail = Tail(st);
            // Stopping here keeps the shortcuts and the launcher, so the user can still start
            // Uninstall again to finish the failed steps.
            if (retry.Count > 0) return Unfinished(st, tail);

            // Shortcuts. One that is no longer this package's is left as it is; one that replaced an earlier
            // shortcut puts that one back.
            foreach (var (place, saved, onlyOurs) in ShortcutPlaces(st))
                Step(place, () =>
                {
                // Tidy runs before the presence check so any leftover from an earlier interrupted
                // put-back is settled first.
                Undo.Tidy(host, place);
                bool present = host.FileExists(place);
                if (onlyOurs && present && !IsOurShortcut(place))
                {
                    // The earlier shortcut may already be back in its place.
                    if (saved != null && host.ReadAllBytes(place).AsSpan().SequenceEqual(host.ReadAllBytes(saved)))
                    {
                        log.Write("the earlier shortcut is already back: " + place);
                        return;
                    }
                    log.Write("left a shortcut that is not this package's: " + place);
                    kept.Add("The file now at " + place + " is not this package's shortcut, so it was left as it is"
                             + (saved != null ? "; the shortcut of that name from before the install is kept in " + saved + "." : "."));
                    // A kept saved copy keeps the backups folder, since the only copy of the
                    // earlier shortcut lives there.
                    if (saved != null) keptCopies = true;
                    return;
                }
                if (saved != null)
                {
                    Undo.PutWhole(host, saved, place, null);
                    log.Write("put back the earlier shortcut " + place);
                    return;
                }
                if (present) { host.MakeWritable(place); host.DeleteFile(place); }
                });

            // The launcher is the only way to finish a rerun, so it stays while any shortcut step
            // failed.
            if (retry.Count > 0) return Unfinished(st, tail);

            // The launcher. A running copy cannot delete itself, so when this is that copy the host removes it
            // once the console has closed.
            bool self = host.SelfExePath != null && SamePath(host.SelfExePath, paths.InstalledExe);
            Step("launcher", () =>
            {
                if (!host.FileExists(paths.InstalledExe)) return;
                if (self) { DeleteAtExit = paths.InstalledExe; return; }
                host.MakeWritable(paths.InstalledExe);
                host.DeleteFile(paths.InstalledExe);
            });

            // Longest paths first, so nested folders are tried before their parents; only empty
            // folders go, so files a user put in them keep the folder.
            foreach (string d in st.CreatedDirs.OrderByDescending(x => x.Length)) Step(d, () => RemoveEmpty(d));

            // The rollback is done. With notes or kept copies, the record and the manifest stay in the backup
            // folder and the own folder is left in place.
            Completed = true;
            string keptText = kept.Count > 0 ? " " + string.Join(" ", kept) : "";
            // Any note, failed step or kept copy keeps the whole install folder, including the
            // backups the notes point to.
            if (notes.Count > 0 || retry.Count > 0 || keptCopies)
            {
                // The record is moved into this run's backup folder together with the manifest, so
                // the backup folder shows what the install had recorded.
                Step("state", () => Stash(paths.StateFile, gamePlugins, "install record"));
                WriteManifest();
                return notes.Count > 0 || retry.Count > 0
                    ? new RunResult(6, "Uninstalled, with " + (notes.Count + retry.Count) + " note(s): "
                        + string.Join("; ", notes.Concat(retry.ToList())) + ". The backups are kept in " + paths.Backups + "."
                        + keptText + tail)
                    : new RunResult(Codes.OK, "Uninstalled." + keptText + " Everything else was put back. The backups are kept in " + paths.Backups + "." + tail);
            }

            // Everything is back. Recorded BEFORE removing the folder: that removal can stop with this package's
            // folder still there (a locked file, a read-only parent), and a rerun must then finish it as an
            // uninstall that put everything back.
            st.UninstallRestored = true;
            try { WriteState(st); }
            catch (Exception e) when (e is not GuardViolation) { log.Write("could not mark the record 'everything put back': " + e.Message); }

            return RemoveOwnFolder(st, keptText, kept.Count > 0, tail);
        }

        /// <summary>Takes this package's entry out of the VR mod's list of enabled mods, keeping the list as it was in the backup folder.</summary>
        private void CleanEnabledMods(State st, string gameDir)
        {
            string path = Paths.EnabledMods(gameDir);
            // Nothing is changed when the list, the game folder or the record of the list from
            // before the install is missing.
            if (path == null || !host.FileExists(path) || st.EnabledModsBefore == null) return;
            State.EnabledModsRecord b = st.EnabledModsBefore;
            byte[] current = host.ReadAllBytes(path);
            // The saved list is used as a baseline only while its hash still matches the record;
            // otherwise Without works from the current list alone.
            byte[] baseline = b.Saved != null && host.FileExists(b.Saved) && Hash.Sha256File(host, b.Saved) == b.Sha256
                ? host.ReadAllBytes(b.Saved) : null;
            // A null result means nothing of this package's was found, which differs from an
            // unchanged result, caught by the byte comparison below.
            byte[] without = EnabledMods.Without(current, b.Versions, baseline);
            if (without == null)
            {
                log.Write("the VR mod's list of enabled mods holds nothing of this package's to take out: " + path);
                return;
            }
            // An unchanged list is not rewritten, so no backup copy or manifest entry is made for
            // it.
            if (without.AsSpan().SequenceEqual(current)) return;
            // The current list goes to the backup before the rewrite, so the user's later changes
            // to it can be recovered.
            KeepInBackup(path, current, null, "the VR mod's list of enabled mods before this package's entry was taken out");
            WriteWhole(path, without);
            log.Write("took this package's entry out of the VR mod's list of enabled mods"
                      + (baseline != null && without == baseline ? " (back byte for byte as before the install)" : "")
                      + ": " + path);
        }

        private static string Tail(State st)
            => st.OxrmcInstalledByUs
                ? " OpenXR-MotionCompensation was left installed. To remove it, use Windows Settings, Apps; answer Yes when it asks whether to keep your settings, so your other games keep theirs."
                : "";

        /// <summary>Runs one step of the rollback; a step that fails is noted to be finished later, and the rollback goes on.</summary>
        private void Step(string what, Action a)
        {
            // GuardViolation is rethrown so it ends the whole uninstall; every other failure only
            // marks this step to finish on a rerun.
            try { a(); }
            catch (GuardViolation) { throw; }
            catch (Exception e)
            {
                retry.Add(what + ": " + e.Message);
                log.Write("uninstall: " + what + " FAILED (can be finished later): " + e.Message);
            }
        }

        /// <summary>
        /// Removes this package's own folder, with the backups and the logs: the last thing an uninstall does, so
        /// nothing of it is left on a PC that was restored. When the running program is the installed launcher,
        /// it and its folder are left to the host to remove once the console has closed.
        /// </summary>
        private RunResult RemoveOwnFolder(State st, string keptText, bool keptAny, string tail)
        {
            // The same test as in Run, repeated because the path through UninstallRestored reaches
            // here without it.
            bool self = host.SelfExePath != null && SamePath(host.SelfExePath, paths.InstalledExe);
            if (host.FileExists(paths.InstalledExe))
            {
                if (self) { DeleteAtExit = paths.InstalledExe; }
                else
                    try
                    {
                        host.MakeWritable(paths.InstalledExe);
                        host.DeleteFile(paths.InstalledExe);
                    }
                    catch (Exception e) when (e is IOException or UnauthorizedAccessException) { log.Write("could not remove " + paths.InstalledExe + ": " + e.Message); }
            }

            log.Write("everything is back; removing " + paths.Install);
            // Logging is turned off because the log file lies in the folder about to be deleted,
            // and writing to it would keep that file open or recreate it.
            log.Suppressed = true;
            string evrovo = Path.GetDirectoryName(paths.Install);
            // The parent is removed only when the record shows this package made it, so a folder
            // the user already had is never deleted.
            bool evrovoOurs = st.CreatedDirs.Any(x => SamePath(x, evrovo));
            string stuck = RemoveInstallFolder(self, evrovoOurs);
            if (self)
            {
                DeleteAtExitFolder = paths.Install;
                // Removing these is left to the host, since the running launcher holds its own
                // file and folder open.
                DeleteAtExitParent = evrovoOurs ? evrovo : null;
            }
            if (stuck != null)
                return new RunResult(6, "Uninstalled, but this package's own folder " + paths.Install + " could not be removed completely (" + stuck + "). Close any program that is using a file in it, then delete that folder." + keptText + tail);
            return keptAny
                ? new RunResult(Codes.OK, "Uninstalled." + keptText + " Everything else was put back, and nothing else of this package is left on this PC." + tail)
                : new RunResult(Codes.OK, "Uninstalled. Everything was put back, and nothing of this package is left on this PC." + tail);
        }

        /// <summary>
        /// Removes the whole folder (backups and logs with it), up to three tries: every folder inside it first,
        /// then every file but the state record, then the state record, and last the empty folder itself and,
        /// when this package made it, its parent. Returns null on success, otherwise a short reason.
        /// </summary>
        private string RemoveInstallFolder(bool self, bool evrovoOurs)
        {
            string stuck = null;
            for (int tries = 1; tries <= 3; tries++)
            {
                try
                {
                    // Subfolders go first; the state record is removed after every other file, so
                    // a stop part way still leaves the record that a rerun needs.
                    foreach (string d in host.ListDirs(paths.Install, "*")) host.DeleteDirTree(d);
                    foreach (string f in host.ListFiles(paths.Install, "*", false))
                        if (!SamePath(f, paths.StateFile) && !(self && SamePath(f, paths.InstalledExe)))
                        {
                            host.MakeWritable(f);
                            host.DeleteFile(f);
                        }
                    if (host.FileExists(paths.StateFile)) { host.MakeWritable(paths.StateFile); host.DeleteFile(paths.StateFile); }
                    // The folder still holds the running launcher in that case, so the
                    // empty-folder removals are left to the host.
                    if (!self)
                    {
                        host.DeleteDirIfEmpty(paths.Install);
                        if (evrovoOurs) host.DeleteDirIfEmpty(Path.GetDirectoryName(paths.Install));
                    }
                    // A try that succeeds clears the reason left by a failed one before it.
                    stuck = null;
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    stuck = e.Message.TrimEnd('.');
                    log.Write("could not remove all of " + paths.Install + " (try " + tries + "): " + e.Message);
                    // A short pause between tries gives a program that briefly holds a file, such
                    // as a scanner, time to let it go; three tries take about a second in all.
                    host.Sleep(500);
                    continue;
                }
                break;
            }
            if (stuck != null) return stuck;
            // The folder can still be present without an error when DeleteDirIfEmpty leaves a
            // folder that is not empty.
            if (!self && host.DirExists(paths.Install)) return "it is not empty";
            return null;
        }

        private RunResult Unfinished(State st, string tail)
        {
            // The mark is set again here, since the record may have been written without it, and
            // the manifest first keeps a record of the moves already made.
            st.UninstallIncomplete = true;
            WriteManifest();
            try { WriteState(st); }
            catch (Exception e) when (e is not GuardViolation) { log.Write("could not mark the record unfinished: " + e.Message); }
            return new RunResult(6, UnfinishedMessage(retry, paths, tail));
        }

        /// <summary>The message for a rollback that did not finish — shared with the console's restart.</summary>
        internal static string UnfinishedMessage(IEnumerable<string> retry, Paths paths, string tail)
            => "Not everything could be put back yet: " + string.Join("; ", retry)
               + ". Close any program that is using these files (or clear a read-only mark you set on one of them), then run Uninstall again to finish (this program, or 'Titanfall 2 VR Motion - Uninstall' in the Start menu). Nothing is lost: the originals are kept in " + paths.Backups + "." + tail;

        /// <summary>Where a shortcut of this package is, and the earlier shortcut to put back there (null when there is none).</summary>
        private List<(string place, string saved, bool onlyOurs)> ShortcutPlaces(State st)
        {
            string[] all = [paths.DesktopLink, paths.StartMenuLink, paths.StartMenuUninstallLink];
            var places = new List<(string place, string saved, bool onlyOurs)>();
            void Put(string place, string saved, bool onlyOurs)
            {
                // Several record entries can name the same place; they are merged into one entry,
                // keeping the first saved copy.
                int n = places.FindIndex(x => SamePath(x.place, place));
                if (n < 0) { places.Add((place, saved, onlyOurs)); return; }
                // The first saved copy found wins; a later one only fills a gap.
                places[n] = (places[n].place, places[n].saved ?? saved, places[n].onlyOurs | onlyOurs);
            }
            foreach (string lnk in st.Shortcuts)
            {
                // The saved shortcut only counts while its copy is still there.
                string saved = st.ShortcutOriginals != null && st.ShortcutOriginals.TryGetValue(lnk, out string o) && o != null && host.FileExists(o) ? o : null;
                // Its own place first; otherwise a current place of the same kind (same file name in a folder of
                // the same name).
                string fellBack = all.FirstOrDefault(n => SamePath(n, lnk))
                                  ?? all.FirstOrDefault(n => SameKind(n, lnk));
                // When the recorded place is still one of the current places, or matches none of
                // them, the recorded place is used as it is.
                if (fellBack == null || SamePath(fellBack, lnk)) Put(lnk, saved, onlyOurs: true);
                else
                {
                    log.Write("the folder of " + lnk + " is now " + Path.GetDirectoryName(fellBack));
                    // A shortcut of ours still at the recorded place is taken down too, and so is the one at the
                    // current place.
                    if (host.FileExists(lnk) && IsOurShortcut(lnk)) { Put(lnk, saved, onlyOurs: true); Put(fellBack, null, onlyOurs: true); }
                    else Put(fellBack, saved, onlyOurs: true);
                }
            }
            // And a shortcut of this package's that is not in the record at all, as long as it still points at
            // this package's launcher.
            foreach (string n in all)
                if (!places.Any(x => SamePath(x.place, n)) && IsOurShortcut(n))
                {
                    Put(n, null, onlyOurs: true);
                    log.Write("this package's shortcut found at " + n);
                }
            return places;
        }

        /// <summary>
        /// Two paths name the same place (ignoring differences in case). False when either cannot be read as a
        /// path at all.
        /// </summary>
        private static bool SamePath(string a, string b)
        {
            // A path that cannot be read as a path counts as no match, so a broken record entry
            // never stops the uninstall.
            try { return Path.GetFullPath(a).Equals(Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase); }
            catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException) { return false; }
        }

        /// <summary>
        /// Points at the same kind of shortcut — the same file name in a folder of the same name.
        /// </summary>
        private static bool SameKind(string a, string b)
            => Path.GetFileName(a).Equals(Path.GetFileName(b), StringComparison.OrdinalIgnoreCase)
               && (Path.GetFileName(Path.GetDirectoryName(a) ?? "")).Equals(Path.GetFileName(Path.GetDirectoryName(b) ?? ""), StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Whether this shortcut is this package's own: it exists and points at the installed launcher.
        /// </summary>
        private bool IsOurShortcut(string lnk)
        {
            if (!host.FileExists(lnk)) return false;
            string target = host.ShortcutTarget(lnk);
            // A shortcut whose target cannot be read is treated as not ours, so it is left as it
            // is.
            if (target == null) return false;
            try { return Path.GetFullPath(target).Equals(Path.GetFullPath(paths.InstalledExe), StringComparison.OrdinalIgnoreCase); }
            catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException) { return false; }
        }

        /// <summary>Moves a file, if it is there, into this run's backup folder and notes it in the manifest.</summary>
        private void Stash(string path, string gamePlugins, string why)
        {
            if (!host.FileExists(path)) return;
            // Stash keeps the file's path inside the backup folder, so an entry there tells where
            // the file came from.
            string copy = Path.Combine(dir, "files", Rel(path, gamePlugins));
            // An existing copy gets a ".2", ".3" suffix, so two moves of the same path in one run
            // keep both.
            for (int n = 2; host.FileExists(copy); n++) copy = Path.Combine(dir, "files", Rel(path, gamePlugins) + "." + n);
            // The hash is taken before the move so the manifest records exactly what was moved.
            string sha256 = Hash.Sha256File(host, path);
            host.MakeWritable(path);
            host.MoveFile(path, copy);
            manifest.Add(new { path, copy, sha256, why });
        }

        /// <summary>Keeps the given contents of a file in the backup folder, and notes it in the manifest once the copy is written.</summary>
        private void KeepInBackup(string path, byte[] bytes, string gamePlugins, string why)
        {
            string copy = Path.Combine(dir, "files", Rel(path, gamePlugins));
            for (int n = 2; host.FileExists(copy); n++) copy = Path.Combine(dir, "files", Rel(path, gamePlugins) + "." + n);
            host.WriteAllBytesDurable(copy, bytes);
            manifest.Add(new { path, copy, sha256 = Hash.Sha256(bytes), why });
        }

        /// <summary>Puts the right contents in a file by writing a neighbour and renaming it over — the file itself is never open and rewritten.</summary>
        private void WriteWhole(string path, byte[] data)
        {
            string tmp = path + ".evrovo-tmp";
            try
            {
                // A temporary file left from an interrupted write is removed first, so the new
                // write starts from nothing.
                if (host.FileExists(tmp)) { host.MakeWritable(tmp); host.DeleteFile(tmp); }
                host.WriteAllBytesDurable(tmp, data);
                // Writing the data in full before the move means the file is either fully old or
                // fully new, never cut short.
                host.MoveFile(tmp, path);
            }
            catch (Exception)
            {
                // The temporary file is cleaned up on failure, and the original error is still
                // thrown to the caller.
                try { host.DeleteFile(tmp); }
                catch (Exception e) when (e is not GuardViolation) { }
                throw;
            }
        }

        private void WriteState(State st) => WriteWhole(paths.StateFile, st.ToBytes());

        /// <summary>Path of an absolute path — under %APPDATA%, %LOCALAPPDATA% or the plugins folder, so the layout inside the backup folder tells each file's full path.</summary>
        private string Rel(string path, string gamePlugins)
        {
            string full = Path.GetFullPath(path);
            string Under(string root, string label)
            {
                // The root gets a single trailing backslash, so a sibling whose name starts with
                // the root's name does not count as inside it.
                if (root == null || !full.StartsWith(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return null;
                return Path.Combine(label, full.Substring(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar).Length + 1));
            }
            // Example: C:\Games\x.dll, under none of the roots, becomes C\Games\x.dll; the drive
            // colon is dropped because it cannot appear in a path inside the backup folder.
            return Under(paths.AppData, "APPDATA")
                   ?? Under(paths.LocalAppData, "LOCALAPPDATA")
                   ?? Under(gamePlugins, "GameLink-Gameplugins")
                   ?? full.Replace(":", "").TrimStart(Path.DirectorySeparatorChar);
        }

        private void WriteManifest()
        {
            // The manifest also lists the failed steps and the notes, so a backup folder explains
            // itself without the log.
            string json = JsonSerializer.Serialize(new { entries = manifest, left = retry, notes }, new JsonSerializerOptions { WriteIndented = true });
            host.WriteAllBytesDurable(Path.Combine(dir, "manifest.json"), System.Text.Encoding.UTF8.GetBytes(json));
        }
        private void RemoveEmpty(string d)
        {
            if (!host.DirExists(d)) return;
            // Subfolders are tried first so a tree of empty folders comes down from the bottom;
            // any folder holding a file stays.
            foreach (string s in host.ListDirs(d, "*")) RemoveEmpty(s);
            host.DeleteDirIfEmpty(d);
        }
    }
