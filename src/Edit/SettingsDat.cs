using System.Text.Json.Nodes;

namespace Titanfall2VR.Core.Edit;

/// <summary>GameLink's settings.dat, read only: a JSON object of its settings.</summary>
internal sealed class SettingsDat
{
    private readonly JsonObject? root;

    public SettingsDat(byte[] bytes)
    {
        try { root = JsonNode.Parse(IniRead.Text(bytes)) as JsonObject; }
        catch (System.Text.Json.JsonException) { root = null; }
    }

    /// <summary>True when the file reads as a JSON object.</summary>
    public bool Usable => root != null;

    /// <summary>A setting's text ("true"/"false" for booleans); a dotted key such as
    /// "MotionComp.TrackerMemoryFile" walks nested objects. Null when absent.</summary>
    public string? Raw(string key)
    {
        JsonNode? node = root;
        foreach (var part in key.Split('.'))
            node = node is JsonObject o && o.TryGetPropertyValue(part, out var next) ? next : null;
        if (node is not JsonValue v) return null;
        return v.TryGetValue(out string? s) ? s : v.ToJsonString();
    }
}
