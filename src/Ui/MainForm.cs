using System.Globalization;
using System.Text;
using Titanfall2VR.Core;

namespace Titanfall2VR.Ui;

/// <summary>
/// The program's window. Each page shows what App, Installer, Player and Uninstaller say, and
/// each button runs their work off the UI thread; the window itself only asks and shows.
/// </summary>
internal sealed class MainForm : Form, IUi
{
    private readonly App app;
    private readonly Panel body = new() { Dock = DockStyle.Fill, AutoScroll = true };
    private readonly FlowLayoutPanel page = new()
    {
        FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true,
        AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(14, 10, 14, 10),
    };
    private readonly TextBox status = new() { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill };
    private readonly ProgressBar progress = new() { Dock = DockStyle.Fill };
    private readonly Button cancel = new() { Text = "Cancel", Dock = DockStyle.Right, Width = 100, Enabled = false };
    private readonly int width;             // the wrapping width of a page's text
    private State? state;
    private Facts? facts;
    private Panel[] lights = [];
    private Label[] lightNames = [];
    private bool argsUsed;                  // the command line's actions are used once, on the first Play page
    private bool playOnShown;
    private bool closeWhenDone;
    private volatile bool cancelled;
    private string mode = "check";          // names the log file, as the headless run does

    /// <summary>The code of the last job's result; 0 when none ran.</summary>
    public int ExitCode { get; private set; }

    /// <summary>The running job, including what the window does with its result; null before the first.</summary>
    internal Task? Work { get; private set; }
    /// <summary>The page shown: check, play, ports, uninstall, recover or message.</summary>
    internal string PageName { get; private set; } = "";
    /// <summary>The page's main button: Install, Update or Repair; Play; Save (ports); Uninstall; put back.</summary>
    internal Button? MainButton { get; private set; }
    internal CheckBox[] LicenseTicks { get; private set; } = [];
    internal CheckBox? ResetTuned { get; private set; }
    /// <summary>The licence text on the check page, when the plan asks for it.</summary>
    internal TextBox? Licence { get; private set; }
    internal string StatusText => status.Text;
    /// <summary>The install record this window works on (null when nothing is installed).</summary>
    internal State? Record => state;

    /// <summary>For the snapshots of a PC with nothing installed: a record of this version, in memory only.</summary>
    internal void StandInRecord() => state ??= new State { BundleVersion = app.Payload.Version.ToString(3) };

