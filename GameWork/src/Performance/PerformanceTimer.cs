/*
 * Measures elapsed time as a value struct that stores raw Stopwatch ticks and converts them to
 * seconds with one shared static frequency.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace GameWork.Performance
{
	public struct PerformanceTimer
	{
		// Stopwatch reads the same high-resolution counter and also exists where Kernel32 does not (Mono).
		private static bool QueryPerformanceCounter( out long lpPerformanceCount ) { lpPerformanceCount = System.Diagnostics.Stopwatch.GetTimestamp(); return true; }
		private static bool QueryPerformanceFrequency( out long lpFrequency ) { lpFrequency = System.Diagnostics.Stopwatch.Frequency; return true; }
		/// <summary>
		/// Starts at 1, so until InitTimers runs, every conversion returns raw ticks instead of
		/// seconds.
		/// </summary>
		private static long freq = 1;
		private long startTime;
		private long stopTime;

		public static long GetFrequency()
		{
			return PerformanceTimer.freq;
		}

		public static void InitTimers()
		{
			if( !QueryPerformanceFrequency( out PerformanceTimer.freq ) )
			{
				throw new Win32Exception();
			}
		}

		public void Start()
		{
			QueryPerformanceCounter( out this.startTime );
		}

		public void Stop()
		{
			QueryPerformanceCounter( out this.stopTime );
		}

		/// <summary>
		/// Gives the seconds between Start and Stop: with a frequency of 10,000,000 and stamps
		/// 5,000,000 ticks apart it returns 0.5, and read before any Stop it comes out negative.
		/// </summary>
		public double Duration
		{
			get
			{
				return ( stopTime - startTime ) / (double)PerformanceTimer.freq;
			}
		}

		public double GetStartTime()
		{
			return (double)startTime / (double)PerformanceTimer.freq;
		}

		public double GetStopTime()
		{
			return (double)stopTime / (double)PerformanceTimer.freq;
		}

		public static double GetCurrentTime()
		{
			long currentTime;
			PerformanceTimer.QueryPerformanceCounter( out currentTime );
			return (double)currentTime / (double)PerformanceTimer.freq;
		}
	}
}
