using System;

namespace MIVEVIA.Core.Telemetry
{
	/// <summary>
	/// Telemetry operations for <see cref="TelemetryFunctionalityInterface.TelemetryAction"/>.  These encapsulate the control action required from 
	/// telemetry functionality.
	/// </summary>
	[Serializable]
	public enum TelemetryOperation
	{
		/// <summary>
		/// Member order sets the underlying values, so inserting or reordering entries changes what
		/// any stored or transmitted value means.
		/// </summary>
		StopAll,
		TiltUp,
		/// <summary>
		/// The eight directions run clockwise from TiltUp, with diagonals combining a pan and a
		/// tilt.
		/// </summary>
		TiltUpPanRight,
		PanRight,
		TiltDownPanRight,
		TiltDown,
		TiltDownPanLeft,
		PanLeft,
		TiltUpPanLeft,
		ZoomIn,
		ZoomOut,
		FocusNear,
		FocusFar,
		IrisOpen,
		IrisClose,
		Washer,
		Wiper,
		Lamps,
		Aux,
		GotoPreset,
		StorePreset,
		SetPrivacyZone,
		EndPrivacyZone,
		GotoPosition
	};

	/// <summary>
	/// Telemetry function.
	/// </summary>
	public interface TelemetryFunctionalityInterface
	{
        /// <summary>
        /// Is any telemetry available?
        /// </summary>
        bool TelemetryAvailable { get; set; }

        /// <summary>
        /// Is preset functionality available?
        /// </summary>
        bool PresetsAvailable { get; set; }

        /// <summary>
        /// Is focus functionality available?
        /// </summary>        
        bool FocusAvailable { get; set; }

        /// <summary>
        /// Is iris functionality available?
        /// </summary>        
         bool IrisAvailable { get; set; }

        /// <summary>
        /// Is washer functionality available?
        /// </summary>        
        bool WashersAvailable { get; set; }

        /// <summary>
        /// Is wiper functionality available?
        /// </summary>        
        bool WipersAvailable { get; set; }

        /// <summary>
        /// Is auxillary functionality available?
        /// </summary>        
        bool AuxAvailable { get; set; }

        /// <summary>
        /// Is lamp functionality available?
        /// </summary>        
        bool LampAvailable { get; set; }

        /// <summary>
        /// Is zoom functionality available?
        /// </summary>        
        bool ZoomAvailable { get; set; }

        /// <summary>
        /// Port setting numeric representation
        /// </summary>
        int TelemetryPort { get; set; }

        /// <summary>
        /// Flag to indicate that this telemetry driver has or has not been used before
        /// </summary>
        bool HasBeenActive { get; set; }

        /// <summary>
        /// Associated camera
        /// </summary>
        int CameraNumber { get; set; }

        /// <summary>
        /// Command timeout (to handle one-shot commands)
        /// </summary>
        int RefreshTimeout { get; set; }

        /// <summary>
        /// Preset number to goto
        /// </summary>
        int CameraPreset { get; set; }

		/// <summary>
		/// Speeds default to 0 in the base class; the interface sets no range for them.
		/// </summary>
		int TelemetrySpeedX{ get; set; }	// pan speed
		int TelemetrySpeedY{ get; set; }	// tilt speed
		/// <summary>
		/// Zero by default, meaning no presets, whatever PresetsAvailable says.
		/// </summary>
		int NumberOfPresets{ get; set; }
		/// <summary>
		/// Read only, because each driver class fixes its own type.
		/// </summary>
		TelemetryDrivers DriverType{ get; }
		string DriverDescription{ get; }

		/// <summary>
		/// Returns an int status whose meaning is left to each driver; start_command is passed
		/// through unchanged to the driver.
		/// </summary>
		int TelemetryAction(TelemetryOperation function,int speed_x,int speed_y, int start_command);
		void RefreshTelemetryCommand();

		/// <summary>
		/// Read only because it is derived entirely from the capability flags.
		/// </summary>
		int TelemetryCapabilitiesMaskForVideoServer{ get;}
	}
}
