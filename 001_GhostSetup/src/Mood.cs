using System.Drawing.Drawing2D;

namespace GhostSetup
{
    /// <summary>
    /// Expression passed to the mascot drawing.
    /// </summary>
    internal enum Mood { Normal, Happy, Blink, Worried }
}
