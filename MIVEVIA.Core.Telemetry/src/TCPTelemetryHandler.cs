namespace MIVEVIA.Core.Telemetry
{
    /// <summary>
    /// TCP/IP Telemetry data handler to allow encapsulated data to be handled by <see cref="TelemetryCommsHandler"/>
    /// </summary>
    public interface TCPTelemetryHandler
    {
        /// <summary>
        /// Write method defining communication of a data set to a TCP/IP object
        /// </summary>
        /// <param name="data">The data stream</param>
        /// <param name="offset">Offset to start of data</param>
        /// <param name="length">Length of data sequence</param>
		void Write(byte[] data, int offset, int length);
	}
}
