/*
 * Lets the user pick a launcher folder and either installs there fresh or upgrades it, depending
 * on whether the destination already is a launcher folder. The path starts from a detected
 * installation or a default, changes only through the folder picker (normalized by Pick), and each
 * change reruns UpdateMode to relabel the button and status. InstallClick refuses an upgrade while
 * a launcher executable runs from that folder, disables the inputs, runs the install and any
 * migrations on a background task, then turns the button into a close button. The window can't be
 * closed while the install button is disabled.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

sealed class SetupWindow : Form {
    TextBox destination;
    CheckBox shortcuts;
    Button install;
    Label status;
    // The launcher's executables, current first, then earlier versions'.
    internal static readonly string[] Executables = { "RaldelixGamesLauncher.exe", "L2AgentLauncher.exe", "L2ValterioLauncher.exe" };

    internal SetupWindow() {
        Text = "Instalar Raldelix Games"; Width = 630; Height = 330;
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; StartPosition = FormStartPosition.CenterScreen;
        BackColor = Palette.Ink; ForeColor = Color.White; Font = new Font("Segoe UI", 10);

        Label title = new Label { Text = "RALDELIX GAMES", Left = 26, Top = 24, Width = 550, Height = 34,
            Font = new Font("Segoe UI", 19, FontStyle.Bold), ForeColor = Palette.Gold };
        Label sub = new Label { Text = "Lineage II · MU Online · Silkroad Online en un solo launcher.", Left = 28, Top = 68, Width = 550, Height = 26, ForeColor = Palette.Cyan };
        // With no existing installation detected, the default is C:\RaldelixGames\Launcher.
        string first = Setup.DetectExisting() ?? Path.Combine("C:\\", "RaldelixGames", "Launcher");
        // Read-only, so the folder picker opened by clicking this box is the only way to change
        // the path.
        destination = new TextBox { Left = 28, Top = 108, Width = 557, Text = first, ReadOnly = true };
        shortcuts = new CheckBox { Text = "Crear accesos directos en Escritorio e Inicio", Left = 28, Top = 151, Width = 550, Checked = true };
        install = new Button { Text = "Instalar", Left = 450, Top = 211, Width = 135, Height = 38, ForeColor = Color.Black };
        status = new Label { Text = "", Left = 28, Top = 196, Width = 408, Height = 80 };

        install.Click += InstallClick;
        destination.TextChanged += delegate { UpdateMode(); };
        destination.Click += delegate { using (FolderBrowserDialog pick = new FolderBrowserDialog()) if (pick.ShowDialog(this) == DialogResult.OK) destination.Text = Pick(pick.SelectedPath); };
        // The button is disabled only while an install runs, so closing is refused until it
        // finishes or fails.
        FormClosing += delegate(object sender, FormClosingEventArgs e) { if (!install.Enabled) e.Cancel = true; };
        Controls.AddRange(new Control[] { title, sub, destination, shortcuts, install, status });
        // Sets the first label and status for the prefilled path, since Text was set before the
        // TextChanged handler was attached.
        UpdateMode();
    }

    /// <summary>
    /// Resolves a chosen folder to a launcher folder: the folder itself, else the first known child
    /// layout, else a new one. "D:\Games" becomes "D:\Games\RaldelixGames\Launcher", but
    /// "D:\RaldelixGames\" becomes "D:\RaldelixGames\Launcher".
    /// </summary>
    internal static string Pick(string selected) {
        if (Setup.IsLauncherFolder(selected)) return selected;
        // Children are tried in this order and the first one that is a launcher folder wins.
        foreach (string child in new[] { "Launcher", "LauncherL2Agent", "L2AgentLauncher", "L2ValterioLauncher", Path.Combine("AgentGames", "Launcher") }) {
            string nested = Path.Combine(selected, child);
            if (Setup.IsLauncherFolder(nested)) return nested;
        }
        // Trimming the trailing separator lets "D:\RaldelixGames\" yield the name "RaldelixGames";
        // untrimmed, GetFileName returns an empty string and a second RaldelixGames level would be
        // added.
        return string.Equals(Path.GetFileName(selected.TrimEnd(Path.DirectorySeparatorChar)), "RaldelixGames", StringComparison.OrdinalIgnoreCase)
            ? Path.Combine(selected, "Launcher") : Path.Combine(selected, "RaldelixGames", "Launcher");
    }

    bool Upgrading() {
        // Relative paths never count as upgrades, and a path GetFullPath rejects is treated as a
        // fresh install instead of throwing.
        try { return Path.IsPathRooted(destination.Text) && Setup.IsLauncherFolder(Path.GetFullPath(destination.Text)); }
        catch { return false; }
    }

    void UpdateMode() {
        // Leaves the status alone while the button is disabled during an install, so the progress
        // text isn't overwritten.
        if (install == null || !install.Enabled) return;
        bool up = Upgrading();
        install.Text = up ? "Actualizar" : "Instalar";
        string migrated = null;
        if (up) { // an installation in a legacy folder moves to the new folder structure
            try {
                // When UpgradeDestination gives a different folder the status names it; any
                // failure here leaves migrated null and the in-place message is shown.
                string current = Path.GetFullPath(destination.Text).TrimEnd(Path.DirectorySeparatorChar);
                string target = Setup.UpgradeDestination(current);
                if (!Setup.SamePath(target, current)) migrated = target;
            } catch { }
        }
        status.Text = !up ? "No se modificará tu cliente de Lineage II."
            : (migrated != null ? "Se detectó una versión anterior. Se actualizará y pasará a la carpeta " + migrated + ", conservando tus cuentas y ajustes." : "Se detectó una versión anterior en esta carpeta. Se actualizará conservando tus cuentas y ajustes.");
    }

    // True when the upgrade target is running from its own folder — installing over
    // a live process fails (the exe is locked).
    internal static bool LauncherRunning(string folder) {
        foreach (string name in Executables) {
            // Process names carry no ".exe", so each executable name is stripped of its extension.
            foreach (Process p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(name))) {
                // folder must be a full path without a trailing separator, as InstallClick passes
                // it, because this is a plain case-insensitive string comparison.
                try { if (string.Equals(Path.GetDirectoryName(p.MainModule.FileName), folder, StringComparison.OrdinalIgnoreCase)) return true; }
                catch { return true; }
                finally { p.Dispose(); }
            }
        }
        return false;
    }

    async void InstallClick(object sender, EventArgs e) {
        // Control values are read here on the UI thread because the background task below must not
        // touch the controls.
        string target = destination.Text, folderName;
        bool links = shortcuts.Checked, up = Upgrading();
        // Only upgrades check for a running launcher; a fresh install goes straight ahead.
        if (up && LauncherRunning(Path.GetFullPath(target).TrimEnd(Path.DirectorySeparatorChar))) {
            MessageBox.Show(this, "Cierra Raldelix Games (o Agent Games) antes de actualizar, también desde la bandeja del sistema (junto al reloj).",
                "Raldelix Games", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        install.Enabled = false; destination.Enabled = false; shortcuts.Enabled = false;
        status.Text = up ? "Actualizando…" : "Instalando…";
        try {
            // The await resumes on the UI thread, so the status and button updates after it happen
            // there.
            folderName = await Task.Run(delegate () {
                string t = Setup.Install(target, links, up, null);
                // An upgrade passes the installed folder through MigrateLayout and then
                // MigrateRaldelix, and the folder they return is the one shown to the user.
                return up ? Setup.MigrateRaldelix(Setup.MigrateLayout(t, null), null) : t;
            });
            status.Text = (up ? "Actualización completada." : "Instalación completada.") + " Abre Raldelix Games desde su acceso directo o desde " + Path.Combine(folderName, "RaldelixGamesLauncher.exe") + ".";
            install.Text = "Cerrar";
            // Swapping the handler makes the next click close the window instead of installing
            // again.
            install.Click -= InstallClick;
            install.Click += delegate { Close(); };
            install.Enabled = true;
        } catch (Exception ex) {
            status.Text = "No se completó la instalación.";
            MessageBox.Show(this, ex.Message, "Raldelix Games", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            // Re-enabling every input lets the user choose another folder and retry.
            install.Enabled = true; destination.Enabled = true; shortcuts.Enabled = true;
        }
    }
}
