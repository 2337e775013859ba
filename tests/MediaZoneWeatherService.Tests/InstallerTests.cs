/*
 * Creates the service assembly's installer by reflection and runs Install on it. It then checks
 * that the service installer uses Service1's own name, starts automatically and runs as
 * LocalSystem.
 */
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using Xunit;

namespace MediaZoneWeatherService.Tests
{
    public class InstallerTests
    {
        [Fact]
        public void InstallsTheServiceUnderItsOwnNameAsLocalSystemStartingAutomatically()
        {
            // installutil loads the assembly's RunInstaller(true) class and runs its installers.
            Installer installer = (Installer)System.Activator.CreateInstance(typeof(Service1).Assembly.GetTypes()
                .Single(t => t.GetCustomAttribute<RunInstallerAttribute>()?.RunInstaller == true));
            // Install runs with this empty context and an empty state table, so no command-line
            // options reach it.
            installer.Context = new InstallContext();
            installer.Install(new Hashtable());

            // Single fails the test if the installer holds no ServiceInstaller or more than one.
            ServiceInstaller service = installer.Installers.OfType<ServiceInstaller>().Single();
            Assert.Equal("MediaZoneWeatherService", service.ServiceName);
            // The installed name must equal the name Service1 reports for itself.
            Assert.Equal(new Service1().ServiceName, service.ServiceName);
            Assert.Equal(ServiceStartMode.Automatic, service.StartType);
            Assert.Equal(ServiceAccount.LocalSystem, installer.Installers.OfType<ServiceProcessInstaller>().Single().Account);
        }
    }
}
