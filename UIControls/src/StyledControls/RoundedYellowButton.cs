/*
 * Rounded button that uses the yellow button image set, a 10-point regular font and black enabled
 * text.
 */
using System.Windows.Forms;
using System.Drawing;

namespace UIControls.StyledControls
{
    public class RoundedYellowButton : RoundedButtonBase
    {
        public RoundedYellowButton()
            : base( "Images.Buttons.YellowButton" )
        {
            this.Font = new Font( "Trebuchet", 10, FontStyle.Regular );

            m_enabled_fore_color = Color.Black;
        }
    }
}
