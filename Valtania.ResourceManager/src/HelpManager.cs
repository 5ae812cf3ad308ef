/*
 * Takes a help file name from an element's helpfile attribute. Help is turned on only when that
 * attribute is non-empty; otherwise both fields are cleared.
 */
using System.Xml;

namespace Valtania.ResourceManager
{
	public class HelpManager
	{
		string m_help_file = "";
		bool m_help_active = false;

		public HelpManager()
		{
		}

		public void Initialise(XmlElement node)
		{
			string help_file = node.GetAttribute("helpfile");
			if(help_file.Length > 0)
			{
				m_help_active = true;
				m_help_file = help_file;
			}
			else
			{
				m_help_file = "";
				m_help_active = false;
			}
		}

		public string HelpFile
		{
			get { return m_help_file; }
		}
		public bool HelpActive
		{
			get { return m_help_active; }
		}
	}
}
