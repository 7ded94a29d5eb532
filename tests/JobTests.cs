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
        [Fact]
        public void Job1_UpToDate_StartsTheAppAndFetchesChrome()
        {
            using var install = new Install("3.0.0");
            install.InstallXlib("3.0.0");
            install.Start();

            Assert.True(Install.WaitFor(() => Install.ServedId() != null, 30), "the app stand-in was not started or not asked for its status");
            Assert.Contains("\"version\": \"3.0.0\"", Install.AppStatus());
            Assert.True(Install.WaitFor(() => File.Exists(Path.Combine(install.Folder, "chrome-win", "chrome.exe")), 20), "chrome-win was not installed");
            Assert.False(install.Launcher.HasExited);
        }

        [Fact]
        public void Job2_MissingPython_ShowsAMessageAndStartsNothing()
        {
            using var install = new Install("3.0.0");
            Directory.CreateDirectory(Path.Combine(install.Folder, "xlib", "app"));
            File.WriteAllText(Path.Combine(install.Folder, "xlib", "app", "main.py"), "");
            install.Start();

            Assert.True(Install.Click("OK", 30), "no message box was shown");
            Assert.Null(Install.AppStatus());
            Assert.True(install.Launcher.WaitForExit(10000), "the launcher did not exit after the message");
        }

        [Fact]
        public void Job7_AppEnds_LauncherExits()
        {
            using var install = new Install("3.0.0");
            install.InstallXlib("3.0.0");
            install.Start();
            Assert.True(Install.WaitFor(() => Install.ServedId() != null, 30), "the app stand-in was not started");

            foreach (int pid in install.FolderProcesses("python.exe")) Install.Kill(pid);

            Assert.True(install.Launcher.WaitForExit(25000), "the launcher did not exit when the app ended");
        }
    }
}
