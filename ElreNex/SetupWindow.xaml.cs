/*
 * Drives a WPF setup window that installs a desktop program from a zip embedded in its own
 * assembly. Clicking the install button runs a fixed sequence. It stops a copy already running
 * from the target folder, extracts the payload on a worker thread, copies the running installer in
 * as the uninstaller, writes an uninstall entry under HKLM, and creates Start menu and optional
 * desktop shortcuts through the WScript.Shell COM object. It then looks for an older per-user
 * install under LocalApplicationData and its HKCU uninstall key, removes what it can, and appends
 * the outcome to a log. Any exception from the sequence lands in one catch that resets the window.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;

namespace ElreNex;

public partial class SetupWindow : Window
{
    /// <summary>
    /// The same UninstallRegistryKey path is used under HKLM for the new entry and under HKCU to
    /// find the per-user one. ProductName names both the install subfolder and the Start menu
    /// folder.
    /// </summary>
    private const string ProductName = "Fentetro Video";
    private const string ProductVersion = "2.22.15";
    private const string UninstallExecutableName = "Desinstalar Fentetro Video.exe";
    private const string PayloadResourceName = "ElreNex.Payload.installer_payload_final.zip";
    private const string UninstallRegistryKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\FentetroVideo";
    private const string LegacyProgramsFolderName = "Programs";
    private const string AppVendorFolderName = "Fentetro";

    /// <summary>
    /// Prefills the default target as ProgramFiles\AppVendorFolderName\ProductName, which the user
    /// can edit or replace with the browse button.
    /// </summary>
    public SetupWindow()
    {
        InitializeComponent();
        InstallPathTextBox.Text = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            AppVendorFolderName,
            ProductName);
    }

    private void BrowseButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog
        {
            Title = "Selecciona la carpeta de instalacion",
            InitialDirectory = InstallPathTextBox.Text
        };

        // Only a confirmed dialog with a non-blank folder replaces the text; cancelling keeps
        // whatever path was typed.
        if (dialog.ShowDialog(this) == true && !string.IsNullOrWhiteSpace(dialog.FolderName))
        {
            InstallPathTextBox.Text = dialog.FolderName;
        }
    }

    /// <summary>
    /// Every step sits inside the try, so an exception anywhere stops the remaining steps. Work
    /// already done, such as extracted files or registry values, is not undone.
    /// </summary>
    private async void InstallButton_Click(object sender, RoutedEventArgs e)
    {
        // Trimming before the blank check rejects a path of only spaces and keeps stray spaces out
        // of Path.Combine.
        var targetDirectory = InstallPathTextBox.Text?.Trim();
        if (string.IsNullOrWhiteSpace(targetDirectory))
        {
            StatusTextBlock.Text = "Selecciona una carpeta valida de instalacion.";
            return;
        }

        // Stays disabled for the whole run so a second click can't start a parallel install; only
        // the catch enables it again, since success closes the window.
        InstallButton.IsEnabled = false;
        StatusTextBlock.Text = "Preparando archivos internos del instalador...";
        InstallProgressBar.Value = 8;

        try
        {
            // Runs before extraction because it may ask the user through a MessageBox, which needs
            // the UI thread, and because a running copy can hold files that extraction overwrites.
            // Answering No throws and ends the install here.
            EnsureInstallTargetReady(targetDirectory);
            // Only extraction goes to the thread pool; the await resumes on the UI thread, so the
            // following steps can touch the controls.
            await Task.Run(() => ExtractEmbeddedPayload(targetDirectory));
            CopyInstallerForUninstall(targetDirectory);
            RegisterUninstallEntry(targetDirectory);
            CreateStartMenuShortcuts(targetDirectory);
            InstallProgressBar.Value = 82;

            if (DesktopShortcutCheckBox.IsChecked == true)
            {
                CreateDesktopShortcut(targetDirectory);
            }

            InstallProgressBar.Value = 91;
            // The new shortcuts already exist at this point, so the Start menu folder is not empty
            // when the cleanup checks it.
            var legacyCleanup = CleanupLegacyPerUserInstall(targetDirectory, DesktopShortcutCheckBox.IsChecked == true);
            // Shortcuts are written again because the cleanup deletes any .lnk with the same names
            // whose target starts with the old per-user folder. Repeating the calls restores links
            // that point at the new folder.
            CreateStartMenuShortcuts(targetDirectory);
            if (DesktopShortcutCheckBox.IsChecked == true)
            {
                CreateDesktopShortcut(targetDirectory);
            }

            InstallProgressBar.Value = 100;
            // A non-blank warning changes only the wording here and in the message box; the
            // install still counts as finished.
            StatusTextBlock.Text = string.IsNullOrWhiteSpace(legacyCleanup.WarningMessage)
                ? "Instalacion completada correctamente."
                : "Instalacion completada. La instalacion anterior no pudo limpiarse por completo.";

            var launchExePath = Path.Combine(targetDirectory, "VideoLoopCutter.exe");
            // The program is launched only when requested and when the main executable actually
            // came out of the payload.
            if (LaunchAfterInstallCheckBox.IsChecked == true && File.Exists(launchExePath))
            {
                Process.Start(new ProcessStartInfo(launchExePath) { UseShellExecute = true });
            }

            MessageBox.Show(this,
                string.IsNullOrWhiteSpace(legacyCleanup.WarningMessage)
                    ? "Fentetro Video se ha instalado correctamente."
                    : $"Fentetro Video se ha instalado correctamente.\n\nAviso de migracion:\n{legacyCleanup.WarningMessage}",
                "Instalacion completada",
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            Close();
        }
        catch (Exception ex)
        {
            // Progress returns to zero and the button is re-enabled so the user can change the
            // folder and retry; the exception message is shown as is.
            InstallProgressBar.Value = 0;
            InstallButton.IsEnabled = true;
            StatusTextBlock.Text = "No se pudo completar la instalacion.";
            MessageBox.Show(this, ex.Message, "Error de instalacion", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Creates the target folder and writes every zip entry beneath it, overwriting existing files
    /// so a reinstall replaces them. Example: entry "lib/codec.dll" becomes target\lib\codec.dll
    /// once target\lib exists; entry "lib/" has an empty Name and only creates the folder.
    /// </summary>
    private static void ExtractEmbeddedPayload(string targetDirectory)
    {
        Directory.CreateDirectory(targetDirectory);

        // The resource name must match the embedded zip's manifest name exactly. A null stream
        // means the zip is not in the assembly, and the install fails with this message.
        using var payloadStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(PayloadResourceName)
            ?? throw new InvalidOperationException("No se ha encontrado el paquete interno del instalador.");

        using var archive = new ZipArchive(payloadStream, ZipArchiveMode.Read);
        foreach (var entry in archive.Entries)
        {
            var destinationPath = Path.Combine(targetDirectory, entry.FullName);
            // Parent folders are created for every entry because a zip need not list directory
            // entries before the files inside them.
            var parentDirectory = Path.GetDirectoryName(destinationPath);
            if (!string.IsNullOrWhiteSpace(parentDirectory))
            {
                Directory.CreateDirectory(parentDirectory);
            }

            if (string.IsNullOrEmpty(entry.Name))
            {
                Directory.CreateDirectory(destinationPath);
                continue;
            }

            entry.ExtractToFile(destinationPath, overwrite: true);
        }
    }

    /// <summary>
    /// Copies the running installer into the target under the uninstaller name; the registry
    /// UninstallString and the Start menu uninstall shortcut both launch this copy with --uninstall
    /// and the folder. If neither path source gives an existing file, the copy is skipped.
    /// </summary>
    private static void CopyInstallerForUninstall(string targetDirectory)
    {
        var currentPath = Environment.ProcessPath ?? Process.GetCurrentProcess().MainModule?.FileName;
        if (string.IsNullOrWhiteSpace(currentPath) || !File.Exists(currentPath))
        {
            return;
        }

        var destinationPath = Path.Combine(targetDirectory, UninstallExecutableName);
        File.Copy(currentPath, destinationPath, overwrite: true);
    }

    /// <summary>
    /// Writes the Programs and Features entry under HKLM, which needs an elevated process; a
    /// refused write throws into the caller's catch. CreateSubKey also opens an existing key, so a
    /// reinstall overwrites the values.
    /// </summary>
    private static void RegisterUninstallEntry(string targetDirectory)
    {
        var uninstallExecutablePath = Path.Combine(targetDirectory, UninstallExecutableName);
        var mainExecutablePath = Path.Combine(targetDirectory, "VideoLoopCutter.exe");
        using var key = Registry.LocalMachine.CreateSubKey(UninstallRegistryKey);
        if (key is null)
        {
            return;
        }

        key.SetValue("DisplayName", ProductName);
        key.SetValue("Publisher", "Northwind Studio");
        key.SetValue("DisplayVersion", ProductVersion);
        key.SetValue("InstallLocation", targetDirectory);
        key.SetValue("DisplayIcon", mainExecutablePath);
        // Quoting keeps paths with spaces as single arguments. Example for folder C:\Apps\X:
        // "C:\Apps\X\<uninstaller>" --uninstall "C:\Apps\X".
        key.SetValue("UninstallString", $"\"{uninstallExecutablePath}\" --uninstall \"{targetDirectory}\"");
        // DWORD 1 for NoModify and NoRepair tells Windows to offer only Uninstall for this entry.
        key.SetValue("NoModify", 1, RegistryValueKind.DWord);
        key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
    }

    /// <summary>
    /// Creates a per-user desktop link to the main executable, or does nothing when the payload
    /// lacks it. Calling it again rewrites the same .lnk path.
    /// </summary>
    private static void CreateDesktopShortcut(string targetDirectory)
    {
        var executablePath = Path.Combine(targetDirectory, "VideoLoopCutter.exe");
        if (!File.Exists(executablePath))
        {
            return;
        }

        var shortcutPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Fentetro Video.lnk");
        CreateShortcut(
            shortcutPath,
            executablePath,
            targetDirectory,
            "Fentetro Video - Editor de video",
            iconLocation: executablePath);
    }

    /// <summary>
    /// Creates a ProductName folder under the current user's Start menu Programs folder. It adds a
    /// link for each of the two executables that exists in the target; the uninstall link carries
    /// the same arguments as the registry UninstallString.
    /// </summary>
    private static void CreateStartMenuShortcuts(string targetDirectory)
    {
        var shortcutDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Programs),
            ProductName);
        Directory.CreateDirectory(shortcutDirectory);

        var executablePath = Path.Combine(targetDirectory, "VideoLoopCutter.exe");
        var uninstallPath = Path.Combine(targetDirectory, UninstallExecutableName);

        if (File.Exists(executablePath))
        {
            CreateShortcut(
                Path.Combine(shortcutDirectory, "Fentetro Video.lnk"),
                executablePath,
                targetDirectory,
                "Fentetro Video - Editor de video",
                iconLocation: executablePath);
        }

        if (File.Exists(uninstallPath))
        {
            CreateShortcut(
                Path.Combine(shortcutDirectory, "Desinstalar Fentetro Video.lnk"),
                uninstallPath,
                targetDirectory,
                "Desinstalar Fentetro Video",
                arguments: $"--uninstall \"{targetDirectory}\"",
                iconLocation: uninstallPath);
        }
    }

    /// <summary>
    /// Late-binds WScript.Shell through COM. CreateShortcut returns a shortcut object for the path,
    /// new or existing, and nothing is written until Save. When the ProgID isn't registered, no
    /// shortcut is made and no error is raised.
    /// </summary>
    private static void CreateShortcut(string shortcutPath, string targetPath, string workingDirectory, string description, string? arguments = null, string? iconLocation = null)
    {
        var shellType = Type.GetTypeFromProgID("WScript.Shell");
        if (shellType is null)
        {
            return;
        }

        dynamic shell = Activator.CreateInstance(shellType)!;
        dynamic shortcut = shell.CreateShortcut(shortcutPath);
        shortcut.TargetPath = targetPath;
        shortcut.WorkingDirectory = workingDirectory;
        shortcut.Description = description;
        if (!string.IsNullOrWhiteSpace(arguments))
        {
            shortcut.Arguments = arguments;
        }

        // IconLocation is set only when that file exists; otherwise it is left unset.
        if (!string.IsNullOrWhiteSpace(iconLocation) && File.Exists(iconLocation))
        {
            shortcut.IconLocation = iconLocation;
        }

        shortcut.Save();
    }

    /// <summary>
    /// Only VideoLoopCutter processes whose main module path equals the target's executable,
    /// ignoring case, count as running; a copy started from another folder is left alone. Reading
    /// MainModule can throw for processes this one can't inspect, and those count as not matching.
    /// </summary>
    private void EnsureInstallTargetReady(string targetDirectory)
    {
        var installedExePath = Path.Combine(targetDirectory, "VideoLoopCutter.exe");
        if (!File.Exists(installedExePath))
        {
            return;
        }

        var runningProcesses = Process.GetProcessesByName("VideoLoopCutter")
            .Where(process =>
            {
                try
                {
                    var processPath = process.MainModule?.FileName;
                    return !string.IsNullOrWhiteSpace(processPath) &&
                           string.Equals(processPath, installedExePath, StringComparison.OrdinalIgnoreCase);
                }
                catch
                {
                    return false;
                }
            })
            .ToList();

        if (runningProcesses.Count == 0)
        {
            return;
        }

        var result = MessageBox.Show(
            this,
            "Se ha detectado una instalacion de Fentetro Video en ejecucion. Para actualizar o reinstalar es necesario cerrarla.\n\nQuieres cerrarla automaticamente y continuar?",
            "Aplicacion en uso",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        // Declining throws, and the caller's catch turns that into the error message box, so
        // nothing is extracted.
        if (result != MessageBoxResult.Yes)
        {
            throw new InvalidOperationException("La instalacion se ha cancelado porque Fentetro Video sigue en ejecucion.");
        }

        // Kills each match together with its child processes and waits up to 5000 ms. Errors, such
        // as a process that already exited, are ignored and the install continues.
        foreach (var process in runningProcesses)
        {
            try
            {
                process.Kill(entireProcessTree: true);
                process.WaitForExit(5000);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Migrates from the per-user folder LocalApplicationData\Programs\ProductName and its HKCU
    /// uninstall key. Steps run in order: detect, remove old shortcuts, try closing old processes,
    /// delete the folder, then remove the key only if the folder is gone, so the key stays while
    /// files remain. Nothing is logged when neither folder nor key exists, or when the new target
    /// is the old folder or lies inside it.
    /// </summary>
    private static LegacyInstallCleanupResult CleanupLegacyPerUserInstall(string newInstallDirectory, bool desktopShortcutRequested)
    {
        var legacyInstallDirectory = GetLegacyInstallDirectory();
        var result = new LegacyInstallCleanupResult
        {
            LegacyInstallPath = legacyInstallDirectory,
            LegacyDirectoryDetected = Directory.Exists(legacyInstallDirectory),
            LegacyExecutableDetected = File.Exists(Path.Combine(legacyInstallDirectory, "VideoLoopCutter.exe")),
            LegacyRegistryDetected = LegacyUninstallEntryExists()
        };

        if (!result.LegacyDirectoryDetected && !result.LegacyRegistryDetected)
        {
            return result;
        }

        // A target at or inside the old folder holds the files just installed, so nothing there is
        // treated as the old install.
        static string AsFolderPrefix(string path) =>
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(path)) + Path.DirectorySeparatorChar;
        if (AsFolderPrefix(newInstallDirectory).StartsWith(AsFolderPrefix(legacyInstallDirectory), StringComparison.OrdinalIgnoreCase))
        {
            return result;
        }

        // Shortcuts are matched by target prefix, so links already pointing at the new folder are
        // kept.
        result.StartMenuShortcutUpdated = RemoveLegacyStartMenuShortcuts(legacyInstallDirectory);
        result.DesktopShortcutUpdated = desktopShortcutRequested
            ? RemoveLegacyDesktopShortcut(legacyInstallDirectory)
            : RemoveLegacyDesktopShortcut(legacyInstallDirectory);

        // Stays false when no old executable exists, which lets the folder be deleted without a
        // process check.
        var legacyInUse = false;
        if (result.LegacyExecutableDetected)
        {
            // Any old process that won't close on request marks the folder as in use; the folder
            // is then kept and the warning explains why.
            legacyInUse = !TryCloseLegacyInstallProcesses(legacyInstallDirectory);
            result.LegacyInstallInUse = legacyInUse;
        }

        if (result.LegacyDirectoryDetected && !legacyInUse)
        {
            try
            {
                Directory.Delete(legacyInstallDirectory, recursive: true);
                // Success is judged by whether the folder still exists afterwards, not by the call
                // returning.
                result.LegacyDirectoryDeleted = !Directory.Exists(legacyInstallDirectory);
            }
            catch (Exception ex)
            {
                result.WarningMessage = $"La instalacion anterior en '{legacyInstallDirectory}' no pudo eliminarse: {ex.Message}";
            }
        }
        else if (result.LegacyDirectoryDetected && legacyInUse)
        {
            result.WarningMessage = $"La instalacion anterior en '{legacyInstallDirectory}' seguia en uso y no se pudo limpiar automaticamente.";
        }

        // Checked on disk again, which covers both a successful delete and a folder that never
        // existed. Example: key present, folder absent, so this branch removes the HKCU key and
        // records both the folder and the key as deleted.
        if (!Directory.Exists(legacyInstallDirectory))
        {
            result.LegacyDirectoryDeleted = true;
            RemoveLegacyUninstallEntry();
            result.LegacyRegistryDeleted = !LegacyUninstallEntryExists();
        }

        WriteMigrationLog(newInstallDirectory, result);
        return result;
    }

    private static string GetLegacyInstallDirectory()
    {
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            LegacyProgramsFolderName,
            ProductName);
    }

    /// <summary>
    /// Tests for the key only under HKCU; the HKLM entry this installer writes has the same path in
    /// another hive and is never seen here.
    /// </summary>
    private static bool LegacyUninstallEntryExists()
    {
        using var key = Registry.CurrentUser.OpenSubKey(UninstallRegistryKey);
        return key is not null;
    }

    /// <summary>
    /// Deletes the product's subkey and everything below it from the HKCU Uninstall key; a missing
    /// subkey is not an error.
    /// </summary>
    private static void RemoveLegacyUninstallEntry()
    {
        using var uninstallRoot = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall", writable: true);
        if (uninstallRoot is null)
        {
            return;
        }

        uninstallRoot.DeleteSubKeyTree("FentetroVideo", throwOnMissingSubKey: false);
    }

    /// <summary>
    /// Asks each VideoLoopCutter process whose path starts with the old folder to close its main
    /// window, waiting up to 5000 ms each. Returns false at the first process that has no window to
    /// close, doesn't exit in time, or throws, and leaves later ones untouched. With no matches it
    /// returns true.
    /// </summary>
    private static bool TryCloseLegacyInstallProcesses(string legacyInstallDirectory)
    {
        var legacyProcesses = Process.GetProcessesByName("VideoLoopCutter")
            .Where(process =>
            {
                try
                {
                    var processPath = process.MainModule?.FileName;
                    return !string.IsNullOrWhiteSpace(processPath) &&
                           processPath.StartsWith(legacyInstallDirectory, StringComparison.OrdinalIgnoreCase);
                }
                catch
                {
                    return false;
                }
            })
            .ToList();

        foreach (var process in legacyProcesses)
        {
            try
            {
                if (!process.CloseMainWindow() || !process.WaitForExit(5000))
                {
                    return false;
                }
            }
            catch
            {
                return false;
            }
        }

        return true;
    }

    private static bool RemoveLegacyDesktopShortcut(string legacyInstallDirectory)
    {
        var shortcutPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            "Fentetro Video.lnk");

        return DeleteShortcutIfTargetMatches(shortcutPath, legacyInstallDirectory);
    }

    /// <summary>
    /// Deletes the two known link names from the user's Start menu product folder when their target
    /// lies under the old folder. The folder itself is deleted only if nothing is left in it.
    /// Returns true if at least one link was deleted.
    /// </summary>
    private static bool RemoveLegacyStartMenuShortcuts(string legacyInstallDirectory)
    {
        var startMenuDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Programs),
            ProductName);

        var deleted = false;
        var shortcutPaths = new[]
        {
            Path.Combine(startMenuDirectory, "Fentetro Video.lnk"),
            Path.Combine(startMenuDirectory, "Desinstalar Fentetro Video.lnk")
        };

        foreach (var shortcutPath in shortcutPaths)
        {
            deleted |= DeleteShortcutIfTargetMatches(shortcutPath, legacyInstallDirectory);
        }

        if (Directory.Exists(startMenuDirectory) && !Directory.EnumerateFileSystemEntries(startMenuDirectory).Any())
        {
            Directory.Delete(startMenuDirectory, recursive: false);
        }

        return deleted;
    }

    private static bool DeleteShortcutIfTargetMatches(string shortcutPath, string expectedPrefix)
    {
        if (!File.Exists(shortcutPath))
        {
            return false;
        }

        var target = TryGetShortcutTarget(shortcutPath);
        if (string.IsNullOrWhiteSpace(target) ||
            !target.StartsWith(expectedPrefix, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        File.Delete(shortcutPath);
        return true;
    }

    /// <summary>
    /// Reads a link's target through WScript.Shell without saving it, and returns null when the
    /// ProgID is missing. Both COM objects are released in finally; a failing release is ignored so
    /// it can't replace the returned value.
    /// </summary>
    private static string? TryGetShortcutTarget(string shortcutPath)
    {
        var shellType = Type.GetTypeFromProgID("WScript.Shell");
        if (shellType is null)
        {
            return null;
        }

        dynamic shell = Activator.CreateInstance(shellType)!;
        dynamic shortcut = shell.CreateShortcut(shortcutPath);

        try
        {
            return shortcut.TargetPath as string;
        }
        finally
        {
            try
            {
                Marshal.FinalReleaseComObject(shortcut);
                Marshal.FinalReleaseComObject(shell);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Appends one block per migration to
    /// LocalApplicationData\AppVendorFolderName\ProductName\Logs\installer-migration.log. Each
    /// block has a timestamped header, one key=value line per result field, and a blank separator
    /// line. Any failure is swallowed so logging can't fail the install.
    /// </summary>
    private static void WriteMigrationLog(string newInstallDirectory, LegacyInstallCleanupResult result)
    {
        try
        {
            var logDirectory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                AppVendorFolderName,
                ProductName,
                "Logs");
            Directory.CreateDirectory(logDirectory);

            var logPath = Path.Combine(logDirectory, "installer-migration.log");
            var lines = new[]
            {
                $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] Instalacion destino: {newInstallDirectory}",
                $"LegacyInstallPath={result.LegacyInstallPath}",
                $"LegacyDirectoryDetected={result.LegacyDirectoryDetected}",
                $"LegacyExecutableDetected={result.LegacyExecutableDetected}",
                $"LegacyRegistryDetected={result.LegacyRegistryDetected}",
                $"LegacyDirectoryDeleted={result.LegacyDirectoryDeleted}",
                $"LegacyRegistryDeleted={result.LegacyRegistryDeleted}",
                $"DesktopShortcutUpdated={result.DesktopShortcutUpdated}",
                $"StartMenuShortcutUpdated={result.StartMenuShortcutUpdated}",
                $"LegacyInstallInUse={result.LegacyInstallInUse}",
                $"Warning={result.WarningMessage ?? string.Empty}",
                string.Empty
            };

            File.AppendAllLines(logPath, lines);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Holds the migration outcome: detection flags set up front and outcome flags filled in as
    /// steps succeed. WarningMessage stays null unless the old folder was in use or couldn't be
    /// deleted, and it is the only field InstallButton_Click reads.
    /// </summary>
    private sealed class LegacyInstallCleanupResult
    {
        public string LegacyInstallPath { get; init; } = string.Empty;
        public bool LegacyDirectoryDetected { get; set; }
        public bool LegacyExecutableDetected { get; set; }
        public bool LegacyRegistryDetected { get; set; }
        public bool LegacyDirectoryDeleted { get; set; }
        public bool LegacyRegistryDeleted { get; set; }
        public bool DesktopShortcutUpdated { get; set; }
        public bool StartMenuShortcutUpdated { get; set; }
        public bool LegacyInstallInUse { get; set; }
        public string? WarningMessage { get; set; }
    }
}
