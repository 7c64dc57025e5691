using System.Drawing.Imaging;
using Titanfall2VR.Core;
using Titanfall2VR.Host;

namespace Titanfall2VR.Ui;

/// <summary>
/// --snapshot: draws the window's pages for a sandbox PC to PNG files. It only shows pages:
/// nothing is installed, chosen, played or removed, and no log file is written.
/// </summary>
internal static class Snapshots
{
    /// <summary>The page this PC opens on, or with SnapshotScreens every page; 0 when drawn.</summary>
    public static int Render(IHost host, Options options)
    {
        var app = new App(host, options);
        app.Log.Suppressed = true;
        Directory.CreateDirectory(options.SnapshotDir);
        // freshStart: the command line's actions (--play and the others) are never used here.
        using var form = new MainForm(app, freshStart: true) { StartPosition = FormStartPosition.Manual, Location = Point.Empty };
        form.Show();
        if (!options.SnapshotScreens)
        {
            Save(form, options.SnapshotDir, form.PageName + ".png");
            return 0;
        }
        State? st = form.Record;
        form.ShowCheck(st == null ? Job.Install : st.Version < app.Payload.Version ? Job.Update : Job.Repair);
        Save(form, options.SnapshotDir, "01-check.png");
        if (form.Licence != null)
        {
            form.ScrollToEnd();
            Save(form, options.SnapshotDir, "02-licence.png");
        }
        form.StandInRecord();
        form.ShowPlay();
        Save(form, options.SnapshotDir, "03-play.png");
        form.ShowPorts();
        Save(form, options.SnapshotDir, "04-ports.png");
        form.ShowUninstall();
        Save(form, options.SnapshotDir, "05-uninstall.png");
        return 0;
    }

    /// <summary>Lets the shown window paint, then copies its client area from the screen
    /// (under Mono, DrawToBitmap leaves out a form's child controls).</summary>
    private static void Save(Form form, string dir, string name)
    {
        for (int i = 0; i < 5; i++) { Application.DoEvents(); Thread.Sleep(80); }
        Rectangle r = form.RectangleToScreen(form.ClientRectangle);
        using var shot = new Bitmap(r.Width, r.Height);
        using (var g = Graphics.FromImage(shot)) g.CopyFromScreen(r.Location, Point.Empty, r.Size);
        shot.Save(Path.Combine(dir, name), ImageFormat.Png);
    }
}
