using System.ServiceProcess;

namespace EvreLor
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
				new EvreLor() 
			};
            ServiceBase.Run(ServicesToRun);
        }
    }
}
