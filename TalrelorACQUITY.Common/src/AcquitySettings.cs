using System;
using System.IO;

namespace Talrelor.ACQUITY
{
	/// <summary>
	/// Folders of the data files that ship beside the running program.
	/// </summary>
	public static class AcquitySettings
	{
		public static string HTMLDirectory
		{
			get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "HTML"); }
		}

		public static string InstrumentsDirectory
		{
			get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Instruments"); }
		}
	}
}
