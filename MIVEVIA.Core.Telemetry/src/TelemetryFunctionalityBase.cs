/*
 * Holds a camera telemetry driver's capability flags and settings (port, camera number, preset,
 * speeds, preset count), a per-action status byte table, and virtual driver operations that throw
 * until a derived driver overrides them. Property setters lock on the instance while getters read
 * without locking. InitialiseTelemetry records the camera address, and
 * TelemetryCapabilitiesMaskForVideoServer folds the flags into one integer. A concrete driver must
 * override DriverType, DriverDescription, TelemetryAction and GetCommunicationsPortSettings, or
 * callers reaching them through the interface get an exception.
 */
using System;

namespace MIVEVIA.Core.Telemetry
{
    /// <summary>
    /// Telemetry functionality object
    /// </summary>
	[Serializable]
	public class TelemetryFunctionalityBase:TelemetryFunctionalityInterface
	{
        /// <summary>
        /// All capability flags start false, so a new instance reports a capability mask of 0 until
        /// a driver sets them.
        /// </summary>
        private bool m_telemetry_available = false;
        private bool m_presets_available=false;
        private bool m_focus_available=false;
        private bool m_iris_available=false;
        private bool m_washers_available=false;
        private bool m_wipers_available=false;
        private bool m_aux_available=false;
        private bool m_lamp_available=false;
        private bool m_zoom_available=false;

		/// <summary>
		/// Port and camera number start at -1 until assigned; InitialiseTelemetry is what normally
		/// sets the camera number.
		/// </summary>
		private int m_telemetry_port = -1;
		private bool m_has_been_active = false;
		private int m_camera_number = -1;
		/// <summary>
		/// The status table has 19 entries indexed directly by the action argument of
		/// GetTelemetryStatus and SetTelemetryStatus, so valid actions are 0 to 18.
		/// </summary>
		byte[] m_telemetry_status = new byte[19];
		private int m_refresh_timeout = 0;
		private int m_camera_preset = 0;
		private int m_telemetry_speed_x = 0;
		private int m_telemetry_speed_y = 0;
		private int m_preset_count = 0;
        #region implementation of TelemetryFunctionalityInterface

        /// <summary>
        /// Every setter in this class locks on the same instance, so concurrent writes to different
        /// properties are serialized against each other; reads do not wait for that lock.
        /// </summary>
        public bool TelemetryAvailable
        { 
            get { return m_telemetry_available; } 
            set 
            { lock(this) {m_telemetry_available=value;} } 
        }

        public bool PresetsAvailable
        { 
            get { return m_presets_available; }
            set 
            { lock(this) {m_presets_available=value;}} 
        }

        public bool FocusAvailable
        {
            get { return m_focus_available; }
            set 
            { lock(this) { m_focus_available = value; } }
        }

        public bool IrisAvailable
        {
            get { return m_iris_available; }
            set 
            { lock(this) { m_iris_available = value; } }
        }

        public bool WashersAvailable
        {
            get { return m_washers_available; }
            set 
            { lock(this) { m_washers_available = value; } }
        }

        public bool WipersAvailable
        {
            get { return m_wipers_available; }
            set 
            { lock(this) { m_wipers_available = value; } }
        }

        public bool AuxAvailable
        {
            get { return m_aux_available; }
            set 
            { lock(this) { m_aux_available = value; } }
        }

        public bool LampAvailable
        {
            get { return m_lamp_available; }
            set 
            { lock(this) { m_lamp_available = value; } }
        }

        public bool ZoomAvailable
        {
            get { return m_zoom_available; }
            set 
            { lock(this) { m_zoom_available = value; } }
        }

        public int TelemetryPort
        {
            get { return m_telemetry_port; }
            set 
            { lock(this) { m_telemetry_port = value; } }
        }

		public bool HasBeenActive
		{
			get { return m_has_been_active; }
			set 
			{ lock(this) { m_has_been_active = value; } }
		}

		public int CameraNumber
		{
			get { return m_camera_number; }
			set 
			{ lock(this) { m_camera_number = value; } }
		}

		public int RefreshTimeout
		{
			get { return m_refresh_timeout; }
			set 
			{ lock(this) { m_refresh_timeout = value; } }
		}

		public int CameraPreset
		{
			get { return m_camera_preset; }
			set 
			{ lock(this) { m_camera_preset = value; } }
		}

		public int TelemetrySpeedX
		{
			get { return m_telemetry_speed_x; }
			set 
			{ lock(this) { m_telemetry_speed_x = value; } }
		}

		public int TelemetrySpeedY
		{
			get { return m_telemetry_speed_y; }
			set 
			{ lock(this) { m_telemetry_speed_y = value; } }
		}

		/// <summary>
		/// The base getter throws, so each concrete driver must override DriverType to identify
		/// itself.
		/// </summary>
		public virtual TelemetryDrivers DriverType
		{
			get { throw new Exception("No overload for DriverType supplied"); }
		}

		public int NumberOfPresets
		{
			get { return m_preset_count; }
			set 
			{ lock(this) { m_preset_count = value; } }
		}

		/// <summary>
		/// The base throws; a driver overrides this to report the serial settings it needs through
		/// the out parameters.
		/// </summary>
		public virtual void GetCommunicationsPortSettings(out int baud_rate, out byte data_size, out byte parity, out byte stop_bits, out int buffer_size, out bool cts_rts_enable)
		{
			throw new Exception("No overload for GetCommunicationsPortSettings supplied");
		}

