/*
 * Runs the plug-in's self-update end to end. Each test puts a package in a temporary folder and
 * serves it over HTTP on a free loopback port. It then starts a till pointed at that URL, waits
 * for the till's log lines, and checks the Update folder next to the test binaries. The
 * constructor seeds the served folder with an Updater.exe and deletes any Update folder left over,
 * so each test sees only its own run.
 */
using System;
using System.IO;
using System.IO.Compression;
using TerminalServers;
using Xunit;

namespace BankTerminalConnector.Tests
{
    /// <summary>
    /// The plug-in's updater against the stand-in update server, five seconds after load.
    /// </summary>
    public class UpdateTests : IDisposable
    {
        private readonly string serverFolder = Path.Combine(Path.GetTempPath(), "btc-update-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Shared by every test in the assembly; parallel runs are disabled, so tests never touch
        /// it at once.
        /// </summary>
        private readonly string updateFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Update");

        public UpdateTests()
        {
            Directory.CreateDirectory(serverFolder);
            File.WriteAllText(Path.Combine(serverFolder, "Updater.exe"), "updater");
            if (Directory.Exists(updateFolder))
            {
                Directory.Delete(updateFolder, true);
            }
        }

        public void Dispose()
        {
            Directory.Delete(serverFolder, true);
        }

        /// <summary>
        /// The zip's file name carries the version, and its single dll entry holds that version as
        /// text, so the unpacked file shows which package arrived. The server is returned through
        /// out so the caller disposes it.
        /// </summary>
        private FrontHostRun StartWithPackage(string version, out UpdateServer server)
        {
            using (var zip = ZipFile.Open(Path.Combine(serverFolder, $"BankTerminalConnector_{version}.zip"), ZipArchiveMode.Create))
            using (var writer = new StreamWriter(zip.CreateEntry("BankTerminalConnector.dll").Open()))
            {
                writer.Write(version);
            }
            int port = TestContext.FreePort();
            server = UpdateServer.Start(port, serverFolder);
            return new FrontHostRun(null, $"http://127.0.0.1:{port}/Update/");
        }

        [Fact]
        public void NewerVersionIsDownloadedUnzippedAndAnnounced()
        {
            using (var till = StartWithPackage("9.9.9.9", out var server))
            using (server)
            {
                till.WaitFor("NOTIFY пРРО: Оновлення пРРО завантажено, очікує перезапуску iikoFront для застосування");
                Assert.Equal("updater", File.ReadAllText(Path.Combine(updateFolder, "Updater.exe")));
                Assert.Equal("9.9.9.9", File.ReadAllText(Path.Combine(updateFolder, "BankTerminalConnector.dll")));

                // The updater start line is asserted only after Quit, so it is expected in output
                // written during shutdown.
                till.Quit();
                Assert.Contains("Start update process " + Path.Combine(updateFolder, "Updater.exe"), till.Output);
            }
        }

        [Fact]
        public void BrokenPackageIsNotAnnouncedNorStarted()
        {
            // Bytes that are not a zip, under the file name a real package would use.
            File.WriteAllText(Path.Combine(serverFolder, "BankTerminalConnector_9.9.9.9.zip"), "not a zip");
            int port = TestContext.FreePort();
            using (UpdateServer.Start(port, serverFolder))
            using (var till = new FrontHostRun(null, $"http://127.0.0.1:{port}/Update/"))
            {
                till.WaitFor("Unzip exception");
                till.Quit();
                Assert.DoesNotContain("Оновлення пРРО завантажено", till.Output);
                Assert.Contains("Start update process not possible", till.Output);
            }
        }

        [Fact]
        public void VersionNotNewerIsNotDownloaded()
        {
            using (var till = StartWithPackage("1.0.0.0", out var server))
            using (server)
            {
                till.WaitFor("No need update download, version on server: 1.0.0.0");
                // The Update folder must not even be created when the served version is not newer.
                Assert.False(Directory.Exists(updateFolder));
            }
        }
    }
}
