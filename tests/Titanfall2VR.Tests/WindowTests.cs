/*
 * Drives the real main window and the packaged program against sandbox PCs built by Pc. The first
 * test builds the form on its own STA thread and pumps messages with Application.DoEvents after
 * each action. It then checks the page, the install record and the game folder as a person ticks
 * both licences, installs and picks a motion program. Exceptions on that thread are caught and
 * rethrown on the test thread, so xUnit reports them as this test's failure. The second test runs
 * the program in snapshot mode and checks the page images and that no install folder was made.
 */
using Titanfall2VR.Ui;

namespace Titanfall2VR.Tests;

/// <summary>The main window over a sandbox App, driven as a person would (under Xvfb).</summary>
public class WindowTests
{
    [Fact]
    public void The_window_installs_only_once_both_licence_boxes_are_ticked_then_names_the_chosen_programs_light()
    {
        using var pc = new Pc("--gamelink", "--srs");
        Exception? failed = null;
        var ui = new Thread(() =>
        {
            try
            {
                var options = Options.Parse(["--root", pc.Root, "--net-dir", pc.Net], out _);
                // The host and options share pc's Root and Net, so the window acts on the same
                // sandbox the stub laid out.
                using var form = new MainForm(new App(new SandboxHost(pc.Root, pc.Net), options), freshStart: false);
                form.Show();
                Application.DoEvents();
                Assert.Equal("check", form.PageName);
                Assert.Equal(2, form.LicenseTicks.Length);

                // With one licence ticked, the click starts no work and writes no install record.
                form.LicenseTicks[0].Checked = true;
                form.MainButton!.PerformClick();
                Application.DoEvents();
                Assert.Null(form.Work);
                Assert.False(File.Exists(pc.Install("state.json")));

                form.LicenseTicks[1].Checked = true;
                form.MainButton.PerformClick();
                // Messages keep being pumped every 20 ms until the work task finishes, so the form
                // can update while it runs.
                while (!form.Work!.IsCompleted) { Application.DoEvents(); Thread.Sleep(20); }
                // StatusText is shown as the failure message if the install did not exit with 0.
                Assert.True(form.ExitCode == 0, form.StatusText);
                Assert.Equal("play", form.PageName);
                Assert.True(File.Exists(pc.Game("TF2VR/packages/EVROVO-Motion-0.3.1/mod.json")));
                Assert.NotNull(pc.State["License"]);

                // Ticking the radio button alone saves the choice to state.json; no further click
                // is needed.
                Controls(form).OfType<RadioButton>().Single(r => r.Text == Bundle.SrsName).Checked = true;
                Assert.Equal("srs", (string?)pc.State["MotionProgram"]);
                Assert.Contains(Controls(form), c => c is Label && c.Text == Player.LightName(Motion.Srs));
                form.Close();
            }
            catch (Exception e) { failed = e; }
        });
        // WinForms controls need a single-threaded apartment.
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        ui.Join();
        if (failed != null) throw new Exception("The window test failed", failed);
    }

    [Fact]
    public void Snapshots_write_the_pages_and_install_nothing()
    {
        using var pc = new Pc("--gamelink");
        string shots = Path.Combine(pc.Root, "shots");
        // --snapshot is a test switch that needs --root, which Pc.Run always passes.
        Assert.Equal(0, pc.Run("--snapshot", shots, "--snapshot-screens"));
        Assert.Equal(new[] { "01-check.png", "02-licence.png", "03-play.png", "04-ports.png", "05-uninstall.png" },
            Directory.GetFiles(shots).Select(Path.GetFileName).OrderBy(n => n));
        // Each file must begin with the first four bytes of the PNG signature.
        Assert.All(Directory.GetFiles(shots), f => Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, File.ReadAllBytes(f).Take(4)));
        Assert.False(Directory.Exists(pc.Install()));
    }

    /// <summary>
    /// Lists every descendant control depth-first, each one before its own children.
    /// </summary>
    private static IEnumerable<Control> Controls(Control c) => c.Controls.Cast<Control>().SelectMany(x => Controls(x).Prepend(x));
}
