using System.ServiceProcess;

namespace SollaTra
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
            {
                new AdcsDriverService()
            };
            // Hands control to the service control manager and returns only after the service has
            // stopped.
            ServiceBase.Run(ServicesToRun);
        }
    }
}
