// Stand-in for AxWMPLib, the interop of the Windows Media Player ActiveX control that
// LanleNo.SolvavioMediaPlayer (the preview inside the open-file dialog) hosts. The real control
// renders the file with Windows Media Player; this one is a plain black control with only the
// members SolvavioMediaPlayer uses: it keeps the URL, a play state and a position, and raises
// PlayStateChange when the state changes. It shows no picture and plays no sound.
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace AxWMPLib
{
	/// <summary>Windows Media Player play states (WMPPlayState) used here.</summary>
	public enum WMPPlayState
	{
		wmppsUndefined = 0,
		wmppsStopped = 1,
		wmppsPaused = 2,
		wmppsPlaying = 3,
		wmppsScanForward = 4,
		wmppsScanReverse = 5,
		wmppsReady = 10
	}

	public class _WMPOCXEvents_PlayStateChangeEvent
	{
		public int newState;

		public _WMPOCXEvents_PlayStateChangeEvent(int newState)
		{
			this.newState = newState;
		}
	}

	public delegate void _WMPOCXEvents_PlayStateChangeEventHandler(object sender, _WMPOCXEvents_PlayStateChangeEvent e);

	/// <summary>The player's transport controls (IWMPControls).</summary>
	public class WMPControls
	{
		private readonly AxWindowsMediaPlayer m_owner;

		internal WMPControls(AxWindowsMediaPlayer owner)
		{
			m_owner = owner;
		}

		/// <summary>Seconds from the start (never negative; no length is known).</summary>
		public double currentPosition
		{
			get { return m_owner.m_position; }
			set { m_owner.m_position = Math.Max(0.0, value); }
		}

		public void play() { m_owner.SetState(string.IsNullOrEmpty(m_owner.URL) ? WMPPlayState.wmppsUndefined : WMPPlayState.wmppsPlaying); }
		public void pause() { if (m_owner.playState != WMPPlayState.wmppsUndefined) m_owner.SetState(WMPPlayState.wmppsPaused); }
		/// <summary>Stops what is playing; a file that is only loaded stays loaded (Ready).</summary>
		public void stop()
		{
			m_owner.m_position = 0.0;
			WMPPlayState s = m_owner.playState;
			if (s != WMPPlayState.wmppsUndefined && s != WMPPlayState.wmppsReady && s != WMPPlayState.wmppsStopped)
				m_owner.SetState(WMPPlayState.wmppsStopped);
		}
		public void fastForward() { if (!string.IsNullOrEmpty(m_owner.URL)) m_owner.SetState(WMPPlayState.wmppsScanForward); }
		public void fastReverse() { if (!string.IsNullOrEmpty(m_owner.URL)) m_owner.SetState(WMPPlayState.wmppsScanReverse); }
	}

	/// <summary>The hosted player control (a plain control here, not an ActiveX host).</summary>
	public class AxWindowsMediaPlayer : Control, ISupportInitialize
	{
		internal double m_position = 0.0;
		private string m_url = "";
		private WMPPlayState m_state = WMPPlayState.wmppsUndefined;
		private readonly WMPControls m_controls;

		public event _WMPOCXEvents_PlayStateChangeEventHandler PlayStateChange;

		public AxWindowsMediaPlayer()
		{
			m_controls = new WMPControls(this);
			BackColor = Color.Black;
		}

		/// <summary>The ActiveX state the designer restores; the stand-in keeps it and ignores it.</summary>
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public AxHost.State OcxState { get; set; }

		/// <summary>The file (or address) to play; an empty value unloads it.</summary>
		public string URL
		{
			get { return m_url; }
			set
			{
				m_url = value ?? "";
				m_position = 0.0;
				// a loaded file is Ready without an event, as the player reports it once opened
				if (m_url.Length == 0)
					SetState(WMPPlayState.wmppsUndefined);
				else
					m_state = WMPPlayState.wmppsReady;
			}
		}

		public WMPControls Ctlcontrols
		{
			get { return m_controls; }
		}

		public WMPPlayState playState
		{
			get { return m_state; }
		}

		internal void SetState(WMPPlayState state)
		{
			if (m_state == state)
				return;
			m_state = state;
			if (PlayStateChange != null)
				PlayStateChange(this, new _WMPOCXEvents_PlayStateChangeEvent((int)state));
		}

		public void BeginInit() { }
		public void EndInit() { }
	}
}
