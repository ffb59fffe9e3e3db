/*
 * Downloads an MSI update over HTTPS, checks its SHA-256 when one is given, and hands installation
 * to a hidden PowerShell script so the installer can run after the app has exited.
 * UpdateInstallerRequest carries the URL, checksum and file name, and UpdateInstallOptions carries
 * the switches. DownloadVerifyAndInstallAsync runs a fixed order: validate, download to a
 * temporary .download file, verify, rename, write the script, start it, then call the exit
 * callback. The script waits for this process ID to end before starting msiexec, so the callback
 * must end the process for the install to proceed. A failure before the script starts throws, and
 * the callback is not called.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using CydaRia.Storage;

namespace CydaRia.Core.Helpers;

/// <summary>
/// Small helper class for downloading an update, validating it, and running the MSI installer.
/// </summary>
public sealed class UpdateInstallerRequest
{
   /// <summary>
   /// Must be an absolute HTTPS URL; unless DownloadFilename is set, its last path segment names
   /// the file and must end in .msi.
   /// </summary>
   public string DownloadUrl { get; init; } = string.Empty;

   /// <summary>
   /// Optional, but strongly recommended. SHA256 checksum returned by the update site/server.
   /// </summary>
   public string? DownloadSha256 { get; init; }

   /// <summary>
   /// Overrides the URL-derived name when not blank. Only its final path segment is used, invalid
   /// characters become '_', and it must end in .msi.
   /// </summary>
   public string? DownloadFilename { get; init; }
   public string? LatestVersionString { get; init; }
   public long? LatestVersionNumber { get; init; }
}

/// <summary>
/// A null options argument is replaced by a new instance, so these initializer values are the
/// defaults, including a required checksum.
/// </summary>
public sealed class UpdateInstallOptions
{
   /// <summary>
   /// Used for AppData/{CompanyFolderName}/Updates.
   /// </summary>
   public string CompanyFolderName { get; init; } = "CydaRia";

   /// <summary>
   /// Require a SHA256 checksum before running the installer.
   /// </summary>
   public bool RequireSha256 { get; init; } = true;

   /// <summary>
   /// Runs msiexec elevated if your updater needs admin rights. Usually keep this false for per-user installs.
   /// </summary>
   public bool RunInstallerElevated { get; init; } = false;

   public bool RelaunchAfterInstall { get; init; } = true;

   /// <summary>
   /// Full path to the running app EXE, such as Environment.ProcessPath.
   /// </summary>
   public string? ApplicationExecutablePath { get; init; } = Environment.ProcessPath;

   /// <summary>
   /// Optional extra MSI arguments, such as "ALLUSERS=2" or own company-specific properties.
   /// Avoid /q here if you want msiexec to remain visible.
   /// </summary>
   public string AdditionalMsiArguments { get; init; } = "";
}

public sealed class UpdateInstaller
{
   private readonly HttpClient _httpClient;

   public UpdateInstaller(HttpClient? httpClient = null)
   {
      // Without a supplied client, one is created with a ten-minute timeout.
      _httpClient = httpClient ?? new HttpClient
      {
         Timeout = TimeSpan.FromMinutes(10)
      };
   }

   public async Task DownloadVerifyAndInstallAsync(UpdateInstallerRequest releaseCheck, Action exitApplication, UpdateInstallOptions? options = null, CancellationToken cancellationToken = default)
   {
      options ??= new UpdateInstallOptions();
      // Runs before any disk or network work, so a bad URL, a non-MSI name or a missing required
      // checksum throws without creating files.
      ValidateReleaseCheck(releaseCheck, options);
      var updateFolder = REPaths.UpdatesFolder;
      Directory.CreateDirectory(updateFolder);

      var downloadUri = new Uri(releaseCheck.DownloadUrl, UriKind.Absolute);
      var installerFileName = GetSafeDownloadFileName(releaseCheck, downloadUri);
      var installerPath = Path.Combine(updateFolder, installerFileName);
      // The download lands beside the final path with a .download suffix and is renamed only after
      // the checksum passes, so an unverified file never sits at the installer path.
      var tempDownloadPath = installerPath + ".download";
      await DownloadFileAsync(downloadUri, tempDownloadPath, cancellationToken);
      // With RequireSha256 false and no checksum given, verification is skipped and the file is
      // used as downloaded.
      if (!string.IsNullOrWhiteSpace(releaseCheck.DownloadSha256))
      {
         var actualSha256 = await ComputeSha256Async(tempDownloadPath, cancellationToken);
         if (!Sha256Equals(actualSha256, releaseCheck.DownloadSha256))
         {
            TryDelete(tempDownloadPath);
            throw new InvalidOperationException("The downloaded installer failed checksum validation. The update was not installed.");
         }
      }
      // overwrite: true replaces an installer of the same name left by an earlier update.
      File.Move(tempDownloadPath, installerPath, overwrite: true);
      var updaterScriptPath = CreateUpdaterScript(updateFolder, installerPath, options);
      // The script starts before the exit callback because it waits on this process ID to end.
      LaunchUpdaterScript(updaterScriptPath);
      exitApplication.Invoke();
   }

   private static void ValidateReleaseCheck(UpdateInstallerRequest releaseCheck, UpdateInstallOptions options)
   {
      if (releaseCheck is null)
         throw new ArgumentNullException(nameof(releaseCheck));
      if (string.IsNullOrWhiteSpace(releaseCheck.DownloadUrl))
         throw new InvalidOperationException("No download URL was provided for the update.");
      if (!Uri.TryCreate(releaseCheck.DownloadUrl, UriKind.Absolute, out var downloadUri))
         throw new InvalidOperationException("The update download URL is not a valid absolute URL.");
      if (downloadUri.Scheme != Uri.UriSchemeHttps)
         throw new InvalidOperationException("The update download URL must use HTTPS.");
      if (options.RequireSha256 && string.IsNullOrWhiteSpace(releaseCheck.DownloadSha256))
         throw new InvalidOperationException("No SHA-256 checksum was provided for the update.");

      // Same name choice as GetSafeDownloadFileName. LocalPath excludes the query, so a path
      // ending in /setup.msi followed by a query string yields setup.msi.
      var fileName = string.IsNullOrWhiteSpace(releaseCheck.DownloadFilename) ? Path.GetFileName(downloadUri.LocalPath) : releaseCheck.DownloadFilename;
      if (!fileName.EndsWith(".msi", StringComparison.OrdinalIgnoreCase))
         throw new InvalidOperationException("This update installer helper currently expects an MSI installer.");
   }

   private static string GetUpdateFolder(string companyFolderName)
   {
      return Path.Combine(REPaths.AppDataFolder, companyFolderName, "Updates");
   }

   private static string GetSafeDownloadFileName(UpdateInstallerRequest releaseCheck, Uri downloadUri)
   {
      var rawName = string.IsNullOrWhiteSpace(releaseCheck.DownloadFilename) ? Path.GetFileName(downloadUri.LocalPath) : releaseCheck.DownloadFilename;
      // Path.GetFileName drops directory parts from a supplied name, so "..\setup.msi" becomes
      // "setup.msi" and the file stays inside the updates folder.
      rawName = Path.GetFileName(rawName);
      foreach (var invalidChar in Path.GetInvalidFileNameChars())
         rawName = rawName.Replace(invalidChar, '_');
      if (string.IsNullOrWhiteSpace(rawName))
         rawName = "CydaRiaUpdate.msi";
      return rawName;
   }

   private async Task DownloadFileAsync(Uri downloadUri, string destinationPath, CancellationToken cancellationToken)
   {
      TryDelete(destinationPath);
      // ResponseHeadersRead returns once headers arrive, so the body is streamed to disk rather
      // than buffered in memory. EnsureSuccessStatusCode throws HttpRequestException on a non-2xx
      // status.
      using var response = await _httpClient.GetAsync(downloadUri, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
      response.EnsureSuccessStatusCode();
      await using var downloadStream = await response.Content.ReadAsStreamAsync(cancellationToken);
      // CreateNew fails if the file exists. The TryDelete above clears leftovers from an earlier
      // run first.
      await using var fileStream = new FileStream(destinationPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 128 * 1024, useAsync: true);
      // A failed or cancelled copy leaves a partial file, which the next call deletes first.
      await downloadStream.CopyToAsync(fileStream, cancellationToken);
   }

   private static async Task<string> ComputeSha256Async(string filePath, CancellationToken cancellationToken)
   {
      await using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 128 * 1024, useAsync: true);
      var hashBytes = await SHA256.HashDataAsync(stream, cancellationToken);
      // Convert.ToHexString yields 64 uppercase hex digits with no separators.
      return Convert.ToHexString(hashBytes);
   }

   /// <summary>
   /// Both sides are normalized and compared ignoring case, so a lowercase or hyphen-grouped
   /// checksum matches the uppercase hash.
   /// </summary>
   private static bool Sha256Equals(string actualHexSha256, string expectedHexSha256)
   {
      var actual = NormalizeSha256(actualHexSha256);
      var expected = NormalizeSha256(expectedHexSha256);
      return string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase);
   }

   /// <summary>
   /// Only spaces and hyphens are stripped; other separators such as colons stay and make the
   /// comparison fail.
   /// </summary>
   private static string NormalizeSha256(string value)
   {
      return value.Trim().Replace(" ", "").Replace("-", "");
   }

   /// <summary>
   /// Builds the updater script from this process ID, the installer, folder and log paths, the
   /// elevation flag and extra MSI arguments. Every string goes in through ToPowerShellString. The
   /// file has a fixed name in the update folder and replaces any earlier copy.
   /// </summary>
   private static string CreateUpdaterScript(string updateFolder, string installerPath, UpdateInstallOptions options)
   {
      var currentAppProcessId = Environment.ProcessId;
      var logPath = Path.Combine(updateFolder, "CydaRiaUpdateInstall.log");
      var appExePath = options.ApplicationExecutablePath ?? "";
      // Inserted as a PowerShell boolean literal, not a string.
      var elevated = options.RunInstallerElevated ? "$true" : "$false";
      var safeAdditionalMsiArgs = options.AdditionalMsiArguments?.Trim() ?? "";
      // In this verbatim interpolated string, doubled braces and quotes become single ones, and
      // backtick-quote pairs escape quotes inside PowerShell double-quoted strings. The script
      // waits for the PID, with errors suppressed so an already exited process does not stop it,
      // then pauses one second. It then starts msiexec /i with verbose logging to the log path
      // plus ".msi.log" and any extra arguments, without waiting for msiexec. Errors are caught
      // and written to the log.
      var script = $@"$ErrorActionPreference = 'Stop'

$waitForPid = {currentAppProcessId}
$installerPath = {ToPowerShellString(installerPath)}
$updateFolder = {ToPowerShellString(updateFolder)}
$logPath = {ToPowerShellString(logPath)}
$appExePath = {ToPowerShellString(appExePath)}
$runElevated = {elevated}
$additionalMsiArgs = {ToPowerShellString(safeAdditionalMsiArgs)}

try {{
    Add-Content -Path $logPath -Value ""[$(Get-Date -Format o)] Waiting for application process $waitForPid to exit.""

    Wait-Process -Id $waitForPid -ErrorAction SilentlyContinue
    Start-Sleep -Seconds 1

    Add-Content -Path $logPath -Value ""[$(Get-Date -Format o)] Starting MSI installer: $installerPath""

    $msiArgs = ""/i `""$installerPath`"" /L*v `""$logPath.msi.log`""""

    if (-not [string]::IsNullOrWhiteSpace($additionalMsiArgs)) {{
        $msiArgs = ""$msiArgs $additionalMsiArgs""
    }}

    if ($runElevated) {{
        Start-Process -FilePath ""msiexec.exe"" -ArgumentList $msiArgs -WorkingDirectory $updateFolder -Verb RunAs
    }}
    else {{
        Start-Process -FilePath ""msiexec.exe"" -ArgumentList $msiArgs -WorkingDirectory $updateFolder
    }}

    Add-Content -Path $logPath -Value ""[$(Get-Date -Format o)] MSI installer launched. Exiting updater script.""

    exit 0
}}
catch {{
    Add-Content -Path $logPath -Value ""[$(Get-Date -Format o)] Update failed:""
    Add-Content -Path $logPath -Value $_.Exception.ToString()
}}";
      var scriptPath = Path.Combine(updateFolder, "RunCydaRiaUpdate.ps1");
      // Encoding.UTF8 writes a byte-order mark, which Windows PowerShell needs to read non-ASCII
      // paths in the script as UTF-8.
      File.WriteAllText(scriptPath, script, System.Text.Encoding.UTF8);
      return scriptPath;
   }

   /// <summary>
   /// Wraps the value in single quotes, which PowerShell does not expand, and doubles embedded
   /// single quotes, so a'b becomes 'a''b'.
   /// </summary>
   private static string ToPowerShellString(string value)
   {
      return "'" + value.Replace("'", "''") + "'";
   }

   private static void LaunchUpdaterScript(string updaterScriptPath)
   {
      var workingDirectory = Path.GetDirectoryName(updaterScriptPath) ?? Path.GetTempPath();
      // -ExecutionPolicy Bypass lets the script run for this call only. The window is hidden and
      // the process is not awaited.
      var psi = new ProcessStartInfo
      {
         FileName = "powershell.exe",
         Arguments = $"-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \"{updaterScriptPath}\"",
         WorkingDirectory = workingDirectory,
         UseShellExecute = false,
         CreateNoWindow = true
      };
      var process = Process.Start(psi);
      if (process == null)
         throw new InvalidOperationException("Failed to start the update installer process.");
   }

   /// <summary>
   /// Swallows every exception, so cleanup never replaces the error being reported.
   /// </summary>
   private static void TryDelete(string path)
   {
      try
      {
         if (File.Exists(path))
            File.Delete(path);
      }
      catch
      {
         // Ignore cleanup failures. The next update run will overwrite or complain as appropriate.
      }
   }
}
