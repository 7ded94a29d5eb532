/*
 * Performs a full update as a separate process. Load decodes the -ver and -url arguments, kills
 * the launcher named by -pid, and runs Dw on a background thread. Dw installs the xlib runtime if
 * python.exe is missing or the URL asks for it, then downloads and extracts the update package.
 * Progress and errors reach the form only through SafeInvoke. When done, the new version is
 * recorded and zensalio.exe is started with this process's pid so it can end the updater.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Windows.Forms;

namespace zensalio.startup
{
    public partial class FrmUpdater : Form
    {
        public FrmUpdater()
        {
            InitializeComponent();
        }
        private string _url;
        private string _ver;
        /// <summary>
        /// Set after xlib.zip has been installed, so DwPy runs at most once even when Dw and DwApp
        /// both call it.
        /// </summary>
        private bool _dwpy;
        private void FrmUpdater_Load(object sender, EventArgs e)
        {
            _ver = GetArg("-ver");
            // -url arrives hex-encoded; e.g. "6162" decodes to bytes 61 62 and so to "ab".
            _url = Encoding.UTF8.GetString(App.HexStringToBytes(GetArg("-url")));
            // The launcher is killed before Dw starts, so it no longer runs while its folder is
            // rewritten.
            Killpid();
            new System.Threading.Thread(() =>
            {
                try
                {
                    Dw();
                }
                catch (Exception ex)
                {
                    SafeInvoke(() =>
                    {
                        // An UnauthorizedAccessException gets a message pointing at processes that
                        // have not exited; any other error shows its own message, and both cases
                        // end the updater.
                        if (ex is UnauthorizedAccessException)
                        {
                            _ = MessageBox.Show("失败，请检查进程中bigo和python是否没有退出", "错误");
                        }
                        else
                        {
                            _ = MessageBox.Show(ex.Message);
                        }
                        Application.Exit();
                    });
                }
            })
            { IsBackground = true }.Start();
        }
        private void SafeInvoke(Action action)
        {
            // Calls from background threads are marshalled through Invoke; on the UI thread the
            // action runs directly.
            if (InvokeRequired)
            {
                _ = Invoke(action);
            }
            else
            {
                action.Invoke();
            }
        }
        private void SetProgress(string msg)
        {
            SafeInvoke(() => Text = msg);
        }

        /// <summary>
        /// 根据参数pid获得进程直接kill
        /// </summary>
        private void Killpid()
        {
            string pid = GetArg("-pid");
            if (string.IsNullOrEmpty(pid)) return;
            try
            {
                Process t = Process.GetProcessById(int.Parse(pid));
                if (!t.HasExited)
                {
                    t.Kill();
                    t.WaitForExit();
                }
            }
            catch { }
        }

        private void StartApp()
        {
            string name = Path.Combine(Application.StartupPath, "zensalio.exe");
            if (!File.Exists(name))
            {
                _ = MessageBox.Show("zensalio.exe不存在");
                Application.Exit();
                return;
            }
            // Passing this pid lets the new launcher kill the updater in its Killpid and then
            // delete updater.exe.
            string arg = " -pid=" + Process.GetCurrentProcess().Id.ToString();
            //先隐藏窗口，同 FrmStartup.StartUpdater
            Hide();
            _ = Process.Start(name, arg);
            WindowState = FormWindowState.Minimized;
        }

        private void Dw()
        {
            string py_file = Path.Combine(Application.StartupPath, "xlib", "python.exe");
            if (!File.Exists(py_file))
            {
                DwPy();
            }
            DwApp();
        }
        private void DwPy()
        {
            if (_dwpy) return;

            string zip = Path.Combine(Application.StartupPath, "xlib.zip");

            if (File.Exists(zip))
            {
                File.Delete(zip);
            }

            using (WebClient wc = new WebClient())
            {
                SetProgress("正在下载...0%");
                wc.DownloadProgressChanged += (s, e) =>
                {
                    SafeInvoke(() =>
                    {
                        Text = string.Format("正在下载...{0}%", e.ProgressPercentage);
                        pb.Value = e.ProgressPercentage;
                    });
                };
                // Wait blocks this background thread until the download ends, so extraction never
                // starts on a partial file; progress events are marshalled to the form.
                wc.DownloadFileTaskAsync(App.ServerHost + "/download/xlib.zip", zip).Wait();
            }

            SetProgress("正在解压文件");
            using (FileStream stream = new FileStream(zip, FileMode.Open))
            {
                using ZipArchive zip_file = new ZipArchive(stream, ZipArchiveMode.Read);
                zip_file.ExtractZipFile(Application.StartupPath, (sum, index) =>
                {
                    SafeInvoke(() =>
                    {
                        Text = string.Format("正在解压...({0} - {1})", sum, index);
                        // Multiplying before dividing keeps integer precision: with sum 200 and
                        // index 50, 50*100/200 gives 25, whereas 50/200*100 would give 0.
                        pb.Value = index * 100 / sum;
                    });
                });
            }
            File.Delete(zip);
            _dwpy = true;
        }

        private void DwApp()
        {
            string zip = Path.Combine(Application.StartupPath, "update.zip");

            if (File.Exists(zip))
            {
                File.Delete(zip);
            }

            // A URL containing update_xlib makes the runtime reinstall first, unless DwPy already
            // ran in this process.
            if (_url.Contains("update_xlib"))
            {
                DwPy();
            }

            using (WebClient wc = new WebClient())
            {
                SetProgress("正在下载...0%");
                wc.DownloadProgressChanged += (s, e) =>
                {
                    SafeInvoke(() =>
                    {
                        Text = string.Format("正在下载...{0}%", e.ProgressPercentage);
                        pb.Value = e.ProgressPercentage;
                    });
                };

                wc.DownloadFileTaskAsync(_url, zip).Wait();
            }

            SetProgress("正在解压文件");
            using (FileStream stream = new FileStream(zip, FileMode.Open))
            {
                using ZipArchive zip_file = new ZipArchive(stream, ZipArchiveMode.Read);
                zip_file.ExtractZipFile(Application.StartupPath, (sum, index) =>
                {
                    SafeInvoke(() =>
                    {
                        Text = string.Format("正在解压...({0} - {1})", sum, index);
                        pb.Value = index * 100 / sum;
                    });
                });
            }
            File.Delete(zip);
            // The version file is written only after extraction succeeds, so a failed update
            // leaves the old version recorded.
            File.WriteAllText(App.Verfile, _ver, Encoding.UTF8);

            // StartApp is marshalled to the UI thread because it hides and minimizes the form.
            _ = Invoke(new Action(StartApp));
        }

        private string GetArg(string name)
        {
            return App.GetArg(name);
        }
    }
}
