/*
 * Converts between XmlDocument and the encrypted byte form through the Encryption class,
 * decrypting before parsing and encrypting after saving.
 */
using System.IO;
using System.Xml;

namespace Solvavio.WebService
{
	public class XmlTransformHelper
	{
		public static XmlDocument GetFromEncryptedBytes(byte[] input)
		{
			XmlDocument	doc = new XmlDocument();
			// With no resolver, external DTDs and entities referenced by the decrypted XML are not
			// fetched.
			doc.XmlResolver = null;

			// decrypt it
			byte[] unencrypted = Encryption.Decrypt(input);

			MemoryStream	memory = new MemoryStream(unencrypted);

			// load it
			doc.Load(memory);

			return doc;
		}

		public static byte[] GetEncryptedBytesFromDocument(XmlDocument doc)
		{
			MemoryStream memory = new MemoryStream();
			doc.Save(memory);
			byte[] unencrypted = memory.ToArray();

			return Encryption.Encrypt(unencrypted);
		}
	}
}
