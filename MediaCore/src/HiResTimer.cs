/*
 * Measures elapsed time in whole milliseconds with the Windows performance counter. The
 * constructor reads the counter frequency and a start tick, and each GetElapsedMS call measures
 * from that start, then restarts the interval.
 */
namespace MediaCore
{
	using System.Runtime.InteropServices;

	public class HiResTimer
	{
 
		[DllImport("Kernel32.dll")]
		private static extern bool QueryPerformanceCounter(
			out long lpPerformanceCount);
 
		[DllImport("Kernel32.dll")]
		private static extern bool QueryPerformanceFrequency(
			out long lpFrequency);
 
		private long m_start=0;
		private long m_end=0;
		private long m_freq=0;
			
		public HiResTimer()
		{
			QueryPerformanceFrequency(out m_freq);
			QueryPerformanceCounter(out m_start);
		}
 
 
			
			public int GetElapsedMS()
			{
				if (m_freq>0)
				{

					QueryPerformanceCounter(out m_end);
					double time = ((double)(m_end-m_start))/(double)m_freq;
					QueryPerformanceCounter(out m_start);
					return (int)(time*1000.0);
				}

				// Reached only when the frequency read as zero, so a negative result means no time
				// could be measured.
				return -1;
 
			} 
		public void ResetTimer()
		{
			QueryPerformanceCounter(out m_start);
		}
	
		 
 

	}
}
