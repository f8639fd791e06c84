/*
 * Runs an IWindowsService either in a console or under the Windows service control manager,
 * picking the mode by whether the process is interactive. In both modes the service is built with
 * new T(), started with Start and stopped by Dispose. The nested host only maps OnStart and OnStop
 * onto those calls.
 */
using System;
using System.ServiceProcess;

namespace Calbevex.BELVIZA.Utilities.WindowsService
{
    public static class WindowsServiceStarter
    {
        /// <summary>
        /// Runs the service in the console until Enter is pressed when the process is interactive,
        /// else hands it to the service manager.
        /// </summary>
        public static void Run<T>(string serviceName, string serviceDescription) where T : IWindowsService, new()
        {
            // False when the service control manager launched the process, so the console is not
            // used there.
            if (Environment.UserInteractive)
            {
                using (var service = new T())
                {
                    service.Start();
                    Console.WriteLine("{0}: {1}. Press Enter to stop.", serviceName, serviceDescription);
                    Console.ReadLine();
                }
            }
            else
            {
                ServiceBase.Run(new WindowsServiceHost<T> { ServiceName = serviceName });
            }
        }

        private class WindowsServiceHost<T> : ServiceBase where T : IWindowsService, new()
        {
            private T _service;

            protected override void OnStart(string[] args)
            {
                _service = new T();
                _service.Start();
            }

            protected override void OnStop()
            {
                _service.Dispose();
            }
        }
    }
}
