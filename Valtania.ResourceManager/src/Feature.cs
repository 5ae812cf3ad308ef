/*
 * Wraps one feature XML element as an id, an on/off flag ("1" means active) and a deep copy of its
 * first child element, whose value attribute is read as simple data.
 */
using System.Xml;

namespace Valtania.ResourceManager
{
	public class Feature
	{
		#region Class Members
		
		string m_id = "";
		bool   m_active = false;
		XmlElement	m_data = null;
		#endregion Class Members
		#region Public Properties

		public string ID
		{
			get { return m_id; }
		}

		public bool Active
		{
			get { return m_active; }
		}

		public XmlElement Data
		{
			get { return m_data; }
		}
		public string SimpleData
		{
			get { return m_data.GetAttribute("value"); }
		}
		#endregion Public Properties
		#region Constructors
		public Feature(XmlElement fd)
		{
			m_id     = fd.GetAttribute("id");
			m_active = (fd.GetAttribute("active") == "1");

			// The first child node must be an element. The deep copy keeps Data independent of the
			// source document.
			m_data = (fd.ChildNodes[0] as XmlElement).CloneNode(true) as XmlElement;
		}
		#endregion Constructors
	}
}
