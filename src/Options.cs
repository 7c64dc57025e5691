namespace Titanfall2VR.Core;

/// <summary>
/// What the user asked for when launching us. At most one of --install, --play, --repair,
/// --uninstall, --recover, --select or --convars (without --play) may be given.
///
/// --motion auto|gamelink|simhub|srs tells a launch which motion source to use; --select
/// gamelink|simhub|srs picks one source instead.
///
/// --yes, --net-dir, --payload-dir and --snapshot are test switches and need --root.
/// </summary>
internal sealed class Options
{
    /// <summary>"auto", "gamelink", "simhub" or "srs".</summary>
    public string Motion = "auto";
    public string Root;          // isolated install root
    public string NetDir;
    public string LogFile;
    public string PayloadDir;    // folder with extracted release files
    public string OxrmcInstaller;
    public string SnapshotDir;

    public bool DryRun;
    public bool Yes;
    public bool Install;
    public bool Play;
    public bool Repair;
    public bool Uninstall;
    public bool Recover;          // only put back what an unfinished run changed
    public bool ResetTuned;
    public bool SnapshotScreens;

    /// <summary>"gamelink", "simhub" or "srs": the one motion source to select.</summary>
    public string Select;

    /// <summary>Console commands to apply, one line. Without Play this is an action of its own.</summary>
    public string ConVars;

    /// <summary>The --ports form of MotionPorts.Parse: "default", or srs=N and simhub=N joined by commas.</summary>
    public string Ports;

    /// <summary>
    /// DryRun alone is headless; otherwise only --yes under a --root runs without asking.
    /// </summary>
    public bool Headless => (Root != null && (Yes || DryRun)) || DryRun;

    /// <summary>
    /// Reads the command line. Returns null and sets error when it is not usable.
    /// </summary>
    public static Options Parse(string[] args, out string error)
    {
        error = null;
        var o = new Options();
        for (int i = 0; i < args.Length; i++)
        {
            string a = args[i];
            // Reads the switch's value and moves i past it, so the loop does not treat that value
            // as a switch of its own.
            string Next()
            {
                // A missing value comes out as ArgumentException and is turned into the returned
                // error below.
                if (i + 1 >= args.Length) throw new ArgumentException(a + " needs a value");
                return args[++i];
            }
            try
            {
                // Switch names are matched case-insensitively; values keep their case except
                // --motion and --select, which are lowered.
                switch (a.ToLowerInvariant())
                {
                    case "--install": o.Install = true; break;
                    case "--play": o.Play = true; break;
                    case "--repair": o.Repair = true; break;
                    case "--uninstall": o.Uninstall = true; break;
                    case "--recover": o.Recover = true; break;
                    case "--reset-tuned": o.ResetTuned = true; break;
                    case "--dry-run": o.DryRun = true; break;
                    case "--yes": o.Yes = true; break;
                    case "--root": o.Root = Next(); break;
                    case "--net-dir": o.NetDir = Next(); break;
                    case "--log": o.LogFile = Next(); break;
                    case "--payload-dir": o.PayloadDir = Next(); break;
                    case "--oxrmc-installer": o.OxrmcInstaller = Next(); break;
                    case "--motion": o.Motion = Next().ToLowerInvariant(); break;
                    case "--select": o.Select = Next().ToLowerInvariant(); break;
                    case "--convars": o.ConVars = Next(); break;
                    case "--ports": o.Ports = Next(); break;
                    case "--snapshot": o.SnapshotDir = Next(); break;
                    case "--snapshot-screens": o.SnapshotScreens = true; break;
                    // Any unknown word stops the parse, including a value given to a switch that
                    // takes none.
                    default: error = "Unknown option: " + a; return null;
                }
            }
            catch (ArgumentException e) { error = e.Message; return null; }
        }
        // Count the actions that exclude one another; --select counts as an action because it
        // changes the stored choice instead of launching.
        int actions = (o.Install ? 1 : 0) + (o.Play ? 1 : 0) + (o.Repair ? 1 : 0)
            + (o.Uninstall ? 1 : 0) + (o.Recover ? 1 : 0) + (o.Select != null ? 1 : 0);
        // --convars on its own is its own action; with Play it goes along with the launch.
        int standalone = o.ConVars != null && !o.Play ? 1 : 0;
        // Two or more actions are refused, so a command never runs half of one request and half of
        // another.
        if (actions + standalone > 1)
        { error = "Choose one of --install, --play, --repair, --uninstall, --recover, --select, --convars."; return null; }
        // Without --root these switches would act on the real install, so they are only accepted
        // with an isolated root.
        if (o.Root == null && (o.Yes || o.NetDir != null || o.PayloadDir != null || o.SnapshotDir != null || o.SnapshotScreens))
        { error = "--yes, --net-dir, --payload-dir and --snapshot are test switches and need --root."; return null; }
        if (o.SnapshotScreens && o.SnapshotDir == null)
        { error = "--snapshot-screens needs --snapshot <folder>."; return null; }
        // Parse must yield a real source; Motion.None is read as not recognised, so "none" is
        // refused here like a typo.
        if (o.Motion != "auto" && MotionChoice.Parse(o.Motion).GetValueOrDefault(Titanfall2VR.Core.Motion.None) == Titanfall2VR.Core.Motion.None)
        { error = "--motion must be auto, gamelink, simhub or srs."; return null; }
        if (o.Select != null && MotionChoice.Parse(o.Select).GetValueOrDefault(Titanfall2VR.Core.Motion.None) == Titanfall2VR.Core.Motion.None)
        { error = "--select must be gamelink, simhub or srs."; return null; }
        // The same check that other readers of the line use, so what passes here also passes
        // there; its reason becomes the message.
        if (o.ConVars != null && ConVarLine.Check(o.ConVars) != null)
        { error = "--convars: " + ConVarLine.Check(o.ConVars); return null; }
        return o;
    }
}

