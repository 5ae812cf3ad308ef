/*
 * Holds a trial flag, an image string and a posting date that defaults to the creation time.
 * Setters lock the instance; getters read without locking.
 */
using System;

namespace Solvavio.WebService
{
	public class SplashInfo
	{
		private bool m_Trial;
		public bool Trial
		{
			get
			{
				return m_Trial;
			}
			set
			{
				lock(this)
				{
					m_Trial = value;
				}
			}
		}

		private DateTime m_DatePosted = DateTime.Now;
		public DateTime DatePosted
		{
			get
			{
				return m_DatePosted;
			}
			set
			{
				lock(this)
				{
					m_DatePosted = value;
				}
			}
		}

		private string m_Image = "";
		public string Image
		{
			get
			{
				return m_Image;
			}
			set
			{
				lock(this)
				{
					m_Image = value;
				}
			}
		}

		public SplashInfo(bool trial, string image)
		{
			m_Trial = trial;
			m_Image = image;
		}
	}
}
