// Stand-in for the notification web service (SolvavioNotificationService.asmx), which cannot be
// had here. It answers the program's two SOAP calls over plain HTTP on 127.0.0.1; the program
// reaches it by setting http_proxy to this address, its own host name stays as it is.
//   SolvavioStatusNotification: the licence status is always Trial (a licence server's stand-in
//   always refuses); an update with its address when the client's version is older than
//   --version; the trial and full splash images and image maps from the files given.
//   SolvavioErrorNotification: each report is appended to --log.
// Usage: NotificationServer [--port 8642] [--version V] [--update-url U] [--log F]
//        [--trial-image F --trial-map F] [--full-image F --full-map F]
// A map file holds one area a line: X, Y, Width, Height and URL separated by tabs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using Solvavio.WebService;

namespace NotificationServer
{
	public class Program
	{
		static Dictionary<string, string> sm_options = new Dictionary<string, string>();

		public static void Main(string[] args)
		{
			for (int i = 0; i + 1 < args.Length; i += 2)
				sm_options[args[i].TrimStart('-')] = args[i + 1];
			TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(Option("port", "8642")));
			listener.Start();
			Console.WriteLine("listening on 127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port);
			while (true)
			{
				using (TcpClient client = listener.AcceptTcpClient())
				{
					try { Serve(client.GetStream()); }
					catch (Exception e) { Console.Error.WriteLine(e.Message); }
				}
			}
		}

		static string Option(string name, string fallback)
		{
			string value;
			return sm_options.TryGetValue(name, out value) ? value : fallback;
		}

		static void Serve(NetworkStream stream)
		{
			int length = 0;
			string line;
			while ((line = ReadLine(stream)).Length > 0)
			{
				if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
					length = int.Parse(line.Substring(15).Trim());
				else if (line.StartsWith("Expect:", StringComparison.OrdinalIgnoreCase))
					Write(stream, "HTTP/1.1 100 Continue\r\n\r\n");
			}
			byte[] body = new byte[length];
			for (int read = 0; read < length; )
				read += stream.Read(body, read, length - read);

			string request = Encoding.UTF8.GetString(body);
			string operation = request.Contains("SolvavioErrorNotification") ? "SolvavioErrorNotification" : "SolvavioStatusNotification";
			XmlDocument message = XmlTransformHelper.GetFromEncryptedBytes(Convert.FromBase64String(Regex.Match(request, "<in_array>([^<]*)</in_array>").Groups[1].Value));
			XmlDocument answer = operation == "SolvavioErrorNotification" ? LogError(message) : Status(message);

			string envelope = "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body>"
				+ string.Format("<{0}Response xmlns=\"http://services.example\"><{0}Result>{1}</{0}Result></{0}Response>", operation, Convert.ToBase64String(XmlTransformHelper.GetEncryptedBytesFromDocument(answer)))
				+ "</soap:Body></soap:Envelope>";
			byte[] reply = Encoding.UTF8.GetBytes(envelope);
			Write(stream, "HTTP/1.1 200 OK\r\nContent-Type: text/xml; charset=utf-8\r\nConnection: close\r\nContent-Length: " + reply.Length + "\r\n\r\n");
			stream.Write(reply, 0, reply.Length);
		}

		static XmlDocument Status(XmlDocument request)
		{
			XmlDocument doc = new XmlDocument();
			XmlElement root = (XmlElement)doc.AppendChild(doc.CreateElement("StatusResponse"));
			XmlElement status = (XmlElement)root.AppendChild(doc.CreateElement("ProductStatus"));
			status.SetAttribute("Status", "Trial");
			status.SetAttribute("Reason", "");

			Version client = new Version(request.DocumentElement.GetAttribute("Version"));
			bool newer = new Version(Option("version", client.ToString())) > client;
			XmlElement update = (XmlElement)root.AppendChild(doc.CreateElement("Update"));
			update.SetAttribute("Available", newer.ToString());
			update.SetAttribute("URL", newer ? Option("update-url", "") : "");

			AddSplash(root, true, Option("trial-image", null), Option("trial-map", null));
			AddSplash(root, false, Option("full-image", null), Option("full-map", null));
			return doc;
		}

		static void AddSplash(XmlElement root, bool trial, string image, string map)
		{
			if (image == null)
				return;
			XmlDocument doc = root.OwnerDocument;
			XmlElement splash = (XmlElement)root.AppendChild(doc.CreateElement("SplashInfo"));
			splash.SetAttribute("Trial", trial.ToString());
			splash.SetAttribute("SplashDate", File.GetLastWriteTime(image).ToOADate().ToString());
			splash.AppendChild(doc.CreateElement("SplashImage")).InnerText = Convert.ToBase64String(File.ReadAllBytes(image));
			List<SplashImageMap> areas = new List<SplashImageMap>();
			if (map != null)
				SplashImageMap.Restore(map, areas);
			foreach (SplashImageMap area in areas)
			{
				XmlElement el = (XmlElement)splash.AppendChild(doc.CreateElement("ImageMap"));
				el.SetAttribute("X", area.X.ToString());
				el.SetAttribute("Y", area.Y.ToString());
				el.SetAttribute("Width", area.Width.ToString());
				el.SetAttribute("Height", area.Height.ToString());
				el.SetAttribute("URL", area.URL);
			}
		}

		static XmlDocument LogError(XmlDocument report)
		{
			File.AppendAllText(Option("log", "errors.log"), report.OuterXml + Environment.NewLine);
			XmlDocument doc = new XmlDocument();
			doc.AppendChild(doc.CreateElement("Received"));
			return doc;
		}

		static string ReadLine(NetworkStream stream)
		{
			StringBuilder line = new StringBuilder();
			int c;
			while ((c = stream.ReadByte()) >= 0 && c != '\n')
				if (c != '\r')
					line.Append((char)c);
			return line.ToString();
		}

		static void Write(NetworkStream stream, string text)
		{
			byte[] data = Encoding.ASCII.GetBytes(text);
			stream.Write(data, 0, data.Length);
		}
	}
}
