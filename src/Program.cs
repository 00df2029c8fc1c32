/*
 * Process entry point that hands a modService instance to the Windows service control manager.
 */
using System.ServiceProcess;

namespace modServiceC
{
    static class Program
    {
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] { new modService() };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
