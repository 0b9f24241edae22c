/*
 * Downloads an update ZIP named by a manifest, unpacks it under the updates folder, and hands the
 * copy-over to a hidden cmd script that outlives this process. DownloadAndInstallAsync picks and
 * checks the URL, clears leftovers for the same version, downloads through UpdateService,
 * extracts, writes the script from BuildApplyScript and starts it. The script waits for this
 * process ID to disappear, so nothing is copied over the app until the caller exits.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Diagnostics;
using System.Threading.Tasks;

namespace BrineNex;

public sealed class UpdateInstallerService
{
    private readonly UpdateService _updateService = new();

    public async Task<string> DownloadAndInstallAsync(UpdateManifest manifest)
    {
        // A PackageUrl is taken as is; only the DownloadUrl fallback must end in .zip, so a
        // manifest with just an .exe download link fails here.
        if (string.IsNullOrWhiteSpace(manifest.PackageUrl) &&
            (string.IsNullOrWhiteSpace(manifest.DownloadUrl) ||
             !manifest.DownloadUrl.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidOperationException("No ZIP package URL was provided for this update.");
        }

        string downloadUrl = !string.IsNullOrWhiteSpace(manifest.PackageUrl)
            ? manifest.PackageUrl
            : manifest.DownloadUrl;

        // The package comes over HTTPS, as the manifest does; the manifest carries no hash or
        // signature to check the archive against.
        if (!Uri.TryCreate(downloadUrl, UriKind.Absolute, out Uri? packageUri) || packageUri.Scheme != Uri.UriSchemeHttps)
            throw new InvalidOperationException("The update package must be downloaded over HTTPS.");

        AppStoragePaths.EnsureAll();
        // All three artifacts are keyed by the cleaned version, e.g. "1.4 beta" gives
        // BrineNex_update_1.4-beta.zip.
        string safeVersion = SanitizeFileToken(manifest.Version);
        string zipPath = Path.Combine(AppStoragePaths.UpdatesDirectory, $"BrineNex_update_{safeVersion}.zip");
        string extractDirectory = Path.Combine(AppStoragePaths.UpdatesDirectory, $"apply_{safeVersion}");
        string scriptPath = Path.Combine(AppStoragePaths.UpdatesDirectory, $"apply_update_{safeVersion}.cmd");

        // Leftovers from an earlier attempt at the same version are removed so extraction starts
        // empty and no stale files get copied into the app.
        if (Directory.Exists(extractDirectory))
            Directory.Delete(extractDirectory, true);

        if (File.Exists(zipPath))
            File.Delete(zipPath);

        if (File.Exists(scriptPath))
            File.Delete(scriptPath);

        await _updateService.DownloadFileAsync(downloadUrl, zipPath);

        Directory.CreateDirectory(extractDirectory);
        ZipFile.ExtractToDirectory(zipPath, extractDirectory, true);

        // ProcessPath can be null, so the exe beside the base directory is assumed; the script
        // relaunches whichever path this yields.
        string currentExePath = Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "BrineNex.exe");
        // Trimming the separator keeps the quoted path in the script from ending in a backslash
        // right before its closing quote, which command-line parsing can read as an escaped quote.
        string appDirectory = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        string script = BuildApplyScript(
            Environment.ProcessId,
            appDirectory,
            extractDirectory,
            zipPath,
            currentExePath,
            scriptPath);

        // UTF-8, which the script's chcp 65001 tells cmd to read, keeps non-ASCII paths intact.
        await File.WriteAllTextAsync(scriptPath, script, new UTF8Encoding(false));

        var startInfo = new ProcessStartInfo
        {
            FileName = "cmd.exe",
            Arguments = $"/c \"{scriptPath}\"",
            UseShellExecute = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            CreateNoWindow = true,
            WorkingDirectory = AppStoragePaths.UpdatesDirectory
        };

        // Not awaited: the method returns the ZIP path at once, and the script later deletes that
        // file.
        Process.Start(startInfo);
        return zipPath;
    }

    private static string BuildApplyScript(
        int currentPid,
        string appDirectory,
        string extractDirectory,
        string zipPath,
        string currentExePath,
        string scriptPath)
    {
        static string Escape(string value) => value.Replace("\"", "\"\"");
        string pid = currentPid.ToString();
        string appDirectoryEscaped = Escape(appDirectory);
        string extractDirectoryEscaped = Escape(extractDirectory);
        string zipPathEscaped = Escape(zipPath);
        string currentExePathEscaped = Escape(currentExePath);
        string scriptPathEscaped = Escape(scriptPath);

        // The script polls tasklist each second while find still matches the PID, waits one more
        // second, copies the extracted tree into the app folder with robocopy (/E includes
        // subfolders, two retries a second apart, output silenced), relaunches the exe, then
        // removes the extract folder, the ZIP and itself.
        return $@"@echo off
chcp 65001 >nul
setlocal
set ""TARGET_PID={pid}""
set ""APP_DIR={appDirectoryEscaped}""
set ""SRC_DIR={extractDirectoryEscaped}""
set ""ZIP_PATH={zipPathEscaped}""
set ""APP_EXE={currentExePathEscaped}""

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
del ""{scriptPathEscaped}"" >nul 2>nul
endlocal
";
    }

    /// <summary>
    /// Every character not allowed in file names, and every space, becomes '-'; an empty version
    /// yields names like BrineNex_update_.zip.
    /// </summary>
    private static string SanitizeFileToken(string value)
    {
        string result = value;
        foreach (char invalid in Path.GetInvalidFileNameChars())
            result = result.Replace(invalid, '-');
        return result.Replace(' ', '-');
    }
}
