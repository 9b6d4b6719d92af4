/*
 * Declares read-only properties giving diagnostics, server, instrument and detector views for
 * callers to use.
 */
using W2998ServerLib;
using INSTRUMENTIFCLib;

namespace Talrelor.ACQUITY
{
	public interface IServerLib
	{
		IPDADiagnostics IDiag { get; }
		PDAServerClass PDAServerClass { get; }
		IInstrument IInstr { get; }
		IInstrument3 IInstr3 { get; }
		IDetector IDetector { get; }
	}
}
