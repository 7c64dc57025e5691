using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Titanfall2VR.Core;

/// <summary>
/// One recorded step of a run, kept so the step can be undone.
/// </summary>
internal sealed class UndoStep
{
    public string? Kind { get; set; }
    public string? Target { get; set; }
    public string? From { get; set; }
    public string? Sha256 { get; set; }
    /// <summary>
    /// Attributes is left out of the JSON when null, so records without it stay as they were.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? Attributes { get; set; }
}

internal sealed class JournalHeader
{
    public string Job { get; set; } = null!;
    public string StartedAt { get; set; } = null!;
    public string BackupDir { get; set; } = null!;
    /// <summary>
    /// Only this header field may be null; the others start as null! and are expected to be filled
    /// before use.
    /// </summary>
    public string? CreatedTop { get; set; }
}

/// <summary>
/// What an undo could and could not put back.
/// </summary>
internal sealed class UndoOutcome
{
    public List<string> Failed = new();
    public bool SavedCopyMissing;
    /// <summary>True when nothing failed.</summary>
    public bool Clean => Failed.Count == 0;

    /// <summary>
    /// A missing saved copy changes the advice: retrying cannot help, so it points to the Recycle
    /// Bin or to deleting the journal file.
    /// </summary>
    public string Advice(string backupDir, string journalFile) =>
        SavedCopyMissing
            ? "The saved copies of the items marked 'missing' are gone from " +
                $"{backupDir}. If that folder was deleted, put it back from the " +
                "Recycle Bin, then start this program again. If the saved " +
                "copies are gone for good, those files cannot be put back by " +
                $"this program: delete {journalFile} to let it go on, and it " +
                "will treat what is there as its own."
            : "Close any program that is using them, then start this program " +
                "again: it finishes putting them back first. Nothing is lost: " +
                $"the saved copies are in {backupDir}.";
}

/// <summary>Thrown when the saved copy to restore from is missing.</summary>
internal sealed class SavedCopyMissingException : IOException
{
    /// <summary>
    /// The message names the missing path, so it can be shown to the user as is.
    /// </summary>
    public SavedCopyMissingException(string from) : base($"its saved copy {from} is missing") { }
}

/// <summary>Putting files back exactly as they were: their bytes and the marks that matter.</summary>
internal static class Undo
{
    private const FileAttributes Marks = FileAttributes.ReadOnly | FileAttributes.Hidden | FileAttributes.System;

    /// <summary>The read-only, hidden and system marks of a file that must be put back, null when none.</summary>
    public static int? MarksToKeep(Titanfall2VR.Host.IHost host, string path)
    {
        int marks = host.GetAttributes(path) & (int)Marks;
        return marks == 0 ? null : marks;
    }

    /// <summary>The saved copy back whole: written beside the target, moved over it, then its marks.</summary>
    public static void PutWhole(Titanfall2VR.Host.IHost host, string from, string target, int? attributes)
    {
        if (!host.FileExists(from)) throw new SavedCopyMissingException(from);
        string tmp = Beside(target);
        host.CopyFile(from, tmp, true);
        if (host.FileExists(target)) host.MakeWritable(target);
        host.MoveFile(tmp, target);
        if (attributes is int a) host.SetAttributes(target, (host.GetAttributes(target) & ~(int)Marks) | a);
    }

    /// <summary>Settles what an interrupted <see cref="PutWhole"/> left beside the path: a copy
    /// that may be cut short, so it goes.</summary>
    public static void Tidy(Titanfall2VR.Host.IHost host, string path)
    {
        string tmp = Beside(path);
        if (!host.FileExists(tmp)) return;
        host.MakeWritable(tmp);
        host.DeleteFile(tmp);
    }

    /// <summary>Removes the folder and its subfolders when no file is left in them, and nothing else.</summary>
    public static void CleanEmpty(Titanfall2VR.Host.IHost host, string folder)
    {
        if (!host.DirExists(folder)) return;
        foreach (string d in host.ListDirs(folder, "*").ToList()) CleanEmpty(host, d);
        host.DeleteDirIfEmpty(folder);
    }

    private static string Beside(string path) => path + ".evrovo-tmp";
}
