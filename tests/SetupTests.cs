/*
 * Drives the setup window and its static helpers against a throwaway folder tree, covering fresh
 * installs, upgrades of older folder layouts into the current one, and the desktop shortcut. The
 * constructor points XDG_DESKTOP_DIR at a Desktop folder inside that tree, so the tests look for
 * shortcuts there, and Dispose deletes the tree. Tests that show a window go through Click, which
 * runs under a Guard. Parallel runs are off because every test changes the same process-wide
 * environment variable and shares Application.OpenForms.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test works in its own temporary folder, which also stands in for the Desktop.
public sealed class SetupTests : IDisposable {
    /// <summary>
    /// A new GUID per instance, and xUnit builds a new instance for every test, so no two tests
    /// share a tree.
    /// </summary>
    readonly string root = Path.Combine(Path.GetTempPath(), "setup-tests-" + Guid.NewGuid().ToString("N"));

    public SetupTests() {
        Directory.CreateDirectory(Path.Combine(root, "Desktop"));
        Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", Path.Combine(root, "Desktop"));
    }

    public void Dispose() { Directory.Delete(root, true); }

    /// <summary>
    /// Builds an older installation under root with an old executable and an accounts.ini holding
    /// "user". The upgrade tests look for that text at the destination to prove the user's data
    /// moved.
    /// </summary>
    string Legacy(string layout) {
        string folder = Path.Combine(root, layout);
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "L2AgentLauncher.exe"), "old");
        File.WriteAllText(Path.Combine(folder, "accounts.ini"), "user");
        return folder;
    }

    // Closes every open form after 20 s, so a job that breaks into a message box or a dialog that
    // never closes fails instead of hanging. Fired tells whether it had to.
    sealed class Guard : IDisposable {
        internal volatile bool Fired;
        readonly System.Threading.Timer timer;
        internal Guard() {
            timer = new System.Threading.Timer(delegate {
                Fired = true;
                // The forms are copied into a list first because closing them changes OpenForms.
                // BeginInvoke runs Close on each form's own thread, since the timer callback runs
                // on a pool thread.
                foreach (Form form in Application.OpenForms.Cast<Form>().ToList()) form.BeginInvoke(new Action(form.Close));
            }, null, 20000, System.Threading.Timeout.Infinite);
        }
        public void Dispose() { timer.Dispose(); }
    }

    // Clicks the window's button on the folder and pumps messages until the work is over.
    static string Click(string folder) {
        using (new Guard())
        using (SetupWindow window = new SetupWindow()) {
            window.Controls.OfType<TextBox>().Single().Text = folder;
            Button button = window.Controls.OfType<Button>().Single();
            window.Show();
            button.PerformClick();
            // The button stays disabled while the job runs. This loop pumps messages until the
            // button is enabled again or a minute passes. The "Cerrar" check then tells a finished
            // job from a timeout.
            DateTime end = DateTime.Now.AddMinutes(1);
            while (!button.Enabled && DateTime.Now < end) Application.DoEvents();
            Assert.Equal("Cerrar", button.Text);
            // The last label is read as the status line.
            return window.Controls.OfType<Label>().Last().Text;
        }
    }

    [Fact]
    public void InstallsIntoANewFolderWithShortcut() {
        string folder = Path.Combine(root, "RaldelixGames", "Launcher");
        string status = Click(folder);
        Assert.True(File.Exists(Path.Combine(folder, "RaldelixGamesLauncher.exe")));
        Assert.StartsWith("Instalación completada.", status);
        Assert.Contains(new Uri(Path.Combine(folder, "RaldelixGamesLauncher.exe")).AbsoluteUri, File.ReadAllText(Path.Combine(root, "Desktop", "Raldelix Games.url")));
    }

    [Fact]
    public void UpgradesALegacyFolderIntoTheCurrentLayout() {
        // The legacy folder sits directly under root, so the expected target is a Launcher folder
        // inside a sibling tree of that same root.
        string legacy = Legacy("L2AgentLauncher"), target = Setup.UpgradeDestination(legacy);
        Assert.Equal(Path.Combine(root, "RaldelixGames", "Launcher"), target);
        string status = Click(legacy);
        Assert.Contains(target, status);
        Assert.False(Directory.Exists(legacy));
        Assert.Equal("user", File.ReadAllText(Path.Combine(target, "accounts.ini")));
        Assert.True(File.Exists(Path.Combine(target, "RaldelixGamesLauncher.exe")));
        Assert.Contains(new Uri(target).AbsoluteUri, File.ReadAllText(Path.Combine(root, "Desktop", "Raldelix Games.url")));
    }

    [Fact]
    public void UpgradeDestinationFollowsBothMigrations() {
        string agent = Path.Combine(root, "AgentGames", "Launcher"), current = Path.Combine(root, "RaldelixGames", "Launcher");
        Assert.Equal(current, Setup.UpgradeDestination(agent));
        Assert.Equal(current, Setup.UpgradeDestination(current));
        // SamePath is expected to ignore a trailing separator and letter case.
        Assert.True(Setup.SamePath(current + Path.DirectorySeparatorChar, current.ToUpperInvariant()));
    }

    [Fact]
    public void MigrationFailsWhenTheTargetExists() {
        string legacy = Legacy("L2ValterioLauncher");
        Directory.CreateDirectory(Path.Combine(root, "AgentGames", "Launcher"));
        // The intermediate layout already exists, so the migration must throw and leave the legacy
        // files where they were.
        Assert.Throws<IOException>(() => Setup.MigrateLayout(legacy, null));
        Assert.True(File.Exists(Path.Combine(legacy, "accounts.ini")));
    }

    [Fact]
    public void InstallSkipsAMissingDesktop() {
        Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", Path.Combine(root, "Nada"));
        // With the Desktop variable naming a missing folder, Install must still return the install
        // folder and must not create that Desktop.
        Assert.Equal(root, Setup.Install(root, true, false, null));
        Assert.False(Directory.Exists(Path.Combine(root, "Nada")));
    }

    [Fact]
    public void FinishBeforeTheFirstShowClosesTheDialog() {
        // Finish is called before Application.Run shows the window. If the dialog stayed open, the
        // Guard would close it after 20 s, and the Fired check fails the test.
        using (Guard guard = new Guard()) {
            UpgradeWindow window = new UpgradeWindow();
            window.Finish();
            Application.Run(window);
            Assert.False(guard.Fired);
        }
    }

    [Fact]
    public void ChoosingAFolderWithALegacyInstallationSwitchesToUpgrade() {
        string legacy = Legacy("L2AgentLauncher");
        using (SetupWindow window = new SetupWindow()) {
            // Only the text is set and no click happens, so the switch to "Actualizar" and the new
            // status come from the text change alone.
            window.Controls.OfType<TextBox>().Single().Text = SetupWindow.Pick(root);
            Assert.Equal("Actualizar", window.Controls.OfType<Button>().Single().Text);
            Assert.Contains(Setup.UpgradeDestination(legacy), window.Controls.OfType<Label>().Last().Text);
        }
    }

    [Fact]
    public void PickResolvesAChosenFolder() {
        string legacy = Legacy("L2AgentLauncher");
        Assert.Equal(legacy, SetupWindow.Pick(legacy));
        // A parent of the current layout gets its Launcher folder appended, even with a trailing
        // separator. Any other folder gets the whole layout appended, as the next check shows.
        Assert.Equal(Path.Combine(root, "RaldelixGames", "Launcher"), SetupWindow.Pick(Path.Combine(root, "RaldelixGames") + Path.DirectorySeparatorChar));
        Assert.Equal(Path.Combine(root, "Juegos", "RaldelixGames", "Launcher"), SetupWindow.Pick(Path.Combine(root, "Juegos")));
    }

    [Fact]
    public void UpdateWaitsForTheLauncherThenMovesAndStartsIt() {
        string legacy = Legacy("LauncherL2Agent"), target = Setup.UpgradeDestination(legacy);
        // The copied sleep binary runs for two seconds under the launcher's name, so Update finds
        // a live process to wait for before moving the folder.
        File.Copy("/bin/sleep", Path.Combine(legacy, "RaldelixGamesLauncher.exe"));
        System.Diagnostics.Process.Start(Path.Combine(legacy, "RaldelixGamesLauncher.exe"), "2").Dispose();
        using (new Guard())
        using (System.Diagnostics.Process launcher = Program.Update(legacy)) {
            // The returned process must still be running when Update returns. Killing it lets the
            // using block end without leaving it behind.
            Assert.False(launcher.HasExited);
            launcher.Kill();
        }
        Assert.Equal("user", File.ReadAllText(Path.Combine(target, "accounts.ini")));
    }
}
