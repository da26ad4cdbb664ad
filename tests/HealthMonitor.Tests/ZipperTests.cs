/*
 * Tests for Zipper, which zips the folders added to its ZipData and unzips an archive into a
 * folder. Each test gets a unique temporary folder with in and in/logs, removed in Dispose. The
 * tests check a round trip that keeps subfolders, a size cap that keeps the newest file, and that
 * an entry whose path leaves the target folder is not written.
 */
using System;
using System.IO;
using HealthMonitor.Util.Zip;
using ICSharpCode.SharpZipLib.Zip;
using Xunit;

namespace HealthMonitor.Tests
{
    public class ZipperTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), "hm-zip-" + Guid.NewGuid().ToString("N"));

        public ZipperTests()
        {
            Directory.CreateDirectory(Path.Combine(dir, "in", "logs"));
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        private string In(string name) => Path.Combine(dir, "in", name);

        [Fact]
        public void ZipsAFolderAndUnzipsItBack()
        {
            File.WriteAllText(In("agent.conf"), "key=value");
            File.WriteAllText(In(Path.Combine("logs", "agent.log")), "log line");
            var zipper = new Zipper();
            // Files are stored relative to the added folder, so logs/agent.log comes back under
            // out/logs.
            zipper.ZipData.AddFolders(Path.Combine(dir, "in"));
            var zip = Path.Combine(dir, "out.zip");

            Assert.True(zipper.ZipFiles(zip));
            Assert.True(zipper.UnZipFile(zip, Path.Combine(dir, "out")));

            Assert.Equal("key=value", File.ReadAllText(Path.Combine(dir, "out", "agent.conf")));
            Assert.Equal("log line", File.ReadAllText(Path.Combine(dir, "out", "logs", "agent.log")));
        }

        [Fact]
        public void StopsAtTheSizeCapKeepingTheNewestFile()
        {
            // Seed 1 gives the same random bytes on each run; random bytes hardly compress, so
            // each 20000-byte file alone is well over the 1000-byte cap.
            var random = new Random(1);
            foreach (var name in new[] { "old.log", "new.log" })
            {
                var bytes = new byte[20000];
                random.NextBytes(bytes);
                File.WriteAllBytes(In(name), bytes);
            }
            // old.log is made an hour older, so new.log is the newest file.
            File.SetLastWriteTimeUtc(In("old.log"), DateTime.UtcNow.AddHours(-1));
            var zipper = new Zipper();
            zipper.ZipData.AddFolders(Path.Combine(dir, "in"));
            zipper.ZipData.MaxArchiveSize = 1000;
            var zip = Path.Combine(dir, "capped.zip");

            // ZipFiles still reports success when the cap leaves files out; the archive holds only
            // new.log.
            Assert.True(zipper.ZipFiles(zip));

            using (var archive = new ZipFile(zip))
            {
                Assert.Equal(1, archive.Count);
                Assert.Equal("new.log", archive[0].Name);
            }
        }

        [Fact]
        public void UnzipSkipsEntriesThatLeaveTheTargetFolder()
        {
            var zip = Path.Combine(dir, "slip.zip");
            // The archive is built by hand because its ../evil.txt entry would resolve one level
            // above out.
            using (var stream = new ZipOutputStream(File.Create(zip)))
            {
                foreach (var name in new[] { "../evil.txt", "good.txt" })
                {
                    stream.PutNextEntry(new ZipEntry(name));
                    stream.Write(new byte[] { 65 }, 0, 1);
                }
            }

            // UnZipFile still returns true; the entry outside out is not written while good.txt
            // is.
            Assert.True(new Zipper().UnZipFile(zip, Path.Combine(dir, "out")));

            Assert.True(File.Exists(Path.Combine(dir, "out", "good.txt")));
            Assert.False(File.Exists(Path.Combine(dir, "evil.txt")));
        }
    }
}
