/*
 * Panel that paints all of itself during WM_PAINT into an off-screen buffer, which cuts flicker
 * when it redraws.
 */
using System.Windows.Forms;

namespace UIControls
{
    public class DoubleBufferedPanel : Panel
    {
        public DoubleBufferedPanel()
            : base()
        {
            this.DoubleBuffered = true;
            this.SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            this.UpdateStyles();
        }
    }
}
