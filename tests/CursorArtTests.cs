/*
 * Checks that CursorArt's files survive being read back: a file cut after writing is reported by
 * Check as broken instead of throwing, and the --cursors job leaves each style's four pointer
 * files and loaded picture, plus the sounds, a drawn picture and a check report whose lines all
 * pass.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace GhostSetup.Tests
{
    public class CursorArtTests
    {
        [Fact]
        public void CutFileIsReportedBroken()
        {
            string dir = ProgramTests.TempDir(), arrow = Path.Combine(dir, "arrow.cur");
            CursorArt.WriteAll(dir, "neon", Theme.Cyan);
            // Keeping 500 bytes leaves the 54-byte header and entries but not the 32px image,
            // whose entry claims 40 + 32 * (128 + 4) = 4264 bytes from offset 54.
            File.WriteAllBytes(arrow, File.ReadAllBytes(arrow).Take(500).ToArray());
            Assert.Contains("arrow.cur  broken: the 32px image is cut short", CursorArt.Check(dir, Path.Combine(dir, "loaded.png")));
        }

        [Fact]
        public void CursorsJobWritesEveryStyleSoundsAndPictures()
        {
            string dir = ProgramTests.TempDir();
            ProgramTests.Main("--scale=1", "--cursors=" + dir);
            foreach (string style in CursorArt.Styles)
            {
                Assert.Equal(new[] { "arrow.cur", "busy.ani", "link.cur", "text.cur" },
                    Directory.GetFiles(Path.Combine(dir, style)).Select(Path.GetFileName).OrderBy(f => f));
                Assert.True(File.Exists(Path.Combine(dir, "loaded-" + style + ".png")));
            }
            Assert.Equal(5, Directory.GetFiles(Path.Combine(dir, "sounds"), "*.wav").Length);
            Assert.True(File.Exists(Path.Combine(dir, "drawn.png")));
            string[] lines = File.ReadAllLines(Path.Combine(dir, "check.txt"));
            // The count allows one "== " heading line per style beside one line per kind, so 5 *
            // (1 + 4) = 25 lines.
            Assert.Equal(CursorArt.Styles.Length * (1 + CursorArt.Kinds.Length), lines.Length);
            Assert.All(lines.Where(l => !l.StartsWith("== ")), l => Assert.Contains("  ok: ", l));
        }
    }
}
