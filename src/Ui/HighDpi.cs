namespace Titanfall2VR.Ui;

/// <summary>WinForms for .NET Framework has no high-DPI mode switch: these stand in for it, and the
/// DPI awareness comes from the system.</summary>
internal enum HighDpiMode { PerMonitorV2 }

internal static class HighDpi
{
    extension(Application)
    {
        public static bool SetHighDpiMode(HighDpiMode mode) => true;
    }
}
