/*
 * Turns an encrypted reply from the web service into product status, revert reason, update
 * details, and the trial and full splash images with their clickable regions. All parsing happens
 * in the constructor. The properties only expose the results, which keep the field defaults
 * wherever the reply has no matching SplashInfo element.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Solvavio.Interfaces;

namespace Solvavio.WebService
{
	class SolvavioWebResponse
	{
		public ProductStatus Status
		{
			get
			{
				return m_product_status;
			}
			set
			{
				m_product_status = value;
			}
		}

		public string RevertReason
		{
			get
			{
				return m_revert_reason;
			}
			set
			{
				m_revert_reason = value;
			}
		}

		public string UpdateURL
		{
			get
			{
				return m_update_url;
			}
			set
			{
				m_update_url = value;
			}
		}

		public SplashInfo TrialSplash
		{
			get
			{
				return m_trial_splash;
			}
			set
			{
				m_trial_splash = value;
			}
		}

		public SplashInfo FullSplash
		{
			get
			{
				return m_full_splash;
			}
			set
			{
				m_full_splash = value;
			}
		}

		public List<SplashImageMap> TrialMap
		{
			get
			{
				return m_trial_map;
			}
		}

		public List<SplashImageMap> FullMap
		{
			get
			{
				return m_full_map;
			}
		}

		private ProductStatus m_product_status = ProductStatus.Invalid;
		private string		  m_revert_reason = "";
		private bool		  m_update_available = false;
		private string		  m_update_url = "";
		private SplashInfo	  m_trial_splash = null;
		private SplashInfo	  m_full_splash = null;
		private List<SplashImageMap> m_trial_map = new List<SplashImageMap>();
		private List<SplashImageMap> m_full_map = new List<SplashImageMap>();

		public SolvavioWebResponse(byte[] data_stream)
		{
			XmlDocument d = XmlTransformHelper.GetFromEncryptedBytes(data_stream);
			
			// Only the first ProductStatus and Update elements are read. A missing one leaves a
			// null element, and an unknown status name makes Enum.Parse throw, so a malformed
			// reply fails construction.
			XmlElement status_el = d.GetElementsByTagName("ProductStatus")[0] as XmlElement;

			m_product_status = (ProductStatus)Enum.Parse(typeof(ProductStatus),status_el.GetAttribute("Status"));
			m_revert_reason = status_el.GetAttribute("Reason");

			XmlElement update_el = d.GetElementsByTagName("Update")[0] as XmlElement;

			m_update_available = bool.Parse(update_el.GetAttribute("Available"));
			m_update_url = update_el.GetAttribute("URL");

			XmlNodeList splashes = d.GetElementsByTagName("SplashInfo");

			// Each SplashInfo fills the trial or full slot by its Trial attribute. When two share
			// a value, the later element wins and its map list replaces the earlier one.
			foreach(XmlElement splash_el in splashes)
			{
				bool trial_image = bool.Parse(splash_el.GetAttribute("Trial"));
				DateTime date = DateTime.FromOADate(double.Parse(splash_el.GetAttribute("SplashDate")));
				string img = "";
				List<SplashImageMap> ma = new List<SplashImageMap>();

				// Every child is cast to XmlElement, so only element children are expected. The
				// last SplashImage text is kept, and each ImageMap adds one rectangle with its
				// link.
				foreach(XmlElement el in splash_el.ChildNodes)
				{
					if(el.Name == "SplashImage")
					{
						img = el.InnerText;
					}
					else if(el.Name == "ImageMap")
					{
						ma.Add(new SplashImageMap(
							int.Parse(el.GetAttribute("X")),
							int.Parse(el.GetAttribute("Y")),
							int.Parse(el.GetAttribute("Width")),
							int.Parse(el.GetAttribute("Height")),
							el.GetAttribute("URL")));
					}
				}

				if(trial_image)
				{
					m_trial_splash = new SplashInfo(true,img);

					m_trial_map = ma;
				}
				else
				{
					m_full_splash = new SplashInfo(false,img);

					m_full_map = ma;
				}
			}
		}
	}
}
