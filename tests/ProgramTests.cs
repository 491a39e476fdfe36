/*
 * Runs the program's entry point with command-line flags and checks what it writes: an icon file,
 * bench timings, and a scale read with the invariant culture. It also drives the private crash
 * logger, Updater's version compare and Store's settings file. Parallel runs are off for the whole
 * assembly, because Store's folder, the thread culture and Theme's scale are statics that the
 * tests set.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GhostSetup.Tests
{
    public class ProgramTests
    {
        internal static string TempDir()
        {
            // A GUID names the folder, so each call gets an empty folder of its own.
            string dir = Path.Combine(Path.GetTempPath(), "ghost-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        // Runs the program's own Main, as the command line would.
        internal static void Main(params string[] args)
        {
            // Store points at a new folder before the run, so each Main starts with no settings.
            Store.UseFolder(TempDir());
            // The entry point takes the args array as its only parameter, so the array is wrapped
            // in an object[].
            typeof(Engine).Assembly.EntryPoint.Invoke(null, new object[] { args });
        }

        [Fact]
        public void IconHoldsEightPngImagesBiggestFirst()
        {
            string ico = Path.Combine(TempDir(), "out.ico");
            Main("--scale=1", "--icon=" + ico);
            using (var r = new BinaryReader(File.OpenRead(ico)))
            {
                // These are the ICO header fields: 0 reserved, 1 for an icon, then the image
                // count.
                Assert.Equal(0, r.ReadUInt16());
                Assert.Equal(1, r.ReadUInt16());
                Assert.Equal(8, r.ReadUInt16());
                // The first directory entry starts right after the 6-byte header, and its first
                // byte is the width.
                int first = r.ReadByte();
                // The image's size and offset sit at byte 8 of that 16-byte entry.
                r.BaseStream.Seek(6 + 8, SeekOrigin.Begin);
                uint size = r.ReadUInt32(), offset = r.ReadUInt32();
                Assert.Equal(0, first);            // 0 stands for 256
                // Eight 16-byte entries follow the header, so the first image starts at 6 + 128 =
                // 134.
                Assert.Equal(6u + 16 * 8, offset);
                r.BaseStream.Seek(offset, SeekOrigin.Begin);
                Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, r.ReadBytes(4));
                // The length is 134 plus all eight sizes only if the images lie back to back and
                // nothing follows them.
                Assert.Equal(r.BaseStream.Length, offset + size + Sizes(r));
            }
        }

        // The bytes of the seven smaller images after the first.
        static long Sizes(BinaryReader r)
        {
            long sum = 0;
            // Entry i starts at 6 + 16*i, and adding 8 reaches its size field.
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

        // "1.5" is half as big again where the culture writes it 1,5.
        [Fact]
        public void ScaleIsReadWithTheInvariantCulture()
        {
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                Main("--scale=1.5", "--icon=" + Path.Combine(TempDir(), "out.ico"));
                // Theme.D scales by the factor it was given, so 10 * 1.5 = 15.
                Assert.Equal(15f, Theme.D(10));
            }
            finally { Thread.CurrentThread.CurrentCulture = culture; Theme.Init(1f); }
        }

        // Every crash is written to crash.txt in the settings folder; only the first one shows the dialog, which the
        // user closes with its button.
        [Fact]
        public void CrashesAreLoggedWithOneDialog()
        {
            string dir = TempDir();
            Store.UseFolder(dir);
            Type program = typeof(Engine).Assembly.GetType("GhostSetup.Program");
            // crashShown is cleared so that this test's first crash shows the dialog, whatever an
            // earlier test left.
            program.GetField("crashShown", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
            MethodInfo crash = program.GetMethod("CrashLog", BindingFlags.NonPublic | BindingFlags.Static);
            int dialogs = 0;
            // The dialog is modal, so Invoke blocks until the dialog is closed. The modal loop
            // still runs this timer's ticks, and each tick clicks the first button on the open
            // dialog.
            var user = new System.Windows.Forms.Timer { Interval = 200 };
            user.Tick += delegate
            {
                foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f.Modal && f.Text == "Ghost Windows Setup").ToList())
                {
                    dialogs++;
                    f.Controls.OfType<Button>().First().PerformClick();
                }
            };
            user.Start();
            crash.Invoke(null, new object[] { new InvalidOperationException("first") });
            crash.Invoke(null, new object[] { new ArgumentException("second") });
            user.Stop();
            string log = File.ReadAllText(Path.Combine(dir, "crash.txt"));
            Assert.Contains("System.InvalidOperationException: first", log);
            Assert.Contains("System.ArgumentException: second", log);
            Assert.Equal(1, dialogs);
        }

        [Fact]
        public void NewerComparesNumberByNumber()
        {
            // Parts compare as numbers, so 10 beats 9. Neither 1.2.0 over 1.2 nor 2.1-beta over
            // 2.1 counts as newer.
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
            // Pointing at the same folder again reads the file back, so the values below come from
            // disk.
            Store.UseFolder(dir);
            // Keys match without regard to case.
            Assert.False(Store.Bool("AUTOCHECK", true));
            Assert.Equal(42, Store.Long("count", 0));
            Assert.Equal(7, Store.Long("missing", 7));
            Assert.True(Store.Bool("missing", true));
            // Bool returns false over a default of true, so flag is found and the value it ends
            // with does not read as true.
            File.WriteAllLines(Path.Combine(dir, "settings.ini"), new[] { "=bad", "flag = TRUE", "flag=yes" });
            Store.UseFolder(dir);
            Assert.False(Store.Bool("flag", true));
        }
    }
}
