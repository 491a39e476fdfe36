/*
 * Tests Updater against a local update site that the update-site stub builds and serves, shared by
 * all tests through a class fixture. Most tests write a manifest, reset Updater, check, and
 * download when a newer build is offered, then read Status and Message. The cases are a good
 * download, an equal version, a wrong checksum, a wrong version, an unreachable site, and the
 * go-between that replaces the old copy and restarts it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace GhostSetup.Tests
{
    // The update check and download through Updater, against stubs/update-site: a 9.9.0 build served on 127.0.0.1.
    public class UpdaterTests : IClassFixture<UpdaterTests.Site>
    {
        public class Site : IDisposable
        {
            /// <summary>
            /// Manifest and Json are set in the constructor. Json holds the manifest as the site
            /// first served it, and tests edit copies of it.
            /// </summary>
            public readonly string Pc = ProgramTests.TempDir(), Manifest, Json;
            readonly Process server;

            public Site()
            {
                int port = FreePort();
                var psi = new ProcessStartInfo("update-site", port.ToString()) { UseShellExecute = false };
                // Both variables point at Pc, so the site's files land under it, where Manifest
                // looks.
                psi.EnvironmentVariables["GHOST_PC"] = psi.EnvironmentVariables["XDG_DATA_HOME"] = Pc;
                server = Process.Start(psi);
                Manifest = Path.Combine(Pc, "update-site/downloads/ghost-setup.json");
                // The script builds first, then serves.
                for (int i = 0; i < 1200 && Json == null; i++)
                    try { Json = new WebClient().DownloadString("http://127.0.0.1:" + port + "/downloads/ghost-setup.json"); } catch { Thread.Sleep(100); }
            }

            /// <summary>
            /// The server is killed once the class's tests are done.
            /// </summary>
            public void Dispose() { server.Kill(); }
        }

        static int FreePort()
        {
            // Port 0 lets the system pick a free port. Stopping the listener leaves the port free
            // for the caller.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start(); int port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
            return port;
        }

        readonly Site site;
        public UpdaterTests(Site site) { this.site = site; }

        /// <summary>
        /// Check and Download return while Updater is still busy, so this waits until Busy clears.
        /// </summary>
        static void Wait() { while (Updater.Busy) Thread.Sleep(50); }

        // Serves this manifest, checks, and downloads what the check offers.
        UpdateStatus Update(string json)
        {
            Store.UseFolder(Path.Combine(site.Pc, "GhostSetup"));
            // The edited manifest is written where the site serves it, so the next check reads it.
            File.WriteAllText(site.Manifest, json);
            // ResetForTest clears the status the last test left.
            Updater.ResetForTest(); Updater.Check(); Wait();
            if (Updater.Status == UpdateStatus.Available) { Updater.Download(); Wait(); }
            return Updater.Status;
        }

        [Fact]
        public void NewerBuildIsDownloadedAndChecked()
        {
            Assert.Equal(UpdateStatus.Ready, Update(site.Json));
            Assert.Equal("9.9.0", Updater.Latest);
            Assert.True(File.Exists(Updater.ReadyPath));
        }

        [Fact]
        public void SameVersionIsUpToDate()
        {
            // Current may carry a '+' suffix. Only the part before it replaces 9.9.0, so the
            // offered version equals the running one.
            Assert.Equal(UpdateStatus.UpToDate, Update(site.Json.Replace("9.9.0\"", Updater.Current.Split('+')[0] + "\"")));
        }

        [Fact]
        public void BadChecksumIsThrownAway()
        {
            // Every 64-digit hex run, the checksum, is replaced, so it can't match the download.
            Assert.Equal(UpdateStatus.Failed, Update(Regex.Replace(site.Json, "[0-9a-f]{64}", new string('0', 64))));
            Assert.Equal("The update didn't download: the download didn't match its checksum, so it was thrown away.", Updater.Message);
        }

        [Fact]
        public void WrongVersionIsRefused()
        {
            // The manifest promises 9.9.1, but the file it points to is the 9.9.0 build.
            Assert.Equal(UpdateStatus.Failed, Update(site.Json.Replace("\"9.9.0\"", "\"9.9.1\"")));
            Assert.Equal("The update didn't download: the download wasn't the version promised.", Updater.Message);
        }

        [Fact]
        public void UnreachableSiteSaysSo()
        {
            Store.UseFolder(ProgramTests.TempDir());
            // FreePort returns a port no one listens on, so the check can't connect.
            Store.Set("updateBase", "http://127.0.0.1:" + FreePort() + "/");
            Updater.ResetForTest(); Updater.Check(); Wait();
            Assert.Equal(UpdateStatus.Failed, Updater.Status);
            Assert.StartsWith("Couldn't check for updates: ", Updater.Message);
        }

        // The go-between (--finish-update, --pid) puts the download in place of the old copy and starts it with --updated;
        // that start empties the update folder.
        [Fact]
        public void GoBetweenReplacesTheOldCopyAndTheNewStartCleansUp()
        {
            Assert.Equal(UpdateStatus.Ready, Update(site.Json));
            byte[] download = File.ReadAllBytes(Updater.ReadyPath);
            string old = Path.Combine(ProgramTests.TempDir(), "GhostSetup.exe");
            // The test assembly is copied to old, the file the go-between must overwrite.
            File.Copy(typeof(Engine).Assembly.Location, old);
            // A process that ends by itself after a second; its id is passed as --pid.
            Process running = Process.Start("sleep", "1");
            var psi = new ProcessStartInfo("mono", "\"" + Updater.ReadyPath + "\" --finish-update=\"" + old + "\" --pid=" + running.Id)
                { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            psi.EnvironmentVariables["XDG_DATA_HOME"] = site.Pc;
            // The new start finds no PowerShell, so its scan stops there.
            psi.EnvironmentVariables["PATH"] = "/usr/bin:/bin";
            try
            {
                // The go-between must exit within a minute and leave the download's bytes at old.
                Assert.True(Process.Start(psi).WaitForExit(60000));
                Assert.Equal(download, File.ReadAllBytes(old));
                // The restarted copy empties the update folder on its own, so the test polls.
                HomeTests.Until(() => Directory.GetFiles(Path.GetDirectoryName(Updater.ReadyPath)).Length == 0);
                // /proc separates arguments with NUL, so this means old was started with --updated
                // as its last argument.
                Assert.EndsWith(old + "\0--updated\0", CommandLine(Process.GetProcesses().Single(p => CommandLine(p).Contains(old))));
            }
            finally
            {
                // Any process still running old is killed, whether or not the asserts passed.
                foreach (Process p in Process.GetProcesses().Where(p => CommandLine(p).Contains(old))) p.Kill();
            }
        }

        static string CommandLine(Process p)
        {
            // Reads the Linux /proc command line. A process that has gone or can't be read gives
            // "".
            try { return File.ReadAllText("/proc/" + p.Id + "/cmdline"); } catch { return ""; }
        }
    }
}
