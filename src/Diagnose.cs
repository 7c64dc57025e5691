namespace Titanfall2VR.Core;

/// <summary>
/// The Check page rows: a small list of question-and-answer lines.
/// </summary>
internal sealed class CheckRow
{
    public string Label;
    public string Status;   // plain words

    /// <summary>A row with the status "Action needed" blocks the plan.</summary>
    public bool Blocks => Status == "Action needed";
    public string Detail;

    public CheckRow(string label, string status, string detail)
    { Label = label; Status = status; Detail = detail; }
}

/// <summary>One file the plan will put in place.</summary>
internal sealed class FileStep
{
    public PayloadFile File;     // what should be there
    public PayloadFile Content;
    public string Target;        // where it stands now
    public FileAction Action;
    public string CurrentSha;    // what stands now, when the file exists
    public bool Tunable;
}

/// <summary>
/// Everything a run will do, decided before anything is changed.
/// </summary>
internal sealed class Plan
{
    public Mode Mode;
    public Version From;             // what the install says it is now
    public Version To;               // what the chosen release is
    public bool NeedOxrmc;
    public bool OxrmcReinstallForIni;
    public bool OxrmcCached;         // the installer is already verified and cached
    public bool NeedShortcuts;
    public bool NeedSelfCopy;
    public bool NeedState;
    public bool ExplicitAfterOxrmc;
    public bool LicenseRequired;
    public State.LicenseRecord LicenseAccepted;
    public Motion Motion;
    /// <summary>
    /// Null when nothing had been chosen yet; kept so a change made after planning can be noticed.
    /// </summary>
    public Motion? MotionBefore;  // what was chosen when the plan was made
    public bool GameLinkFound;
    public bool SimHubFound;
    public bool SrsFound;
    public bool GameLinkPieces;
    public string OxrmcForm;

    /// <summary>True when any write targets the gamelink/ folder.</summary>
    public bool TouchesGameLink => Writes.Any(s => s.File.Rel.StartsWith("gamelink/", StringComparison.Ordinal));

    /// <summary>True when a write targets northstar/ or files must be parked.</summary>
    public bool TouchesGame => Writes.Any(s => s.File.Rel.StartsWith("northstar/", StringComparison.Ordinal)) || Park.Count > 0;
    public List<CheckRow> Checks = new List<CheckRow>();
    public IEnumerable<string> Blockers
        => Checks.Where(c => c.Blocks).Select(c => c.Label + ": " + c.Detail);
    public bool Blocked => Checks.Any(c => c.Blocks);
    public List<string> Notes = new List<string>();

    public List<FileStep> Files = new List<FileStep>();
    /// <summary>
    /// Only Create and Replace count as writes; other actions do not make TouchesGame,
    /// TouchesGameLink or NothingToDo true.
    /// </summary>
    public IEnumerable<FileStep> Writes => Files.Where(f => f.Action == FileAction.Create || f.Action == FileAction.Replace);

    public List<string> Park = new List<string>();
    public List<string> MovedTargets = new List<string>();
    public List<string> KeptFormsOut = new List<string>();
    /// <summary>
    /// True only when there are no writes, no parked or moved files, nothing kept out and no extra
    /// step; checks and notes are not counted.
    /// </summary>
    public bool NothingToDo => !NeedOxrmc && !NeedShortcuts && !NeedSelfCopy && !NeedState
        && !ExplicitAfterOxrmc && !Writes.Any()
        && Park.Count == 0 && MovedTargets.Count == 0 && KeptFormsOut.Count == 0;
    public bool TouchesBridge => Writes.Any(s => s.File.Rel.StartsWith("bridge/", StringComparison.Ordinal));
}
