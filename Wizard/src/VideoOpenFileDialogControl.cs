/*
 * Adds a preview pane to a file-open dialog. When the selection changes, the path loses one pair
 * of quotes, is sorted by extension into video, audio or picture, and is sent to the embedded
 * media player and the info panel. Changing folder or closing the dialog unloads the player.
 * Pressing help or clicking the slideshow link opens a help topic. InitializeComponent attaches
 * these handlers to the base dialog's events and sets the dialog to start with OK disabled, filter
 * index 2 and a "Select" button caption.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using FileDialogExtenders;
using LanleNo;
using System.IO;


namespace Wizard
{
	public class VideoOpenFileDialogControl :  FileDialogExtenders.FileDialogControlBase


	{
        private LanleNo.SolvavioMediaPlayer solvavioMediaPlayer1;
        private LanleNo.VideoInfoPanel videoInfoPanel1;
        /// <summary>
        /// Help topic paths are relative and passed unchanged to HelpFileIntegration.ShowHelpTopic,
        /// one for dialog help and one for the slideshow link.
        /// </summary>
        private string m_help_url = @"features/fileopen.htm";
        private string m_slide_help_url = @"features/slideshow.htm";
		/// <summary> 
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components=null;
        /// <summary>
        /// Backs ShowSlideshowInfo. It starts true, which matches the designer leaving the
        /// slideshow label and link visible.
        /// </summary>
        private bool m_bShowSlideshow=true;

        public VideoOpenFileDialogControl()
		{
			// This call is required by the Windows.Forms Designer.
			InitializeComponent();

		}

		public override void OnPrepareMSDialog()
		{
			base.OnPrepareMSDialog ();
		}

        private void MyOpenFileDialogControl_FileNameChanged(IWin32Window sender, string filePath)
        {

            // Only the first pair of double quotes is handled. Text before the opening quote is
            // kept, the quoted part is kept, and anything after the closing quote is dropped:
            // a"b.avi"c becomes ab.avi. With no closing quote the path is used unchanged.
            int openQuote=-1;
            if((openQuote=filePath.IndexOf('"'))>=0)
            {
                int closeQuote=filePath.IndexOf('"',openQuote+1);
                if(closeQuote>openQuote)
                {
                    string prefix=filePath.Substring(0,openQuote);
                    filePath=	prefix+filePath.Substring(openQuote+1,closeQuote-(openQuote+1));
                }
            }

            // Extensions are matched case-insensitively through ToLower, so CLIP.AVI takes the
            // video branch. The video and audio branches load the file the same way.
            if(filePath.ToLower().EndsWith(".mpg")
                ||filePath.ToLower().EndsWith(".mov")
                ||filePath.ToLower().EndsWith(".mp4")
                ||filePath.ToLower().EndsWith(".avi")
                ||filePath.ToLower().EndsWith(".wmv")
                ||filePath.ToLower().EndsWith(".mov")
                ||filePath.ToLower().EndsWith(".3gp")
                ||filePath.ToLower().EndsWith(".mkv")
                ||filePath.ToLower().EndsWith(".mpeg"))
            {
                // Close the player
                solvavioMediaPlayer1.File = null;
                // Clearing File to null just before this makes the player drop the previous file
                // even if the same path is chosen again.
                solvavioMediaPlayer1.File = filePath;

                videoInfoPanel1.FileName = filePath;
                this.FileDlgEnableOkBtn = true;
            }
            else if(filePath.ToLower().EndsWith(".mp3")
                ||filePath.ToLower().EndsWith(".wav")
                ||filePath.ToLower().EndsWith(".wma"))
            {
                solvavioMediaPlayer1.File = null;
                solvavioMediaPlayer1.File = filePath;

                videoInfoPanel1.FileName = filePath;
                this.FileDlgEnableOkBtn = true;            
            }
            else if(		filePath.ToLower().EndsWith(".jpg")
                    ||filePath.ToLower().EndsWith(".jpeg")
                    ||filePath.ToLower().EndsWith(".bmp")
                    ||filePath.ToLower().EndsWith(".gif")
                    ||filePath.ToLower().EndsWith(".png"))
            {
                // Close the player
				solvavioMediaPlayer1.File = null;
                solvavioMediaPlayer1.File = filePath;
                // Only pictures get an explicit Play call after loading.
                solvavioMediaPlayer1.Play();
                
                videoInfoPanel1.FileName = filePath;
                this.FileDlgEnableOkBtn = true;
            }
            else
            {
				// Any other extension unloads the preview and blanks the info panel, but OK still
				// stays enabled, so the dialog can return such a file.
				solvavioMediaPlayer1.File = null;
				
                videoInfoPanel1.FileName = null;
                this.FileDlgEnableOkBtn = true;
            }
        }

        private void MyOpenFileDialogControl_ClosingDialog(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // The close is never vetoed. The player is unloaded and its reference released as the
            // dialog goes away.
            e.Cancel=false;
            solvavioMediaPlayer1.File=null;
            solvavioMediaPlayer1=null;
        }

		private void MyOpenFileDialogControl_FolderNameChanged(IWin32Window sender, string filePath)
		{
			// Moving to another folder unloads the preview but leaves the info panel showing the
			// last file.
			solvavioMediaPlayer1.File = null;
		}

        private void MyOpenFileDialogControl_HelpRequested(object sender, HelpEventArgs hlpevent)
        {
            UIControls.HelpSystem.HelpFileIntegration.ShowHelpTopic(sender, m_help_url);
        }

        private void lnkSlideshow_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            UIControls.HelpSystem.HelpFileIntegration.ShowHelpTopic(sender, m_slide_help_url);

        }

        private System.Windows.Forms.LinkLabel lnkSlideshow;
        private System.Windows.Forms.Label lblSlideshow;
        /// <summary>
        /// The flag, the label and the link change together, so both slideshow hints are either
        /// shown or hidden.
        /// </summary>
        public bool ShowSlideshowInfo
        {
            get {return m_bShowSlideshow;}
            set
            {
                m_bShowSlideshow=value;
                this.lblSlideshow.Visible=value;
                this.lnkSlideshow.Visible=value;
            
            }
        
        }

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing && components != null )
			{
				components.Dispose();
			}
			base.Dispose( disposing );
		}

		#region Component Designer generated code
		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.videoInfoPanel1 = new LanleNo.VideoInfoPanel();
			this.solvavioMediaPlayer1 = new LanleNo.SolvavioMediaPlayer();
			this.lnkSlideshow = new System.Windows.Forms.LinkLabel();
			this.lblSlideshow = new System.Windows.Forms.Label();
			this.SuspendLayout();
			// 
			// videoInfoPanel1
			// 
			this.videoInfoPanel1.FileName = null;
			this.videoInfoPanel1.Location = new System.Drawing.Point(3, 209);
			this.videoInfoPanel1.Name = "videoInfoPanel1";
			this.videoInfoPanel1.Size = new System.Drawing.Size(180, 116);
			this.videoInfoPanel1.TabIndex = 1;
			// 
			// solvavioMediaPlayer1
			// 
			this.solvavioMediaPlayer1.BackColor = System.Drawing.Color.Transparent;
			this.solvavioMediaPlayer1.File = "";
			this.solvavioMediaPlayer1.Location = new System.Drawing.Point(3, 3);
			this.solvavioMediaPlayer1.Name = "solvavioMediaPlayer1";
			this.solvavioMediaPlayer1.Size = new System.Drawing.Size(180, 200);
			this.solvavioMediaPlayer1.TabIndex = 0;
			// 
			// lnkSlideshow
			// 
			this.lnkSlideshow.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.lnkSlideshow.Location = new System.Drawing.Point(3, 328);
			this.lnkSlideshow.Name = "lnkSlideshow";
			this.lnkSlideshow.Size = new System.Drawing.Size(180, 20);
			this.lnkSlideshow.TabIndex = 0;
			this.lnkSlideshow.TabStop = true;
			this.lnkSlideshow.Text = "Making slideshows?";
			this.lnkSlideshow.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lnkSlideshow_LinkClicked);
			// 
			// lblSlideshow
			// 
			this.lblSlideshow.Location = new System.Drawing.Point(3, 348);
			this.lblSlideshow.Name = "lblSlideshow";
			this.lblSlideshow.Size = new System.Drawing.Size(178, 45);
			this.lblSlideshow.TabIndex = 2;
			this.lblSlideshow.Text = "Set 'Files of Type:' (left) to 'Slideshow Images' to find and select the pictures.";
			// 
			// VideoOpenFileDialogControl
			// 
			this.Controls.Add(this.lblSlideshow);
			this.Controls.Add(this.lnkSlideshow);
			this.Controls.Add(this.videoInfoPanel1);
			this.Controls.Add(this.solvavioMediaPlayer1);
			this.FileDlgCaption = "Select a Video or Slideshow Images";
			this.FileDlgDefaultViewMode = Win32Types.FolderViewMode.Details;
			this.FileDlgEnableOkBtn = false;
			this.FileDlgFilter = null;
			this.FileDlgFilterIndex = 2;
			this.FileDlgOkCaption = "Select";
			this.FileDlgShowHelp = true;
			this.Name = "VideoOpenFileDialogControl";
			this.Size = new System.Drawing.Size(189, 973);
			this.EventClosingDialog += new System.ComponentModel.CancelEventHandler(this.MyOpenFileDialogControl_ClosingDialog);
			this.HelpRequested += new System.Windows.Forms.HelpEventHandler(this.MyOpenFileDialogControl_HelpRequested);
			this.EventFolderNameChanged += new FileDialogExtenders.FileDialogControlBase.PathChangedEventHandler(this.MyOpenFileDialogControl_FolderNameChanged);
			this.EventFileNameChanged += new FileDialogExtenders.FileDialogControlBase.PathChangedEventHandler(this.MyOpenFileDialogControl_FileNameChanged);
			this.ResumeLayout(false);

		}
		#endregion


	}
}
