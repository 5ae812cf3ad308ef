using System;
using System.IO;
using System.Reflection;
using System.Collections;
using System.Xml;

namespace Valtania.ResourceManager
{
	/// <summary>
	/// Manages the set of GUI definitions used
	/// by the application. Each definition being
	/// an M3 schema around the widgets embedded within
	/// it.
	/// </summary>
	public class UserInterfaceManager : IDisposable
	{
		/// <summary>
		/// Creates a new instance of the GUI manager.
		/// </summary>
		/// <param name="assembly">Assembly reference to get the M3 file definitions from.</param>
		public UserInterfaceManager(Assembly assembly) : this(assembly, "") {}
		
		private Hashtable m_definitions = new Hashtable();
		private string m_name = "";
		private HelpManager m_help_mgr = new HelpManager();

		/// <summary>
		/// Creates a new instance of the GUI manager.
		/// </summary>
		/// <param name="assembly">Assembly reference to get the M3 file definitions from.</param>
		/// <param name="prefix">Prefix to apply to resource names when opening files.</param>
		public UserInterfaceManager(Assembly assembly, string prefix)
		{
			using (StreamReader file = ManifestManager.ResourceStream(assembly, prefix+"Resources.UserInterface.xml"))
			{
				XmlDocument doc = new XmlDocument();
				// A null resolver stops external DTDs and entities from being fetched while the
				// embedded XML is parsed.
				doc.XmlResolver = null;
				doc.Load(file);

				// Only the first UserInterface element is read; if none exists, gui_elem is null
				// and GetAttribute throws.
				XmlElement gui_elem = doc.GetElementsByTagName("UserInterface")[0] as XmlElement;
				m_name = gui_elem.GetAttribute("name");

				// Initialise the help manager...
				//
				m_help_mgr.Initialise(gui_elem);

				// Load all the basic definitions found in here...
				//
				foreach(XmlElement xelem in gui_elem.GetElementsByTagName("Template")) {
					string location = xelem.GetAttribute("location");
					
					// Each location is relative to the same prefix plus "Resources." used for the
					// index file.
					using (StreamReader inp = ManifestManager.ResourceStream(assembly, prefix + "Resources." + location)) {
						XmlDocument xdoc = new XmlDocument();
						xdoc.XmlResolver = null;
						xdoc.Load(inp);

						XmlElement widget_elem = xdoc.GetElementsByTagName("Template")[0] as XmlElement;
						string wname = widget_elem.GetAttribute("name");
						// Later Template files with the same name attribute overwrite earlier
						// ones, so the last listed location wins. The deep clone keeps the whole
						// widget subtree under one stored element, independent of the parsed
						// document's other nodes.
						m_definitions[wname] = widget_elem.CloneNode(true);
					}
				}
			}
		}

		/// <summary>
		/// Query a M3 widget definition by name.
		/// </summary>
		public XmlElement this[string name]
		{
			get
			{
				// Unknown names give null instead of throwing, so callers must check the result.
				if (m_definitions.ContainsKey(name)) {
					return m_definitions[name] as XmlElement;
				} else {
					return null;
				}
			}
		}

		/// <summary>
		/// Direct Access to the UI definition help content.
		/// </summary>
		public HelpManager HelpManager
		{
			get { return m_help_mgr; }
		}

		/// <summary>
		/// Destroys the current contents of the managers' internal stock.
		/// </summary>
		public void Dispose()
		{
			m_definitions.Clear();
			// After this the indexer throws on the null table, so the manager cannot be used
			// again.
			m_definitions = null;
		
			m_name = null;
		}
	}
}
