/*
 * Opens the compiled help file in the executable's folder, either at a given topic or at its table
 * of contents. Each call parents the help window on a new, unshown form whose handle is created
 * first.
 */
using System.Windows.Forms;
using System.IO;

namespace UIControls.HelpSystem
{
    public class HelpFileIntegration
    {
        static HelpFileIntegration()
        {
            sm_help_path = System.IO.Path.Combine( System.IO.Path.GetDirectoryName( Application.ExecutablePath ), "tubewiz.chm" );
        }

        public static void ShowHelpTopic( object sender, string url )
        {
            Form cc = new Form();
            cc.CreateControl();

            // An empty url opens the contents; a null url throws here.
            if ( url.Length > 0 )
            {
                Help.ShowHelp( cc, sm_help_path, HelpNavigator.Topic, url );
            }
            else
            {
                Help.ShowHelp( cc, sm_help_path, HelpNavigator.TableOfContents );
            }
        }

        private static string sm_help_path;
    }
}
