namespace UIControls.StyledControls {
    partial class InfoPanel {
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose( bool disposing ) {
            if ( disposing && ( components != null ) ) {
                components.Dispose();
            }
            base.Dispose( disposing );
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent() {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(InfoPanel));
            this.wbInfo = new System.Windows.Forms.WebBrowser();
            this.SuspendLayout();
            // 
            // wbInfo
            // 
            this.wbInfo.AllowNavigation = false;
            this.wbInfo.AllowWebBrowserDrop = false;
            this.wbInfo.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.wbInfo.IsWebBrowserContextMenuEnabled = false;
            this.wbInfo.Location = new System.Drawing.Point(4, 4);
            this.wbInfo.MinimumSize = new System.Drawing.Size(20, 20);
            this.wbInfo.Name = "wbInfo";
            this.wbInfo.ScriptErrorsSuppressed = true;
            this.wbInfo.ScrollBarsEnabled = false;
            this.wbInfo.Size = new System.Drawing.Size(450, 61);
            this.wbInfo.TabIndex = 0;
            this.wbInfo.WebBrowserShortcutsEnabled = false;
            // 
            // InfoPanel
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("$this.BackgroundImage")));
            this.Controls.Add(this.wbInfo);
            this.Name = "InfoPanel";
            this.Size = new System.Drawing.Size(458, 69);
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.WebBrowser wbInfo;
    }
}
