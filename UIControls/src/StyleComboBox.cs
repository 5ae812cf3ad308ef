/*
 * Gives a combo box limited to the names of four FontStyle values, with the first one selected
 * when it is built.
 */
using System.Windows.Forms;
using System.Drawing;

namespace UIControls
{
    public class StyleComboBox : ComboBox
    {
        private System.ComponentModel.IContainer components = null;

        public StyleComboBox()
        {
            InitializeComponent();

            try
            {
                Items.Clear();
                // The items are strings, not FontStyle values, so SelectedItem yields names such
                // as "Bold" that callers must parse.
                Items.Add(FontStyle.Regular.ToString());
                Items.Add(FontStyle.Bold.ToString());
                Items.Add(FontStyle.Italic.ToString());
                Items.Add(FontStyle.Underline.ToString());
                // DropDownList stops the user typing text that is not one of the four names.
                DropDownStyle = ComboBoxStyle.DropDownList;

                if (Items.Count > 0)
                    this.SelectedIndex = 0;
                else
                    this.Enabled = false;
            }
            catch { }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
        }
    }
}
