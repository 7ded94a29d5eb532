/*
 * Launches and supervises a local Python app from the xlib folder and keeps it up to date. On load
 * it kills any process named by -pid. CheckVer then fetches a version list on a background thread
 * and passes its verdict to CheckUpdate on the UI thread. CheckUpdate either starts the app,
 * installs a patch in place, or copies this executable to updater.exe and hands over to it. While
 * the app runs, background loops recheck versions every minute and poll the app's status endpoint,
 * ending the program when it stops answering. The flags _is_started, _is_checking and _is_exit are
 * shared between these threads and the UI handlers.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Windows.Forms;

namespace zensalio.startup
{
    public partial class FrmStartup : Form
    {
        /// <summary>
        /// Random 32-hex-digit id created once per process; CheckZensalio sends it to the app and
        /// treats its echo in the reply as proof that the app this launcher started is alive.
        /// </summary>
        private static readonly string _bigoid = Guid.NewGuid().ToString().Replace("-", "");

        /// <summary>
        /// Child python process started by StartApp; it is killed and cleared on exit, before
        /// handing over to the updater, and on a forced update.
        /// </summary>
        private Process _py;
        /// <summary>
        /// True while the child runs; WatchVer and CheckZensalio loop only while it stays true, and
        /// CheckUpdate tests it so a second child is never started.
        /// </summary>
        private bool _is_started;
        /// <summary>
        /// Guards CheckVer so only one check is pending at a time; every CheckUpdate branch clears
        /// it except the silent one, where SilentUpdate clears it when done.
        /// </summary>
        private bool _is_checking;
        /// <summary>
        /// Set by the tray exit item so CheckUpdate can stop when a modal dialog returns during
        /// shutdown.
        /// </summary>
        private bool _is_exit;
        /// <summary>
        /// Set once the status endpoint has echoed _bigoid; after that, a reply without the id
        /// means the app has gone away.
        /// </summary>
        private bool _py_started;

        public FrmStartup()
        {
            // Registered in the constructor so the cleanup runs whichever of the many
            // Application.Exit calls ends the program.
            this.InitializeComponent();
            //监听关闭事件,强杀进程
            Application.ApplicationExit += Application_ApplicationExit;
        }

        /// <summary>
        /// 强制杀死进程
        /// </summary>
        private void Application_ApplicationExit(object sender, EventArgs e)
        {
            // 在应用程序退出时执行清理操作
            if (_py != null)
            {
                // HasExited is checked first because Kill on a process that has already ended
                // throws; WaitForExit then blocks until the child is really gone.
                if (!_py.HasExited)
                {
                    _py.Kill();
                    _py.WaitForExit();
                }
                _py = null;
            }
            //Mono 的 NotifyIcon(IContainer) 不会加入容器，不在这里释放托盘图标，终结器会卡住退出
            notifyIcon1.Dispose();
        }

        /// <summary>
        /// Killing first matters: after an update, -pid names the updater that launched this
        /// process, and it should be gone before DeleteUpdater tries to remove updater.exe.
        /// </summary>
        private void FrmStartup_Load(object sender, EventArgs e)
        {
            //杀死进程
            Killpid();
            //检查并下载安装版本
            CheckVer();
        }

        /// <summary>
        /// 根据参数pid获得进程直接kill
        /// </summary>
        private void Killpid()
        {
            // A missing argument means a plain launch. A non-numeric value makes int.Parse throw,
            // and a pid that no longer exists makes GetProcessById throw; the empty catch treats
            // both as nothing to kill.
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

        /// <summary>
        /// 启动应用
        /// </summary>
        private void StartApp()
        {
            string py_file = Path.Combine(Application.StartupPath, "xlib", "python.exe");
            string py_app = Path.Combine(Application.StartupPath, "xlib", "app", "main.py");

            // Both the interpreter and the script must exist; if either is missing, a message is
            // shown and the program ends instead of starting the child.
            if (!File.Exists(py_file))
            {
                _ = MessageBox.Show("缺少环境文件");
                Application.Exit();
                return;
            }
            if (!File.Exists(py_app))
            {
                _ = MessageBox.Show("缺少启动文件");
                Application.Exit();
                return;
            }

            // The script path is quoted so a StartupPath with spaces stays one argument; e.g. port
            // 8000 and version 1.2.3 give "…/main.py" --port=8000 --ver=1.2.3.
            string arg = string.Join(" ", $"\"{py_app}\"", $"--port={App.AppPort}", "--ver=" + App.AppVersion);

            ProcessStartInfo info = new ProcessStartInfo(py_file, arg)
            {
                CreateNoWindow = true,
                UseShellExecute = false,
                WorkingDirectory = Application.StartupPath
            };
            _py = Process.Start(info);
            // _is_started must be true before WatchVer and CheckZensalio start, since both loops
            // test it on entry and would otherwise end at once.
            _is_started = true;
            WindowState = FormWindowState.Minimized;

            // Each of these starts its own background thread when it has work, so StartApp returns
            // right away and the form hides while they continue.
            DeleteUpdater();
            DownloadChrome();
            WatchVer();
            CheckZensalio();

            this.Hide();
        }

        private void DeleteUpdater()
        {
            new System.Threading.Thread(() =>
            {
                //杀死updater进程
                Process[] list = Process.GetProcessesByName("updater");
                foreach (Process item in list)
                {
                    try
                    {
                        if (item.MainModule?.FileVersionInfo.LegalCopyright == "updates.example")
                        {
                            item.Kill();
                        }
                    }
                    catch { } //无法查看的进程(权限或位数不同)跳过
                }
                //删除updater文件
                string file_path = Path.Combine(Application.StartupPath, "updater.exe");
                // App.IsLocked is checked so a copy that is still in use is left in place instead
                // of making File.Delete throw on this thread.
                if (File.Exists(file_path) && !App.IsLocked(file_path))
                {
                    File.Delete(file_path);
                    File.Delete(file_path + ".config");
                }
            })
            { IsBackground = true }.Start();
        }

        /// <summary>
        /// The child is stopped and _is_started cleared first, so the WatchVer and CheckZensalio
        /// loops end rather than acting on a dead app.
        /// </summary>
        private void StartUpdater(string ver, string url)
        {
            //杀死进程
            if (_py != null)
            {
                if (!_py.HasExited)
                {
                    _py.Kill();
                    _py.WaitForExit();
                }
                _py = null;
                _is_started = false;
            }

            //复制当前进程为updater
            string new_file = Path.Combine(Application.StartupPath, "updater.exe");
            //如果目标文件存在，则删除
            if (File.Exists(new_file))
            {
                // A stale updater.exe that cannot be deleted stops the update, since File.Copy
                // below does not overwrite an existing file.
                try
                {
                    File.Delete(new_file);
                }
                catch
                {
                    MessageBox.Show("删除 updater.exe 失败，无法启动更新");
                    Application.Exit();
                    return;
                }
            }
            File.Copy(Application.ExecutablePath, new_file);
            //updater 也要读取同样的设置(ServerHost)
            if (File.Exists(Application.ExecutablePath + ".config"))
            {
                File.Copy(Application.ExecutablePath + ".config", new_file + ".config", true);
            }

            int pid = Process.GetCurrentProcess().Id;
            // The URL is hex-encoded so it passes as one argument free of spaces; "ab" becomes
            // bytes 61 62, BitConverter gives "61-62", and removing the dashes leaves "6162",
            // which FrmUpdater turns back with App.HexStringToBytes.
            url = BitConverter.ToString(Encoding.UTF8.GetBytes(url)).Replace("-", "");
            // The -pid, -ver and -url names match what FrmUpdater_Load reads, and -pid lets the
            // copy kill this launcher.
            string arg = string.Join(" ", $" -pid={pid}", "-ver=" + ver, "-url=" + url);
            //先隐藏窗口：Mono 的新窗体居中时若鼠标下的窗口正随进程被杀而销毁，会卡死 X
            this.Hide();
            _ = Process.Start(new_file, arg);
        }
        /// <summary>
        /// 监听版本更新
        /// </summary>
        private void WatchVer()
        {
            // Polls every 60 seconds while the child runs; CheckVer's own guard drops a tick that
            // arrives while an earlier check or its dialog is still open.
            new System.Threading.Thread(() =>
            {
                while (_is_started)
                {
                    System.Threading.Thread.Sleep(1000 * 60);
                    CheckVer();
                }
            })
            { IsBackground = true }.Start();
        }
        /// <summary>
        /// 检查bigoid
        /// </summary>
        private void CheckZensalio()
        {
            // Every 3 seconds this asks the app's status endpoint whether it knows _bigoid. Four
            // failed requests in a row end the program: rc counts up to 4 and the test fires then,
            // and any answered request resets it to 0.
            string url = $"http://localhost:{App.AppPort}/api/survival/status/?zensalio_id=" + _bigoid;
            new System.Threading.Thread(() =>
            {
                int rc = 0;
                while (_is_started)
                {
                    //失败四次就退出程序
                    if (rc > 3)
                    {
                        Application.Exit();
                        return;
                    }

                    try
                    {
                        using WebResponse myResponse = WebRequest.Create(url).GetResponse();
                        StreamReader sr = new StreamReader(myResponse.GetResponseStream(), Encoding.UTF8);
                        string ct = sr.ReadToEnd();
                        rc = 0;
                        // Until the first echo the app may still be starting, so a reply without
                        // the id is simply waited out; once _py_started is set, such a reply ends
                        // the program.
                        if (ct.Contains(_bigoid))
                        {
                            _py_started = true;
                            System.Threading.Thread.Sleep(1000 * 3);
                        }
                        else
                        {
                            //判断是否启动成功
                            if (_py_started)
                            {
                                Application.Exit();
                                return;
                            }
                            System.Threading.Thread.Sleep(1000 * 3);
                        }
                    }
                    catch
                    {
                        rc++;
                        System.Threading.Thread.Sleep(1000 * 3);
                    }
                }
            })
            { IsBackground = true }.Start();
        }

        /// <summary>
        /// Installs a patch-level update without stopping the child. The version file and
        /// App.AppVersion change only after download and extraction succeed, so a failure keeps the
        /// old version and the next check tries again.
        /// </summary>
        private void SilentUpdate(string ver, string url)
        {
            //升级失败不影响主视图
            new System.Threading.Thread(() =>
            {

                try
                {
                    string silent_file = Path.Combine(Application.StartupPath, "silent.zip");
                    using (WebClient wc = new WebClient())
                    {
                        wc.DownloadFile(url, silent_file);
                    }

                    using (FileStream stream = new FileStream(silent_file, FileMode.Open))
                    {
                        using (ZipArchive zip = new ZipArchive(stream, ZipArchiveMode.Read))
                        {
                            zip.ExtractZipFile(Application.StartupPath);
                        }
                    }
                    File.WriteAllText(App.Verfile, ver, Encoding.UTF8);
                    File.Delete(silent_file);
                    App.AppVersion = ver;
                }
                catch { }
                finally
                {
                    // The finally clears the guard whatever happened. When this check came from
                    // startup, it then launches the app on the UI thread through Invoke, since
                    // StartApp works on the form.
                    _is_checking = false;
                    //更新完成后再启动应用
                    if (!_is_started) Invoke(new Action(StartApp));
                }
            })
            { IsBackground = true }.Start();
        }
        /// <summary>
        /// Runs on the UI thread: code 1 is a forced update, 2 an optional one, 3 a silent patch,
        /// and anything else means no update. A missing xlib folder is treated as forced.
        /// </summary>
        private void CheckUpdate(int code, string url, string ver)
        {
            //加入检测xlib文件夹
            if (!Directory.Exists(Path.Combine(Application.StartupPath, "xlib")))
            {
                code = 1;
            }

            if (code == 1)
            {
                //杀死进程
                if (_py != null)
                {
                    if (!_py.HasExited)
                    {
                        _py.Kill();
                        _py.WaitForExit();
                    }
                    _is_started = false;
                    _py = null;
                    _ = MessageBox.Show("发现必须更新的版本，点击确定立即更新", "bigo更新", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    // The dialog is modal, so the tray exit item may have been used meanwhile;
                    // _is_exit then stops the handover.
                    if (_is_exit) return;
                }
                StartUpdater(ver, url);
                _is_checking = false;
            }
            else if (code == 2)
            {
                DialogResult result = MessageBox.Show("发现新版本，是否立即更新？", "bigo更新", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (_is_exit) return;
                if (result == DialogResult.Yes)
                {
                    StartUpdater(ver, url);
                }
                else if (!_is_started)
                {
                    // Declining at startup still launches the current version; declining while the
                    // app runs leaves it as it is.
                    StartApp();
                }
                _is_checking = false;
            }
            else if (code == 3)
            {
                SilentUpdate(ver, url);
            }
            else
            {
                if (!_is_started)
                {
                    // With nothing to update, the first launch waits 3 seconds; this Sleep runs on
                    // the UI thread because CheckUpdate is invoked there.
                    System.Threading.Thread.Sleep(1000 * 3);
                    StartApp();
                }
                _is_checking = false;
            }
        }

        private void CheckVer()
        {
            // Returns at once while another check is pending; the list is evaluated on a
            // background thread and the verdict reaches CheckUpdate through Invoke.
            if (_is_checking) return;
            _is_checking = true;

            new System.Threading.Thread(() =>
            {
                using (WebClient wc = new WebClient())
                {
                    try
                    {
                        string info = wc.DownloadString(App.ServerHost + "/download/update.v2.txt");
                        // Entries are lines of the form version=url. Lines starting with # and
                        // lines without '=' are skipped, and splitting only at the first '=' keeps
                        // any '=' inside the URL.
                        string[] list = info.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                        int code = 0;
                        string url = "";
                        string ver = "";
                        foreach (string item in list)
                        {
                            if (item.StartsWith("#")) continue;
                            string[] kv = item.Split(new[] { '=' }, 2);
                            if (kv.Length <= 1) continue;
                            // code is reset for each entry, so the verdict comes from the last
                            // valid line; e.g. parts [2,1,0] against [2,0,5] match in the first
                            // place and differ in the second, giving code 2. Any difference
                            // counts, whichever side is higher.
                            code = 0;
                            ver = kv[0];
                            url = kv[1];
                            int[] nv = App.ParseVer(ver);
                            int[] cv = App.ParseVer(App.AppVersion);
                            if (nv[0] != cv[0])
                            {
                                code = 1;
                            }
                            else if (nv[1] != cv[1])
                            {
                                code = 2;
                            }
                            else if (nv[2] != cv[2])
                            {
                                code = 3;
                            }
                        }
                        Invoke(new Action<int, string, string>(CheckUpdate), code, url, ver);

                    }
                    catch
                    {
                        // Any failure, such as an unreachable server, is reported as code 0 with
                        // the current version, which only starts the app.
                        Invoke(new Action<int, string, string>(CheckUpdate), 0, "", App.AppVersion);
                    }
                }
            })
            { IsBackground = true }.Start();
        }

        private string GetArg(string name)
        {
            return App.GetArg(name);
        }

        /// <summary>
        /// 下载谷歌浏览器
        /// </summary>
        private void DownloadChrome()
        {
            string chrome_exe = Path.Combine(Application.StartupPath, "chrome-win", "chrome.exe");

            // The chrome-win bundle is fetched only when chrome.exe is absent; a leftover zip is
            // removed first, and errors are swallowed so the app keeps running without it.
            if (File.Exists(chrome_exe)) return;

            new System.Threading.Thread(() =>
            {
                //下载失败不影响主视图
                try
                {
                    string tmp_file = Path.Combine(Application.StartupPath, "chrome-win.zip");
                    if (File.Exists(tmp_file))
                    {
                        File.Delete(tmp_file);
                    }
                    using (WebClient wc = new WebClient())
                    {
                        wc.DownloadFile(App.ServerHost + "/download/chrome-win.zip", tmp_file);
                    }
                    using (FileStream stream = new FileStream(tmp_file, FileMode.Open))
                    {
                        using ZipArchive zip = new ZipArchive(stream, ZipArchiveMode.Read);
                        zip.ExtractZipFile(Application.StartupPath);
                    }
                    File.Delete(tmp_file);
                }
                catch { }
            })
            { IsBackground = true }.Start();
        }


        //强制结束
        private void 退出ToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // _is_exit is set before Application.Exit so a version dialog still open in
            // CheckUpdate does not go on to start the updater once it closes.
            _is_exit = true;
            Application.Exit();
        }

        private void notifyIcon1_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            // Double-clicking the tray icon opens the app's start page served on App.AppPort.
            string url = $"http://localhost:{App.AppPort}/index.html";
            //Mono 在 Linux 上无法直接用 Process.Start 打开网址，交给 xdg-open
            _ = Environment.OSVersion.Platform == PlatformID.Unix ? Process.Start("xdg-open", url) : Process.Start(url);
        }
    }
}
