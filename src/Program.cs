/*
 * Entry point. Run interactively with setcertpwd and a value, it encrypts the value with
 * CertificateCryptoPassword, writes it as certificatePassword into three config files next to the
 * executable, and exits. In every other case it hands CaptureManagerWindowsService to
 * WindowsServiceStarter.Run, and a start-up failure is written to the event log under source
 * CaptureManager and rethrown.
 */
using Calbevex.BELVIZA.Core;
using System;
using System.Linq;
using System.IO;
using System.Xml;
using System.Reflection;
using Calbevex.BELVIZA.Utilities.WindowsService;

namespace Calbevex.BELVIZA.CaptureManagerService
{
    class Program
    {
        static void Main(string[] args)
        {
            
            try
            {
                // Runs that are not interactive skip argument parsing and go straight to the
                // service starter.
                if (Environment.UserInteractive)
                {
                    // The first argument is lower-cased, so SETCERTPWD matches too. With no
                    // arguments the value is an empty string, which matches no case and falls
                    // through to the service.
                    var arg = (Environment.GetCommandLineArgs().Skip(1).FirstOrDefault() ?? "").ToLower();
                    switch (arg)
                    {
                        case "setcertpwd":
                            // The password is the second argument; an empty one only prints a
                            // message.
                            var parameter = Environment.GetCommandLineArgs().Skip(2).FirstOrDefault() ?? "";
                            if (!string.IsNullOrEmpty(parameter))
                            {
                                Console.WriteLine("Updating Certificate Password...");
                                SetCertificatePassword(parameter);
                                Console.WriteLine("Certificate Password updated successfully.");
                            }
                            else
                            {
                                Console.WriteLine("Password value cannot be empty.");
                            }
                            // Returns so that setting the password never starts the service; when
                            // the write fails, the catch below returns as well.
                            return;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure while writing the password is printed and logged, and the program
                // exits without starting the service.
                Console.Write("Password update error.\n{0}\n{1}", ex.Message, ex.StackTrace);
                Utilities.Log.WriteError(ex);
                return;
            }
             
            try
            {
                WindowsServiceStarter.Run<CaptureManagerWindowsService>(CaptureManagerWindowsService.Name, CaptureManagerWindowsService.Description);
            }
            catch (Exception ex)
            {
                System.Diagnostics.EventLog.WriteEntry("CaptureManager", ex.Message + Environment.NewLine + ex.StackTrace, System.Diagnostics.EventLogEntryType.Error);
                throw ex;
            }
        }

        /// <summary>
        /// The value is encrypted once and the same ciphertext is written to each file. A failure
        /// on one file throws out, leaving earlier files updated and later ones untouched.
        /// </summary>
        private static void SetCertificatePassword(string password)
        {
            var protectedPassword = Utilities.CertificateCryptoPassword.Encrypt(password);
            var appPath = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            UpdateAppSetting(Path.Combine(appPath, "Calbevex.BELVIZA.CaptureManager.exe.config"), "certificatePassword", protectedPassword);
            UpdateAppSetting(Path.Combine(appPath, "Calbevex.BELVIZA.CaptureManagerService.exe.config"), "certificatePassword", protectedPassword);
            UpdateAppSetting(Path.Combine(appPath, "Calbevex.BELVIZA.CaptureManagerServiceTest.exe.config"), "certificatePassword", protectedPassword);
        }

        /// <summary>
        /// Because the XPath begins with //, the search covers the whole document, and the first
        /// add element with that key is updated. The key must already exist: a missing element
        /// gives null, and the resulting exception is logged and rethrown.
        /// </summary>
        private static void UpdateAppSetting(string appConfigPath, string appSettingKey, string appSettingValue)
        {
            try
            {
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.Load(appConfigPath);

                var nodeAppSettings = xmlDoc.SelectSingleNode("//appSettings");
                XmlElement elem = nodeAppSettings.SelectSingleNode(string.Format("//add[@key='{0}']", appSettingKey)) as XmlElement;
                elem.SetAttribute("value", appSettingValue);
                xmlDoc.Save(appConfigPath);
            }
            catch (Exception ex)
            {
                Utilities.Log.WriteError(ex);
                throw;
            }
        }
    }
}