		/// <summary>
		/// Stores the address through the CameraNumber setter, taking the instance lock; an
		/// override that calls the base keeps this behaviour.
		/// </summary>
		public virtual void InitialiseTelemetry(int camera_address)
		{
			CameraNumber = camera_address;
		}

		/// <summary>
		/// There is no range check of its own: an action outside 0 to 18 throws
		/// IndexOutOfRangeException from the array access.
		/// </summary>
		public byte GetTelemetryStatus(int action)
		{
			return m_telemetry_status[action];
		}

		public void SetTelemetryStatus(int action, byte status)
		{
			m_telemetry_status[action] = status;
		}

		/// <summary>
		/// Writes the same byte into all 19 entries, for example to reset every action's status at
		/// once.
		/// </summary>
		public void SetAllTelemetryStatusFlags(byte status)
		{
			for(int i=0; i<m_telemetry_status.Length; i++)
			{
				m_telemetry_status[i] = status;
			}
		}

		/// <summary>
		/// The base throws, so any driver path that sends commands must override this.
		/// </summary>
		protected virtual void SendActualCommand()
		{
			throw new Exception("No overload for SendActualCommand supplied");
		}
		#endregion

		#region standard telemetry functions

		/// <summary>
		/// Each protected operation throws in the base; a driver overrides only those it supports,
		/// and calling one it left alone throws.
		/// </summary>
		protected virtual int StopAll() { throw new Exception("Telemetry method not overloaded");}
		protected virtual int TiltUp(int speed) { throw new Exception("Telemetry method not overloaded");}
		protected virtual int TiltDown(int speed) { throw new Exception("Telemetry method not overloaded");}
		protected virtual int PanLeft(int speed) { throw new Exception("Telemetry method not overloaded");}
		protected virtual int PanRight(int speed) { throw new Exception("Telemetry method not overloaded");}
		protected virtual int ZoomIn(int speed)  { throw new Exception("Telemetry method not overloaded");}
		protected virtual int ZoomOut(int speed)  { throw new Exception("Telemetry method not overloaded");}
		protected virtual int FocusNear(int speed) { throw new Exception("Telemetry method not overloaded");}
		protected virtual int FocusFar(int speed) { throw new Exception("Telemetry method not overloaded");}
		protected virtual int IrisOpen(int speed)   { throw new Exception("Telemetry method not overloaded");}
		protected virtual int IrisClose(int speed)   { throw new Exception("Telemetry method not overloaded");}
		
		protected virtual int Washer(int speed)  { throw new Exception("Telemetry method not overloaded");}
		protected virtual int Wiper(int speed)  { throw new Exception("Telemetry method not overloaded"); }
		protected virtual int Lamp(int speed)  { throw new Exception("Telemetry method not overloaded");}
		protected virtual int Auxillary(int speed)  { throw new Exception("Telemetry method not overloaded");}
		
		protected virtual int GotoPreset(int speed) { throw new Exception("Telemetry method not overloaded");}
		protected virtual int StorePreset(int speed) { throw new Exception("Telemetry method not overloaded");}
		
		protected virtual int StartPrivacyZone() { throw new Exception("Telemetry method not overloaded");}
		protected virtual int EndPrivacyZone() { throw new Exception("Telemetry method not overloaded");}
		
		protected virtual int GotoPosition(int pan, int tilt, int zoom) { throw new Exception("Telemetry method not overloaded");}
		#endregion
		
		#region external functions
		/// <summary>
		/// The public entry point for all operations; the base throws, so a driver must override it
		/// and dispatch to its own operations.
		/// </summary>
		public virtual int TelemetryAction(TelemetryOperation function, int speed_x, int speed_y, int start_command)
		{
			throw new Exception("Telemetry method not overloaded");
		}
		
		/// <summary>
		/// Unlike the other virtual members, this one does nothing by default, so a driver without
		/// a refresh step need not override it.
		/// </summary>
		public virtual void RefreshTelemetryCommand()
		{
		}

		/// <summary>
		/// The base throws; drivers override it to supply their text.
		/// </summary>
		public virtual string DriverDescription
		{
			get{ throw new Exception("Telemetry method not overloaded");}
		}
		#endregion

        #region wrappers to serialise calls

		/// <summary>
		/// Builds the mask by addition, and each added value is a separate bit that doesn't overlap
		/// 6, so the sum equals a bitwise OR. Example: telemetry, zoom and iris available gives 6 +
		/// 1 + 16 = 23.
		/// </summary>
		public int TelemetryCapabilitiesMaskForVideoServer
		{
			get
			{
				int mask = 0;
				// With TelemetryAvailable false the result is 0 whatever the other flags hold.
				if(TelemetryAvailable)
				{
					// Aux, preset and lamp-independent flags such as AuxAvailable and
					// PresetsAvailable add nothing; only zoom, focus, iris, washers, wipers and
					// lamp change the mask.
					mask = 6;
					if(ZoomAvailable)
						mask += 1;
					if(FocusAvailable)
						mask += 8;
					if(IrisAvailable)
					mask += 16;
					if(WashersAvailable)
						mask += 32;
					if(WipersAvailable)
						mask += 256;
					if(LampAvailable)
						mask += 512;
				}
				return mask;
			}
		}
 
		#endregion
    }
}
