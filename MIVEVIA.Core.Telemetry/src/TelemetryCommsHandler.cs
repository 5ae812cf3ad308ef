using System.IO.Ports;

namespace MIVEVIA.Core.Telemetry
{
    /// <summary>
    /// Telemetry communications handler used to perform communcations with TCP/IP or RS232 telemetry drivers
    /// </summary>
	public class TelemetryCommsHandler
	{
		SerialPort m_SerialHandler = null;
		TCPTelemetryHandler m_TCPHandler = null;

		/// <summary>
		/// Write a sequence of data
		/// </summary>
		/// <param name="data">The data stream</param>
		/// <param name="offset">Offset to start of data</param>
		/// <param name="length">Length of data sequence</param>
		public void Write(byte[] data, int offset, int length)
		{
			// Serial takes precedence: when both handlers are set, only the serial port receives
			// the data.
			if(null != SerialHandler)
			{
				SerialHandler.Write(data, offset, length);
			}
			else if(null != TCPHandler)
			{
				TCPHandler.Write(data,offset,length);
			}
		}

		public SerialPort SerialHandler
		{
			get{ return m_SerialHandler;}
			set{ m_SerialHandler = value;}
		}

		public TCPTelemetryHandler TCPHandler
		{
			get{ return m_TCPHandler;}
			set{ m_TCPHandler = value;}
		}
	}
}
