/*
 * Tests UpdateInstaller with an HttpClient whose handler returns the same fixed bytes for every
 * request. The install helper builds an UpdateInstallerRequest from a URL, a checksum and an
 * optional file name, then runs DownloadVerifyAndInstallAsync. One test follows a good download
 * through to the saved installer, the generated PowerShell script and the process launch. The
 * other checks that a wrong checksum, a plain http URL, a non-MSI file name and a missing checksum
 * each throw InvalidOperationException.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using CydaRia.Core.Helpers;
using CydaRia.Storage;
using Xunit;

namespace CydaRia.Tests;

public class UpdateInstallerTests
{
    private static readonly byte[] MSI_BYTES = { 0xD0, 0xCF, 0x11, 0xE0, 1, 2, 3, 4 };

    /// <summary>Serves the installer bytes, since the update site can't be had here.</summary>
    private sealed class InstallerHandler : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Every request gets 200 OK with MSI_BYTES whatever its URL, so the tests decide the
            // outcome only through the checksum and the request fields.
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(MSI_BYTES) });
        }
    }

    /// <summary>
    /// Walks up from the test output folder to the first folder that holds the solution file, so
    /// paths such as the stubs folder can be found from wherever the tests run.
    /// </summary>
    internal static string RepositoryRoot
    {
        get
        {
            DirectoryInfo folder = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(folder.FullName, "CydaRia.slnx")))
            {
                folder = folder.Parent!;
            }
            return folder.FullName;
        }
    }

    private static Task install(string url, string? sha256, string? file_name = null, Action? exit_application = null)
    {
        UpdateInstaller installer = new UpdateInstaller(new HttpClient(new InstallerHandler()));
        UpdateInstallerRequest request = new UpdateInstallerRequest
        {
            DownloadUrl = url,
            DownloadSha256 = sha256,
            DownloadFilename = file_name,
        };
        // A do-nothing exit action is used when none is given, so the tests that expect a refusal
        // need not supply one.
        return installer.DownloadVerifyAndInstallAsync(request, exit_application ?? (() => { }));
    }

    [Fact]
    public async Task DownloadIsVerifiedInstalledAndTheAppAskedToExit()
    {
        string stubs = Path.Combine(RepositoryRoot, "stubs");
        // Putting the stubs folder first on PATH makes programs there win over any of the same
        // name elsewhere. The test expects one of them to record its command line, with -File and
        // the script path, in the install log.
        Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        string msi_path = Path.Combine(REPaths.UpdatesFolder, "CydaRiaSetup.msi");
        string install_log = Path.Combine(REPaths.UpdatesFolder, "CydaRiaUpdateInstall.log");
        bool exited = false;

        // The checksum is the lower-case hex SHA-256 of the served bytes, so verification passes
        // and the exit action is expected to run.
        await install("https://updates.example/CydaRiaSetup.msi", Convert.ToHexString(SHA256.HashData(MSI_BYTES)).ToLowerInvariant(), null, () => exited = true);

        Assert.True(exited);
        Assert.Equal(MSI_BYTES, File.ReadAllBytes(msi_path));
        string script = File.ReadAllText(Path.Combine(REPaths.UpdatesFolder, "RunCydaRiaUpdate.ps1"));
        Assert.Contains("$installerPath = '" + msi_path + "'", script);
        Assert.Contains("$waitForPid = " + Environment.ProcessId, script);
        // The launched program writes the log on its own schedule, so the test polls up to 50
        // times, 100 ms apart, for about five seconds.
        for (int i = 0; i < 50 && !File.Exists(install_log); i++)
        {
            Thread.Sleep(100);
        }
        Assert.Contains("-File " + Path.Combine(REPaths.UpdatesFolder, "RunCydaRiaUpdate.ps1"), File.ReadAllText(install_log));
    }

    [Fact]
    public async Task BadDownloadsAndRequestsAreRefused()
    {
        string msi_path = Path.Combine(REPaths.UpdatesFolder, "Wrong.msi");
        // A checksum that does not match is expected to leave neither the installer nor its
        // .download file behind.
        InvalidOperationException checksum = await Assert.ThrowsAsync<InvalidOperationException>(() => install("https://updates.example/Wrong.msi", new string('0', 64)));
        Assert.Contains("checksum", checksum.Message);
        Assert.False(File.Exists(msi_path));
        Assert.False(File.Exists(msi_path + ".download"));

        string sha256 = Convert.ToHexString(SHA256.HashData(MSI_BYTES));
        // This upper-case checksum is the correct hash of the bytes. The three refusals that
        // follow are expected to name HTTPS, MSI and SHA-256 in turn.
        InvalidOperationException http = await Assert.ThrowsAsync<InvalidOperationException>(() => install("http://updates.example/Setup.msi", sha256));
        Assert.Contains("HTTPS", http.Message);
        InvalidOperationException not_msi = await Assert.ThrowsAsync<InvalidOperationException>(() => install("https://updates.example/Setup.msi", sha256, "Setup.exe"));
        Assert.Contains("MSI", not_msi.Message);
        InvalidOperationException no_sha = await Assert.ThrowsAsync<InvalidOperationException>(() => install("https://updates.example/Setup.msi", null));
        Assert.Contains("SHA-256", no_sha.Message);
    }
}
