/*
 * Defines a small rounded button that passes an image resource key to its base and uses 8-point
 * Trebuchet with black enabled text.
 */
namespace UIControls.StyledControls
{
    using System.Drawing;
    using System.Windows.Forms;

    public class SmallRoundedYellowButton : RoundedButtonBase
    {
        public SmallRoundedYellowButton()
            : base("Images.Buttons.SmallYellowButton")
        {
            this.Font = new Font("Trebuchet", 8f, FontStyle.Regular);
            this.m_enabled_fore_color = Color.Black;
        }
    }
}
