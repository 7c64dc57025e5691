using System.Text.Json;
using System.Text.Json.Serialization;
using Titanfall2VR.Host;

namespace Titanfall2VR.Core;

/// <summary>The install record was there but damaged. We can't tell what the last run did, so we change nothing and send the user to the publisher for a fresh copy.</summary>
internal sealed class StateDamagedException : Exception
{
    public StateDamagedException(string file, string why) : base(
        "This program's install record (" + file + ") is damaged (" + why + "), so it cannot tell what it changed on this PC. " +
        "Nothing was changed. Your original files are kept in the backups folder next to it; each backup folder has a manifest.json that lists where every file came from. " +
        "Please contact EVROVO Studios where you got this file before installing again.")
    {
    }
}

/// <summary>
/// The authoritative uninstall list. Whatever was here when we last wrote it is what comes out; whatever was added since is on the PC unknown, and we leave it alone.
/// </summary>
internal sealed class State
{
    public string BundleVersion { get; set; }
    public string InstalledAt { get; set; }
    /// <summary>When the last change, install or remove, finished.</summary>
    public string UpdatedAt { get; set; }
    public bool OxrmcInstalledByUs { get; set; }
    /// <summary>An install or remove started but did not finish.</summary>
    public bool UninstallIncomplete { get; set; }
    /// <summary>
    /// Written only when true, so records that never finished an uninstall restore stay free of the
    /// field.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool UninstallRestored { get; set; }
    public LicenseRecord? License { get; set; }

    /// <summary>What kind of motion this PC is fitted for.</summary>
    public string MotionProgram { get; set; }

    /// <summary>
    /// The two console variables the turn is written with. A property like the rest so an old record with neither line reads as none, and a new field's absence reads as the default rather than failing the load.
    /// JsonIgnoreWhenNull keeps a record that never asked for anything reading exactly as it did before this field existed.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ConVars { get; set; }

    /// <summary>The motion ports chosen on the Ports page; left out when null (the standard ports).</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public MotionPorts? Ports { get; set; }

    /// <summary>The shape our configuration line was written for.</summary>
    public string OxrmcForm { get; set; }

    public EnabledModsRecord EnabledModsBefore { get; set; }

    /// <summary>
    /// The GameLink folder's own configuration file existed before we wrote it. Only present on older records.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? GameLinkProfileExistedBefore { get; set; }