/// <summary>
/// The console settings one line may hold, and how we check it.
///
/// Only console settings and their values are allowed: a setting starts with "+", a value is a
/// number or a word, and there is no room for a ";" or any other punctuation.
///
/// One place decides, so every reader of the line agrees.
/// </summary>
internal static class ConVarLine
{
    /// <summary>Longer and we refuse it.</summary>
    public const int MaxLength = 400;

    /// <summary>
    /// The words the user wrote, in order, split on any whitespace. The single-line form
    /// ("+a 1 +b 2") and the multi-line form, one setting and its values to a line
    /// ("+a 1" newline "+b 2"), give the same words.
    /// </summary>
    public static string[] Tokens(string text)
        => (text ?? "").Split((char[])null, StringSplitOptions.RemoveEmptyEntries);

    /// <summary>Null when the line is usable, otherwise why it is not.</summary>
    public static string Check(string text)
    {
        // Null means no line at all, which is usable; empty or blank text is treated the same way
        // below.
        if (text == null) return null;
        if (text.Length > MaxLength)
            return "it is longer than " + MaxLength + " characters.";
        string[] tokens = Tokens(text);
        if (tokens.Length == 0) return null;
        // The first word must be a setting, so a line cannot open with a bare value that has
        // nothing to belong to.
        if (!Name.IsMatch(tokens[0]))
            return "it must start with a console setting such as +tf2vr_turn_speed.";
        foreach (string t in tokens)
        {
            // Every word is either a setting or a value, so a ";", a quote or a second command
            // never gets through.
            if (!Name.IsMatch(t) && !Value.IsMatch(t))
                return "'" + t + "' is not a console setting (+name) or a plain value. " +
                       "Only console settings and their values can go here.";
        }

        return null;
    }
    private static readonly System.Text.RegularExpressions.Regex Name =
        new System.Text.RegularExpressions.Regex(@"^\+[A-Za-z_][A-Za-z0-9_]*$");
    /// <summary>
    /// Numbers such as "-1.5" or "0.75", or plain words such as "true" or "map_a"; a leading "-" is
    /// only allowed before a digit.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex Value =
        new System.Text.RegularExpressions.Regex(@"^(-?[0-9][0-9.]*|[A-Za-z0-9_.]+)$");

    /// <summary>The line with its spacing made to our form: the words joined by single spaces.</summary>
    public static string Normal(string text) => string.Join(" ", Tokens(text));
}
