using System.Configuration.Install;
using System.ServiceProcess;

namespace _solsaZa
{
    static class SimsServiceProgram
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
			{
			new TimerService()
			};
            // Blocks until the Service Control Manager stops every service; running the exe
            // directly fails because no SCM is attached.
            ServiceBase.Run(ServicesToRun);

        }
    }
}
