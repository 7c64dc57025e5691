// Stand-in for the motion link (bridge/EVROVO-Telemetry-Bridge.exe) on a sandbox PC - not the real
// bridge: it waits for the game's telemetry block, sends 30 samples a second of it over UDP to
// Sim Racing Studio's port on this PC (and with --dirt on to SimHub's), says what it does on its
// standard output, and with --exit-after-game ends when the game closes.
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Sockets;

namespace SandboxPc;

internal static class Bridge
{
    private const int Rate = 30;

    public static int Run(string[] args)
    {
        bool dirt = false, exitAfterGame = false;
        int srsPort = 33001, simHubPort = 20779;
        try
        {
            for (var i = 0; i < args.Length; i++)
            {
                string Next() => i + 1 < args.Length ? args[++i] : throw new FormatException(args[i] + " needs a value.");
                switch (args[i])
                {
                    case "--no-auto": break;
                    case "--exit-after-game": exitAfterGame = true; break;
                    case "--dirt": dirt = Next() switch { "on" => true, "off" => false, _ => throw new FormatException("--dirt takes on or off.") }; break;
                    case "--srs-port": srsPort = Port(Next()); break;
                    case "--out":
                        var o = Next();
                        if (!o.StartsWith("127.0.0.1:", StringComparison.Ordinal))
                            throw new FormatException($"--out {o}: the bridge sends only to this PC (127.0.0.1:<port>).");
                        simHubPort = Port(o.Substring(10));
                        break;
                    default: throw new FormatException($"unknown argument '{args[i]}'.");
                }
            }
        }
        catch (FormatException e) { Say(e.Message); return 2; }
        var root = Sandbox.Root();
        if (root == null) return 1;

        var mapping = Sandbox.Mapping(root, "Local_Titanfall2TelemetryV1");
        var targets = new List<IPEndPoint> { new(IPAddress.Loopback, srsPort) };
        if (dirt) targets.Add(new IPEndPoint(IPAddress.Loopback, simHubPort));
        using var udp = new UdpClient();
        while (true)
        {
            Say("Waiting for a game...");
            while (!File.Exists(mapping)) Thread.Sleep(250);
            Say("Titanfall 2 VR found.");
            while (SendSecond(udp, targets, mapping) is int sent) Say($"  Titanfall 2 VR | {sent} packets a second");
            Say("Titanfall 2 VR closed.");
            if (exitAfterGame) { Say("The game has closed, so the bridge closes too (--exit-after-game)."); return 0; }
        }
    }

    // Sends one second of samples to every target: the samples sent, null once the game's block is gone.
    private static int? SendSecond(UdpClient udp, List<IPEndPoint> targets, string mapping)
    {
        var clock = Stopwatch.StartNew();
        for (var n = 0; n < Rate; n++)
        {
            byte[] sample;
            try { sample = File.ReadAllBytes(mapping); }
            catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException) { return null; }
            foreach (var t in targets)
                try { udp.Send(sample, sample.Length, t); } catch (SocketException) { }   // nobody listening
            Thread.Sleep(Math.Max(0, (n + 1) * 1000 / Rate - (int)clock.ElapsedMilliseconds));
        }
        return Rate;
    }

    private static int Port(string s)
        => int.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out var p) && p is >= 1 and <= 65535 ? p : throw new FormatException($"'{s}' is not a port.");

    private static void Say(string line) { Console.WriteLine(line); Console.Out.Flush(); }
}
