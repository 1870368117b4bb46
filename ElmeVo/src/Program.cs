using System.ServiceProcess;

namespace ElmeVo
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
                new ElmeVo()
            };
            // Blocks until the service stops; needs launching by the service control manager.
            ServiceBase.Run(ServicesToRun);
        }
    }
}
