/*
 * Picks a mode from the first argument. "--uninstall" copies the running executable to a uniquely
 * named temp file and relaunches that copy with "--uninstall-execute", the install folder and the
 * copy's own path, so the deleting process runs from a file outside the install folder.
 * "--uninstall-execute" confirms with the user, stops matching processes, removes shortcuts, the
 * registry entry and the folder, then schedules deletion of the temp copy. Any other start opens
 * SetupWindow, and each uninstall path ends with Shutdown.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using Microsoft.Win32;

namespace ElreNex;

public partial class App : Application
{
    private const string ProductName = "Fentetro Video";

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Only args[0] selects the mode, compared case-insensitively, so "--UNINSTALL" also
        // matches.
        if (e.Args.Length > 0 &&
            e.Args[0].Equals("--uninstall", StringComparison.OrdinalIgnoreCase))
        {
            BeginUninstallRelay(e.Args);
            return;
        }

        if (e.Args.Length > 0 &&
            e.Args[0].Equals("--uninstall-execute", StringComparison.OrdinalIgnoreCase))
        {
            ExecuteUninstall(e.Args);
            return;
        }

        var window = new SetupWindow();
        MainWindow = window;
        window.Show();
    }

    private void BeginUninstallRelay(string[] args)
    {
        // args[1] is the install folder; if it is missing or absent on disk, the user is warned
        // and nothing is copied.
        string installDir = args.Length > 1 ? args[1] : string.Empty;
        if (string.IsNullOrWhiteSpace(installDir) || !Directory.Exists(installDir))
        {
            MessageBox.Show(
                "No se encontro la instalacion de Fentetro Video.",
                "Desinstalacion",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            Shutdown();
            return;
        }

        // Environment.ProcessPath may be null, so the main module name is tried next; an empty
        // result leads to a silent exit below.
        string currentExe = Environment.ProcessPath
            ?? Process.GetCurrentProcess().MainModule?.FileName
            ?? string.Empty;
        if (string.IsNullOrWhiteSpace(currentExe) || !File.Exists(currentExe))
        {
            Shutdown();
            return;
        }

        // The "N" format writes the Guid as 32 hex digits without dashes, giving each run a new
        // file name.
        string tempExe = Path.Combine(
            Path.GetTempPath(),
            $"FentetroVideoUninstall_{Guid.NewGuid():N}.exe");

        File.Copy(currentExe, tempExe, overwrite: true);

        // Both paths are quoted so folders with spaces stay single arguments; the copy gets its
        // own path so it can later schedule its own deletion. It runs from the temp folder, since
        // Windows does not remove a folder that is a process's current directory.
        var psi = new ProcessStartInfo(tempExe, $"--uninstall-execute \"{installDir}\" \"{tempExe}\"")
        {
            UseShellExecute = true,
            WorkingDirectory = Path.GetTempPath()
        };

        Process.Start(psi);
        Shutdown();
    }

    private void ExecuteUninstall(string[] args)
    {
        string installDir = args.Length > 1 ? args[1] : string.Empty;
        // The temp path is optional; without it the self-delete step is skipped.
        string tempExe = args.Length > 2 ? args[2] : string.Empty;

        if (string.IsNullOrWhiteSpace(installDir) || !Directory.Exists(installDir))
        {
            MessageBox.Show(
                "No se encontro la carpeta de instalacion.",
                "Desinstalacion",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            Shutdown();
            return;
        }

        MessageBoxResult confirm = MessageBox.Show(
            "Se va a desinstalar Fentetro Video de este equipo. Quieres continuar?",
            "Desinstalar Fentetro Video",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (confirm != MessageBoxResult.Yes)
        {
            Shutdown();
            return;
        }

        try
        {
            // Only processes whose executable path begins with installDir are killed, each waited
            // on up to 5000 ms so its files are released before the folder is deleted; errors
            // reading or killing one process are swallowed so the loop continues with the rest.
            foreach (Process process in Process.GetProcessesByName("VideoLoopCutter"))
            {
                try
                {
                    string? processPath = process.MainModule?.FileName;
                    if (!string.IsNullOrWhiteSpace(processPath) &&
                        processPath.StartsWith(installDir, StringComparison.OrdinalIgnoreCase))
                    {
                        process.Kill(entireProcessTree: true);
                        process.WaitForExit(5000);
                    }
                }
                catch
                {
                }
            }

            // Any exception from here on jumps to the error box and skips every later step,
            // including folder removal and self-delete.
            RemoveDesktopShortcut();
            RemoveStartMenuShortcuts();
            RemoveUninstallRegistryEntry();

            Directory.Delete(installDir, recursive: true);

            if (!string.IsNullOrWhiteSpace(tempExe))
            {
                ScheduleSelfDelete(tempExe);
            }

            MessageBox.Show(
                "Fentetro Video se ha desinstalado correctamente.",
                "Desinstalacion completada",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                ex.Message,
                "Error de desinstalacion",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }

        Shutdown();
    }

    /// <summary>
    /// Looks only in the current user's desktop folder.
    /// </summary>
    private static void RemoveDesktopShortcut()
    {
        string shortcutPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            "Fentetro Video.lnk");
        if (File.Exists(shortcutPath))
        {
            File.Delete(shortcutPath);
        }
    }

    private static void RemoveStartMenuShortcuts()
    {
        // SpecialFolder.Programs is the current user's Start Menu Programs folder; the whole
        // product subfolder is removed.
        string startMenuFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Programs),
            ProductName);
        if (Directory.Exists(startMenuFolder))
        {
            Directory.Delete(startMenuFolder, recursive: true);
        }
    }

    private static void RemoveUninstallRegistryEntry()
    {
        using RegistryKey? uninstallKey = Registry.LocalMachine.OpenSubKey(
            @"Software\Microsoft\Windows\CurrentVersion\Uninstall",
            writable: true);
        // throwOnMissingSubKey false makes an absent entry a no-op.
        uninstallKey?.DeleteSubKeyTree("FentetroVideo", throwOnMissingSubKey: false);
    }

    private static void ScheduleSelfDelete(string tempExe)
    {
        // cmd.exe expands '%' sequences, so a path containing one is never placed on its command
        // line.
        if (!File.Exists(tempExe) || tempExe.Contains('%'))
        {
            return;
        }

        // Three pings about one second apart delay the del by roughly two seconds, giving this
        // process time to exit and release its file; "&" runs del after ping finishes.
        string command = $"/c ping 127.0.0.1 -n 3 > nul & del /f /q \"{tempExe}\"";
        Process.Start(new ProcessStartInfo("cmd.exe", command)
        {
            WindowStyle = ProcessWindowStyle.Hidden,
            CreateNoWindow = true
        });
    }
}
