// Stand-in for the game (Titanfall2VRLauncher.exe) on a sandbox PC - not the real game: it notes
// how it was started, enables the EVROVO Motion package as Northstar does, publishes the telemetry
// block when that package is there and the motion-compensation status the OpenXR layer would,
// runs for the sandbox's game.json "seconds", then closes.
using System.Diagnostics;
using System.Globalization;

namespace SandboxPc;

internal static class Game
{
    private const string Layer = "XR_APILAYER_NOVENDOR_motion_compensation";

    public static int Run(string[] args)
    {
        var root = Sandbox.Root();
        if (root == null) return 1;
        Sandbox.WriteJson(Sandbox.Sb(root, "game-start.json"), new Dictionary<string, object?>
        {
            ["args"] = args, ["commandLine"] = string.Join(" ", args),
            ["env"] = new[] { "XR_API_LAYER_PATH", "XR_ENABLE_API_LAYERS", "TF2VR_OPENXR" }.ToDictionary(n => n, n => (object?)Environment.GetEnvironmentVariable(n)),
        });
        var vr = Path.Combine(Path.GetDirectoryName(Sandbox.Self)!, "TF2VR");
        var withPackage = File.Exists(Path.Combine(vr, "packages", "EVROVO-Motion-0.3.1", "mod.json"));
        if (withPackage) EnableMod(Path.Combine(vr, "enabledmods.json"));

        var telemetry = Sandbox.Mapping(root, "Local_Titanfall2TelemetryV1");
        var status = Sandbox.Mapping(root, "Local_OXRMC_Status");
        Sandbox.WriteAtomic(status, BitConverter.GetBytes(LayerLoaded() ? 1 << 2 : 0));
        var seconds = Sandbox.ReadJson(Sandbox.Sb(root, "game.json"))?.TryGetValue("seconds", out var s) == true
            ? Convert.ToDouble(s, CultureInfo.InvariantCulture) : 6;
        var clock = Stopwatch.StartNew();
        for (var n = 0; clock.Elapsed.TotalSeconds < seconds; n++)
        {
            if (withPackage) Sandbox.WriteAtomic(telemetry, Sample(n, clock.Elapsed.TotalSeconds));
            Thread.Sleep(250);
        }
        File.Delete(telemetry);
        File.Delete(status);
        return 0;
    }

    // Adds EVROVO.Motion 0.3.1 to Northstar's list of enabled mods when it is not there.
    private static void EnableMod(string file)
    {
        var mods = Sandbox.ReadJson(file) ?? new Dictionary<string, object>();
        var key = mods.Keys.FirstOrDefault(k => k.Equals("EVROVO.Motion", StringComparison.OrdinalIgnoreCase)) ?? "EVROVO.Motion";
        var versions = mods.TryGetValue(key, out var v) && v is Dictionary<string, object> d ? d : new Dictionary<string, object>();
        if (versions.ContainsKey("0.3.1")) return;
        versions["0.3.1"] = true;
        mods[key] = versions;
        Sandbox.WriteJson(file, mods);
    }

    // Whether the OpenXR loader would load the motion-compensation layer for this start.
    private static bool LayerLoaded()
    {
        var enabled = (Environment.GetEnvironmentVariable("XR_ENABLE_API_LAYERS") ?? "").Split(';', ':');
        var path = Environment.GetEnvironmentVariable("XR_API_LAYER_PATH");
        return enabled.Any(n => n.Trim().Equals(Layer, StringComparison.OrdinalIgnoreCase))
            && !string.IsNullOrEmpty(path) && path.Split(';').Any(p => p.Length > 0 && File.Exists(Path.Combine(p, Layer + ".json")));
    }

    // A 64-byte sample: a running counter, then 15 slowly moving values.
    private static byte[] Sample(int counter, double t)
    {
        var b = new byte[64];
        BitConverter.GetBytes(counter).CopyTo(b, 0);
        for (var i = 1; i < 16; i++) BitConverter.GetBytes((float)Math.Sin(t * (0.3 + 0.1 * i))).CopyTo(b, i * 4);
        return b;
    }
}
