/*
 * Registers the Windows service with installer tooling: the constructor adds a process installer
 * running it as LocalSystem and a service installer giving its name and description.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace Calbevex.BELVIZA.CaptureManagerService
{
    /// <summary>
    /// RunInstaller(true) lets installation tools find and run this installer class.
    /// </summary>
    [RunInstaller(true)]
    public class CaptureManagerServiceInstaller : Installer
    {
        private ServiceProcessInstaller process;

        private ServiceInstaller service;

        public CaptureManagerServiceInstaller()
        {
            // LocalSystem gives the service full rights on the local machine, including the
            // LocalMachine certificate store.
            process = new ServiceProcessInstaller { Account = ServiceAccount.LocalSystem };
            service = new ServiceInstaller { ServiceName = "Calbevex CaptureManager", Description = "CaptureManager WCF service." };
            Installers.Add(process);
            Installers.Add(service);
        }
    }
}
