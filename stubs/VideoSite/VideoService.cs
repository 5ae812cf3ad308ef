// Stand-in for the video site's upload service (IVideoService), as the publish page drives it:
// a sign-in dialog, a sign-in that refuses only an empty user or password, and an upload that
// copies the file into the site's folder through Site.Put, reporting progress after each chunk.
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Solvavio.VideoServiceInterface;

namespace VideoSite
{
    public class UploadParameters : IUploadParameters
    {
        private string m_title = "";
        private string m_description = "";

        public string Title
        {
            get { return m_title; }
            set { m_title = value ?? ""; }
        }

        public string Description
        {
            get { return m_description; }
            set { m_description = value ?? ""; }
        }
    }

    public class VideoService : IVideoService
    {
        private readonly Site m_site;
        private volatile bool m_cancelled;

        /// <summary>The site in its configured folder (Site.DefaultFolder).</summary>
        public VideoService() : this(new Site()) { }

        public VideoService(Site site)
        {
            m_site = site;
        }

        public IUploadParameters CreateUploadParameters()
        {
            return new UploadParameters();
        }

        /// <summary>
        /// Asks for title, description, user and password. OK fills upload_params and gives the
        /// user and password as typed; Cancel leaves upload_params alone and gives nulls.
        /// </summary>
        public void ShowUploadDialog(IWin32Window parent, IUploadParameters upload_params, out string username, out string password)
        {
            username = null;
            password = null;
            using (Form dlg = new Form())
            {
                dlg.Text = "Video site - upload";
                dlg.FormBorderStyle = FormBorderStyle.FixedDialog;
                dlg.MinimizeBox = false;
                dlg.MaximizeBox = false;
                dlg.ShowInTaskbar = false;
                dlg.StartPosition = parent != null ? FormStartPosition.CenterParent : FormStartPosition.CenterScreen;
                dlg.ClientSize = new Size(380, 236);

                TextBox title = AddField(dlg, "Title:", 12, upload_params.Title);
                TextBox description = AddField(dlg, "Description:", 42, upload_params.Description);
                description.Multiline = true;
                description.Height = 70;
                TextBox user = AddField(dlg, "User:", 124, "");
                TextBox pass = AddField(dlg, "Password:", 154, "");
                pass.UseSystemPasswordChar = true;

                Button ok = new Button();
                ok.Text = "Upload";
                ok.DialogResult = DialogResult.OK;
                ok.SetBounds(212, 198, 75, 26);
                Button cancel = new Button();
                cancel.Text = "Cancel";
                cancel.DialogResult = DialogResult.Cancel;
                cancel.SetBounds(293, 198, 75, 26);
                dlg.Controls.Add(ok);
                dlg.Controls.Add(cancel);
                dlg.AcceptButton = ok;
                dlg.CancelButton = cancel;

                if (dlg.ShowDialog(parent) != DialogResult.OK)
                    return;
                upload_params.Title = title.Text;
                upload_params.Description = description.Text;
                username = user.Text;
                password = pass.Text;
            }
        }

        private static TextBox AddField(Form dlg, string label, int top, string text)
        {
            Label l = new Label();
            l.Text = label;
            l.SetBounds(12, top + 3, 90, 20);
            TextBox t = new TextBox();
            t.Text = text ?? "";
            t.SetBounds(106, top, 262, 22);
            dlg.Controls.Add(l);
            dlg.Controls.Add(t);
            return t;
        }

        /// <summary>Signs in. The site refuses only an empty user or password.</summary>
        public void Initialise(string username, string password)
        {
            if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
                throw new UnauthorizedAccessException("The video site refused the sign-in: a user name and a password are needed.");
        }

        public bool IndicatesProgress
        {
            get { return true; }
        }

        /// <summary>
        /// Stores the file on the site with the title and description, calling feedback.Notify
        /// with the percentage after each chunk, and returns the stored video's address. Cancel
        /// (also from inside Notify) stops it: the partial copy is removed and an exception says
        /// the upload was cancelled.
        /// </summary>
        public string Upload(string filename, IUploadParameters upload_params, IFeedbackProvider feedback)
        {
            m_cancelled = false;
            SiteVideo video = m_site.Put(filename, upload_params.Title, upload_params.Description,
                delegate(int percent)
                {
                    if (feedback != null)
                        feedback.Notify(percent);
                    if (m_cancelled)
                        throw new OperationCanceledException("The upload was cancelled.");
                });
            return video.Address;
        }

        public void Cancel()
        {
            m_cancelled = true;
        }

        /// <summary>Opens the site's folder, where the uploads are.</summary>
        public void ShowUserHomePage()
        {
            Directory.CreateDirectory(m_site.Folder);
            Process.Start(m_site.Folder);
        }
    }
}
