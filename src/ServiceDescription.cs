using System.ServiceProcess;
using System.Threading;
using GalriVik;

namespace GalriVik
{
    internal static class ServiceDescription
    {
        internal static void RunService(AutoResetEvent waiter)
        {
            GalriVik myservice = new GalriVik(waiter);
            myservice.ServiceName = ServiceName;
            ServiceBase.Run(myservice);
        }

        // Service name
        public static string ServiceName = "GalriVik";
    }
}
