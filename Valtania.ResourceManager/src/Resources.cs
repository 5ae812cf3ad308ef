using System;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using System.Resources;
using System.Reflection;
using System.Xml;

namespace Valtania.ResourceManager
{
	/// <summary>
	/// Class for accessing resources.
	/// </summary>
	public class Resources : IDisposable
	{
		private Assembly m_resources	= null;
		private string   m_prefix       = "Resources.Resources.";

		public Resources(Assembly assembly, string prefix)
		{
			m_resources = assembly;
			m_prefix    = prefix;
		}
 
		string ResourceFile(string filename)
		{
			return string.Format("{0}{1}", m_prefix, filename);
		}

		public System.Drawing.Image GetResourceImage(string filename)
		{
			Bitmap return_result = null;

			using(StreamReader stream = ManifestManager.ResourceStream(m_resources,	ResourceFile(filename)))
			{
				// Create an image (or rather with luck already a bitmap
				Image original_image = new Bitmap(stream.BaseStream);
            
				// Copy it into a new bitmap so it no longer depends on the stream
				return_result = new Bitmap(original_image.Width, original_image.Height);
				using(Graphics g = Graphics.FromImage(return_result))
				{
					g.DrawImage(original_image, 0, 0, original_image.Width, original_image.Height);
				}
			}
			return return_result;
		}


		public Icon GetResourceIcon(string filename)
		{
			// Too many simialr to GetResourceImage to be worth merging (currently)
			Icon return_result = null;

			// The icon is cloned inside the using block so the result survives the stream being
			// closed.
			using(StreamReader stream = ManifestManager.ResourceStream(m_resources, ResourceFile(filename)))
			{
				Icon original_icon = new Icon(stream.BaseStream);

				// Cloning the icon here returns a copy of it at 32bit 
				// instead of 8bit, I have no idea as to why.
				return_result = original_icon.Clone() as Icon;
			}
			return return_result;
		}

		public Cursor GetCursor(string filename)
		{
			Cursor return_result = null;

			using(StreamReader stream = ManifestManager.ResourceStream(m_resources, ResourceFile(filename)))
			{
				// Cursor reads the stream at construction, so closing it afterwards is fine.
				return_result = new Cursor(stream.BaseStream);
			}
			return return_result;
		}

		public Stream GetResourceStream(string filename)
		{
			return GetResourceStreamExplicitFilename(ResourceFile(filename));
		}

		public Stream GetResourceStreamExplicitFilename(string filename)
		{
			MemoryStream ret = null;
			using(StreamReader stream = ManifestManager.ResourceStream(m_resources, filename))
			{
				// Assumes the manifest stream reports its length and fills the buffer in one Read.
				byte[] data = new byte[stream.BaseStream.Length];
				stream.BaseStream.Read(data, 0, data.Length);
				ret = new MemoryStream(data);
			}
			return ret;
		}

		#region IDisposable Members

		public void Dispose()
		{
			m_resources = null;
		}

		#endregion

		public XmlDocument LoadXMLDocument(string filename)
		{
			XmlDocument ret = new XmlDocument();
			ret.XmlResolver = null;

			// The name is used verbatim, without the resource prefix, unlike GetResourceStream.
			ret.Load(GetResourceStreamExplicitFilename(filename));

			return ret;
		}
	}
}
