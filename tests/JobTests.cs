/*
 * End-to-end tests that each build a throwaway install with Install, change it if needed, call
 * Start and then watch the launcher only from outside. They poll for message boxes to click, for
 * files that appear or vanish, for the version the app reports, for request lines in the server
 * log and for processes running from the install folder. Every test keeps the same order:
 * construct, change downloads or lay down an xlib, Start, then assert. The using declaration
 * disposes the install at the end of each test, even when an assert throws.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace zensalio.startup.Tests
{
    /// <summary>
    /// The jobs of zensalio.exe, run under Mono on $DISPLAY against the stand-ins in stubs/.
    /// One class: the app's port is fixed, so these run one at a time.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// The installed xlib matches the offered version, so no update is expected. The app must
        /// start, chrome-win must be unpacked, and the launcher must still be running afterwards.
        /// </summary>
        [Fact]
        public void UpToDate_StartsTheAppAndFetchesChrome()
        {
            using var install = new Install("3.0.0");
            install.InstallXlib("3.0.0");
            install.Start();

            Assert.True(Install.AppRuns("3.0.0", 30), "the app stand-in was not started or not asked for its status");
            Assert.True(Install.WaitFor(() => File.Exists(Path.Combine(install.Folder, "chrome-win", "chrome.exe")), 20), "chrome-win was not installed");
            Assert.False(install.Launcher.HasExited);
        }

        [Fact]
        public void MissingPython_ShowsAMessageAndStartsNothing()
        {
            using var install = new Install("3.0.0");
            // Only xlib/app/main.py is created, and no Python is put beside it.
            Directory.CreateDirectory(Path.Combine(install.Folder, "xlib", "app"));
            File.WriteAllText(Path.Combine(install.Folder, "xlib", "app", "main.py"), "");
            install.Start();

            Assert.True(Install.Click("OK", 30), "no message box was shown");
            // A null status means nothing answered, which shows no app was started.
            Assert.Null(Install.AppStatus());
            Assert.True(install.Launcher.WaitForExit(10000), "the launcher did not exit after the message");
        }

        [Fact]
        public void Install_ThroughTheUpdater()
        {
            // There is no InstallXlib call, so the folder starts without an app and everything
            // must arrive through the updater.
            using var install = new Install("3.2.0");
            install.Start();

            Assert.True(Install.AppRuns("3.2.0", 60), "the installed app did not start");
            Assert.Equal("3.2.0", install.Version);
            Assert.True(File.Exists(Path.Combine(install.Folder, "updated_to_3.2.0.txt")));
            Assert.Contains(install.ServerLog, line => line.Contains("GET /download/xlib.zip"));
            // Together these show the hand-off finished: the first launcher ended, updater.exe
            // removed itself from disk, and none is left running.
            Assert.True(install.Launcher.WaitForExit(5000), "the updater did not end the first launcher");
            Assert.True(Install.WaitFor(() => !File.Exists(Path.Combine(install.Folder, "updater.exe")), 10), "updater.exe was not deleted");
            Assert.Empty(install.FolderProcesses("updater.exe"));
        }

        [Fact]
        public void UpdateXlibInTheUrl_BringsXlibAgain()
        {
            // 4.0.0 is offered with --update-xlib while 3.0.0 is installed, and the log must show
            // xlib.zip fetched again.
            using var install = new Install("--update-xlib 4.0.0");
            install.InstallXlib("3.0.0");
            install.Start();

            Assert.True(Install.AppRuns("4.0.0", 60), "the updated app did not start");
            Assert.Equal("4.0.0", install.Version);
            Assert.Contains(install.ServerLog, line => line.Contains("GET /download/xlib.zip"));
        }

        [Fact]
        public void FailedDownload_ShowsTheErrorAndExits()
        {
            using var install = new Install("4.0.0");
            // Deleting update_4.0.0.zip from the served folder makes the update download fail. The
            // installed 3.0.0 must survive it.
            File.Delete(Path.Combine(install.Download, "update_4.0.0.zip"));
            install.InstallXlib("3.0.0");
            install.Start();

            Assert.True(Install.Click("OK", 30), "the updater showed no error");
            Assert.True(Install.WaitFor(() => install.FolderProcesses("updater.exe").Length == 0, 10), "the updater did not exit");
            Assert.Equal("3.0.0", install.Version);
        }

        [Fact]
        public void OptionalUpdate_Yes_Updates()
        {
            // Going from 3.0.0 to 3.1.0 asks a Yes/No question, and Yes must end with 3.1.0
            // running.
            using var install = new Install("3.1.0");
            install.InstallXlib("3.0.0");
            install.Start();

            Assert.True(Install.Click("Yes", 30), "no question was asked");
            Assert.True(Install.AppRuns("3.1.0", 60), "the updated app did not start");
            Assert.Equal("3.1.0", install.Version);
        }

        [Fact]
        public void OptionalUpdate_No_StartsTheInstalledVersion()
        {
            using var install = new Install("3.1.0");
            install.InstallXlib("3.0.0");
            install.Start();

            Assert.True(Install.Click("No", 30), "no question was asked");
            Assert.True(Install.AppRuns("3.0.0", 30), "the app did not start");
            Assert.Equal("3.0.0", install.Version);
            // No updated_to_3.1.0.txt marker means that answering No left the install untouched.
            Assert.False(File.Exists(Path.Combine(install.Folder, "updated_to_3.1.0.txt")));
        }

        [Fact]
        public void SilentUpdate_OnASlowLink_StartsTheUpdatedApp()
        {
            // Serving with --delay 5 stands for a slow link. The 3.0.1 update needs no click and
            // must still end with the updated app running.
            using var install = new Install("--delay 5 3.0.1");
            install.InstallXlib("3.0.0");
            install.Start();

            Assert.True(Install.WaitFor(() => install.Version == "3.0.1", 30), "version was not updated");
            Assert.True(File.Exists(Path.Combine(install.Folder, "updated_to_3.0.1.txt")));
            // The downloaded silent.zip must be gone once the update is applied.
            Assert.False(File.Exists(Path.Combine(install.Folder, "silent.zip")));
            Assert.True(Install.AppRuns("3.0.1", 30), "the app did not start, or not at the updated version");
        }

        [Fact]
        public void ChromeDownloadFails_TheLauncherGoesOn()
        {
            using var install = new Install("3.0.0");
            // Only chrome-win.zip is removed, so its fetch fails while the app is still present.
            File.Delete(Path.Combine(install.Download, "chrome-win.zip"));
            install.InstallXlib("3.0.0");
            install.Start();

            Assert.True(Install.WaitFor(() => install.ServerLog.Any(line => line.Contains("GET /download/chrome-win.zip")), 30), "chrome-win.zip was not asked for");
            // Here WaitForExit must return false: the launcher has to outlive the failed chrome
            // fetch.
            Assert.False(install.Launcher.WaitForExit(3000), "the launcher ended when chrome-win.zip could not be had");
            Assert.True(Install.AppRuns("3.0.0", 10), "the app did not start");
        }

        [Fact]
        public void AppEnds_LauncherExits()
        {
            using var install = new Install("3.0.0");
            install.InstallXlib("3.0.0");
            install.Start();
            Assert.True(Install.AppRuns("3.0.0", 30), "the app stand-in was not started");

            // Killing every python.exe from the install folder makes the app end.
            foreach (int pid in install.FolderProcesses("python.exe")) Install.Kill(pid);

            Assert.True(install.Launcher.WaitForExit(25000), "the launcher did not exit when the app ended");
        }
    }
}
