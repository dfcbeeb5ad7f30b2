using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

static class Program {
    // "Setup.exe /update <launcher folder>", run by the launcher before it closes, updates it;
    // with no arguments the setup window opens.
    [STAThread]
    static void Main(string[] args) {
        Application.EnableVisualStyles();
        if (args.Length == 2 && args[0] == "/update") Update(args[1]);
        else Application.Run(new SetupWindow());
    }

    /// <summary>
    /// Shows UpgradeWindow while a worker waits for the launcher to close, installs and migrates it,
    /// then starts it from the folder where it now is. Returns that process, or null on failure.
    /// </summary>
    internal static Process Update(string folder) {
        UpgradeWindow window = new UpgradeWindow();
        Task<string> work = Task.Run(delegate () {
            try {
                string full = Setup.Trim(folder);
                while (SetupWindow.LauncherRunning(full)) Thread.Sleep(500);
                return Setup.MigrateRaldelix(Setup.MigrateLayout(Setup.Install(full, true, true, window.SetStatus), window.SetStatus), window.SetStatus);
            } finally { window.Finish(); }
        });
        Application.Run(window);
        try { return Process.Start(Path.Combine(work.Result, SetupWindow.Executables[0])); }
        catch (AggregateException ex) {
            MessageBox.Show(ex.InnerException.Message, "Raldelix Games", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return null;
        }
    }
}
