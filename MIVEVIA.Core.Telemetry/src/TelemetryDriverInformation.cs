/*
 * Pairs a TelemetryDrivers value with a free-text description; the class is serializable, and
 * ToString returns only the description, so formatting an instance shows that text.
 */
using System;

namespace MIVEVIA.Core.Telemetry
{
	/// <summary>
	/// TelemetryDriverInformation.
	/// </summary>
	[Serializable]
	public class TelemetryDriverInformation
	{
		private TelemetryDrivers m_driver_type;
		private string m_description;

		public TelemetryDrivers DriverType
		{
			get{ return m_driver_type; }
			set { m_driver_type = value;}
		}
		
		public string DriverDescription
		{
			get { return m_description; }
			set { m_description = value; }
		}

		public override string ToString()
		{
			return m_description;
		}
	}
}
