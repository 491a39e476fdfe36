using System.IO;
using Xunit;

namespace GhostSetup.Tests
{
    public class DesktopClockTests
    {
        // The clock's stats are the machine's own: percentages in range, the disk's as DriveInfo reads that drive.
        [Fact]
        public void StatsComeFromTheMachine()
        {
            var st = DesktopClock.Measure();
            var d = new DriveInfo(st.Drive);
            Assert.InRange(st.Cpu, 0, 100);
            Assert.InRange(st.Ram, 1, 100);
            Assert.Equal((int)((d.TotalSize - d.TotalFreeSpace) * 100 / d.TotalSize), st.DiskUsed);
            Assert.Equal(d.TotalFreeSpace / (1L << 30) + " GB free", st.DiskFree);
        }
    }
}
