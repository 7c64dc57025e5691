using System.Text.Json;
using Titanfall2VR.Host;

namespace Titanfall2VR.Core;

/// <summary>
/// The write-ahead record of one install, update or repair: each step that undoes a change is on
/// disk before the change is made, so a run stopped part way can be put back (App.Recover).
/// </summary>
internal sealed class TxJournal
{
    private readonly IHost host;
    private readonly Log log;

    public JournalHeader Header { get; private set; } = null!;
    public List<UndoStep> Steps { get; private set; } = new();
    public string FilePath { get; }

    private TxJournal(IHost host, Paths paths, Log log) { this.host = host; this.log = log; FilePath = PathOf(paths); }

    private static string PathOf(Paths p) => Path.Combine(p.Install, "unfinished-run.json");

    public static bool Exists(IHost host, Paths paths) => host.FileExists(PathOf(paths));

    /// <summary>Starts the record of a run, on disk before it returns.</summary>
    public static TxJournal Begin(IHost host, Paths paths, Log log, JournalHeader header)
    {
        var j = new TxJournal(host, paths, log) { Header = header };
        j.Write();
        return j;
    }

    /// <summary>The record an earlier run left; InvalidDataException when it can't be read.</summary>
    public static TxJournal Load(IHost host, Paths paths, Log log)
    {
        var j = new TxJournal(host, paths, log);
        try
        {
            var rec = JsonSerializer.Deserialize<Record>(host.ReadAllBytes(j.FilePath));
            if (rec?.Header == null || rec.Steps == null) throw new JsonException("it is incomplete");
            j.Header = rec.Header;
            j.Steps = rec.Steps;
        }
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException)
        {
            throw new InvalidDataException("The record of the unfinished run (" + j.FilePath + ") could not be read (" + e.Message.TrimEnd('.') + "), so nothing was put back.");
        }
        return j;
    }

    /// <summary>Writes a step down before the change it undoes.</summary>
    public void Add(UndoStep step)
    {
        Steps.Add(step);
        Write();
    }

    /// <summary>The run is final: its record goes.</summary>
    public void Commit() => host.DeleteFile(FilePath);

    /// <summary>Undoes the steps newest first, the folders once the files in them are undone, going
    /// on past a step that fails. The record is removed only when nothing failed.</summary>
    public UndoOutcome Rollback(Paths paths)
    {
        var outcome = new UndoOutcome();
        foreach (var s in Enumerable.Reverse(Steps).OrderBy(s => s.Kind == "remove-empty-dir"))
        {
            try
            {
                UndoOne(s);
                log.Write("undone: " + s.Kind + " " + s.Target);
            }
            catch (SavedCopyMissingException)
            {
                outcome.SavedCopyMissing = true;
                outcome.Failed.Add(s.Target + " (missing)");
                log.Write("could not undo " + s.Kind + " " + s.Target + ": its saved copy " + s.From + " is missing");
            }
            catch (Exception e) when (e is not GuardViolation)
            {
                outcome.Failed.Add(s.Target + " (" + e.Message.TrimEnd('.') + ")");
                log.Write("could not undo " + s.Kind + " " + s.Target + ": " + e.Message);
            }
        }
        if (outcome.Clean)
        {
            host.DeleteFile(FilePath);
            if (Header.CreatedTop != null) Undo.CleanEmpty(host, Header.CreatedTop);
        }
        return outcome;
    }

    private void UndoOne(UndoStep s)
    {
        switch (s.Kind)
        {
            case "restore-file":
                if (s.Sha256 != null && host.FileExists(s.From!) && Hash.Sha256File(host, s.From!) != s.Sha256)
                    throw new IOException("its saved copy " + s.From + " does not match what was saved");
                Undo.PutWhole(host, s.From!, s.Target!, s.Attributes);
                break;
            case "delete-file":
                if (host.FileExists(s.Target!)) { host.MakeWritable(s.Target!); host.DeleteFile(s.Target!); }
                Undo.Tidy(host, s.Target!);
                break;
            case "remove-empty-dir":
                if (host.DirExists(s.Target!)) host.DeleteDirIfEmpty(s.Target!);
                break;
            case "unpark":
                if (host.FileExists(s.From!)) host.MoveFile(s.From!, s.Target!);
                else if (!host.FileExists(s.Target!)) throw new SavedCopyMissingException(s.From!);
                break;
            default:
                throw new InvalidDataException("unknown step '" + s.Kind + "'");
        }
    }

    private void Write()
    {
        string tmp = FilePath + ".evrovo-tmp";
        host.WriteAllBytesDurable(tmp, JsonSerializer.SerializeToUtf8Bytes(new Record { Header = Header, Steps = Steps }));
        host.MoveFile(tmp, FilePath);
    }

    private sealed class Record
    {
        public JournalHeader Header { get; set; } = null!;
        public List<UndoStep> Steps { get; set; } = null!;
    }
}
