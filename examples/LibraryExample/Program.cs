using System;
using Talrelor.ACQUITY;

namespace LibraryExample
{
    /// <summary>
    /// Creates a detector server's typed views and prints which it offers, then the library's
    /// identity.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            IServerLib server = new ServerLibClass();
            Console.WriteLine("IDiag: " + (server.IDiag != null));
            Console.WriteLine("PDAServerClass: " + (server.PDAServerClass != null));
            Console.WriteLine("IInstr: " + (server.IInstr != null));
            Console.WriteLine("IInstr3: " + (server.IInstr3 != null));
            Console.WriteLine("IDetector: " + (server.IDetector != null));
            Console.WriteLine("Identity: " + Identity.Info());
        }
    }
}
