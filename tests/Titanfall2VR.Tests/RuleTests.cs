/*
 * Tests the core editing rules in-process, without the mono launches Pc uses. They cover option
 * parsing, console-setting lines, port specs, job choice, VDF and INI reading, the mod-enable
 * file, the undo journal, the pinned downloader and install-plan blockers. xUnit makes a new
 * instance for each test, so each test gets its own temp folder from the field initializer, and
 * Dispose deletes it. Sandbox builds a SandboxHost over a "pc" subfolder and derives Paths and Log
 * from it. A test that needs downloads passes a net folder holding the files to fetch.
 */
using System.Text;
using Titanfall2VR.Core.Edit;

namespace Titanfall2VR.Tests;

/// <summary>The rules and error paths the jobs rest on, in-process; each test has its own temp folder.</summary>
public sealed class RuleTests : IDisposable
{
    /// <summary>
    /// Created at construction, so every test starts with an empty folder.
    /// </summary>
    private readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "tf2vr-rules-" + Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>
    /// Calling it twice with the same name returns the same folder rather than failing.
    /// </summary>
    private string Sub(string name) => Directory.CreateDirectory(Path.Combine(dir, name)).FullName;

    public void Dispose() => Directory.Delete(dir, true);

    /// <summary>
    /// Splits on spaces and drops empty entries, so a test line cannot hold an argument containing
    /// a space; an empty line gives no arguments.
    /// </summary>
    private static Options? Parse(string line, out string error) =>
        Options.Parse(line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries), out error);

    [Fact]
    public void Options_refuse_what_cannot_run()
    {
        // The message for two job switches given together. The first two cases differ in order and
        // in whether a value follows, and both must give it.
        const string one = "Choose one of --install, --play, --repair, --uninstall, --recover, --select, --convars.";
        var refused = new (string Line, string Error)[]
        {
            ("--install --play", one),
            ("--convars +a --repair", one),
            ("--yes", "--yes, --net-dir, --payload-dir and --snapshot are test switches and need --root."),
            ("--root R --snapshot-screens", "--snapshot-screens needs --snapshot <folder>."),
            ("--motion none", "--motion must be auto, gamelink, simhub or srs."),
            ("--select auto", "--select must be gamelink, simhub or srs."),
            ("--convars 1", "--convars: it must start with a console setting such as +tf2vr_turn_speed."),
            ("--play --root", "--root needs a value"),
            ("--play extra", "Unknown option: extra"),
        };
        // The line is paired with its expected error, so a failure reports which line gave which
        // message.
        foreach (var (line, error) in refused)
        {
            Assert.Null(Parse(line, out string got));
            Assert.Equal((line, error), (line, got));
        }
        // Unlike --repair, --play may be joined with --convars: the parse succeeds, the error is
        // null, and the setting line is kept as given.
        var ok = Parse("--convars +a --play", out string none)!;
        Assert.Null(none);
        Assert.True(ok.Play);
        Assert.Equal("+a", ok.ConVars);
    }

    [Fact]
    public void ConVarLine_takes_only_settings_and_plain_values()
    {
        // The refusal quotes the offending word, so each case below builds the expected text from
        // the word it should catch.
        string Bad(string t) => "'" + t + "' is not a console setting (+name) or a plain value. Only console settings and their values can go here.";
        // Null means accepted: a null or all-whitespace line has nothing to refuse.
        Assert.Null(ConVarLine.Check(null));
        Assert.Null(ConVarLine.Check(" \r\n\t"));
        // "+a " is three characters, so MaxLength - 3 ones make a line exactly MaxLength long,
        // which passes. One more character is refused with the 400-character message.
        Assert.Null(ConVarLine.Check("+a " + new string('1', ConVarLine.MaxLength - 3)));
        Assert.Equal("it is longer than 400 characters.", ConVarLine.Check("+a " + new string('1', ConVarLine.MaxLength - 2)));
        Assert.Equal("it must start with a console setting such as +tf2vr_turn_speed.", ConVarLine.Check("1 +a"));
        Assert.Equal(Bad("1;quit"), ConVarLine.Check("+a 1;quit"));
        // "-x" is refused, but "-1.5" in the next case passes, so a leading minus is accepted here
        // when the word is a number.
        Assert.Equal(Bad("-x"), ConVarLine.Check("+a -x"));
        Assert.Null(ConVarLine.Check("+tf2vr_turn_speed -1.5 +b map_a"));
        // Normal turns runs of spaces, tabs and line breaks into single spaces and trims both
        // ends.
        Assert.Equal("+a 1 +b 2", ConVarLine.Normal("  +a   1\r\n+b\t2 "));
    }

    [Fact]
    public void MotionPorts_parse_refuse_and_pass_to_the_bridge()
    {
        // Non-standard values for both ports, used as the base that a spec edits.
        var custom = new MotionPorts { SimRacingStudio = 34000, LinkSimHub = 20800 };
        // The keyword matches regardless of case and gives the standard ports, ignoring the base.
        Assert.True(MotionPorts.Parse("DeFault", custom, out string e1)!.IsStandard);
        Assert.Null(e1);
        // A spec that names only simhub keeps srs from the base: srs stays 34000 and simhub
        // becomes 20900.
        var p = MotionPorts.Parse("simhub=20900", custom, out _)!;
        Assert.Equal((34000, 20900), (p.SimRacingStudio, p.LinkSimHub));
        // The base object is left unchanged, so Parse builds a new value rather than editing it.
        Assert.Equal(20800, custom.LinkSimHub);
        // Spaces around entries are allowed, and a null base works when the spec gives both ports.
        p = MotionPorts.Parse(" srs=34000 , simhub=20800", null, out _)!;
        Assert.Equal((34000, 20800), (p.SimRacingStudio, p.LinkSimHub));
        // A colon instead of "=" and an unknown name both get the format message.
        foreach (var spec in new[] { "srs:34000", "fan=34000" })
        {
            Assert.Null(MotionPorts.Parse(spec, null, out string e));
            Assert.Equal("--ports must be default, or srs=, simhub= with a number each, joined by commas.", e);
        }
        // 65536 is one past the top of the accepted range, so the range message for the simhub
        // port comes back instead of the format message.
        Assert.Null(MotionPorts.Parse("srs=34000,simhub=65536", null, out string e2));
        Assert.Equal("SimHub \"DiRT Rally\" port: type a whole number from 1024 to 65535.", e2);

        MotionPorts P(int srs, int simHub) => new() { SimRacingStudio = srs, LinkSimHub = simHub };
        // Refusal checks a value that is already built: zero is out of range, a reserved port is
        // refused with the list of reserved ports, and two equal ports are refused. The custom
        // base passes.
        Assert.Equal(MotionPorts.RangeMessage(MotionPorts.SrsName), P(0, 0).Refusal());
        Assert.Equal(MotionPorts.LinkSimHubName + " cannot be 20777, 20778, 20792 or 4123: the motion link never sends to those ports, because other programs' motion data uses them.",
            P(34000, 20777).Refusal());
        Assert.Equal(MotionPorts.SrsName + " and " + MotionPorts.LinkSimHubName + " are both 34000: each port must be different.", P(34000, 34000).Refusal());
        Assert.Null(custom.Refusal());

        Assert.Equal("--no-auto --dirt off --exit-after-game", MotionPorts.BridgeArgs(MotionPorts.Standard, false));
        Assert.Equal("--no-auto --dirt off --exit-after-game --out 127.0.0.1:20800", MotionPorts.BridgeArgs(P(MotionPorts.DefaultSrs, 20800), false));
        // A refused simhub port of 20777 also adds no --out, so this refused port is not passed to
        // the bridge.
        Assert.Equal("--no-auto --dirt off --exit-after-game", MotionPorts.BridgeArgs(P(34000, 20777), false));
    }

    [Fact]
    public void App_decides_the_job_by_option_precedence()
    {
        // The host has no net folder; Decide and Payload need no downloads.
        var host = new SandboxHost(Sub("pc"), null);
        // These State fixtures set only the two fields the cases vary: the recorded bundle version
        // and the unfinished-uninstall flag.
        State V(string version, bool incomplete = false) => new() { BundleVersion = version, UninstallIncomplete = incomplete };
        // With a 1.0.0 bundle, --uninstall or an unfinished uninstall wins over everything, even a
        // newer version, and a newer recorded version is refused. After that, --select comes
        // first, then --convars without --play, then --ports ahead of --play. With no job named,
        // no state means install, an older version means update and the same version means play.
        // --repair on an older version updates, and --install over a present install repairs.
        var cases = new (string Line, State? St, Job Job)[]
        {
            ("--uninstall", V("9.0.0"), Job.Uninstall),
            ("--play", V("1.0.0", incomplete: true), Job.Uninstall),
            ("--play", V("1.0.1"), Job.RefuseNewer),
            ("--select srs --ports default", V("1.0.0"), Job.Select),
            ("--convars +a --ports default", V("1.0.0"), Job.ConVars),
            ("--ports default --play", V("1.0.0"), Job.Ports),
            ("--convars +a --play", V("1.0.0"), Job.Play),
            ("", null, Job.Install),
            ("", V("0.9.0"), Job.Update),
            ("", V("1.0.0"), Job.Play),
            ("--repair", V("1.0.0"), Job.Repair),
            ("--repair", V("0.9.0"), Job.Update),
            ("--install", V("1.0.0"), Job.Repair),
            ("--install", null, Job.Install),
        };
        // Pins the embedded payload's version at 1.0.0, the version the comparisons in the table
        // rely on.
        Assert.Equal(new Version(1, 0, 0), new App(host, new Options()).Payload.Version);
        // The line and version sit in the compared tuple, so a failure names the case.
        foreach (var (line, st, job) in cases)
            Assert.Equal((line, st?.BundleVersion, job), (line, st?.BundleVersion, new App(host, Parse(line, out _)!).Decide(st)));
    }

    [Fact]
    public void Vdf_and_ini_read_as_windows_programs_write_them()
    {
        // The input mixes comments (one containing a brace), an unquoted key and value, escaped
        // quotes and backslashes, and nested blocks. The lookups show that Child and Str ignore
        // case.
        var root = Vdf.Parse("// Valve's } file\n\"AppState\"\n{\n  \"appid\" \"1237970\" // id\n  installdir Titanfall2\n" +
                             "  \"name\" \"say \\\"hi\\\" C:\\\\x\"\n  \"Mounted\" { \"Deep\" { \"k\" \"v\" } }\n}\n");
        var app = root.Child("appstate")!;
        Assert.Equal("1237970", app.Str("APPID"));
        Assert.Equal("Titanfall2", app.Str("installdir"));
        Assert.Equal("say \"hi\" C:\\x", app.Str("name"));
        Assert.Equal("v", app.Child("mounted")!.Child("DEEP")!.Str("k"));
        // Each malformed input throws FormatException with a short reason, and the stray-brace
        // case includes its position.
        foreach (var (vdf, why) in new[] { ("\"a\" { \"b\" \"c\"", "a block is not closed"), ("\"a\" \"b", "a quoted word is not closed"),
                                            ("} ", "an unexpected } at 1"), ("\"a\" { \"b\" }", "'b' has no value") })
            Assert.Equal(why, Assert.Throws<FormatException>(() => Vdf.Parse(vdf)).Message);

        // Text must give the same string for UTF-8 with a byte-order mark, UTF-16 little-endian
        // with its mark, and UTF-8 with no mark; the é shows up any wrong decoding.
        const string ini = "[S]\r\nk=é";
        byte[] utf8 = Encoding.UTF8.GetBytes(ini);
        Assert.Equal(ini, IniRead.Text(new byte[] { 0xEF, 0xBB, 0xBF }.Concat(utf8).ToArray()));
        Assert.Equal(ini, IniRead.Text(new byte[] { 0xFF, 0xFE }.Concat(Encoding.Unicode.GetBytes(ini)).ToArray()));
        Assert.Equal(ini, IniRead.Text(utf8));
        // The key before any section belongs to no section. Section names are trimmed and matched
        // without case, and keys and values are trimmed. A key found only in another section gives
        // null.
        const string text = "key = top\r\n[Other]\r\nKey=x\r\n[ StartUp ]\r\n  ENABLED =  1 \r\n";
        Assert.Equal("1", IniRead.Get(text, "startup", "enabled"));
        Assert.Equal("x", IniRead.Get(text, "OTHER", "key"));
        Assert.Null(IniRead.Get(text, "startup", "key"));
    }

    [Fact]
    public void EnabledMods_removes_only_our_new_entries()
    {
        byte[] B(string s) => Encoding.UTF8.GetBytes(s);
        string S(byte[]? b) => Encoding.UTF8.GetString(b!);
        // Two versions of our mod and one other mod are enabled; Versions lists ours in the order
        // the file has them.
        byte[] now = B("{\"Northstar.Client\":{\"1.16.0\":true},\"EVROVO.Motion\":{\"0.3.0\":true,\"0.3.1\":true}}");
        Assert.Equal(new[] { "0.3.0", "0.3.1" }, EnabledMods.Versions(now));

        // With no list of earlier versions and no earlier bytes, every version of ours is removed.
        // The output is re-indented with two spaces and LF line ends.
        Assert.Equal("{\n  \"Northstar.Client\": {\n    \"1.16.0\": true\n  }\n}", S(EnabledMods.Without(now, null, null)));
        // A version in the list was enabled before, so it stays; only 0.3.1 is removed.
        Assert.Equal("{\n  \"Northstar.Client\": {\n    \"1.16.0\": true\n  },\n  \"EVROVO.Motion\": {\n    \"0.3.0\": true\n  }\n}",
            S(EnabledMods.Without(now, new List<string> { "0.3.0" }, null)));
        // Given earlier bytes that hold only the other mod, Without returns that very array, so
        // its byte-order mark and spacing are kept.
        byte[] before = new byte[] { 0xEF, 0xBB, 0xBF }.Concat(B("{ \"Northstar.Client\" : { \"1.16.0\" : true } }\r\n")).ToArray();
        Assert.Same(before, EnabledMods.Without(now, null, before));
        // When the input used CRLF line ends, the rewritten text keeps them.
        Assert.Equal("{\r\n  \"A\": 1\r\n}", S(EnabledMods.Without(B("{\r\n\"EVROVO.Motion\": {\"0.3.1\": true},\r\n\"A\": 1\r\n}"), null, null)));

        // Null comes back when every version of ours was there before, when the file is cut off,
        // and when our entry is not an object. Versions likewise gives null for text that is not
        // JSON and for a file without our mod.
        Assert.Null(EnabledMods.Without(now, new List<string> { "0.3.0", "0.3.1" }, null));
        Assert.Null(EnabledMods.Without(B("{\"EVROVO.Motion\": "), null, null));
        Assert.Null(EnabledMods.Without(B("{\"EVROVO.Motion\": true}"), null, null));
        Assert.Null(EnabledMods.Versions(B("not json")));
        Assert.Null(EnabledMods.Versions(B("{\"Northstar.Client\":{}}")));
    }

    /// <summary>
    /// A null netDir gives a host that cannot download, as the offline case below shows.
    /// </summary>
    private (SandboxHost Host, Paths Paths, Log Log) Sandbox(string? netDir = null)
    {
        var host = new SandboxHost(Sub("pc"), netDir);
        return (host, Paths.From(host), new Log(host, null));
    }

    [Fact]
    public void TxJournal_keeps_its_record_while_a_saved_copy_is_missing()
    {
        var (host, paths, log) = Sandbox();
        // made exists before the journal begins; changed does not exist yet.
        string made = Path.Combine(paths.Install, "made.txt"), changed = Path.Combine(paths.Install, "changed.txt");
        host.WriteAllBytes(made, new byte[] { 1 });
        // The first journal holds a restore whose saved copy was never written, followed by a
        // delete.
        var tx = TxJournal.Begin(host, paths, log, new JournalHeader { Job = "Install", StartedAt = "x", BackupDir = "b" });
        tx.Add(new UndoStep { Kind = "restore-file", Target = changed, From = Path.Combine(paths.Backups, "gone.txt") });
        tx.Add(new UndoStep { Kind = "delete-file", Target = made });
        // Rollback still carries out the delete and reports the restore as failed with
        // "(missing)". It keeps the journal on disk, and the advice tells the user to delete it to
        // go on.
        var outcome = tx.Rollback(paths);
        Assert.False(File.Exists(made));
        Assert.Equal(new[] { changed + " (missing)" }, outcome.Failed);
        Assert.True(outcome.SavedCopyMissing);
        Assert.Contains("delete " + tx.FilePath + " to let it go on", outcome.Advice("b", tx.FilePath));
        Assert.True(TxJournal.Exists(host, paths));

        // In the second round the saved copy exists, and the step records its hash and a read-only
        // attribute.
        byte[] original = Encoding.UTF8.GetBytes("original");
        string saved = Path.Combine(paths.Backups, "changed.txt");
        host.WriteAllBytes(saved, original);
        host.WriteAllBytes(changed, new byte[] { 9, 9 });
        tx = TxJournal.Begin(host, paths, log, new JournalHeader { Job = "Install", StartedAt = "x", BackupDir = "b" });
        tx.Add(new UndoStep { Kind = "restore-file", Target = changed, From = saved, Sha256 = Hash.Sha256(original), Attributes = (int)FileAttributes.ReadOnly });
        // A clean rollback writes the saved bytes over the changed file, sets read-only and
        // removes the journal.
        Assert.True(tx.Rollback(paths).Clean);
        Assert.Equal(original, File.ReadAllBytes(changed));
        Assert.Equal(FileAttributes.ReadOnly, File.GetAttributes(changed) & FileAttributes.ReadOnly);
        Assert.False(TxJournal.Exists(host, paths));
    }

    /// <summary>
    /// Case one pins a size one byte larger than the served file, with the served file's hash. Case
    /// two keeps the size but pins the hash of a single zero byte.
    /// </summary>
    [Theory]
    [InlineData(1, false)]   // the pinned file cut short
    [InlineData(0, true)]    // the right size, other bytes
    public void Downloader_refuses_a_file_that_is_not_the_pinned_one(int sizeDelta, bool wrongHash)
    {
        string net = Sub("net");
        byte[] bytes = Encoding.UTF8.GetBytes(new string('z', 70000));
        File.WriteAllBytes(Path.Combine(net, "setup.exe"), bytes);
        var (host, paths, log) = Sandbox(net);
        var item = new DownloadItem { Name = "Setup", Url = "https://example.invalid/d/setup.exe", FileName = "setup.exe",
            Size = bytes.Length + sizeDelta, Sha256 = wrongHash ? Hash.Sha256(new byte[1]) : Hash.Sha256(bytes.Take(bytes.Length + Math.Min(0, sizeDelta)).ToArray()) };
        var e = Assert.Throws<HashMismatchException>(() => new Downloader(host, paths, log).Fetch(item, null!));
        Assert.StartsWith("The Setup file we downloaded is not the one we tested;", e.Message);
        // A refused file must not be left in the downloads folder.
        Assert.Empty(Directory.GetFiles(paths.Downloads));
    }

    [Fact]
    public void Downloader_fetches_the_pinned_file_and_tells_404_from_offline()
    {
        string net = Sub("net");
        byte[] bytes = Encoding.UTF8.GetBytes("the installer");
        File.WriteAllBytes(Path.Combine(net, "setup.exe"), bytes);
        var (host, paths, log) = Sandbox(net);
        DownloadItem Item(string file) => new() { Name = "Setup", Url = "https://example.invalid/d/" + file, FileName = file, Size = bytes.Length, Sha256 = Hash.Sha256(bytes) };
        // A file the net folder lacks is also reported as a hash mismatch, not as being offline.
        Assert.Throws<HashMismatchException>(() => new Downloader(host, paths, log).Fetch(Item("gone.exe"), null!));
        // The same root with no net folder makes Fetch fail with the no-connection message.
        var offline = new SandboxHost(host.Root!, null);
        Assert.StartsWith("Could not download Setup. There is no internet connection",
            Assert.Throws<DownloadFailedException>(() => new Downloader(offline, paths, log).Fetch(Item("setup.exe"), null!)).Message);
        // The Distinct check shows that the returned path is the only file in the downloads
        // folder, named after FileName.
        string got = new Downloader(host, paths, log).Fetch(Item("setup.exe"), null!);
        Assert.Equal(new[] { Path.Combine(paths.Downloads, "setup.exe") }, Directory.GetFiles(paths.Downloads).Append(got).Distinct());
        Assert.Equal(bytes, File.ReadAllBytes(got));
    }

    private static string ReleaseDir()
    {
        // Walks up from the test binary to the first folder holding release/bundle.json, and
        // throws once it passes the file system root.
        for (var d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); d != null; d = d.Parent)
            if (File.Exists(Path.Combine(d.FullName, "release", "bundle.json"))) return Path.Combine(d.FullName, "release");
        throw new DirectoryNotFoundException("release/bundle.json is not above " + AppDomain.CurrentDomain.BaseDirectory);
    }

    [Fact]
    public void A_payload_file_that_no_longer_matches_its_lock_blocks_the_plan()
    {
        var (host, paths, log) = Sandbox();
        // The release tree is copied into the sandbox so that one payload file can be damaged
        // without touching the repository.
        string copy = Path.Combine(host.Root!, "release"), release = ReleaseDir();
        foreach (string f in Directory.GetFiles(release, "*", SearchOption.AllDirectories))
        {
            string to = Path.Combine(copy, f.Substring(release.Length + 1));
            Directory.CreateDirectory(Path.GetDirectoryName(to)!);
            File.Copy(f, to);
        }
        const string rel = "bridge/titanfall2-srs-tuning.cfg";
        string changed = Path.Combine(copy, "payload", "bridge", "titanfall2-srs-tuning.cfg");
        byte[] b = File.ReadAllBytes(changed);
        // Flipping the low bit of the first byte changes the hash but not the size.
        b[0] ^= 1;
        File.WriteAllBytes(changed, b);
        var payload = Payload.FromDir(host, copy);
        // Verify lists the damaged file by its path under the payload folder, with forward
        // slashes, and the plan turns it into a blocker.
        Assert.Equal(new[] { rel }, payload.Verify());
        var plan = new Installer(host, paths, payload, log, new Options()).MakePlan(new Facts(), null, Mode.Install);
        Assert.Contains("This file: It is damaged (" + rel + "). Please download it again.", plan.Blockers);
    }

    [Fact]
    public void A_running_game_blocks_the_plan_and_GameLink_only_jobs_that_write_its_files()
    {
        var (host, paths, log) = Sandbox();
        // These facts describe an installed game and a runtime file, so with no processes running
        // the plan has no blockers.
        var facts = new Facts
        {
            SteamPath = Path.Combine(host.Root!, "Steam"), GameInstalled = true, GameDir = Path.Combine(host.Root!, "Game"),
            OpenXrRuntime = Path.Combine(host.Root!, "steamxr_win64.json"),
        };
        var installer = new Installer(host, paths, Payload.Embedded(), log, new Options());
        Assert.Empty(installer.MakePlan(facts, null, Mode.Install).Blockers);
        // One game process is enough to give exactly one blocker.
        facts.Game.Add(new ProcInfo("Titanfall2", 50001, null));
        Assert.Equal(new[] { "The game: " + Installer.CloseGame }, installer.MakePlan(facts, null, Mode.Install).Blockers);

        var gl = new ProcInfo("YawVR GameLink", 50002, null);
        // A crash-monitor process asks for the game to be closed even when the link program is
        // also listed. The link program on its own blocks only when the flag is true.
        Assert.Equal(Installer.CloseGame, Installer.Running(new Facts { CrashMonitor = { gl }, GameLink = { gl } }, true));
        Assert.Equal(Installer.CloseGameLink, Installer.Running(new Facts { GameLink = { gl } }, true));
        Assert.Null(Installer.Running(new Facts { GameLink = { gl } }, false));
    }
}