    /// <param name="freshStart">True: the command line's actions (--select, --convars, --ports, --play) are not used.</param>
    public MainForm(App app, bool freshStart)
    {
        this.app = app;
        argsUsed = freshStart;
        Text = Bundle.Title;
        ClientSize = new Size(900, 700);
        MinimumSize = new Size(760, 560);
        StartPosition = FormStartPosition.CenterScreen;
        width = ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 40;

        body.Controls.Add(page);
        var header = new FlowLayoutPanel
        {
            Dock = DockStyle.Top, AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false,
            BackColor = Color.FromArgb(30, 34, 44), Padding = new Padding(14, 10, 14, 10),
        };
        header.Controls.Add(NewLabel(Bundle.Title, width, Color.White, 16));
        header.Controls.Add(NewLabel(Bundle.Subtitle, width, Color.Gainsboro));
        var bar = new Panel { Dock = DockStyle.Fill };
        bar.Controls.Add(progress);
        bar.Controls.Add(cancel);
        cancel.Click += (_, _) => { cancelled = true; cancel.Enabled = false; Say("Cancelling..."); };
        var footer = new TableLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, ColumnCount = 1, Padding = new Padding(10, 4, 10, 6) };
        footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        footer.RowStyles.Add(new RowStyle(SizeType.Absolute, 70));
        footer.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
        footer.Controls.Add(status);
        footer.Controls.Add(bar);
        footer.Controls.Add(NewLabel(Bundle.Credit, width));
        var disclaimer = NewLabel(Bundle.Disclaimer, width, Color.DimGray);
        disclaimer.Font = new Font(Font.FontFamily, 7.5f);
        footer.Controls.Add(disclaimer);
        // The control added last is docked first: header and footer, then the page between them.
        Controls.Add(body);
        Controls.Add(footer);
        Controls.Add(header);
        Open();
    }

    // --- opening -------------------------------------------------------------------------

    /// <summary>Picks the page as the headless run picks the job. toPlay: after a finished install, update or repair.</summary>
    internal void Open(bool toPlay = false)
    {
        if (app.HasPending) { ShowRecover(); return; }
        try { state = app.LoadState(); }
        catch (StateDamagedException e) { Refuse(e.Message, 10); return; }
        Job job = toPlay && state != null ? Job.Play : app.Decide(state);
        mode = job.ToString().ToLowerInvariant();
        switch (job)
        {
            case Job.RefuseNewer:
                Refuse(App.NewerMessage(state!), Codes.RefuseNewer);
                break;
            case Job.Uninstall: ShowUninstall(); break;
            case Job.Install or Job.Update or Job.Repair: ShowCheck(job); break;
            default:
                // The play page needs a current install: anything else is installed or updated first.
                if (state == null) ShowCheck(Job.Install);
                else if (state.Version < app.Payload.Version) ShowCheck(Job.Update);
                else if (Gather())
                {
                    bool play = !argsUsed && UseArgs();
                    ShowPlay();
                    if (play) { if (Visible) StartPlay(); else playOnShown = true; }
                }
                break;
        }
    }

    /// <summary>Applies --motion (with --play), --select, --convars and --ports; true when all went well and --play asks to start.</summary>
    private bool UseArgs()
    {
        argsUsed = true;
        var o = app.Opt;
        var steps = new List<Func<RunResult>>();
        if (o.Play && MotionChoice.Parse(o.Motion) is { } wanted && wanted != Motion.None)
            steps.Add(() => app.Select(state!, facts!, wanted));
        if (o.Select != null)
            steps.Add(() => app.Select(state!, facts!, MotionChoice.Parse(o.Select) ?? Motion.None));
        if (o.ConVars != null)
            steps.Add(() => app.SetConVars(state!, o.ConVars));
        if (o.Ports != null)
            steps.Add(() => MotionPorts.Parse(o.Ports, MotionPorts.InUse(state), out string? error) is { } ports
                ? app.SetPorts(state!, ports) : new RunResult(Codes.Blocked, error));
        foreach (var step in steps)
        {
            RunResult r = step();
            Finish(r);
            if (r.Code != Codes.OK) return false;
        }
        return o.Play;
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        if (playOnShown) { playOnShown = false; StartPlay(); }
    }

    // --- pages -----------------------------------------------------------------------------

    private void ShowRecover()
    {
        NewPage("recover", "An earlier run did not finish");
        Line(App.PendingExplained);
        MainButton = Btn("Put back the files", () =>
        {
            mode = "recover";
            Start(() => app.Recover(this), r => { if (r.Code == Codes.OK) Open(); });
        });
        AddRow(MainButton);
    }

    /// <summary>The plan for an install, update or repair: checks, notes, what it does, the licence, and its button.</summary>
    internal void ShowCheck(Job job)
    {
        mode = job.ToString().ToLowerInvariant();
        if (!Gather()) return;
        var inst = app.NewInstaller();
        Plan plan;
        try { plan = inst.MakePlan(facts!, state, App.ModeOf(job)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { Refuse(App.FileInUse(e), Codes.Blocked); return; }
        NewPage("check", job.ToString());

        var checks = new TableLayoutPanel { AutoSize = true, ColumnCount = 3, Margin = new Padding(0, 4, 0, 8) };
        foreach (var c in plan.Checks)
        {
            checks.Controls.Add(NewLabel(c.Label, 190, bold: true));
            checks.Controls.Add(NewLabel(c.Status, 110, c.Status == "OK" ? Color.ForestGreen : c.Blocks ? Color.Firebrick : Color.DarkGoldenrod, bold: true));
            checks.Controls.Add(NewLabel(c.Detail ?? "", width - 320));
        }
        page.Controls.Add(checks);
        foreach (var n in plan.Notes) Line(n, Color.DarkGoldenrod);
        foreach (var line in inst.Describe(plan)) Line("\u2022 " + line);

        byte[]? licence = null;
        if (plan.LicenseRequired)
        {
            licence = app.Payload.Get(Bundle.LicenseFile)?.Bytes();
            Heading(Bundle.LicenseTitle + " v" + Bundle.LicenseVersion + " (effective " + Bundle.LicenseEffective + ")", 10);
            string text = licence == null ? "" : Encoding.UTF8.GetString(licence).TrimStart('\uFEFF');
            Licence = new TextBox { Multiline = true, ReadOnly = true, TabStop = false, ScrollBars = ScrollBars.Vertical, Width = width, Height = 220 };
            page.Controls.Add(Licence);
            // Set once the box has its width: Mono wraps text set earlier at the default width.
            Licence.Text = text.Replace("\r\n", "\n").Replace("\n", "\r\n");
            Line(Bundle.LicenseStatement);
            LicenseTicks = Bundle.LicenseTicks.Select(t => new CheckBox { Text = t, AutoSize = true, UseMnemonic = false }).ToArray();
            foreach (var tick in LicenseTicks) page.Controls.Add(tick);
        }
        if (state != null)
        {
            ResetTuned = new CheckBox { Text = "Reset to the standard settings", AutoSize = true, Checked = app.Opt.ResetTuned };
            ResetTuned.CheckedChanged += (_, _) =>
            {
                // The plan is made again; the licence ticks stay as they were.
                bool[] ticked = LicenseTicks.Select(t => t.Checked).ToArray();
                app.Opt.ResetTuned = ResetTuned.Checked;
                ShowCheck(job);
                for (int i = 0; i < Math.Min(ticked.Length, LicenseTicks.Length); i++) LicenseTicks[i].Checked = ticked[i];
            };
            page.Controls.Add(ResetTuned);
        }

        var go = Btn(job.ToString(), () =>
        {
            if (plan.LicenseRequired && licence != null) plan.LicenseAccepted = inst.LicenseRecordNow(Hash.Sha256(licence));
            // As the headless run: nothing to do is said without running anything.
            if (plan.NothingToDo) { Finish(new RunResult(Codes.OK, "Everything is already in place. Nothing was changed.")); Open(toPlay: true); return; }
            Facts planFacts = facts!;
            State? st = state;
            mode = job.ToString().ToLowerInvariant();
            Start(() => inst.Apply(plan, planFacts, st, this), r => Open(toPlay: r.Code == Codes.OK));
        });
        void Enable() => go.Enabled = !plan.Blocked && LicenseTicks.All(t => t.Checked);
        foreach (var tick in LicenseTicks) tick.CheckedChanged += (_, _) => Enable();
        Enable();
        MainButton = go;
        AddRow(go, Btn("Check again", () => ShowCheck(job)));
    }

    /// <summary>The motion program, Play with its lights, the console settings, and the ways to Ports, Repair and Uninstall.</summary>
    internal void ShowPlay()
    {
        if (!Gather()) return;
        NewPage("play", "Play");
        Motion chosen = MotionChoice.Selected(facts!, state);
        Line("Motion program", bold: true);
        var programs = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
        foreach (Motion m in MotionChoice.Programs)
        {
            var rb = new RadioButton { Text = MotionChoice.Name(m), AutoSize = true, Checked = m == chosen, Enabled = MotionChoice.Installed(facts!, m) };
            rb.CheckedChanged += (_, _) =>
            {
                if (!rb.Checked) return;
                mode = "select";
                Finish(app.Select(state!, facts!, m));
                lightNames[0].Text = Player.LightName(MotionChoice.Selected(facts!, state)) ?? "Motion program";
            };
            programs.Controls.Add(rb);
        }
        page.Controls.Add(programs);

        var play = Btn("Play", StartPlay);
        play.Font = new Font(Font.FontFamily, 12, FontStyle.Bold);
        play.Padding = new Padding(18, 4, 18, 4);
        MainButton = play;
        var row = AddRow(play);
        string[] names = { Player.LightName(chosen) ?? "Motion program", "Game data", "Motion compensation" };
        lights = names.Select(_ => new Panel { Size = new Size(16, 16), BackColor = Color.Silver, Margin = new Padding(16, 12, 4, 0) }).ToArray();
        lightNames = names.Select(n => new Label { Text = n, AutoSize = true, Margin = new Padding(0, 12, 4, 0) }).ToArray();
        for (int i = 0; i < names.Length; i++) { row.Add(lights[i]); row.Add(lightNames[i]); }

        Line("Console settings (on the game's start line)", bold: true);
        var conVars = new TextBox { Text = state!.ConVarsInUse, Width = width - 120 };
        AddRow(conVars, Btn("Save", () => { mode = "convars"; Finish(app.SetConVars(state!, conVars.Text)); }));

        AddRow(Btn("Ports", ShowPorts), Btn("Repair", () => ShowCheck(Job.Repair)), Btn("Uninstall", ShowUninstall));
    }

    /// <summary>The motion link's ports: the standard ones, or a number for each field.</summary>
    internal void ShowPorts()
    {
        NewPage("ports", "Ports");
        MotionPorts inUse = MotionPorts.InUse(state);
        var choice = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false };
        var standard = new RadioButton
        {
            Text = "Standard (" + string.Join(", ", MotionPorts.Fields.Select(f => f.Name + " " + f.Default)) + ")",
            AutoSize = true, UseMnemonic = false, Checked = inUse.IsStandard,
        };
        var custom = new RadioButton { Text = "Custom", AutoSize = true, Checked = !inUse.IsStandard };
        choice.Controls.Add(standard);
        choice.Controls.Add(custom);
        page.Controls.Add(choice);
        var table = new TableLayoutPanel { AutoSize = true, ColumnCount = 2, Margin = new Padding(20, 0, 0, 6) };
        var boxes = MotionPorts.Fields.Select(f =>
        {
            table.Controls.Add(NewLabel(f.Name, 260));
            var box = new TextBox { Text = f.Get(inUse).ToString(CultureInfo.InvariantCulture), Width = 90 };
            table.Controls.Add(box);
            return box;
        }).ToArray();
        page.Controls.Add(table);
        void Enable() { foreach (var b in boxes) b.Enabled = custom.Checked; }
        custom.CheckedChanged += (_, _) => Enable();
        Enable();

        MainButton = Btn("Save", () =>
        {
            mode = "ports";
            MotionPorts ports = MotionPorts.Standard;
            if (custom.Checked)
                for (int i = 0; i < boxes.Length; i++)
                {
                    if (MotionPorts.ParseNumber(boxes[i].Text) is not { } v)
                    { Finish(new RunResult(Codes.Blocked, MotionPorts.RangeMessage(MotionPorts.Fields[i].Name))); return; }
                    MotionPorts.Fields[i].Set(ports, v);
                }
            Finish(app.SetPorts(state!, ports));
        });
        AddRow(MainButton, Btn("Back", ShowPlay));
    }

    /// <summary>What uninstalling does and what stands in its way, and its button.</summary>
    internal void ShowUninstall()
    {
        mode = "uninstall";
        if (state == null) { Refuse("Titanfall 2 VR + Motion is not installed.", Codes.NotInstalled); return; }
        if (!Gather()) return;
        var un = new Uninstaller(app.Host, app.Paths, app.Log, app.Payload);
        var blockers = un.Blockers(facts!, state);
        NewPage("uninstall", "Uninstall");
        Line(Uninstaller.Summary);
        foreach (var b in blockers) Line(b, Color.Firebrick);
        foreach (var d in un.Describe(state)) Line("\u2022 " + d);
        State st = state;
        Facts planFacts = facts!;
        MainButton = Btn("Uninstall", () => Start(() => un.Run(st, planFacts, this), r =>
        {
            // Scheduled whenever the uninstaller set a path, whatever its code, as the headless run does.
            if (un.DeleteAtExit != null) app.Host.DeleteAfterExit(un.DeleteAtExit, un.DeleteAtExitFolder, un.DeleteAtExitParent);
            if (r.Code == Codes.OK) { state = null; ShowMessage(r.Message); }
            else Open();
        }));
        MainButton.Enabled = blockers.Count == 0;
        var row = AddRow(MainButton, Btn("Check again", ShowUninstall));
        if (app.Decide(state) != Job.Uninstall) row.Add(Btn("Back", () => Open()));
    }

    private void ShowMessage(string text)
    {
        NewPage("message", null);
        Line(text);
        AddRow(Btn("Close", Close));
    }

    private void Refuse(string text, int code) { ShowMessage(text); ExitCode = code; }

    /// <summary>Reads the PC afresh; a file in use is said as the headless run says it.</summary>
    private bool Gather()
    {
        try { facts = Locator.Gather(app.Host, app.Paths); return true; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { Refuse(App.FileInUse(e), Codes.Blocked); return false; }
    }

    private void StartPlay()
    {
        mode = "play";
        var player = new Player(app.Host, app.Paths, app.Payload, app.Log, app.Opt);
        State st = state!;
        Start(() => player.Play(st, this), _ => { });
    }

    // --- running work ---------------------------------------------------------------------

    private void Start(Func<RunResult> job, Action<RunResult> done) => Work = Run(job, done);

    private async Task Run(Func<RunResult> job, Action<RunResult> done)
    {
        cancelled = false;
        Busy(true);
        RunResult r;
        try { r = await Task.Run(job); }
        catch (Exception e)
        {
            Busy(false);
            Say("Something went wrong: " + e.GetBaseException().Message);
            if (closeWhenDone) Close();
            throw;
        }
        Busy(false);
        Finish(r);
        // What follows the job may start the next one (--play after an install), so it comes last.
        if (closeWhenDone) Close(); else done(r);
    }

    private void Busy(bool on)
    {
        page.Enabled = !on;
        cancel.Enabled = on;
        progress.Value = 0;
        progress.Style = on ? ProgressBarStyle.Marquee : ProgressBarStyle.Blocks;
    }

    private void Finish(RunResult r) { ExitCode = r.Code; Say(r.Message); }

    private void Say(string line) => status.AppendText((status.TextLength > 0 ? "\r\n" : "") + line);

    /// <summary>Closing while a job runs asks it to stop and closes once it has; a second close does not wait.</summary>
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        if (Work is { IsCompleted: false } && !closeWhenDone)
        {
            cancelled = closeWhenDone = true;
            e.Cancel = true;
            Say("Stopping: the window closes when the current step has ended.");
        }
        base.OnFormClosing(e);
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        app.Log.Write("exit code " + ExitCode);
        app.Log.Flush(app.Paths, mode);
        base.OnFormClosed(e);
    }

    // --- IUi: called from the work's thread -----------------------------------------------

    public void Status(string line) => OnUi(() => Say(line));

    public void Progress(int percent) => OnUi(() =>
    {
        progress.Style = ProgressBarStyle.Blocks;
        progress.Value = Math.Max(0, Math.Min(100, percent));
    });

    /// <summary>A small dialog whose two buttons carry the given words.</summary>
    public bool Ask(string message, string yes, string no) => OnUiWait(() =>
    {
        using var dialog = new Form
        {
            Text = Bundle.Title, FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent,
            MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
        };
        var flow = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, Padding = new Padding(14) };
        flow.Controls.Add(NewLabel(message, 440));
        var buttons = new FlowLayoutPanel { AutoSize = true, Margin = new Padding(0, 12, 0, 0) };
        var y = new Button { Text = yes, AutoSize = true, DialogResult = DialogResult.Yes };
        var n = new Button { Text = no, AutoSize = true, DialogResult = DialogResult.No };
        buttons.Controls.Add(y);
        buttons.Controls.Add(n);
        flow.Controls.Add(buttons);
        dialog.Controls.Add(flow);
        dialog.AcceptButton = y;
        dialog.CancelButton = n;
        return dialog.ShowDialog(this) == DialogResult.Yes;
    });

    /// <summary>Said in the status area, so the work that says it goes on.</summary>
    public void Tell(string message) => OnUi(() => Say(message));

    public string? ChooseFile(string title, string what) => OnUiWait(() =>
    {
        using var pick = new OpenFileDialog { Title = title, Filter = what + " (*.exe)|*.exe|All files (*.*)|*.*", CheckFileExists = true };
        return pick.ShowDialog(this) == DialogResult.OK ? pick.FileName : null;
    });

    /// <summary>The Play page's lights: green on, red off, grey unknown.</summary>
    public void Lights(string? program, bool? running, bool? gameData, bool? motion) => OnUi(() =>
    {
        if (lights.Length == 0) return;
        lightNames[0].Text = program ?? "Motion program";
        bool?[] on = { running, gameData, motion };
        for (int i = 0; i < lights.Length; i++)
            lights[i].BackColor = on[i] == true ? Color.LimeGreen : on[i] == false ? Color.Firebrick : Color.Silver;
    });

    public bool Cancelled => cancelled;

    private void OnUi(Action a) { if (InvokeRequired) BeginInvoke(a); else a(); }

    private T OnUiWait<T>(Func<T> f) => InvokeRequired ? (T)Invoke(f) : f();

    // --- building pages -------------------------------------------------------------------

    private void NewPage(string name, string? heading)
    {
        PageName = name;
        MainButton = null;
        LicenseTicks = [];
        ResetTuned = null;
        Licence = null;
        lights = [];
        lightNames = [];
        foreach (Control c in page.Controls.Cast<Control>().ToList()) c.Dispose();
        page.Controls.Clear();
        body.AutoScrollPosition = Point.Empty;
        if (heading != null) Heading(heading, 14);
    }

    /// <summary>Scrolls to the end of the page (the snapshots' licence, its ticks and the button).</summary>
    internal void ScrollToEnd() => body.AutoScrollPosition = new Point(0, page.Height);

    private void Heading(string text, float size) => page.Controls.Add(NewLabel(text, width, null, size));

    private void Line(string text, Color? colour = null, bool bold = false) => page.Controls.Add(NewLabel(text, width, colour, bold: bold));

    private Label NewLabel(string text, int wrap, Color? colour = null, float size = 0, bool bold = false)
    {
        var l = new Label { Text = text, AutoSize = true, UseMnemonic = false, MaximumSize = new Size(wrap, 0), Margin = new Padding(0, 3, 0, 3) };
        if (colour is { } c) l.ForeColor = c;
        if (size > 0 || bold) l.Font = new Font(Font.FontFamily, size > 0 ? size : Font.Size, FontStyle.Bold);
        // The wrapped height, so a page laid out by its labels' sizes holds all of their lines.
        l.MinimumSize = new Size(0, l.GetPreferredSize(new Size(wrap, 0)).Height);
        return l;
    }

    private static Button Btn(string text, Action click)
    {
        var b = new Button { Text = text, AutoSize = true, Padding = new Padding(8, 2, 8, 2), Margin = new Padding(0, 6, 8, 6) };
        b.Click += (_, _) => click();
        return b;
    }

    /// <summary>A row of controls on the page; more can be added to it.</summary>
    private Control.ControlCollection AddRow(params Control[] controls)
    {
        var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 4, 0, 4) };
        row.Controls.AddRange(controls);
        page.Controls.Add(row);
        return row.Controls;
    }
}
