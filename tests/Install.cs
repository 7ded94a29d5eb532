/*
 * Builds a throwaway install of the launcher for end-to-end tests. The constructor starts the
 * Python update server script on a free port and waits until it answers. It then copies the built
 * zensalio.exe files and System DLLs into Folder and points the config at that server. Tests call
 * InstallXlib to unpack xlib.zip from Download, Start the launcher under mono, then poll the app
 * on port 16155 through ServedId and AppRuns or answer dialogs with Click. Dispose kills the
 * launcher, every process whose command line names Folder, and the server, then deletes the temp
 * root.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace zensalio.startup.Tests
{
    /// <summary>
    /// An install folder laid out from the build output, with ServerHost pointed at the update-server
    /// stand-in (stubs/update_server.py) that it starts; zensalio.exe runs there under Mono on $DISPLAY.
    /// Dispose ends, by id, every process it started or that runs from its folder.
    /// </summary>
    internal sealed class Install : IDisposable
    {
        /// <summary>
        /// BaseDirectory is the build output. Two levels up is taken as the repository root, where
        /// stubs/update_server.py is looked up.
        /// </summary>
        public static readonly string Repo = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", ".."));
        /// <summary>
        /// The app's port is fixed, so every Install instance polls the same address.
        /// </summary>
        private static readonly string AppStatusUrl = "http://localhost:16155/api/survival/status/";

        /// <summary>
        /// A new GUID per instance keeps each install, and its server's files, in its own folder,
        /// which Dispose deletes as a whole.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "zensalio-job-" + Guid.NewGuid().ToString("N"));
        private readonly Process _server;

        public string Folder => Path.Combine(_root, "install");
        public string Download => Path.Combine(_root, "server", "download");
        public Process Launcher { get; private set; }
        /// <summary>The requests that the update server stand-in answered.</summary>
        public ConcurrentQueue<string> ServerLog { get; } = new ConcurrentQueue<string>();

        public Install(string serverArgs)
        {
            Directory.CreateDirectory(Folder);
            int port = FreePort();
            _server = Process.Start(new ProcessStartInfo("python3",
                $"\"{Path.Combine(Repo, "stubs", "update_server.py")}\" --root \"{Path.Combine(_root, "server")}\" --port {port} {serverArgs}")
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            // Only stderr lines go into ServerLog. Stdout is still drained so a full pipe cannot
            // block the server.
            _server.ErrorDataReceived += (s, e) => { if (e.Data != null) ServerLog.Enqueue(e.Data); };
            _server.BeginOutputReadLine();
            _server.BeginErrorReadLine();
            string host = $"http://127.0.0.1:{port}";
            // Get returns null until the server answers, so this polls every 250 ms for up to 20
            // s.
            Assert.True(WaitFor(() => Get(host + "/download/update.v2.txt") != null, 20), "the update server stand-in did not start");

            string build = AppDomain.CurrentDomain.BaseDirectory;
            // "zensalio.exe*" takes the executable and its .config, which the next step edits.
            foreach (string file in Directory.GetFiles(build, "zensalio.exe*").Concat(Directory.GetFiles(build, "System.*.dll")))
            {
                File.Copy(file, Path.Combine(Folder, Path.GetFileName(file)));
            }
            string config = Path.Combine(Folder, "zensalio.exe.config");
            // If the config does not contain that host string, it is written back unchanged.
            File.WriteAllText(config, File.ReadAllText(config).Replace("https://updates.example", host));
        }

        public void InstallXlib(string version)
        {
            // ZipFile.ExtractToDirectory throws if a file already exists, so this can run only
            // once per install.
            ZipFile.ExtractToDirectory(Path.Combine(Download, "xlib.zip"), Folder);
            File.WriteAllText(Path.Combine(Folder, "version"), version);
        }

        /// <summary>
        /// Throws if no version file has been written yet, by InstallXlib or otherwise.
        /// </summary>
        public string Version => File.ReadAllText(Path.Combine(Folder, "version"));

        public void Start()
        {
            // The relative "zensalio.exe" resolves against WorkingDirectory. Output is redirected
            // and read asynchronously, so the launcher never blocks on a full pipe.
            Launcher = Process.Start(new ProcessStartInfo("mono", "zensalio.exe")
            {
                WorkingDirectory = Folder,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            });
            Launcher.BeginOutputReadLine();
            Launcher.BeginErrorReadLine();
        }

        /// <summary>The id of the launcher that the running app stand-in serves, once one asked; else null.</summary>
        public static string ServedId()
        {
            // Until a launcher asks, the served id is empty. An empty id fails \w+, so this
            // returns null, as it does when the app does not answer.
            Match m = Regex.Match(Get(AppStatusUrl) ?? "", "\"zensalio_id\": \"(\\w+)\"");
            return m.Success ? m.Groups[1].Value : null;
        }

        public static string AppStatus() => Get(AppStatusUrl);

        /// <summary>Waits until the app stand-in of this version runs and a launcher asked for its status.</summary>
        public static bool AppRuns(string version, int seconds)
        {
            return WaitFor(() => ServedId() != null && (AppStatus() ?? "").Contains($"\"version\": \"{version}\""), seconds);
        }

        /// <summary>Processes started from this install folder (the app stand-in, updater.exe, a new launcher).</summary>
        public int[] FolderProcesses(string name = "")
        {
            // Lists the numeric /proc entries, one per process. It reads each cmdline with its NUL
            // separators turned into spaces and keeps those containing Folder and name; the
            // default "" matches every such process.
            return Directory.GetDirectories("/proc").Select(d => Path.GetFileName(d)).Where(p => p.All(char.IsDigit))
                .Where(p =>
                {
                    try
                    {
                        string cmd = File.ReadAllText($"/proc/{p}/cmdline").Replace('\0', ' ');
                        return cmd.Contains(Folder) && cmd.Contains(name);
                    }
                    catch (IOException) { return false; }
                    catch (UnauthorizedAccessException) { return false; }
                })
                .Select(int.Parse).ToArray();
        }

        /// <summary>Clicks the visible button with this text (a message box's answer) on the display.</summary>
        public static bool Click(string button, int seconds)
        {
            string window = null;
            // The title must equal the button text exactly, because of the ^ and $ anchors. Search
            // can print several window ids, one per line, and only the first is clicked.
            if (!WaitFor(() => !string.IsNullOrEmpty(window = Run("xdotool", $"search --onlyvisible --name \"^{button}$\"")), seconds)) return false;
            Thread.Sleep(500);
            Run("xdotool", $"mousemove --window {window.Split('\n')[0]} 10 10 click 1");
            return true;
        }

        public static bool WaitFor(Func<bool> condition, int seconds)
        {
            // The condition always runs at least once, so a condition already true succeeds even
            // with 0 seconds.
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > end) return false;
                Thread.Sleep(250);
            }
            return true;
        }

        public static void Kill(int pid)
        {
            try
            {
                // ArgumentException means no process has that id, and InvalidOperationException
                // means it already exited; both count as done.
                Process.GetProcessById(pid).Kill();
            }
            catch (ArgumentException) { }
            catch (InvalidOperationException) { }
        }

        public void Dispose()
        {
            if (Launcher != null && !Launcher.HasExited) Launcher.Kill();
            foreach (int pid in FolderProcesses()) Kill(pid);
            if (!_server.HasExited) _server.Kill();
            // Waits up to 10 s for the fixed app port to go silent, so the next test does not find
            // this install's app still serving.
            Assert.True(WaitFor(() => AppStatus() == null, 10), "the app stand-in still answers");
            try
            {
                // A folder still in use is left behind instead of failing the test.
                Directory.Delete(_root, true);
            }
            catch (IOException) { }
        }

        private static string Run(string file, string args)
        {
            using Process p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true });
            // Reading all output before WaitForExit keeps the child from blocking on a full pipe.
            string output = p.StandardOutput.ReadToEnd().Trim();
            p.WaitForExit();
            return output;
        }

        private static string Get(string url)
        {
            try
            {
                // Any WebException, such as a refused connection or an error status, makes this
                // return null.
                using var wc = new WebClient();
                return wc.DownloadString(url);
            }
            catch (WebException)
            {
                return null;
            }
        }

        private static int FreePort()
        {
            // Port 0 asks the OS for any free loopback port; the listener is stopped so the server
            // can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
