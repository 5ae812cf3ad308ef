/*
 * Rounded button that hands RoundedButtonBase its grey image resource prefix and uses a bold
 * 10-point Trebuchet font.
 */
using System.Drawing;

namespace UIControls.StyledControls
{
    public class RoundedGreyButton : RoundedButtonBase
    {
        public RoundedGreyButton() :
            base("Images.Buttons.GreyButton")
        {
            this.Font = new Font("Trebuchet", 10.0f, System.Drawing.FontStyle.Bold);
        }
    }
}
