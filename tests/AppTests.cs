/*
 * Unit tests for static helpers on App: splitting a version string, decoding the hex form of the
 * updater URL, extracting a zip into a target folder with progress callbacks, and detecting a file
 * held open by another stream. Each test builds its own input, and the file tests work under a
 * fresh temp folder from NewFolder, so the tests share no state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using Xunit;

namespace zensalio.startup.Tests
{
    public class AppTests
    {
        [Fact]
        public void ParseVer_SplitsThreeParts()
        {
            // The two-digit middle part checks that parts are split on dots and parsed as numbers,
            // not read one character at a time.
            Assert.Equal(new[] { 3, 10, 2 }, App.ParseVer("3.10.2"));
        }

        [Theory]
        [InlineData("http://127.0.0.1:8000/download/update_3.1.0.zip")]
        [InlineData("http://127.0.0.1:8000/download/更新包 3.1.0.zip")]
        public void HexStringToBytes_DecodesTheUpdaterUrl(string url)
        {
            // 与 FrmStartup.StartUpdater 编码 -url 的方式相同
            string hex = BitConverter.ToString(Encoding.UTF8.GetBytes(url)).Replace("-", "");

            // The hex string is uppercase digit pairs with no separators, as BitConverter gives
            // once the dashes are removed.
            Assert.Equal(url, Encoding.UTF8.GetString(App.HexStringToBytes(hex)));
        }

        [Fact]
        public void HexStringToBytes_RefusesOddLength()
        {
            // Three digits leave the last byte with only half its digits, which must raise
            // ArgumentException rather than be dropped.
            Assert.Throws<ArgumentException>(() => App.HexStringToBytes("414"));
        }

        [Fact]
        public void ExtractZipFile_KeepsEntriesInsideTheTarget()
        {
            string root = NewFolder();
            string target = Path.Combine(root, "target");
            // Records every (sum, index) pair that ExtractZipFile reports as progress.
            var calls = new List<(int sum, int index)>();

            using (var stream = new MemoryStream())
            {
                // leaveOpen is true so that disposing the writing archive writes out the zip but
                // leaves the MemoryStream usable for reading.
                using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
                {
                    Write(zip, "xlib/app/main.py", "app");
                    // This entry climbs out of the target with "..", so if the path were honoured
                    // it would land in root, the target's parent.
                    Write(zip, "../outside.txt", "evil");
                    Write(zip, "version.txt", "3.0.1");
                }
                // Rewinds the stream so the reading archive starts at the first byte.
                stream.Position = 0;
                using var read = new ZipArchive(stream, ZipArchiveMode.Read);
                read.ExtractZipFile(target, (sum, index) => calls.Add((sum, index)));
            }

            Assert.Equal("app", File.ReadAllText(Path.Combine(target, "xlib", "app", "main.py")));
            Assert.Equal("3.0.1", File.ReadAllText(Path.Combine(target, "version.txt")));
            Assert.False(File.Exists(Path.Combine(root, "outside.txt")));
            // The last progress call is (3, 3): three entries in all, and the rejected entry still
            // counts toward the index.
            Assert.Equal((3, 3), calls[calls.Count - 1]);
        }

        [Fact]
        public void IsLocked_TrueOnlyWhileAnotherStreamHoldsTheFile()
        {
            string file = Path.Combine(NewFolder(), "locked.txt");
            File.WriteAllText(file, "x");

            Assert.False(App.IsLocked(file));
            // FileShare.Read lets others read but not write, so IsLocked must report the file as
            // held while this stream is open.
            using (new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                Assert.True(App.IsLocked(file));
            }
        }

        private static void Write(ZipArchive zip, string name, string text)
        {
            using var writer = new StreamWriter(zip.CreateEntry(name).Open());
            writer.Write(text);
        }

        private static string NewFolder()
        {
            // The "N" format is 32 hex digits with no hyphens, so each call yields a new folder
            // name.
            string path = Path.Combine(Path.GetTempPath(), "zensalio-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }
    }
}
