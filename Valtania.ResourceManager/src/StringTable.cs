using System;
using System.IO;
using System.Xml;
using System.Collections;
using System.Reflection;

namespace Valtania.ResourceManager
{
	public class StringTable:IDisposable
	{
		Hashtable m_table = new Hashtable();
		/// <summary>
		/// This chains to the prefixed constructor with an empty prefix and then loads the same
		/// resource again; duplicate ids just overwrite with equal values.
		/// </summary>
		public StringTable(Assembly assembly) : this(assembly, "")
		{
			// Global resources, no prefix.
			StreamReader sr = ManifestManager.ResourceStream(assembly, "Resources.StringTable.xml");
				XmlDocument doc = new XmlDocument();
			doc.XmlResolver = null;
			doc.Load(sr);
			// Only the first Strings element is read; a later String with a repeated id overwrites
			// the earlier one.
			XmlElement strings = doc.GetElementsByTagName("Strings")[0] as XmlElement;
			foreach(XmlElement _string in strings.GetElementsByTagName("String"))
			{
				string id    = _string.GetAttribute("id");
				string value = _string.GetAttribute("value");
				m_table[id] = value;
			}
		}

		public StringTable(Assembly assembly, string prefix)
		{
			StreamReader sr = ManifestManager.ResourceStream(assembly, string.Format("{0}Resources.StringTable.xml", prefix));
			XmlDocument doc = new XmlDocument();
			doc.XmlResolver = null;
			doc.Load(sr);
			XmlElement strings = doc.GetElementsByTagName("Strings")[0] as XmlElement;
			foreach(XmlElement _string in strings.GetElementsByTagName("String"))
			{
				string id    = _string.GetAttribute("id");
				string value = _string.GetAttribute("value");
				m_table[id] = value;
			}
		}

		public string this[string key]
		{
			get
			{
				if(m_table.ContainsKey(key))
				{
					return m_table[key].ToString();
				}
				else
				{
					// Given a string that doesnt exist, we need to return something anyway,
					// so return it as a <missing> string
					return string.Format("<{0}>", key);
				}
			}
		}
		
		/// <summary>
		/// Return the hashtable of entries. Intented to be used for enumeration.
		/// </summary>
		public IDictionary Entries
		{
			get
			{
				// The live table is returned, so callers can change the strings everyone sees.
				return m_table;
			}
		}

		#region IDisposable Members

		public void Dispose()
		{
			m_table.Clear();
			m_table = null;
		}

		#endregion
	}
}
