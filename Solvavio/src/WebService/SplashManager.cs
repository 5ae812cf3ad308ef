/*
 * Provides the splash image, and the link under a clicked point, for the current licence state:
 * FullVersion uses the full splash and any other status the trial one. Splashes are kept as base64
 * text with lists of rectangles. They are loaded from files in DiskStorage.AppDataPath at
 * construction, then replaced and saved by RespondToWebService, which raises SplashScreenChanged.
 * Every access to these fields goes through lock(this).
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

using Solvavio.Interfaces;
using Solvavio.Settings;

namespace Solvavio.WebService
{
	public class SplashManager : ISplashManager
	{
		public Image SplashImage
		{
			get
			{
				lock(this)
				{
					Image img = null;
					string content = "";

					if(ObjectBroker.LicenseManager.ProductStatus == ProductStatus.FullVersion)
					{
						content = m_full_splash;
					}
					else
					{
						content = m_trial_splash;
					}

					//	Fetch the image from it's internal representation

					byte[] data = null;

					// Empty or undecodable text gives a null image.
					if(content.Length > 0)
					{
						try
						{
							data = Convert.FromBase64String(content);

							using(MemoryStream ms = new MemoryStream(data))
							{
								img = Image.FromStream(ms).Clone() as Image;
							}
						}
						catch
						{
						}
					}

					//	We need to persist it to disk so we can return an image handle rather than a stream (for
					//	WinForms purposes).

					if(img != null)
					{
						// The extension follows the decoded format; JPEG and any unmatched format
						// keep .jpg.
						string extn = ".jpg";

						if(img.RawFormat.Guid.ToString() == ImageFormat.Bmp.Guid.ToString())
						{
							extn = ".bmp";
						}
						else if(img.RawFormat.Guid.ToString() == ImageFormat.Png.Guid.ToString())
						{
							extn = ".png";
						}
						else if(img.RawFormat.Guid.ToString() == ImageFormat.Gif.Guid.ToString())
						{
							extn = ".gif";
						}

						// Each call writes the raw decoded bytes to a fresh temporary name with
						// the extension appended, and returns an image loaded from that file.
						string pth = Path.GetTempFileName() + extn;

						FileStream fs = File.Create(pth);

						fs.Write(data,0,data.Length);
						fs.Flush();
						fs.Close();

						img = Image.FromFile(pth);
					}

					return img;
				}
			}
		}

		public SplashManager()
		{
			if(ObjectBroker.SplashManager != null)
			{
				throw new Exception("Cannot instantiate >1 SplashManager");
			}

			ObjectBroker.SplashManager = this;

			LoadCurrentSplashScreens();
		}

		/// <summary>
		/// The first rectangle containing the point wins, and an empty string means no hit.
		/// Contains includes only the left and top edges, so a map at 10,10 sized 20 by 5 matches
		/// 29,14 but not 30,14.
		/// </summary>
		public string LookupURL(int x,int y)
		{
			lock(this)
			{
				List<SplashImageMap> map = null;
				string url = "";

				if(ObjectBroker.LicenseManager.ProductStatus == ProductStatus.FullVersion)
				{
					map = m_full_map;
				}
				else
				{
					map = m_trial_map;
				}

				foreach(SplashImageMap m in map)
				{
					Rectangle r = new Rectangle(m.X,m.Y,m.Width,m.Height);

					if(r.Contains(x,y))
					{
						url = m.URL;

						break;
					}
				}

				return url;
			}
		}

		public event SplashScreenChangedDelegate SplashScreenChanged;

		public void LoadCurrentSplashScreens()
		{
			lock(this)
			{
				// s1 files hold the trial splash and s2 the full one; .sph is the image text and
				// .spm the map, the same names RespondToWebService writes.
				string trial_image = Path.Combine(DiskStorage.AppDataPath,"s1.sph");
				string full_image = Path.Combine(DiskStorage.AppDataPath,"s2.sph");
				string trial_map = Path.Combine(DiskStorage.AppDataPath,"s1.spm");
				string full_map = Path.Combine(DiskStorage.AppDataPath,"s2.spm");

				m_trial_splash = LoadSplash(trial_image,trial_map,m_trial_map);
				m_full_splash = LoadSplash(full_image,full_map,m_full_map);
			}
		}

		/// <summary>
		/// Returns an empty string unless both files exist. Errors are ignored, and if restoring
		/// the map fails after the image was read, the image text is still returned.
		/// </summary>
		private string LoadSplash(string img_path,string map_path,List<SplashImageMap> map)
		{
			string sp = "";

			if(File.Exists(img_path) &&
			   File.Exists(map_path))
			{
				try
				{
					StreamReader sr = new StreamReader(img_path);

					sp = sr.ReadToEnd();

					sr.Close();

					SplashImageMap.Restore(map_path,map);
				}
				catch
				{
				}
			}

			return sp;
		}

		private string m_trial_splash = "";
		private string m_full_splash = "";
		private List<SplashImageMap> m_trial_map = new List<SplashImageMap>();
		private List<SplashImageMap> m_full_map = new List<SplashImageMap>();

		internal void RespondToWebService(SolvavioWebResponse response)
		{
			bool dispatch = false;

			lock(this)
			{
				bool bf = false;
				bool bt = false;

				if(response.FullSplash != null)
				{
					m_full_splash = response.FullSplash.Image;
					m_full_map = response.FullMap;

					bf = true;

					string img = Path.Combine(DiskStorage.AppDataPath,"s2.sph");
					string map = Path.Combine(DiskStorage.AppDataPath,"s2.spm");

					StreamWriter sw = new StreamWriter(img);

					sw.Write(m_full_splash);
					sw.Flush();
					sw.Close();

					SplashImageMap.Persist(map,m_full_map);

					// The save time is stored per user as an OLE Automation date string.
					RegistryHelper.SetCurrentUserValue("FullSplashDate",System.DateTime.Now.ToOADate().ToString());
				}

				if(response.TrialSplash != null)
				{
					m_trial_splash = response.TrialSplash.Image;
					m_trial_map = response.TrialMap;

					bt = true;

					string img = Path.Combine(DiskStorage.AppDataPath,"s1.sph");
					string map = Path.Combine(DiskStorage.AppDataPath,"s1.spm");

					StreamWriter sw = new StreamWriter(img);

					sw.Write(m_trial_splash);
					sw.Flush();
					sw.Close();

					SplashImageMap.Persist(map,m_trial_map);

					RegistryHelper.SetCurrentUserValue("TrialSplashDate",System.DateTime.Now.ToOADate().ToString());
				}

				// A new full splash notifies only while the product is FullVersion, and a new
				// trial splash always notifies. For example, a full splash alone on a trial
				// licence gives false.
				dispatch = (bf && ObjectBroker.LicenseManager.ProductStatus == ProductStatus.FullVersion) ? true : bt;
			}

			if(dispatch)
			{
				// Raised after the lock is released so handlers run without holding it; the local
				// copy keeps the null check and the call on the same delegate.
				SplashScreenChangedDelegate handler = SplashScreenChanged;

				if(handler != null)
				{
					handler();
				}
			}
		}
	}
}
