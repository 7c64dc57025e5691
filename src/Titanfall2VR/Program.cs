/*
 * Picks a host and a run mode from the command line, then returns a process exit code.
 * Options.Parse runs first, then the host is built: RealHost when no root is given, otherwise a
 * SandboxHost over that root. Snapshot mode (root plus snapshot dir) renders to PNG, headless mode
 * (root or dry run) drives App with scripted answers, and otherwise the WinForms UI runs. The GUI
 * path enforces a single instance and refuses elevated launches. GuardViolation maps to 90 in both
 * host creation and the later modes.
 */
using System.Runtime.InteropServices;

namespace Titanfall2VR;

using Titanfall2VR.Core;
using Titanfall2VR.Host;
using Titanfall2VR.Ui;

static class Program
{
    [DllImport("kernel32.dll")] static extern bool AttachConsole(int pid);

    [STAThread]
    static int Main(string[] args)
    {
        var options = Options.Parse(args, out var error);

        // Headless / --root runs may be console-only: attach the parent
        // console so output lands.
        if (Array.Exists(args, a =>
                a.Equals("--dry-run", StringComparison.OrdinalIgnoreCase) ||
                a.Equals("--root", StringComparison.OrdinalIgnoreCase)))
            AttachConsole(-1);

        if (options == null)
        {
            Console.Error.WriteLine(error);
            return 91;
        }

        IHost host;
        try
        {
            // A host constructor failing for a reason other than a guard breach shares code 91
            // with a parse failure.
            host = options.Root == null ? new RealHost() : new SandboxHost(options.Root, options.NetDir) { PayloadDir = options.PayloadDir };
        }
        catch (GuardViolation g)
        {
            Console.Error.WriteLine(g.Message);
            return 90;
        }
        catch (Exception e)
        {
            Console.Error.WriteLine(e.Message);
            return 91;
        }

        try
        {
            // Snapshot mode: render GUI states to PNG and exit (no game needed).
            if (options.Root != null && options.SnapshotDir != null)
            {
                Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                return Snapshots.Render(host, options);
            }

            // Drive harness: headless, with simulated answers.
            if (options.Root != null || options.DryRun)
            {
                var app = new App(host, options);
                var ui = new HeadlessUi(Print, yes: options.Yes);
                return app.RunHeadless(ui, Print);
            }

            Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // CatchException sends UI-thread exceptions to the handler below, which shows a
            // warning instead of ending the process.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += (_, e) =>
            {
                MessageBox.Show("Something went wrong: " +
                                e.Exception.GetBaseException().Message.TrimEnd('.') +
                                ". Close the game, GameLink and any program that has " +
                                "one of this package's files open, then run this again.",
                    Bundle.Title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            };

            // The using keeps the mutex held until Main returns, so through Application.Run; a
            // second copy gets owner false and exits with OK.
            using var mutex = new System.Threading.Mutex(true, "Local\\EVROVO.Titanfall2VR", out var owner);
            if (!owner)
            {
                MessageBox.Show("Titanfall 2 VR + Motion is already open.", Bundle.Title,
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return Codes.OK;
            }

            // Elevated only when the shell itself isn't means the user chose 'Run as
            // administrator'.
            if (host.SelfElevated() && !host.ShellElevated())
            {
                MessageBox.Show("Please start this normally (double-click it, not 'Run as administrator').",
                    Bundle.Title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return Codes.ElevatedLauncher;
            }

            App real;
            try { real = new App(host, options); }
            catch (System.IO.InvalidDataException e)
            {
                MessageBox.Show(e.Message, Bundle.Title, MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                return 5;
            }

            var form = new MainForm(real, freshStart: false);
            Application.Run(form);
            return form.ExitCode;
        }
        catch (GuardViolation g)
        {
            Console.Error.WriteLine("GUARD: " + g.Message);
            return 90;
        }

        // Flushing after each line makes output appear at once in an attached or redirected
        // console.
        static void Print(string s) { Console.Out.WriteLine(s); Console.Out.Flush(); }
    }
}
