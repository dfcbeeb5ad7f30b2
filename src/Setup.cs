using System;
using System.IO;
using System.Reflection;

// Installs the launcher files and moves installations of earlier versions to the current folder layout.
static class Setup {
    // Legacy flat layouts, each moved to AgentGames\Launcher under the same parent.
    static readonly string[] Legacy = { "LauncherL2Agent", "L2AgentLauncher", "L2ValterioLauncher" };

    internal static bool IsLauncherFolder(string folder) {
        return Array.Exists(SetupWindow.Executables, name => File.Exists(Path.Combine(folder, name)));
    }

    internal static string DetectExisting() {
        foreach (DriveInfo drive in DriveInfo.GetDrives()) {
            if (drive.DriveType != DriveType.Fixed || !drive.IsReady) continue;
            string folder = SetupWindow.Pick(drive.RootDirectory.FullName);
            if (IsLauncherFolder(folder)) return folder;
        }
        return null;
    }

    // The full path without a trailing separator, as the launcher's folder is compared.
    internal static string Trim(string folder) {
        return Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar);
    }

    internal static bool SamePath(string a, string b) {
        return string.Equals(Trim(a), Trim(b), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Writes the embedded launcher files into the folder, replacing only those, and with links a
    /// shortcut on the Desktop and in the Start menu pointing where the upgrade will leave it.
    /// </summary>
    internal static string Install(string folder, bool links, bool upgrade, Action<string> progress) {
        progress?.Invoke("Copiando los archivos del launcher…");
        Directory.CreateDirectory(folder);
        Assembly self = typeof(Setup).Assembly;
        foreach (string name in self.GetManifestResourceNames())
            using (Stream from = self.GetManifestResourceStream(name), to = File.Create(Path.Combine(folder, name))) from.CopyTo(to);
        if (links) {
            progress?.Invoke("Creando accesos directos…");
            string exe = Path.Combine(Trim(upgrade ? UpgradeDestination(folder) : folder), SetupWindow.Executables[0]);
            foreach (Environment.SpecialFolder special in new[] { Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolder.Programs }) {
                string dir = Environment.GetFolderPath(special);
                // Mono has no COM for .lnk files; a special folder this system lacks is skipped.
                if (dir.Length > 0 && Directory.Exists(dir))
                    File.WriteAllText(Path.Combine(dir, "Raldelix Games.url"), "[InternetShortcut]\r\nURL=" + new Uri(exe).AbsoluteUri + "\r\n");
            }
        }
        return folder;
    }

    static string LayoutTarget(string folder) {
        string full = Trim(folder), name = Path.GetFileName(full);
        return Array.Exists(Legacy, legacy => string.Equals(legacy, name, StringComparison.OrdinalIgnoreCase))
            ? Path.Combine(Path.GetDirectoryName(full), "AgentGames", "Launcher") : folder;
    }

    static string RaldelixTarget(string folder) {
        string launcher = Trim(folder), agent = Path.GetDirectoryName(launcher);
        return agent != null && string.Equals(Path.GetFileName(launcher), "Launcher", StringComparison.OrdinalIgnoreCase)
            && string.Equals(Path.GetFileName(agent), "AgentGames", StringComparison.OrdinalIgnoreCase)
            ? Path.Combine(Path.GetDirectoryName(agent), "RaldelixGames", "Launcher") : folder;
    }

    // Moves the folder to target unless they are the same; a target that exists fails with its IO error.
    static string Move(string folder, string target, Action<string> progress) {
        if (SamePath(folder, target)) return folder;
        progress?.Invoke("Moviendo el launcher a " + target + "…");
        Directory.CreateDirectory(Path.GetDirectoryName(target));
        Directory.Move(folder, target);
        return target;
    }

    internal static string MigrateLayout(string folder, Action<string> progress) {
        return Move(folder, LayoutTarget(folder), progress);
    }

    internal static string MigrateRaldelix(string folder, Action<string> progress) {
        return Move(folder, RaldelixTarget(folder), progress);
    }

    internal static string UpgradeDestination(string folder) {
        return RaldelixTarget(LayoutTarget(folder));
    }
}
