using System.ServiceProcess;

namespace JalbeBex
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
				new Service1() 
			};
            // Run blocks while the service is up and expects the Service Control Manager. Started
            // from a console, the exe does not run the sync.
            ServiceBase.Run(ServicesToRun);
        }
    }
}
