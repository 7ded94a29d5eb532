/*
 * Starts the program: it sets the TLS protocols for web requests, stops if another "zensalio"
 * process is running, and loads or seeds the local version file. A non-empty "-url=" argument
 * opens FrmUpdater; otherwise FrmStartup runs. The helpers parse arguments, version strings and
 * hex text, and extract a zip archive into a folder, skipping files that are in use.
 */
using zensalio.startup.Properties;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Windows.Forms;

namespace zensalio.startup
{
    internal static class App
    {
        public static string AppVersion = "3.0.0";
        public static string ServerHost = Settings.Default.ServerHost;
        public static string Verfile = Path.Combine(Application.StartupPath, "version");
        public static int AppPort = 16155;

        /// <summary>
        /// 应用程序的主入口点。
        /// </summary>
        [STAThread]
        private static void Main()
        {
            // This assignment replaces the process-wide protocol set rather than adding to it, so
            // only TLS 1.1 and 1.2 are offered.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            if (CheckApp())
            {
                _ = MessageBox.Show("不允许重复启动");
                return;
            }

            // The version file is the source of AppVersion on every later start. The built-in
            // "3.0.0" is used only to create the file the first time.
            if (File.Exists(Verfile))
            {
                AppVersion = File.ReadAllText(Verfile);
            }
            else
            {
                File.WriteAllText(Verfile, AppVersion, Encoding.UTF8);
            }

            Form f;
            string url = GetArg("-url");
            if (!string.IsNullOrEmpty(url))
            {
                f = new FrmUpdater();
            }
            else
            {
                f = new FrmStartup();
            }
            Application.Run(f);
        }

        /// <summary>
        /// Arguments are matched by prefix, so "-url" also matches "-urlx=…". The value is the text
        /// after the first '='. If there is no '=', IndexOf gives -1 and the whole argument is
        /// returned. If nothing matches, the result is "".
        /// </summary>
        public static string GetArg(string name)
        {
            string[] args = Environment.GetCommandLineArgs();
            foreach (var item in args)
            {
                if (item.StartsWith(name))
                {
                    return item.Substring(item.IndexOf("=") + 1);
                }
            }
            return "";
        }

        /// <summary>
        /// "3.0.0" gives [3, 0, 0]. Any part that is not a number makes int.Parse throw.
        /// </summary>
        public static int[] ParseVer(string ver)
        {
            List<int> list = new List<int>();
            foreach (string item in ver.Split(new char[] { '.' }))
            {
                list.Add(int.Parse(item));
            }
            return list.ToArray();
        }

        /// <summary>
        /// The count includes this process when its name is "zensalio", so only a count above one
        /// means a second instance.
        /// </summary>
        private static bool CheckApp()
        {
            Process[] list = Process.GetProcessesByName("zensalio");
            //有两个以上
            return list.Length > 1;
        }

        /// <summary>
        /// "0aFF" gives [0x0A, 0xFF]. Characters that are not hex make byte.Parse throw.
        /// </summary>
        public static byte[] HexStringToBytes(string hex)
        {
            if (hex.Length % 2 != 0)
            {
                throw new ArgumentException("Invalid hex string length.");
            }

            byte[] bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                bytes[i] = byte.Parse(hex.Substring(i * 2, 2), System.Globalization.NumberStyles.HexNumber);
            }
            return bytes;
        }

        public static void ExtractZipFile(this ZipArchive zip, string extractPath, Action<int, int> progress = null)
        {
            string basePath = Path.GetFullPath(string.IsNullOrEmpty(extractPath) ? "." : extractPath);
            // The trailing separator stops a base such as "C:\app" from matching a sibling folder
            // like "C:\app2" in the StartsWith check below.
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                basePath += Path.DirectorySeparatorChar;
            }
            for (int i = 0; i < zip.Entries.Count; i++)
            {
                ZipArchiveEntry entry = zip.Entries[i];
                string ZipFilePath = Path.GetFullPath(Path.Combine(basePath, entry.FullName));
                //条目路径必须位于解压目录之内
                if (!ZipFilePath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
                {
                    // Skipped entries still count toward progress, given as (total, done).
                    progress?.Invoke(zip.Entries.Count, i + 1);
                    continue;
                }
                string ZipFileDir = Path.GetDirectoryName(ZipFilePath);
                if (ZipFileDir == null) continue;
                //如果目录不存在则创建目录
                if (!Directory.Exists(ZipFileDir))
                {
                    _ = Directory.CreateDirectory(ZipFileDir);
                }

                progress?.Invoke(zip.Entries.Count, i + 1);

                // Directory entries have an empty Name, so for them only the folder is created.
                if (!string.IsNullOrEmpty(entry.Name))
                {
                    //如果目标文件存在,并且被锁定，则忽略
                    if (File.Exists(ZipFilePath))
                    {
                        // A file that is in use keeps its old content, and nothing reports this. A
                        // failed delete is ignored, and ExtractToFile then overwrites the file.
                        if (IsLocked(ZipFilePath)) continue;
                        //尝试删除文件
                        try
                        {
                            File.Delete(ZipFilePath);
                        }
                        catch { }
                    }
                    entry.ExtractToFile(ZipFilePath, true);
                }
            }
        }

        /// <summary>
        /// Any IOException counts as locked, including a file that does not exist.
        /// </summary>
        public static bool IsLocked(string file)
        {
            try
            {
                // 尝试打开文件并立即关闭它  
                using FileStream fs = new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
                // 如果没有抛出异常，文件被认为是未锁定的  
                return false;
            }
            catch (IOException)
            {
                // 当文件被锁定时，会抛出IOException  
                return true;
            }
        }
    }
}