    public List<FileRecord> Files { get; set; } = new();
    public List<ParkRecord> Parked { get; set; } = new();      // files we moved out of the way and put back on remove
    public List<string> Shortcuts { get; set; } = new();
    /// <summary>
    /// Shortcut paths are looked up ignoring case, matching how Windows treats file names.
    /// Deserializing fills this dictionary rather than replacing it, so a load keeps the comparer.
    /// </summary>
    [JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
    public Dictionary<string,string> ShortcutOriginals { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public List<string> CreatedDirs { get; set; } = new();
    public List<string> Backups { get; set; } = new();

    static readonly JsonSerializerOptions Opts = new() { WriteIndented = true };

    public sealed class FileRecord
    {
        public string Payload { get; set; }
        public string Target { get; set; }
        public string Sha256 { get; set; }
        public bool Tunable { get; set; }
        public bool ExistedBefore { get; set; }
        public string OriginalBackup { get; set; }
        public string OriginalSha256 { get; set; }
        /// <summary>
        /// Null means the attributes were left as they were, and the field is then not written at
        /// all.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public int? OriginalAttributes { get; set; }   // prior file attributes if we changed them (cleared/removed read-only)
    }

    public sealed class ParkRecord
    {
        public string Original { get; set; }
        public string Stored { get; set; }
        public string Sha256 { get; set; }
    }

    public sealed class EnabledModsRecord
    {
        public bool Existed { get; set; }
        /// <summary>A copy of the original under backups/.</summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? Saved { get; set; }
        /// <summary>What the file held the first time we read it.</summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? Sha256 { get; set; }
        /// <summary>The same file as a plain list of each mod's name and version.</summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public List<string>? Versions { get; set; }
    }

    public sealed class LicenseRecord
    {
        public string Version { get; set; }
        public string EffectiveDate { get; set; }
        public string Sha256 { get; set; }
        public string AcceptedAtUtc { get; set; }
        public string ExeVersion { get; set; }
    }

    public static State? Load(IHost host, Paths p)
    {
        // No record means nothing was installed; callers get null rather than an error.
        if (!host.FileExists(p.StateFile)) return null;
        byte[] bytes;
        try { bytes = host.ReadAllBytes(p.StateFile); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { throw new StateDamagedException(p.StateFile, ex.Message); }
        // We never write an empty record, so an empty file is damage.
        if (bytes.Length == 0) throw new StateDamagedException(p.StateFile, "it is empty");
        State? s;
        // The same options are used to write and read, so a record this program saved always reads
        // back with the same shape.
        try { s = JsonSerializer.Deserialize<State>(System.Text.Encoding.UTF8.GetString(bytes), Opts); }
        catch (JsonException ex) { throw new StateDamagedException(p.StateFile, "it is not readable: " + ex.Message.Split('.')[0]); }
        // A record that parses but lacks the version or the file list is as damaged as one that cannot be read.
        if (s is null || string.IsNullOrEmpty(s.BundleVersion) || s.Files is null)
            throw new StateDamagedException(p.StateFile, "it is incomplete");
        return s;
    }
    public byte[] ToBytes() => System.Text.Encoding.UTF8.GetBytes(JsonSerializer.Serialize(this, Opts));

    /// <summary>A copy that shares nothing with it: edit the copy, Save it, and everything still standing on disk is the original until that write lands.</summary>
    public State Clone() => JsonSerializer.Deserialize<State>(JsonSerializer.Serialize(this, Opts), Opts)!;

    /// <summary>Through a temp file, never the record itself: an install or remove that stops mid-write must never be left holding half a record.</summary>
    public void Save(IHost host, Paths p)
    {
        // The temp name sits beside the record so the final move stays on the same volume and
        // replaces the record in one step.
        string tmp = p.StateFile + ".evrovo-tmp";
        try
        {
            // A leftover temp file from an earlier stopped save may be read-only; it is cleared
            // and removed so the new write starts from nothing.
            if (host.FileExists(tmp)) { host.MakeWritable(tmp); host.DeleteFile(tmp); }
            // The bytes are flushed before the move, so the record is only ever replaced by a
            // complete copy.
            host.WriteAllBytesDurable(tmp, ToBytes());
            host.MoveFile(tmp, p.StateFile);
        }
        catch (Exception ex) when (ex is not GuardViolation)
        {
            // Cleanup failure is swallowed so the original error is the one rethrown; a guard
            // violation is never swallowed here or above.
            try { if (host.FileExists(tmp)) host.DeleteFile(tmp); } catch (Exception ex2) when (ex2 is not GuardViolation) { }
            throw;
        }
    }

    /// <summary>
    /// What the turn will be written with when these files go down.
    /// </summary>
    [JsonIgnore]
    public string ConVarsInUse => ConVars ?? Bundle.DefaultConVars;

    public const string FormGameLink = "gamelink";
    public const string FormOwn = "own";
    /// <summary>
    /// Any motion other than GameLink gets its own tracker folder; GameLink uses GameLink's.
    /// </summary>
    public static string FormFor(Motion m) => m != Motion.GameLink ? FormOwn : FormGameLink;
    /// <summary>
    /// Any form other than exactly "gamelink" maps to the own-tracker path, including unknown
    /// values.
    /// </summary>
    public static string FormRel(string form) => form is FormGameLink ? Bundle.OxrmcGameIniRel : Bundle.OxrmcOwnTrackerRel;
    /// <summary>Missing is exactly GameLink's folder, because that was the only place the file could be before the tool knew of the other.</summary>
    [JsonIgnore]
    public string FormInPlace => OxrmcForm ?? FormGameLink;

    [JsonIgnore]
    public bool TouchesGameLink => Files.Any(IsGameLink);

    /// <summary>
    /// Payload paths are compared exactly, case included; the first match wins if a payload is
    /// listed twice.
    /// </summary>
    public FileRecord? FileFor(string payloadRel) => Files.FirstOrDefault(f => f.Payload == payloadRel);

    /// <summary>
    /// The prefix checks are ordinal and case-sensitive, and a null record or payload counts as no
    /// match.
    /// </summary>
    public static bool IsBridge(FileRecord? r) => r?.Payload is not null && r.Payload.StartsWith("bridge/", StringComparison.Ordinal);
    public static bool IsGameLink(FileRecord? r) => r?.Payload is not null && r.Payload.StartsWith("gamelink/", StringComparison.Ordinal);
    public static bool IsNorthstar(FileRecord? r) => r?.Payload is not null && r.Payload.StartsWith("northstar/", StringComparison.Ordinal);

    /// <summary>
    /// An unparsable or missing version reads as 0.0, so it compares lower than any real bundle
    /// version.
    /// </summary>
    public Version Version => Version.TryParse(BundleVersion, out var v) ? v : new Version(0, 0);
}
