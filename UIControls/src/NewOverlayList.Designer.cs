using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using UIControls.StyledControls;
using Valtania.ResourceManager;
using ResID = UIControls.Properties.Resources;
using Braderio.UIBase.ApplicationConfiguration;

namespace UIControls
{
    partial class NewOverlayList
    {
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private IContainer components = null;

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(UIControls.NewOverlayList));
			lstData = new UIControls.StyledControls.StyledListView();
			sbData = new UIControls.StyledControls.StyledScrollBar();
			this.SuspendLayout();
			// 
			// lstData
			// 
			lstData.BackgroundImage = (System.Drawing.Image)(resources.GetObject("lstData.BackgroundImage"));
			lstData.BottomMargin = 2;
			lstData.ClearSelectionOnEmptyClick = false;
			lstData.Dock = System.Windows.Forms.DockStyle.Fill;
			lstData.DrawGridLines = true;
			lstData.HeaderSeparatorColor = System.Drawing.Color.White;
			lstData.HorizontalGridLineColor = System.Drawing.Color.LightGray;
			lstData.ItemSorter = null;
			lstData.LeftMargin = 2;
			lstData.Location = new System.Drawing.Point(0, 0);
			lstData.Name = "lstData";
			lstData.RightMargin = 2;
			lstData.SelectedIndex = -1;
			lstData.Size = new System.Drawing.Size(336, 86);
			lstData.TabIndex = 0;
			lstData.TopMargin = 2;
			lstData.VerticalGridLineColor = System.Drawing.Color.LightGray;
			// 
			// sbData
			// 
			sbData.BackColor = System.Drawing.Color.Black;
			sbData.BackgroundImage = (System.Drawing.Image)(resources.GetObject("sbData.BackgroundImage"));
			sbData.Dock = System.Windows.Forms.DockStyle.Right;
			sbData.Location = new System.Drawing.Point(320, 0);
			sbData.Name = "sbData";
			sbData.Size = new System.Drawing.Size(16, 86);
			sbData.TabIndex = 1;
			// 
			// NewOverlayList
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Controls.Add(sbData);
			this.Controls.Add(lstData);
			this.Name = "NewOverlayList";
			this.Size = new System.Drawing.Size(336, 86);
			this.ResumeLayout(false);
        }

        #endregion

        private UIControls.StyledControls.StyledListView lstData;
        private UIControls.StyledControls.StyledScrollBar sbData;
    }
}
