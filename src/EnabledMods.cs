using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Titanfall2VR.Core;

/// <summary>
/// Reads and rewrites the EVROVO.Motion section of enabledmods.json.
/// Pure: reads bytes, writes bytes.
/// </summary>
internal static class EnabledMods
{
    /// <summary>
    /// The mod versions registered under EVROVO.Motion, or null when the file is
    /// not valid JSON or the section is not a JSON object.
    /// </summary>
    public static List<string>? Versions(byte[] file)
    {
        // Bad JSON or a wrong node type gives null rather than an exception, so callers can tell
        // "unreadable" from an empty section.
        try
        {
            if (JsonNode.Parse(IniRead.Text(file)) is JsonObject root
                && root[Bundle.NorthstarModName] is JsonObject section)
            {
                // Only the keys are kept; the values under each version are not read.
                return section.Select(kv => kv.Key).ToList();
            }
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        {
        }

        return null;
    }

    /// <summary>
    /// The file without its EVROVO.Motion entries, or null when nothing should be
    /// written back: the file cannot be parsed, the section is missing, or no
    /// entry is left to remove.
    ///
    /// With no versionsBefore the whole section is removed; otherwise only the
    /// versions that versionsBefore does not name are removed from it.
    ///
    /// When before parses to the same JSON as the result, before is returned as
    /// it is, keeping its bytes. Otherwise the result is written indented, with
    /// CRLF line endings when the current file uses them, as UTF-8 without a BOM.
    /// </summary>
    public static byte[]? Without(byte[] now, List<string>? versionsBefore, byte[]? before)
    {
        JsonObject root;
        JsonObject section;
        try
        {
            if (JsonNode.Parse(IniRead.Text(now)) is not JsonObject r
                || r[Bundle.NorthstarModName] is not JsonObject sec)
            {
                return null;
            }

            root = r;
            section = sec;
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        {
            return null;
        }

        // Keys are matched ordinally, so a version that differs from versionsBefore only in case
        // counts as new and is removed.
        var versions = section.Select(kv => kv.Key)
            .Where(k => versionsBefore == null
                || !versionsBefore.Contains(k, StringComparer.Ordinal))
            .ToList();
        // Nothing new to remove means null, so an unchanged file is not rewritten.
        if (versions.Count == 0)
        {
            return null;
        }

        if (versionsBefore == null)
        {
            // With no earlier list every key is new, so the section goes as a whole instead of
            // being left empty.
            root.Remove(Bundle.NorthstarModName);
        }
        else
        {
            foreach (var v in versions)
            {
                section.Remove(v);
            }
        }

        if (before != null)
        {
            try
            {
                // When the result matches before, its original bytes are handed back, keeping its
                // formatting and encoding.
                if (JsonNode.DeepEquals(
                    JsonNode.Parse(IniRead.Text(before)), root))
                {
                    return before;
                }
            }
            catch (Exception ex) when (ex is JsonException or InvalidOperationException)
            {
            }
        }

        var text = root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }).Replace("\r\n", "\n");
        // ToJsonString writes the platform's newline, made LF here; the current file decides
        // whether the output switches to CRLF.
        if (IniRead.Text(now).Contains("\r\n"))
        {
            text = text.Replace("\n", "\r\n");
        }

        // No BOM is written, whatever the input had.
        return new UTF8Encoding(false).GetBytes(text);
    }
}
