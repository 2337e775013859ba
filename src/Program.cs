using System.ServiceProcess;

namespace MediaZoneWeatherService
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            // The service runs under the name the installer registered, not the "Service1" set in
            // InitializeComponent.
            ServiceBase[] ServicesToRun = new ServiceBase[]{new Service1()};

            ServiceBase.Run(ServicesToRun);
        }

    }
}
