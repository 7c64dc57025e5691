using System.Globalization;
using Titanfall2VR.Host;

namespace Titanfall2VR.Core;

/// <summary>The package's motion link: the bridge process and what it last said.</summary>
internal sealed class MotionLink : IDisposable
{
    private readonly IHost host;
    private readonly Log log;
    private readonly object gate = new();
    private string? lastEvent;
    private DateTime? lastStatusAt;
    private int lastPackets;
    private bool session;
    private bool sessionPackets;
    private bool closedAfterPackets;
    private bool sawClosed;

    public const int SelfEndWaitS = 6;

    public IChild Child { get; private set; }

    private MotionLink(IHost host, Log log) { this.host = host; this.log = log; Child = null!; }

    /// <summary>Starts the bridge hidden, wiring its standard output to the log so that the
    /// launcher's own log does not go silent for the length of a session.</summary>
    public static MotionLink Start(IHost host, Log log, string exe, string folder, IDictionary<string, string> env, string args)
    {
        var m = new MotionLink(host, log);
        m.Child = host.StartHidden(exe, args, folder, env, m.OnLine);
        return m;
    }

    private void OnLine(string line)
    {
        if (line == null) return;
        // Two leading spaces mark a status line. It updates the packet count but is never logged,
        // which keeps the log from filling with status lines.
        if (line.StartsWith("  ", StringComparison.Ordinal))     // current-state lines are indented two spaces
        {
            var parts = line.Trim().Split(new[] { " | " }, StringSplitOptions.None);
            int pkts = -1;
            // From a line like "a | 120 packets a second" the count is 120; a missing or
            // unparsable count becomes -1 and is stored as 0.
            if (parts.Length >= 2 && parts[1].EndsWith(" packets a second", StringComparison.Ordinal))
                int.TryParse(parts[1].Substring(0, parts[1].Length - " packets a second".Length),
                             NumberStyles.Integer, CultureInfo.InvariantCulture, out pkts);
            lock (gate)
            {
                lastStatusAt = host.Now;
                lastPackets = Math.Max(0, pkts);
                // Packets count toward the session only after a "… found." line has opened one.
                if (pkts > 0 && session) sessionPackets = true;
            }
            return;                                            // a status line, not an event
        }
        if (line.Trim().Length == 0) return;
        lock (gate)
        {
            lastEvent = line;
            // A new "found." line resets the session's packet flag, so only packets after the
            // latest detection count.
            if (line.EndsWith(" found.", StringComparison.Ordinal)) { session = true; sessionPackets = false; }
            // Whether packets arrived is captured at close, before the session flag is cleared.
            if (line == Bundle.BridgeGameClosedLine) { sawClosed = true; closedAfterPackets = sessionPackets; session = false; }
            if (line == Bundle.BridgeWaitingLine) session = false;
        }
        log.Write("motion link: " + line);
    }

    /// <summary>The last thing it said - an end state is useless without the reason.</summary>
    public string? LastEvent { get { lock (gate) return lastEvent; } }

    /// <summary>True when the last status line reported packets - the running bridge is receiving
    /// motion from a game right now.</summary>
    public bool PacketsFlowing(DateTime now) { lock (gate) return lastStatusAt is DateTime t && (now - t).TotalSeconds <= 7 && lastPackets > 0; }

    /// <summary>True when the last thing it said was that no game was running - the eased-in standby.</summary>
    public bool Idle { get { lock (gate) return lastEvent == Bundle.BridgeWaitingLine || (!session && !sawClosed); } }

    /// <summary>It watched a game send motion and close, and then ended itself.</summary>
    public bool EasedToRest { get { lock (gate) return sawClosed && closedAfterPackets && Child.HasExited; } }

    public void Dispose() { Child?.Dispose(); }

    /// <summary>Whether a path is under the package's own bridge folder - judged by the image
    /// folder only.</summary>
    public static bool IsOurs(Paths paths, string? image)
    {
        if (image == null) return false;
        // The trailing separator is added so a sibling folder whose name starts with the bridge
        // folder's name does not match.
        try { return Path.GetFullPath(image).StartsWith(Path.GetFullPath(paths.Bridge).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase); }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException) { return false; }
    }

    public static List<ProcInfo> OursRunning(IHost host, Paths paths)
        => host.Processes(Bundle.BridgeProcess).Where(p => IsOurs(paths, host.ProcessImagePath(p.Pid))).ToList();

    /// <summary>Ends a standby motion link from this package's bridge folder while no game is
    /// running: each one gets a few seconds to end by itself, and is ended only after that.
    /// While the game runs, it is left as it is.</summary>
    public static void EndIdleOurs(IHost host, Paths paths, Log log)
    {
        var ours = OursRunning(host, paths);
        if (ours.Count == 0) return;
        // Nothing is ended while the game launcher runs, whatever state the bridge is in.
        bool gameRunning = host.Processes(Bundle.GameProcess).Count > 0;
        if (gameRunning) { log.Write("this package's motion link is running while the game runs; left as it is"); return; }
        foreach (var p in ours)
        {
            using var h = host.Hold(p);
            if (h == null) continue;
            // SelfEndWaitS is given for the process to end by itself before it is killed.
            DateTime deadline = host.Now.AddSeconds(SelfEndWaitS);
            while (!h.HasExited && host.Now < deadline) host.Sleep(250);
            if (h.HasExited) { log.Write("this package's motion link (pid " + p.Pid.ToString(CultureInfo.InvariantCulture) + ") ended by itself"); continue; }
            h.Kill();
            // Up to 8 checks 250 ms apart (about 2 seconds) are made after the kill; the log
            // records whether it actually ended.
            for (int i = 0; i < 8 && !h.HasExited; i++) host.Sleep(250);
            log.Write("this package's motion link (pid " + p.Pid.ToString(CultureInfo.InvariantCulture) + ") was waiting for a game with none running (it sent nothing); " + (h.HasExited ? "it was ended" : "it could not be ended"));
        }
    }
}
