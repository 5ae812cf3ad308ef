/*
 * Supplies a control builder that adds nothing of its own to the ControlBuilder base: each custom
 * hook either returns false or leaves the map it is given unchanged. Its constructor passes the
 * parent control, UI name, functionality and application definition straight to the base class.
 */
using System.Xml;
using System.Windows.Forms;
using System.Collections;

namespace Braderio.UIBase
{
	/// <summary>
	/// Summary description for BasicControlBuilder.
	/// </summary>
    public class BasicControlBuilder : Valtania.ResourceManager.ControlBuilder
	{
        public BasicControlBuilder(Control parent, string ui_name, Valtania.ResourceManager.UIFunctionality ui_implementation, Valtania.ResourceManager.ApplicationDefinition defn)
            : base(parent, ui_name, ui_implementation, defn)
		{

		}

        //-----------------------------------------------------------------

        protected override bool AddCustomEventHandlers(string event_name, Control control)
        {
            // Returns false for every event name and control, attaching no handler.
            return false;
        }

        //-----------------------------------------------------------------

        protected override bool HandleCustomProperty(string name, XmlElement property_node, Control parent)
        {
            // Returns false for every property name, without reading property_node or touching
            // parent.
            return false;
        }

        //-----------------------------------------------------------------

        protected override void InitialiseCustomColourMap(Hashtable map)
        {
        }

        //-----------------------------------------------------------------

        protected override void InitialiseCustomEnumMap(Hashtable map)
        {
        }

        //-----------------------------------------------------------------

        protected override void InitialiseCustomFontMap(Hashtable map)
        {
        }

        //-----------------------------------------------------------------

        protected override void InitialiseCustomImageMap(Hashtable map)
        {
        }

        //-----------------------------------------------------------------

        protected override void InitialiseCustomPointMap(Hashtable map)
        {
        }

        //-----------------------------------------------------------------

        protected override void InitialiseCustomSizeMap(Hashtable map)
        {
        }

        //-----------------------------------------------------------------
	}
}
