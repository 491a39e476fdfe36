using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace GhostSetup
{
    // The desktop clock the makeover's widget pick starts (--widget): WidgetArt's card in a
    // borderless window that stays on the desktop and out of the taskbar. The mouse drags it;
    // right-click shows or hides the stats, or closes it.
    internal class DesktopClock : Form
    {
        private static readonly PerformanceCounter cpu = new PerformanceCounter("Processor", "% Processor Time", "_Total");
        private readonly Timer timer = new Timer { Interval = 1000 };
        private WidgetArt.Stats stats = Measure();
        private bool showStats = true;
        private Point grab;

        public DesktopClock()
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            AutoScaleMode = AutoScaleMode.None;
            BackColor = Theme.Bg;
            DoubleBuffered = true;
            StartPosition = FormStartPosition.Manual;
            var work = Screen.PrimaryScreen.WorkingArea;
            Location = new Point(work.Right - (int)WidgetArt.Width - 24, work.Top + 24);
            Fit();

            var show = new ToolStripMenuItem("Show stats") { Checked = true, CheckOnClick = true };
            show.Click += (s, e) => { showStats = show.Checked; Fit(); };
            ContextMenuStrip = new ContextMenuStrip();
            ContextMenuStrip.Items.Add(show);
            ContextMenuStrip.Items.Add("Close", null, (s, e) => Close());

            // Once a second: the time, and CPU averaged over that second.
            timer.Tick += (s, e) => { stats = Measure(); Invalidate(); };
            timer.Start();
        }

        // The window is the card alone: its rounded shape cuts off the corners.
        private void Fit()
        {
            float h = WidgetArt.Height(showStats);
            ClientSize = new Size((int)WidgetArt.Width, (int)h);
            using (var p = Theme.Round(new RectangleF(8, 8, WidgetArt.Width - 16, h - 16), 22)) Region = new Region(p);
        }

        internal static WidgetArt.Stats Measure()
        {
            var mem = new Microsoft.VisualBasic.Devices.ComputerInfo();
            // Mono has no system folder (""), so there the executable's drive stands in.
            string sys = Environment.SystemDirectory;
            var d = new DriveInfo(Path.GetPathRoot(sys != "" ? sys : Application.ExecutablePath));
            return new WidgetArt.Stats
            {
                Cpu = (int)cpu.NextValue(),
                Ram = (int)((mem.TotalPhysicalMemory - mem.AvailablePhysicalMemory) * 100 / mem.TotalPhysicalMemory),
                DiskUsed = (int)((d.TotalSize - d.TotalFreeSpace) * 100 / d.TotalSize),
                DiskFree = d.TotalFreeSpace / (1L << 30) + " GB free",
                Drive = d.Name.TrimEnd('\\'),
            };
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            WidgetArt.Paint(e.Graphics, DateTime.Now, stats, Theme.Cyan, showStats);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            grab = e.Location;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (e.Button == MouseButtons.Left) Location = new Point(Left + e.X - grab.X, Top + e.Y - grab.Y);
        }
    }
}
