/*
 * Reads an embedded Menus.xml resource, optionally under a name prefix, into menu definitions
 * indexed by id. Each Menu element becomes a ResourcedMenu. It takes its direct MenuItem children,
 * and each MenuItem recurses into its own, giving a tree of ids, texts and optional image indexes.
 * Unknown ids look up as null.
 */
using System;
using System.Xml;
using System.Collections;
using System.IO;
using System.Reflection;

namespace Valtania.ResourceManager
{
	/// <summary>
	/// A class for reading the definitions for the menu. Allows
	/// the main window code to create a set of menus based upon a definition
	/// stored in the main resources DLL.
	/// </summary>
	public class MenuManager:IDisposable
	{
		Hashtable m_menus = new Hashtable();

		/// <summary>
		/// The unprefixed form looks up the plain name Resources.Menus.xml.
		/// </summary>
		public MenuManager(Assembly assembly) : this(assembly, "") {}

		public MenuManager(Assembly assembly, string prefix)
		{
			// The resource name is the prefix followed by Resources.Menus.xml. For example, prefix
			// "App." gives "App.Resources.Menus.xml".
			StreamReader	sr                 = ManifestManager.ResourceStream(assembly, string.Format("{0}Resources.Menus.xml", prefix));
			XmlDocument		doc                = new XmlDocument();
			doc.XmlResolver = null;
			doc.Load(sr);
			XmlElement		menus              = doc.GetElementsByTagName("Menus")[0] as XmlElement;
			// This matches Menu elements at any depth under the first Menus element. If two menus
			// share an id, the last one is kept.
			foreach(XmlElement _menu in menus.GetElementsByTagName("Menu"))
			{
				ResourcedMenu mnu = new ResourcedMenu(_menu);
				m_menus[mnu.ID] = mnu;
			}
		}
		public ResourcedMenu this[string id]
		{
			get 
			{
				if(m_menus.ContainsKey(id))
				{
					return m_menus[id] as ResourcedMenu;
				}
				else
					return null;
			}
		}
		#region IDisposable Members

		public void Dispose()
		{
			m_menus.Clear();
			m_menus = null;
		}

		#endregion
	}

	public class ResourcedMenu
	{
		string m_id = "";
		string m_image_list = "";

		public string ID
		{
			get { return m_id; }
		}

		public string ImageList
		{
			get { return m_image_list; }
		}


		System.Collections.Generic.List<MenuItem> m_items = new System.Collections.Generic.List<MenuItem>();

		public System.Collections.Generic.List<MenuItem> Items
		{
			get { return m_items; }
		}

		public ResourcedMenu(XmlElement root)
		{
			m_id         = root.GetAttribute("id");
			m_image_list = root.GetAttribute("imagelist");

			// Only direct MenuItem element children become items. Text, comments and other
			// elements are skipped.
			foreach(XmlNode node in root.ChildNodes)
			{
				if(node is XmlElement && node.Name == "MenuItem")
				{
					m_items.Add(new MenuItem(node as XmlElement));
				}
			}
		}
	}

	public class MenuItem
	{
		string m_id   = "";
		string m_text = "";
		System.Collections.Generic.List<MenuItem> m_sub_items = new System.Collections.Generic.List<MenuItem>();
		/// <summary>
		/// -1 means no image. It stays -1 when the image attribute is absent or empty.
		/// </summary>
		int m_image_idx = -1;

		public string ID
		{
			get { return m_id; }
		}

		public string Text
		{
			get { return m_text; }
		}

		public System.Collections.Generic.List<MenuItem> SubItems
		{
			get { return m_sub_items; }
		}
		public int ImageIndex
		{
			get { return m_image_idx; }
		}

		public MenuItem(XmlElement node)
		{
			m_id                  = node.GetAttribute("id");
			m_text                = node.GetAttribute("text");
			string image_index_attribute   = node.GetAttribute("image");
			if(image_index_attribute.Length > 0)
			{
				// "2" gives index 2. A non-numeric value makes int.Parse throw a FormatException.
				m_image_idx = int.Parse(image_index_attribute);
			}

			// The recursion builds the submenu tree as deep as the XML nests MenuItem elements.
			foreach(XmlNode child in node.ChildNodes)
			{
				if(child is XmlElement && child.Name == "MenuItem") // should be!
				{
					m_sub_items.Add(new MenuItem(child as XmlElement));
				}
			}
		}
		/// <summary>
		/// An item built this way has no text, no image (-1) and no subitems.
		/// </summary>
		public MenuItem(string id)
		{
			m_id = id;
		}
		public MenuItem(string id, string text)
		{
			m_id   = id;
			m_text = text;
		}
	}
}
