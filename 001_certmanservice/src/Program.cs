using System.ServiceProcess;

namespace certman_service
{
    /// <summary>
    /// Service entry point. It hosts only CertManService in this process.
    /// </summary>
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
                new CertManService()
            };
            // Blocks until the service control manager stops all listed services.
            ServiceBase.Run(ServicesToRun);
        }
    }
}
