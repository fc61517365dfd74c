using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace EpicPenWebInstaller.Tests
{
    /// <summary>
    /// Runs stubs/distribution_server.py on a temporary folder while the download tests run.
    /// stubs/setup.sh must have built the stand-ins first.
    /// </summary>
    public class DistributionServer : IDisposable
    {
        public static readonly string Stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs"));
        public readonly string Installer;
        readonly Process server;

        public DistributionServer()
        {
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            // The served file sits at win/x64/stable/standalone under the fresh folder, and tests
            // replace or delete it to change what the server returns.
            Installer = Path.Combine(folder, "win", "x64", "stable", "standalone");
            Directory.CreateDirectory(Path.GetDirectoryName(Installer));
            server = Process.Start(new ProcessStartInfo("python3", $"\"{Stubs}/distribution_server.py\" \"{folder}\" \"{Stubs}/bin/tls.crt\" \"{Stubs}/bin/tls.key\"") { UseShellExecute = false });
            // Blocks until something accepts a connection on loopback port 443. After 100 failed
            // retries, about ten seconds of sleeping, the filter lets the SocketException escape
            // and the fixture fails.
            for (int tries = 0; ; tries++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", 443)) return;
                }
                catch (SocketException) when (tries < 100)
                {
                    Thread.Sleep(100);
                }
            }
        }

        public void Dispose() => server.Kill();
    }

    public class DownloadTests : IClassFixture<DistributionServer>
    {
        readonly DistributionServer server;

        public DownloadTests(DistributionServer server) => this.server = server;

        [Fact]
        public async Task DownloadsChecksAndStartsTheSignedInstaller()
        {
            // The third argument allows overwriting whatever an earlier test left at the served
            // path.
            File.Copy(Path.Combine(DistributionServer.Stubs, "bin/installer.signed.exe"), server.Installer, true);
            var argumentsFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Environment.SetEnvironmentVariable("INSTALLER_ARGUMENTS_FILE", argumentsFile);
            var statuses = new List<Utils.InstallerDownloadStatus>();
            var progress = new ConcurrentQueue<double>();

            await Utils.DownloadAndRunLatestInstaller(statuses.Add, progress.Enqueue);

            Assert.Equal(new[] { Utils.InstallerDownloadStatus.Requested, Utils.InstallerDownloadStatus.Downloading, Utils.InstallerDownloadStatus.Completed }, statuses.ToArray());
            Assert.Equal(new[] { 0.1, 0.14, 0.18 }, progress.Take(3));
            Assert.Equal(1.0, progress.Last());
            var expected = Environment.GetCommandLineArgs().Append("--webInstaller");
            // The installer may write its arguments after the download call returns, so this polls
            // for up to about 30 seconds before the final assertion.
            for (int tries = 0; tries < 300 && !(File.Exists(argumentsFile) && File.ReadAllLines(argumentsFile).SequenceEqual(expected)); tries++)
            {
                await Task.Delay(100);
            }
            Assert.Equal(expected, File.ReadAllLines(argumentsFile));
        }

        [Fact]
        public async Task RefusesAMissingOrBadlySignedInstaller()
        {
            File.Delete(server.Installer);
            var error = await Assert.ThrowsAsync<Exception>(() => Utils.DownloadAndRunLatestInstaller(_ => { }, _ => { }));
            Assert.StartsWith("Error downloading installer", error.Message);

            // Snapshot of earlier downloads in the temp folder. The check below requires that each
            // rejected installer leaves no new ep.setup file behind.
            var downloads = Directory.GetFiles(Path.GetTempPath(), "ep.setup.*.exe");
            foreach (var installer in new[] { "installer.exe", "installer.other.exe" })
            {
                File.Copy(Path.Combine(DistributionServer.Stubs, "bin", installer), server.Installer, true);
                error = await Assert.ThrowsAsync<Exception>(() => Utils.DownloadAndRunLatestInstaller(_ => { }, _ => { }));
                Assert.Contains("not validly signed", error.Message);
                Assert.Equal(downloads, Directory.GetFiles(Path.GetTempPath(), "ep.setup.*.exe"));
            }
        }
    }
}
