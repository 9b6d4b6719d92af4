/*
 * Wraps one PDAServerClass created with each instance; every property returns that same object,
 * typed as the requested view.
 */
using W2998ServerLib;
using INSTRUMENTIFCLib;

namespace Talrelor.ACQUITY
{
	public class ServerLibClass : IServerLib
	{
		public const string GUID_CONTROL_PANEL = @"6DE82A45-1B78-42DD-B301-569B82FCD1C4";

		public IPDADiagnostics IDiag { get { return serverClass; } }
		public PDAServerClass PDAServerClass { get { return serverClass; } }
		/// <summary>
		/// Casts with as give null, not an exception, when the object lacks that interface.
		/// </summary>
		public IInstrument IInstr { get { return serverClass as IInstrument; } }
		public IInstrument3 IInstr3 { get { return serverClass as IInstrument3; } }
		public IDetector IDetector { get { return serverClass as IDetector; } }

		protected PDAServerClass serverClass = new PDAServerClass();
	}
}
