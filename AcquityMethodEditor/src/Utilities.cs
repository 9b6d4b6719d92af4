using System.Reflection;

namespace Talrelor.ACQUITY
{
    public static class Utilities
    {
        /// <summary>
        /// Loads every assembly the editor references now, so that a missing one is found before
        /// the editor control is initialized rather than on first use.
        /// </summary>
        public static void DemandLoad()
        {
            foreach (AssemblyName name in Assembly.GetExecutingAssembly().GetReferencedAssemblies())
                Assembly.Load(name);
        }
    }
}
