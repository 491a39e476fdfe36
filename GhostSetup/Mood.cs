/*
 * Lists the ghost's possible facial moods.
 */
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace GhostSetup
{
    enum Mood { Normal, Happy, Blink, Worried }
}
