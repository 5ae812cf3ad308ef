/*
 * Builds two XML messages, a status request and an error report. Each is a single root element
 * carrying attributes, and each is turned into encrypted bytes by XmlTransformHelper. The status
 * request reads the version, licence state, registry values and machine details at the moment
 * Serialise is called. The error report keeps the exception and optional video file given to its
 * constructor and reads them only when serialised.
 */
using System;
using System.Xml;

using Solvavio.Interfaces;
using Solvavio.Settings;

namespace Solvavio.WebService
{
	/// <summary>
	/// Callback signature for code that receives a SolvavioWebResponse.
	/// </summary>
	internal delegate void SolvavioWebResponseDelegate(SolvavioWebResponse response);

	/// <summary>
	/// What the status check tells the server: this copy's version, licence, machine and the dates
	/// of the splash screens it holds.
	/// </summary>
	internal class SolvavioWebRequest
	{
		public byte[] Serialise()
		{
			XmlDocument doc = new XmlDocument();
			XmlElement root = doc.CreateElement("StatusRequest");
			doc.AppendChild(root);

			root.SetAttribute("Version", typeof(Program).Assembly.GetName().Version.ToString());
			root.SetAttribute("Status", ObjectBroker.LicenseManager.ProductStatus.ToString());
			// The second argument is the fallback used when a value is absent: empty for the user
			// name and licence, and "0" for the two splash dates.
			root.SetAttribute("Username", RegistryHelper.GetCurrentUserValue("Username", "").ToString());
			root.SetAttribute("License", RegistryHelper.GetCurrentUserValue("License", "").ToString());
			root.SetAttribute("Serial", MachineHelper.GetSerialNumber().ToString());
			root.SetAttribute("Address", MachineHelper.GetIPAddress());
			root.SetAttribute("TrialSplashDate", RegistryHelper.GetCurrentUserValue("TrialSplashDate", "0").ToString());
			root.SetAttribute("FullSplashDate", RegistryHelper.GetCurrentUserValue("FullSplashDate", "0").ToString());

			return XmlTransformHelper.GetEncryptedBytesFromDocument(doc);
		}
	}

	/// <summary>
	/// An error report: the exception, the video file involved and the program's version.
	/// </summary>
	internal class SolvavioErrorNotification
	{
		private Exception m_exception;
		private VideoFileInformation m_video_file;

		public SolvavioErrorNotification(Exception exc, VideoFileInformation vfi)
		{
			m_exception = exc;
			m_video_file = vfi;
		}

		public byte[] SerialiseForTransport()
		{
			XmlDocument doc = new XmlDocument();
			XmlElement root = doc.CreateElement("ErrorReport");
			doc.AppendChild(root);

			root.SetAttribute("Version", typeof(Program).Assembly.GetName().Version.ToString());
			root.SetAttribute("Type", m_exception.GetType().FullName);
			root.SetAttribute("Message", m_exception.Message);
			// A null video file gives an empty VideoFile attribute. The exception's full text,
			// which includes its stack trace, goes into the element body.
			root.SetAttribute("VideoFile", m_video_file == null ? "" : m_video_file.VideoFileInfo);
			root.InnerText = m_exception.ToString();

			return XmlTransformHelper.GetEncryptedBytesFromDocument(doc);
		}
	}
}
