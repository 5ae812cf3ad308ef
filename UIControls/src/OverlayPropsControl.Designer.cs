namespace UIControls
{
    partial class OverlayPropsControl
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(OverlayPropsControl));
            this.SuspendLayout();
            // 
            // OverlayPropsControl
            // 
            this.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("$this.BackgroundImage")));
            this.MinimumSize = new System.Drawing.Size(200, 170);
            this.Name = "OverlayPropsControl";
            this.Size = new System.Drawing.Size(200, 170);
            this.ResumeLayout(false);
        }

        #endregion

        private TitleSetControl titleSetControl1;
        private TextStyleControl textStyleControl1;
    }
}
