using System;
using System.Configuration;
using System.Threading;

namespace Talrelor.ACQUITY
{
    /// <summary>
    /// The driver's start: logs the interactive user on to the acquisition program and runs the LC
    /// system for it until that user is logged off.
    /// </summary>
    public static class AcquityAAO
    {
        /// <summary>
        /// From the driver's settings: when true no instrument runs, and a run ends by itself some
        /// 30 s after SAMPLEOUT.
        /// </summary>
        public static bool Simulate = Convert.ToBoolean(ConfigurationManager.AppSettings["Simulate"] ?? bool.FalseString);

        /// <summary>
        /// Names a user as the logged-on users are kept, so the two can be compared.
        /// </summary>
        public static string GetUserKey(string domain, string user)
        {
            return AAORegManager.UserKey(domain, user);
        }

        /// <summary>
        /// Returns 0 once the user is logged off, 1 when the logon fails.
        /// </summary>
        public static int Main(string[] args)
        {
            AcquityAAOConnection connection = new AcquityAAOConnection();
            if (!connection.Logon(AAORegManager.Domain, AAORegManager.UserName))
                return 1;
            while (connection.IsLoggedOn)
                Thread.Sleep(500);
            return 0;
        }
    }
}
