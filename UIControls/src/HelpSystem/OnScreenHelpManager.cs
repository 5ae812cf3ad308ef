/*
 * Keeps three per-page tables, loaded from XML resources, that map control ids to HTML help text,
 * tooltip text and help-file topics. InitialiseHelpManager must run first: it registers
 * HelpRequest as the ControlBuilder help callback and fills the tables from the Definitions
 * entries of the help system XML. NotifyInfoText pushes a control's text to the panel given to
 * SetInfoPanel and remembers that control's topic as the current help page, which HelpRequest
 * later opens. The tooltip methods read the same tables by page id and pass entries to
 * CustomTooltipManager.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Valtania.ResourceManager;
using System.Xml;
using Braderio.UIBase.ApplicationConfiguration;
using ApplicationDefinition = Braderio.UIBase.ApplicationConfiguration.ApplicationDefinition;
using UIControls.StyledControls;

namespace UIControls.HelpSystem
{
    ///<summary>
    ///  Class to manage the on-screen help for the program. Consumers can
    /// simply call InitialiseHelpManager on startup and the rest should work.
    ///</summary>
    public class OnScreenHelpManager
    {

        /// <summary>
        /// Maps a control id to the matching control on the current page, or null if that page has
        /// none; InitialiseTooltipsOnPage calls it once per tooltip entry.
        /// </summary>
        public delegate Control ControlLookupDelegate(string id);

        #region Static Methods

        ///<summary>
        /// Called on program initialisation. Reads the HelpSystem.xml file to figure out 
        /// how to initialise the on-screen help subsystem.
        ///</summary> 
        public static void InitialiseHelpManager()
        {
            ControlBuilder.CustomHelpRequestCallback = new ControlBuilder.CustomHelpRequestDelegate(HelpRequest);

            XmlDocument doc = ApplicationDefinition.Resources.LoadXMLDocument(
                             "Resources.Help.HelpSystem.xml");

            XmlNodeList nodes = doc.GetElementsByTagName("InfoHelp");

            // Exactly one InfoHelp element is accepted anywhere in the document; zero or several
            // throw and stop initialisation.
            if ( nodes.Count != 1 )
            {
                throw new Exception( "Invalid number of InfoHelp nodes in helpsystem.xml" );
            }

            XmlElement root = nodes[0] as XmlElement;

            foreach ( XmlNode node in root.ChildNodes )
            {
                // Text, comment and other non-element children are skipped, and so are elements
                // other than Definitions.
                if ( node as XmlElement != null )
                {
                    if ( node.Name == "Definitions" )
                    {
                        string id = ( node as XmlElement ).GetAttribute( "id" );
                        string file = ( node as XmlElement ).GetAttribute( "file" );

                        // The file attribute names a resource under Resources.Help, e.g. file
                        // "Main.xml" loads "Resources.Help.Main.xml".
                        XmlDocument new_doc = ApplicationDefinition.Resources.LoadXMLDocument(
                                                string.Format( "Resources.Help.{0}", file )
                                                );

                        // Indexer assignment means a repeated id replaces the earlier page's
                        // tables instead of throwing.
                        sm_lookup_table[id] = GetTextLookup( new_doc, id );
                    }
                }
            }
        }

        /// <summary>
        /// Returns the text table and, as a side effect, stores the tooltip and help-url tables
        /// under the same page id. For a repeated controlid, the last Help element wins in each
        /// table.
        /// </summary>
        private static Dictionary<string, string> GetTextLookup( XmlDocument doc, string id )
        {
            Dictionary<string, string> texts = new Dictionary<string, string>();
            Dictionary<string, string> tooltips = new Dictionary<string, string>();
            Dictionary<string, string> helpurls = new Dictionary<string, string>();

            // Captures the content of the first CDATA section, non-greedy and across line breaks.
            // One optional space after the opening and before the closing bracket is dropped, so
            // "<![CDATA[ <b>Hi</b> ]]>" gives "<b>Hi</b>".
            System.Text.RegularExpressions.Regex re = new System.Text.RegularExpressions.Regex(
                        @"<!\[CDATA\[ ?(.*?)\ ?]\]>", System.Text.RegularExpressions.RegexOptions.Singleline
                     );

            XmlNodeList nodes = doc.GetElementsByTagName( "Help" );

            foreach ( XmlElement el in nodes )
            {
                string controlid = el.GetAttribute( "controlid" );
                string html = el.InnerXml;
                string tooltip = el.GetAttribute( "tooltip" );
                string helpurl = el.GetAttribute( "helpurl" );

                if ( html.Length > 0 )
                {
                    try
                    {
                        // Without a CDATA section the match fails and Groups[1].Value is an empty
                        // string, which is stored as the text.
                        string filtered_html = re.Match( html ).Groups[1].Value;
                        texts[controlid] = filtered_html;
                    }
                    catch
                    {
                    }
                }

                // GetAttribute returns an empty string for a missing attribute, so missing and
                // empty attributes both add no entry.
                if ( tooltip.Length > 0 )
                {
                    tooltips[controlid] = tooltip;
                }

                if ( helpurl.Length > 0 )
                {
                    helpurls[controlid] = helpurl;
                }
            }

            sm_tooltip_table[id] = tooltips;
            sm_help_page_table[id] = helpurls;

            return texts;
        }

        /// <summary>
        /// Sets the control that will be used to display the on-screen
        /// help.
        /// </summary>
        /// <param name="p">The control to use</param>
        public static void SetInfoPanel( InfoPanel p )
        {
            sm_info_panel = p;
        }

        /// <summary>
        /// Called by controls to announce that they wish their help
        /// to now be displayed.
        /// </summary>
        /// <param name="page_id">The ID of the page in question</param>
        /// <param name="id">The name of the control to display help for</param>
        public static void NotifyInfoText( string page_id, string id )
        {
            // An empty or null id clears the panel and keeps the current help page. An unknown
            // page or control also clears it, and the help page changes only if that control has a
            // url.
            try
            {
                // Without a panel set, nothing changes, not even the current help page.
                if ( sm_info_panel != null )
                {
                    if ( id == null || id.Length == 0 )
                    {
                        sm_info_panel.SetText( "" );
                    }
                    else
                    {
                        try
                        {
                            string s = sm_lookup_table[page_id][id];
                            sm_info_panel.SetText( s );
                        }
                        catch
                        {
                            sm_info_panel.SetText( "" );
                        }

                        if ( sm_help_page_table.ContainsKey( page_id ) )
                        {
                            if ( sm_help_page_table[page_id].ContainsKey( id ) )
                            {
                                sm_page_help_url = sm_help_page_table[page_id][id];
                            }
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Topic of the last reported control that had a help url, or empty before any. HelpRequest
        /// opens it, and an empty value opens the table of contents.
        /// </summary>
        public static string CurrentHelpPage
        {
            get
            {
                return sm_page_help_url;
            }
        }

        /// <summary>
        /// Returns empty text when the page or the control has no tooltip.
        /// </summary>
        public static string LookupTooltip( string page_id, string control_id )
        {
            string tt = "";

            if ( sm_tooltip_table.ContainsKey( page_id ) )
            {
                Dictionary<string, string> d = sm_tooltip_table[page_id];

                if ( d.ContainsKey( control_id ) )
                {
                    tt = d[control_id];
                }
            }

            return tt;
        }

        /// <summary>
        /// Applies the tooltip to one given control, but only if the page and control have tooltip
        /// text; the topic passed is empty when there is no help url.
        /// </summary>
        public static void ExplicitlySetTooltip( string page_id, Control c, string control_id )
        {
            if ( sm_tooltip_table.ContainsKey( page_id ) )
            {
                Dictionary<string, string> d = sm_tooltip_table[page_id];
                // Indexed without a check because GetTextLookup stores both tables for every page
                // id, so a page with tooltips always has a help-url table.
                Dictionary<string, string> h = sm_help_page_table[page_id];

                if ( d.ContainsKey( control_id ) )
                {
                    string page = "";
                    if ( h.ContainsKey( control_id ) )
                    {
                        page = h[control_id];
                    }

                    CustomTooltipManager.SetTooltip( c, d[control_id], page );
                }
            }
        }

        /// <summary>
        /// Walks every control id with tooltip text on the page, resolves each through lookup and
        /// skips ids for which lookup returns null.
        /// </summary>
        public static void InitialiseTooltipsOnPage( string page_id, ControlLookupDelegate lookup )
        {
            if ( sm_tooltip_table.ContainsKey( page_id ) )
            {
                Dictionary<string, string> d = sm_tooltip_table[page_id];
                Dictionary<string, string> h = sm_help_page_table[page_id];

                foreach ( string control_id in d.Keys )
                {
                    Control c = lookup.Invoke( control_id );
                    if ( c != null )
                    {
                        string page = "";
                        if ( h.ContainsKey( control_id ) )
                        {
                            page = h[control_id];
                        }

                        CustomTooltipManager.SetTooltip( c, d[control_id], page );
                    }
                }
            }
        }


        /// <summary>
        /// Marks the request handled and opens the current help page, so the topic shown follows
        /// the last control reported through NotifyInfoText.
        /// </summary>
        private static void HelpRequest( object sender, HelpEventArgs e )
        {
            e.Handled = true;

            HelpFileIntegration.ShowHelpTopic( sender, sm_page_help_url );
        }

        #endregion

        #region Static Fields

        /// <summary>
        /// Page id, then control id, then the CDATA help text.
        /// </summary>
        private static Dictionary<string, Dictionary<string, string>> sm_lookup_table =
                    new Dictionary<string, Dictionary<string, string>>();

        /// <summary>
        /// Page id, then control id, then tooltip text.
        /// </summary>
        private static Dictionary<string, Dictionary<string, string>> sm_tooltip_table =
                    new Dictionary<string, Dictionary<string, string>>();

        /// <summary>
        /// Page id, then control id, then help-file topic.
        /// </summary>
        private static Dictionary<string, Dictionary<string, string>> sm_help_page_table =
                    new Dictionary<string, Dictionary<string, string>>();

        private static InfoPanel sm_info_panel = null;

        private static string sm_page_help_url = "";

        private static TooltipManager sm_tt_manager = new TooltipManager();

        #endregion
    }
}
