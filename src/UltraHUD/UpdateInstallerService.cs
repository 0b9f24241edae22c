/*
 * Downloads an update ZIP over HTTPS, extracts it under the updates directory, and starts a hidden
 * cmd script that installs it. The script waits for the current process to exit, copies the
 * extracted files over the application directory with robocopy, relaunches the executable, and
 * then deletes the extracted folder, the ZIP and itself. The caller has to exit for the script to
 * get past its wait loop.
 */
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Diagnostics;

namespace UltraHUD;

public sealed class UpdateInstallerService
{
    private readonly UpdateService _updateService = new();

    public async Task<string> DownloadAndInstallAsync(UpdateManifest manifest)
    {
        if (string.IsNullOrWhiteSpace(manifest.PackageUrl) && (string.IsNullOrWhiteSpace(manifest.DownloadUrl) || !manifest.DownloadUrl.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidOperationException("No ZIP package URL was provided for this update.");
        }

        // PackageUrl wins whenever it is set; otherwise DownloadUrl is used, and the check above
        // has already ensured that it ends in ".zip".
        var packageUrl = !string.IsNullOrWhiteSpace(manifest.PackageUrl) ? manifest.PackageUrl : manifest.DownloadUrl;
        // The package comes over HTTPS, as the manifest does; the manifest carries no hash or
        // signature to check the archive against.
        if (!Uri.TryCreate(packageUrl, UriKind.Absolute, out var packageUri) || packageUri.Scheme != Uri.UriSchemeHttps)
        {
            throw new InvalidOperationException("The update package must be downloaded over HTTPS.");
        }

        AppStoragePaths.EnsureAll();
        var versionToken = SanitizeFileToken(manifest.Version);
        var zipPath = Path.Combine(AppStoragePaths.UpdatesDirectory, $"UltraHUD_update_{versionToken}.zip");
        var extractDirectory = Path.Combine(AppStoragePaths.UpdatesDirectory, $"apply_{versionToken}");
        var scriptPath = Path.Combine(AppStoragePaths.UpdatesDirectory, $"apply_update_{versionToken}.cmd");

        // Leftovers from an earlier attempt at the same version are removed, so the download and
        // extraction start from empty paths.
        if (Directory.Exists(extractDirectory)) Directory.Delete(extractDirectory, true);
        if (File.Exists(zipPath)) File.Delete(zipPath);
        if (File.Exists(scriptPath)) File.Delete(scriptPath);

        await _updateService.DownloadFileAsync(packageUrl, zipPath);

        Directory.CreateDirectory(extractDirectory);
        ZipFile.ExtractToDirectory(zipPath, extractDirectory, true);

        var currentExePath = Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "UltraHUD.exe");
        // The trailing separator is trimmed so that the path does not end in a backslash right
        // before the closing quote of robocopy's argument.
        var appDirectory = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var script = BuildApplyScript(Environment.ProcessId, appDirectory, extractDirectory, zipPath, currentExePath, scriptPath);

        // UTF-8, which the script's chcp 65001 tells cmd to read, keeps non-ASCII paths intact.
        await File.WriteAllTextAsync(scriptPath, script, new UTF8Encoding(false));
        Process.Start(new ProcessStartInfo
        {
            FileName = "cmd.exe",
            Arguments = $"/c \"{scriptPath}\"",
            UseShellExecute = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            CreateNoWindow = true,
            WorkingDirectory = AppStoragePaths.UpdatesDirectory
        });

        return zipPath;
    }

    private static string BuildApplyScript(int currentPid, string appDirectory, string extractDirectory, string zipPath, string currentExePath, string scriptPath)
    {
        var pidText = currentPid.ToString();
        var appDirClean = EscapeCmdPath(appDirectory);
        var extractDirClean = EscapeCmdPath(extractDirectory);
        var zipPathClean = EscapeCmdPath(zipPath);
        var currentExeClean = EscapeCmdPath(currentExePath);
        var scriptPathClean = EscapeCmdPath(scriptPath);

        // The tasklist and find pair succeeds while the PID is still listed, so the loop polls
        // once a second until the process is gone. The empty title in start is needed because
        // start treats its first quoted argument as a window title.
        return $@"@echo off
chcp 65001 >nul
setlocal
set ""TARGET_PID={pidText}""
set ""APP_DIR={appDirClean}""
set ""SRC_DIR={extractDirClean}""
set ""ZIP_PATH={zipPathClean}""
set ""APP_EXE={currentExeClean}""

:wait_for_exit
tasklist /FI ""PID eq %TARGET_PID%"" | find ""%TARGET_PID%"" >nul
if not errorlevel 1 (
    timeout /t 1 /nobreak >nul
    goto wait_for_exit
)

timeout /t 1 /nobreak >nul
robocopy ""%SRC_DIR%"" ""%APP_DIR%"" /E /R:2 /W:1 /NFL /NDL /NJH /NJS /NP >nul
start """" ""%APP_EXE%""
rmdir /S /Q ""%SRC_DIR%"" >nul 2>nul
del ""%ZIP_PATH%"" >nul 2>nul
del ""{scriptPathClean}"" >nul 2>nul
endlocal
";
    }

    /// <summary>
    /// Doubles quotes and percent signs; inside a batch file %% is read as a literal percent, so a
    /// path containing % is not expanded as a variable.
    /// </summary>
    private static string EscapeCmdPath(string path)
    {
        return path.Replace("\"", "\"\"").Replace("%", "%%");
    }

    /// <summary>
    /// Replaces invalid file-name characters, percent signs and spaces with '-', so "1.2 beta"
    /// becomes "1.2-beta" in the ZIP, folder and script names.
    /// </summary>
    private static string SanitizeFileToken(string value)
    {
        var cleaned = value;
        foreach (var invalid in Path.GetInvalidFileNameChars()) cleaned = cleaned.Replace(invalid, '-');
        cleaned = cleaned.Replace('%', '-');
        return cleaned.Replace(' ', '-');
    }
}
