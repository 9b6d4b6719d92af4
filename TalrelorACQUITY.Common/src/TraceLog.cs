using System;
using System.Diagnostics;

namespace Talrelor.ACQUITY
{
	/// <summary>
	/// Writes the program's trace, one line a message, to the trace listeners.
	/// </summary>
	public static class TraceLog
	{
		public static void Write(TraceLevel level, string message, string category)
		{
			Trace.WriteLine(string.Format("{0:HH:mm:ss.fff} {1}: {2}", DateTime.Now, level, message), category);
		}

		public static void WriteException(Exception ex, string message)
		{
			Write(TraceLevel.Error, message + " " + ex, "Exception");
		}

		public static void WriteException(Exception ex)
		{
			WriteException(ex, ex.Message);
		}
	}
}
