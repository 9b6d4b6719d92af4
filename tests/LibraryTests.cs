/*
 * Checks two library helpers. Every interface view of a ServerLibClass is its single
 * PDAServerClass object, and Identity.Info() is built once from the library assembly's title and
 * version.
 */
using System.Reflection;
using Talrelor.ACQUITY;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class LibraryTests
    {
        [Fact]
        public void ServerLibViewsAreOneServerObject()
        {
            ServerLibClass server = new ServerLibClass();
            Assert.Same(server.PDAServerClass, server.IDiag);
            Assert.Same(server.PDAServerClass, server.IInstr);
            Assert.Same(server.PDAServerClass, server.IInstr3);
            Assert.Same(server.PDAServerClass, server.IDetector);
            // Each new ServerLibClass holds a server object of its own.
            Assert.NotSame(server.PDAServerClass, new ServerLibClass().PDAServerClass);
        }

        [Fact]
        public void IdentityIsBuiltOnceWithTheLibrarysTitleAndVersion()
        {
            Assembly library = typeof(Identity).Assembly;
            // Two calls return the same instance, so the info is built only once.
            Assert.Same(Identity.Info(), Identity.Info());
            Assert.Equal(library.GetCustomAttribute<AssemblyTitleAttribute>().Title, Identity.Info().Title);
            Assert.Equal(library.GetName().Version, Identity.Info().Version);
        }
    }
}
