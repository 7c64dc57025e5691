using Titanfall2VR.Host;

namespace Titanfall2VR.Core;

/// <summary>The motion program that drives the rig. GameLink is the default value.</summary>
internal enum Motion { GameLink, SimHub, Srs, None }

internal enum Mode { Install, Update, Repair }

internal enum Job { Install, Update, Repair, Play, Select, ConVars, Ports, Uninstall, RefuseNewer }

internal enum FileAction { Same, Create, Replace, KeepTuned }

/// <summary>The exit codes that have names (the README lists every code).</summary>
internal static class Codes
{
    public const int OK = 0;
    public const int Blocked = 2;
    public const int ElevatedLauncher = 9;
    public const int NotInstalled = 7;
    public const int RefuseNewer = 8;
}

/// <summary>What the work says to the person at the screen, and what it asks.</summary>
internal interface IUi
{
    void Status(string line);
    void Progress(int percent);
    bool Ask(string message, string yes, string no);
    void Tell(string message);
    string? ChooseFile(string title, string what);
    void Lights(string? program, bool? running, bool? gameData, bool? motion);
    bool Cancelled { get; }
}
