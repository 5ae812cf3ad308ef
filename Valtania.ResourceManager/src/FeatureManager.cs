/*
 * Loads the embedded Features.Features.xml resource from an assembly. Builds a Feature from each
 * Feature element under the first Features element and indexes them by id for lookup. Dispose
 * empties the table and drops it.
 */
using System;
using System.Reflection;
using System.Xml;
using System.IO;
using System.Collections;

namespace Valtania.ResourceManager
{
	public class FeatureManager:IDisposable
	{
		#region Class Members
		private Hashtable m_features = new Hashtable();
		#endregion Class Members
		#region Constructors

		/// <summary>
		/// Initialise an instance of the FeatureManager with the given assembly.
		/// </summary>
		/// <param name="assembly">The assembly from which to extract features</param>
		public FeatureManager(Assembly assembly)
		{
			using(StreamReader stream = ManifestManager.ResourceStream(assembly, "Features.Features.xml"))
			{
				XmlDocument doc = new XmlDocument();
				// With no resolver, external references in the XML are not fetched while loading.
				doc.XmlResolver = null;
				doc.Load(stream);

				XmlElement features = doc.GetElementsByTagName("Features")[0] as XmlElement;
				// GetElementsByTagName matches Feature elements at any depth below Features.
				foreach(XmlElement feature in features.GetElementsByTagName("Feature"))
				{
					Feature f         = new Feature(feature);
					// A later feature with the same id replaces an earlier one.
					m_features[f.ID] = f;
				}
			}
		}

		#endregion Constructors
		public Feature this[string name]
		{ 
			get 
			{ 
				// Unknown names give null rather than throwing.
				if(m_features.ContainsKey(name))
				{
					return m_features[name] as Feature; 
				}
				else
				{
					return null;
				}
			}
		}

		#region IDisposable Members
		public void Dispose()
		{
			m_features.Clear();
			m_features = null;
		}
		#endregion
	}
}
