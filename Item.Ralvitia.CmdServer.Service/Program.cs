using System.ServiceProcess;

namespace Item.Ralvitia.CmdServer.Service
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
                new Service()
            };
            // Blocks until the service control manager stops every listed service.
            ServiceBase.Run(ServicesToRun);
        }
    }
}
