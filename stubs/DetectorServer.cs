// Stand-in for the detector server (its COM type libraries): the server class and the interfaces
// it offers, none with members, for nothing calls one.
namespace W2998ServerLib
{
    public interface IPDADiagnostics
    {
    }

    public class PDAServerClass : IPDADiagnostics, INSTRUMENTIFCLib.IInstrument, INSTRUMENTIFCLib.IInstrument3, INSTRUMENTIFCLib.IDetector
    {
    }
}

namespace INSTRUMENTIFCLib
{
    public interface IInstrument
    {
    }

    public interface IInstrument3
    {
    }

    public interface IDetector
    {
    }
}
