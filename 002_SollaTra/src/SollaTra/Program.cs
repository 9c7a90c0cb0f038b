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
            // At the exit that follows, Mono would abort the background workers, whose handlers then
            // wait on the database for ever; Exit ends the process without running them.
            System.AppDomain.CurrentDomain.ProcessExit += (sender, e) => System.Environment.Exit(0);
        }
    }
}
