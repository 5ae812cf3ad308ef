using System;
using System.Windows.Forms;
using System.Drawing;
using System.Reflection;
using System.IO;
using System.Drawing.Imaging;
using UIControls.HelpSystem;
using Braderio.UIBase.ApplicationConfiguration;

namespace UIControls.StyledControls
{
    ///<summary>
    /// Class that implements a standard UI Info Panel.
    ///</summary>
    public partial class InfoPanel : TransparentBackgroundImageControl
    {
        /// <summary>
        /// Template with the background path already filled in; only _BODY_TEXT_ is replaced per
        /// call.
        /// </summary>
        string m_preformed_body = "";

        public InfoPanel()
        {
            InitializeComponent();

            MainImageFile = "Images.InfoPanel.main.bmp";

            LoadPreformedBody();
            // A blank document is loaded so that Document is available for SetText once it has loaded.
            wbInfo.Navigate( "about:blank" );
            wbInfo.Navigating += new WebBrowserNavigatingEventHandler( wbInfo_Navigating );
            wbInfo.AllowNavigation = true;
        }

        void wbInfo_Navigating( object sender, WebBrowserNavigatingEventArgs e )
        {
            string s = e.Url.ToString();

            if ( s.EndsWith( "/" ) )
                s = s.Substring( 0, s.Length - 1 );

            if ( s.ToLower().IndexOf( "helpfile://" ) == 0 )
            {
                e.Cancel = true;
                s = s.Substring( 11, s.Length - 11 );

                HelpFileIntegration.ShowHelpTopic( sender, s );
            }
        }

        /// <summary>
        /// 'Pre-forms' (that is, injects whatever we wish to be 'constant') parts of the
        /// generated HTML to make the final output of SetText() look good. Resolves brush 
        /// images from embedded resources.
        /// </summary>
        private void LoadPreformedBody()
        {
            StreamReader sr = new StreamReader(
                        ApplicationDefinition.Resources.GetResourceStream( "HTML.infopanel.htm" )
                    );

            string body;
            body = sr.ReadToEnd();
            sr.Close();

            Image bg = ApplicationDefinition.Resources.GetResourceImage(
                            "Images.InfoPanel.wb_background.jpg" );

            Assembly asm = Assembly.GetEntryAssembly();
            // The entry assembly must carry company and title attributes; the first of each is
            // read.
            string company_name = ( asm.GetCustomAttributes( typeof( AssemblyCompanyAttribute ), false )[0] as AssemblyCompanyAttribute ).Company;
            string app_name = ( asm.GetCustomAttributes( typeof( AssemblyTitleAttribute ), false )[0] as AssemblyTitleAttribute ).Title;
            string base_dir = Path.Combine( System.Environment.GetFolderPath( Environment.SpecialFolder.CommonApplicationData ), company_name );
            string filename = Path.Combine( base_dir, "infopanel_background.jpg" );
            // The company folder under common application data is created if missing, before the
            // image is saved into it.
            Directory.CreateDirectory( base_dir );

            bg.Save( filename, ImageFormat.Jpeg );

            string image_ref = filename;
            // Backslashes become forward slashes for use in the HTML, e.g. C:\Data\x.jpg becomes
            // C:/Data/x.jpg.
            while ( image_ref.IndexOf( '\\' ) > -1 )
                image_ref = image_ref.Replace( '\\', '/' );

            while ( body.IndexOf( "_BACKGROUND_IMAGE_" ) > -1 )
                body = body.Replace( "_BACKGROUND_IMAGE_", image_ref );

            m_preformed_body = body;
        }

        public void SetText( string txt )
        {
            lock ( this )
            {
                string s = m_preformed_body;
                // txt is inserted as raw HTML, without escaping.
                s = s.Replace( "_BODY_TEXT_", txt );

                // Until the browser has a document, DocumentText is set instead; later calls
                // reopen and rewrite the existing document.
                if ( wbInfo.Document == null )
                {
                    wbInfo.DocumentText = s;
                    return;
                }
                wbInfo.Document.OpenNew( true );
                wbInfo.Document.Write( s );
            }
        }
    }
}
