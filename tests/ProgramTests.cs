using System;
using System.IO;
using GhostSetup;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GhostSetup.Tests
{
    public class ProgramTests
    {
        internal static string TempDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "ghost-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        // Runs the program's own Main, as the command line would.
        internal static void Main(params string[] args)
        {
            Store.UseFolder(TempDir());
            typeof(Engine).Assembly.EntryPoint.Invoke(null, new object[] { args });
        }

        [Fact]
        public void IconHoldsEightPngImagesBiggestFirst()
        {
            string ico = Path.Combine(TempDir(), "out.ico");
            Main("--scale=1", "--icon=" + ico);
            using (var r = new BinaryReader(File.OpenRead(ico)))
            {
                Assert.Equal(0, r.ReadUInt16());
                Assert.Equal(1, r.ReadUInt16());
                Assert.Equal(8, r.ReadUInt16());
                int first = r.ReadByte();
                r.BaseStream.Seek(6 + 8, SeekOrigin.Begin);
                uint size = r.ReadUInt32(), offset = r.ReadUInt32();
                Assert.Equal(0, first);            // 0 stands for 256
                Assert.Equal(6u + 16 * 8, offset);
                r.BaseStream.Seek(offset, SeekOrigin.Begin);
                Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, r.ReadBytes(4));
                Assert.Equal(r.BaseStream.Length, offset + size + Sizes(r));
            }
        }

        // The bytes of the seven smaller images after the first.
        static long Sizes(BinaryReader r)
        {
            long sum = 0;
            for (int i = 1; i < 8; i++) { r.BaseStream.Seek(6 + 16 * i + 8, SeekOrigin.Begin); sum += r.ReadUInt32(); }
            return sum;
        }

        [Fact]
        public void BenchWritesTenTimings()
        {
            string path = Path.Combine(TempDir(), "bench.txt");
            Main("--scale=1", "--bench=" + path);
            string[] lines = File.ReadAllLines(path);
            Assert.Equal(10, lines.Length);
            Assert.All(lines, l => Assert.EndsWith(" ms", l));
        }

        [Fact]
        public void NewerComparesNumberByNumber()
        {
            Assert.True(Updater.Newer("1.10", "1.9"));
            Assert.True(Updater.Newer("2", "1.9.9"));
            Assert.False(Updater.Newer("1.2.0", "1.2"));
            Assert.False(Updater.Newer("1.2", "1.2.1"));
            Assert.False(Updater.Newer("2.1-beta", "2.1"));
        }

        [Fact]
        public void StoreKeepsSettingsInItsFile()
        {
            string dir = TempDir();
            Store.UseFolder(dir);
            Store.Set("autoCheck", "0");
            Store.Set("Count", "42");
            Store.UseFolder(dir);
            Assert.False(Store.Bool("AUTOCHECK", true));
            Assert.Equal(42, Store.Long("count", 0));
            Assert.Equal(7, Store.Long("missing", 7));
            Assert.True(Store.Bool("missing", true));
            File.WriteAllLines(Path.Combine(dir, "settings.ini"), new[] { "=bad", "flag = TRUE", "flag=yes" });
            Store.UseFolder(dir);
            Assert.False(Store.Bool("flag", true));
        }
    }
}
