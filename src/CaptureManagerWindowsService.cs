/*
 * Hosts the capture manager WCF service inside a Windows service. Start calls Initialize, which
 * reads baseAddress and LicenseMode, picks HTTPS or plain HTTP, builds a ServiceHost with a
 * size-limited BasicHttpBinding and opens it. For HTTPS, the PFX certificates named in appSettings
 * are first removed and re-imported through certutil, and netsh reserves the URL and binds the
 * certificate to the port so HTTP.sys can run TLS with client certificates. After the open
 * attempt, background loops poll the license. One pings the license message server over a named
 * pipe and restarts it when it does not answer; the other waits for expiry and then closes the
 * host. Dispose cancels both loops and closes the host, and _licenseMode must be set by Initialize
 * before any certificate is loaded, because GetCertificateKey reads it.
 */
using Calbevex.BELVIZA.API;
using Calbevex.BELVIZA.Core;
using Calbevex.BELVIZA.Utilities;
using Calbevex.BELVIZA.Utilities.JWT;
using Calbevex.BELVIZA.Utilities.WindowsService;
using Calbevex.BELVIZA.Licensing;
using System;
using System.Configuration;
using System.Diagnostics;
using System.IdentityModel.Selectors;
using System.IdentityModel.Tokens;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using static Calbevex.BELVIZA.Licensing.LicenseMessageServer;
using System.IO;

namespace Calbevex.BELVIZA.CaptureManagerService
{
    /// <summary>
    /// Implements IWindowsService. The host, the background tasks and their token sources are
    /// instance state. The message size, license mode and protocol are static so the static
    /// certificate helpers can read them.
    /// </summary>
    public class CaptureManagerWindowsService : IWindowsService
    {
        /// <summary>
        /// Program passes these two constants to WindowsServiceStarter.Run as the service name and
        /// description.
        /// </summary>
        public const string Name = "Calbevex Capture Manager";
        public const string Description = "Provides WCF service to Calbevex Capture Manager";
        private ServiceHost _serviceHost;
        /// <summary>
        /// A single limit applied to every message size, buffer size and reader quota in the
        /// bindings. The constructor replaces it only when appSettings maxMessageSize parses to a
        /// positive integer.
        /// </summary>
        private static int DefaultMaxMessageSize = 300000;
        /// <summary>
        /// Cancelling a token source only sets a flag that its loop reads between sleeps. The task
        /// therefore ends after its current sleep: up to 5 s for the expiry loop and up to 30 s for
        /// the heartbeat.
        /// </summary>
        private CancellationTokenSource _expirationTokenSource;
        private Task _expirationTask;
        private CancellationTokenSource _licenseServerTokenSource;
        private Task _licenseServerHeartBeatTask;
        /// <summary>
        /// Set by Initialize from appSettings LicenseMode and compared, ignoring case, against
        /// "LSA" and "MA". Equals is called on it directly, so the setting has to be present.
        /// </summary>
        private static string _licenseMode;
        private static string _protocol;
        /// <summary>
        /// Passed to the license message server, and its string form names the pipe in the
        /// heartbeat ping and its warning.
        /// </summary>
        private ApplicationType _applicationType = ApplicationType.WindowsService;

        /// <summary>
        /// Certificate Validator class.
        /// </summary>
        public class CMX509CertificateValidator : X509CertificateValidator
        {
            private string thumbPrint;
            /// <summary>
            /// Null is rejected here so Validate always has a value to compare against; an empty
            /// string is accepted as given.
            /// </summary>
            public CMX509CertificateValidator(string thumbPrint)
            {
                if (thumbPrint == null)
                {
                    Log.WriteInformation("CMX509CertificateValidator:CTOR:No thumbprint provided.");
                    throw new ArgumentNullException("thumbPrint");
                }
                this.thumbPrint = thumbPrint;
            }

            /// <summary>
            /// Accepts a certificate only when its Thumbprint equals the stored string with an
            /// ordinal, case-sensitive comparison. The stored value must therefore use the same hex
            /// form, with no spaces and the same letter case. No chain or issuer check is done
            /// beyond this comparison.
            /// </summary>
            public override void Validate(X509Certificate2 certificate)
            {
                if (certificate == null)
                {
                    Log.WriteInformation("CMX509CertificateValidator:Validate:No certificate.");
                    throw new ArgumentNullException("No certificate.");
                }
                if (this.thumbPrint != certificate.Thumbprint)
                {
                    Log.WriteInformation("CMX509CertificateValidator:Validate:Thumbprints do not match.");
                    throw new SecurityTokenValidationException("Certificate was not issued by a trusted issuer, thumbprints do not match.");
                }
            }
        }

        /// <summary>
        /// TryParse leaves 0 when the setting is missing or not a number, so only positive values
        /// take effect. For example, "500000" sets the limit to 500000, while "abc" or "-5" keep
        /// 300000. The field is static, so the value applies to every binding built afterwards.
        /// </summary>
        public CaptureManagerWindowsService()
        {
            try
            {
                int maxMessageSize;
                int.TryParse(ConfigurationManager.AppSettings["maxMessageSize"], out maxMessageSize);
                if(maxMessageSize > 0)
                {
                    DefaultMaxMessageSize = maxMessageSize;
                }
            } 
            catch (Exception ex)
            {
                Log.WriteError(ex);
            }
        }

        /// <summary>
        /// Override WindowsService Start to Open WCF connection
        /// </summary>
        public void Start()
        {
            LogHelper.LogInfo(GetType(), "Service Starting...");
            // Configuration errors found at the start of Initialize propagate out of Start, while
            // failures opening the host are only logged.
            Initialize();
        }

        /// <summary>
        /// Override WindowsService Stop method to Close WCF connection
        /// </summary>
        public void Dispose()
        {
            LogHelper.LogInfo(GetType(), "Service Stoping...");
            // The loops are cancelled before the host closes. A loop that is already sleeping
            // still finishes that sleep before it sees the token.
            _expirationTokenSource?.Cancel();
            _licenseServerTokenSource?.Cancel();
            // The field is cleared after closing, so a second Dispose skips the close.
            if (_serviceHost != null)
            {
                _serviceHost.Close();
                _serviceHost = null;
            }
        }

        /// <summary>
        /// Loads a PFX file from the given path using the key for the current license mode. It
        /// depends on _licenseMode having been set by Initialize.
        /// </summary>
        public static X509Certificate2 GetCertificate(string certificate)
        {
            return new X509Certificate2(certificate, GetCertificateKey());
        }

        /// <summary>
        /// LSA re-reads appSettings from disk before decrypting certificatePassword, so a value
        /// written by the setcertpwd command after start-up is used. MA takes the key from
        /// CertificateCrypto. Any other mode returns null, which is passed on as the PFX password.
        /// </summary>
        private static string GetCertificateKey()
        {
            if (_licenseMode.Equals("LSA", StringComparison.InvariantCultureIgnoreCase))
            {
                ConfigurationManager.RefreshSection("appSettings");
                return CertificateCryptoPassword.Decrypt(ConfigurationManager.AppSettings["certificatePassword"]);
            }

            if (_licenseMode.Equals("MA", StringComparison.InvariantCultureIgnoreCase))
            {
                return CertificateCrypto.getKey();
            }

            return null;
        }

        /// <summary>
        /// Quotes one value for a Windows command line so certutil receives it as a single
        /// argument. Null becomes "" (an empty quoted argument).
        /// </summary>
        private static string QuoteArgument(string value)
        {
            if (value == null)
            {
                return "\"\"";
            }
            // Each quote, and any backslashes just before it, is escaped by doubling the
            // backslashes and adding one. For example, a"b becomes a\"b, and x\" becomes x\\\".
            string escaped = Regex.Replace(value, @"(\\*)""", @"$1$1\""");
            // A trailing run of backslashes is doubled so the closing quote is not escaped. For
            // example, c:\dir\ becomes "c:\dir\\".
            escaped = Regex.Replace(escaped, @"(\\+)$", @"$1$1");
            return "\"" + escaped + "\"";
        }

        /// <summary>
        /// Decides whether RemoveCerts may touch the LocalMachine stores. Under UAC this returns
        /// false for an administrator account whose process is not elevated.
        /// </summary>
        private bool IsAdministrator()
        {
            WindowsIdentity user = WindowsIdentity.GetCurrent();
            WindowsPrincipal principal = new WindowsPrincipal(user);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }

        private void RemoveCerts()
        {
            // Both certificates are loaded outside the try. A load failure therefore escapes to
            // the caller, and LoadCerts catches and logs it.
            X509Certificate2 rootCert = null;
            string rootCertificatePath = ConfigurationManager.AppSettings["rootCertificate"];
            if (!string.IsNullOrWhiteSpace(rootCertificatePath))
            {
                rootCert = GetCertificate(rootCertificatePath);
            }

            X509Certificate2 certificate = GetCertificate(ConfigurationManager.AppSettings["certificate"]);

            try
            {
                // Without administrator rights only the CurrentUser personal store is cleaned.
                if (IsAdministrator())
                {
                    X509Store hklmCertLocalStore = new X509Store(StoreName.My, StoreLocation.LocalMachine);
                    hklmCertLocalStore.Open(OpenFlags.ReadWrite);
                    if (hklmCertLocalStore.Certificates.Contains(certificate))
                    {
                        // The port binding and URL reservation are deleted before the certificate,
                        // and only when the certificate was found in the machine store.
                        RemoveCertificateToPortBinding(GetPortFromAddress());
                        RemoveNamespaceForPort(GetPortFromAddress());
                        hklmCertLocalStore.Remove(certificate);
                    }
                    hklmCertLocalStore.Close();
                    // The root certificate is removed from the LocalMachine Root store only when
                    // rootCertificate is configured.
                    if (!string.IsNullOrWhiteSpace(rootCertificatePath))
                    {
                        X509Store hklmRootStore = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
                        hklmRootStore.Open(OpenFlags.ReadWrite);
                        if (hklmRootStore.Certificates.Contains(rootCert))
                        {
                            hklmRootStore.Remove(rootCert);
                        }
                        hklmRootStore.Close();
                    }
                }

                X509Store hkcuCertLocalStore = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                hkcuCertLocalStore.Open(OpenFlags.ReadWrite);
                if (hkcuCertLocalStore.Certificates.Contains(certificate))
                {
                    hkcuCertLocalStore.Remove(certificate);
                }
                hkcuCertLocalStore.Close();
            }
            catch (System.Security.Cryptography.CryptographicException ex)
            {
                // Only CryptographicException is swallowed. Other exceptions from the stores or
                // from starting netsh reach the caller.
                Log.WriteInformation(Strings.CertificateError + ex.Message);
            }
        }

        /// <summary>
        /// Prepares HTTPS before the host opens. It clears earlier state through RemoveCerts,
        /// imports the PFX files with certutil into the machine store, then reserves the URL and
        /// binds the certificate to the baseAddress port. Finally it puts a copy in the CurrentUser
        /// store.
        /// </summary>
        private void LoadCerts()
        {
            try
            {                
                X509Certificate2 rootCert = null;
                string rootCertificatePath = ConfigurationManager.AppSettings["rootCertificate"];
                if (!string.IsNullOrWhiteSpace(rootCertificatePath))
                {
                    rootCert = GetCertificate(rootCertificatePath);
                }
                X509Certificate2 certificate = GetCertificate(ConfigurationManager.AppSettings["certificate"]);
                X509Store hklmCertLocalStore = new X509Store(StoreName.My, StoreLocation.LocalMachine);

                hklmCertLocalStore.Open(OpenFlags.ReadWrite);

                // When running as administrator, this removes the binding, the reservation and the
                // stored copies, so the import below starts from a clean state.
                RemoveCerts();

                Thread.Sleep(1000);

                // Without administrator rights the machine copy is left in place, and if it is
                // present no import runs.
                if (!hklmCertLocalStore.Certificates.Contains(certificate))
                {
                    // One Process object runs certutil up to twice. Each Start launches a new
                    // process with the current Arguments, and WaitForExit makes each import finish
                    // before the next step.
                    Process commandProcess = new Process();
                    commandProcess.StartInfo.FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.SystemX86), "certutil.exe");
                    if (!string.IsNullOrWhiteSpace(rootCertificatePath))
                    {
                        // The root PFX is imported first, using the same key as the service
                        // certificate.
                        commandProcess.StartInfo.Arguments = string.Format("-p {0} -importPFX {1}", QuoteArgument(GetCertificateKey()), QuoteArgument(rootCertificatePath));
                        commandProcess.Start();
                        commandProcess.WaitForExit();
                    }
                    commandProcess.StartInfo.Arguments = string.Format("-p {0} -importPFX {1}", QuoteArgument(GetCertificateKey()), QuoteArgument(ConfigurationManager.AppSettings["certificate"]));
                    commandProcess.Start();
                    commandProcess.WaitForExit();
                    // After the import the root certificate is taken out of the LocalMachine
                    // personal store, leaving only the service certificate there.
                    if (!string.IsNullOrWhiteSpace(rootCertificatePath))
                    {
                        if (hklmCertLocalStore.Certificates.Contains(rootCert))
                        {
                            hklmCertLocalStore.Remove(rootCert);
                        }
                    }
                }
                hklmCertLocalStore.Close();

                // This runs even when nothing was imported, so the reservation and binding for the
                // baseAddress port are recreated on every HTTPS start.
                ReserveNamespaceForPort(GetPortFromAddress());
                BindCertificateToPort(GetPortFromAddress(), certificate);

                // A copy is also kept in the CurrentUser personal store. RemoveCerts and
                // ShutdownService remove it again.
                X509Store hkcuCertLocalStore = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                hkcuCertLocalStore.Open(OpenFlags.ReadWrite);
                if (!hkcuCertLocalStore.Certificates.Contains(certificate))
                {
                    hkcuCertLocalStore.Add(certificate);
                }
                hkcuCertLocalStore.Close();
            }
            catch (Exception ex)
            {
                // Failures are only logged, and OpenHTTPSConnection goes on to open the host
                // regardless.
                Log.WriteError("LoadCerts");
                Log.WriteError(Strings.CertificateError + ex.Message);
            }
        }

        // Remove the namespace reservation for a port
        private void RemoveNamespaceForPort(string port)
        {
            Process commandProcess = new Process();
            commandProcess.StartInfo.FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.SystemX86), "netsh.exe");
            commandProcess.StartInfo.Arguments = string.Format("http delete urlacl url=https://+:{0}/", port);
            commandProcess.Start();
            commandProcess.WaitForExit();
        }

        // Register namespace for port
        private void ReserveNamespaceForPort(string port)
        {
            // Adds a reservation of the same URL form that RemoveNamespaceForPort deletes, with
            // access given by the SDDL string.
            Process commandProcess = new Process();
            commandProcess.StartInfo.FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.SystemX86), "netsh.exe");
            commandProcess.StartInfo.Arguments = string.Format("http add urlacl url=https://+:{0}/ sddl=D:(A;;GX;;;S-1-1-0)", port);
            commandProcess.Start();
            commandProcess.WaitForExit();
        }

        // Binds certificate to port
        private void BindCertificateToPort(string port, X509Certificate2 certificate)
        {
            Process commandProcess = new Process();
            
            commandProcess.StartInfo.FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.SystemX86), "netsh.exe");

            // Binds the certificate (cert_hash) to port, inside the specified application (app_id) pass the guid        
            //https://msdn.microsoft.com/en-us/library/ms733791(v=vs.100).aspx#nssbinding

            commandProcess.StartInfo.Arguments = string.Format("http add sslcert ipport=0.0.0.0:{0} certhash={1} appid={{{2}}} clientcertnegotiation=enable", port, certificate.Thumbprint, "a0291cda-cbb5-4cdb-a0a8-714a59edda1d");
            commandProcess.Start();
            commandProcess.WaitForExit();
        }

        // Remove the certificate binding of a port
        private void RemoveCertificateToPortBinding(string port)
        {
            Process commandProcess = new Process();
            commandProcess.StartInfo.FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.SystemX86), "netsh.exe");

            commandProcess.StartInfo.Arguments = string.Format("http delete sslcert ipport=0.0.0.0:{0} ", port);
            commandProcess.Start();
            commandProcess.WaitForExit();
        }

        private string GetPortFromAddress()
        {
            Uri uri = new Uri(ConfigurationManager.AppSettings["baseAddress"]);
            return Convert.ToString(uri.Port);
        }

        /// <summary>
        /// Uri.Scheme is lower case, for example "https"; Initialize compares it ignoring case
        /// anyway.
        /// </summary>
        private string GetProtocolFromAddress()
        {
            Uri uri = new Uri(ConfigurationManager.AppSettings["baseAddress"]);
            return uri.Scheme;    
        }
        private void OpenHTTPSConnection()
        {
            // Certificates and the port binding must be in place before Open, because HTTP.sys
            // performs TLS for the port.
            LoadCerts();

            _serviceHost = new ServiceHost(typeof(CaptureManagerService),
                                           new Uri(ConfigurationManager.AppSettings["baseAddress"]));

            // All size limits share one value. Setting MaxBufferSize and MaxReceivedMessageSize to
            // the same value meets WCF's requirement that they match for buffered transfer.
            var serviceEndpointBinding = new BasicHttpBinding();
            serviceEndpointBinding.MaxReceivedMessageSize = DefaultMaxMessageSize;
            serviceEndpointBinding.MaxBufferPoolSize = DefaultMaxMessageSize;
            serviceEndpointBinding.MaxBufferSize = DefaultMaxMessageSize;
            var quotas = new XmlDictionaryReaderQuotas();
            quotas.MaxArrayLength = DefaultMaxMessageSize;
            quotas.MaxStringContentLength = DefaultMaxMessageSize;
            quotas.MaxBytesPerRead = DefaultMaxMessageSize;
            quotas.MaxNameTableCharCount = DefaultMaxMessageSize;
            serviceEndpointBinding.ReaderQuotas = quotas;

            // Transport mode with Certificate credentials means every client has to present a
            // certificate during the TLS handshake.
            serviceEndpointBinding.Security.Mode = BasicHttpSecurityMode.Transport;
            serviceEndpointBinding.Security.Transport.ClientCredentialType = HttpClientCredentialType.Certificate;

            // The empty relative address places the endpoint at baseAddress itself.
            var endpoint = _serviceHost.AddServiceEndpoint(typeof(ICaptureManager),
                                    serviceEndpointBinding,
                                    "");

            if (_licenseMode.Equals("MA", StringComparison.InvariantCultureIgnoreCase))
            {
                endpoint.Behaviors.Add(new JwtValidationEndpointBehavior());
            }

            ServiceMetadataBehavior behavior = new ServiceMetadataBehavior();
            // Service metadata is served by HTTPS GET at the base address.
            behavior.HttpsGetEnabled = true;
            _serviceHost.Description.Behaviors.Add(behavior);
            // A debug behavior that comes from configuration is kept. Only when none exists is one
            // added, with exception details left out of faults.
            ServiceDebugBehavior debug = _serviceHost.Description.Behaviors.Find<ServiceDebugBehavior>();
            if (debug == null)
            {
                _serviceHost.Description.Behaviors.Add(new ServiceDebugBehavior() { IncludeExceptionDetailInFaults = false });
            }
            // Open failures propagate to Initialize, which logs them.
            _serviceHost.Open();
        }

        /// <summary>
        /// Used for any baseAddress scheme other than https. It has the same limits and behaviors
        /// as OpenHTTPSConnection but no certificate setup or transport security.
        /// </summary>
        private void OpenHTTPConnection()
        {
            _serviceHost = new ServiceHost(typeof(CaptureManagerService),
                                           new Uri(ConfigurationManager.AppSettings["baseAddress"]));

            var serviceEndpointBinding = new BasicHttpBinding();
            serviceEndpointBinding.MaxReceivedMessageSize = DefaultMaxMessageSize;
            serviceEndpointBinding.MaxBufferPoolSize = DefaultMaxMessageSize;
            serviceEndpointBinding.MaxBufferSize = DefaultMaxMessageSize;
            var quotas = new XmlDictionaryReaderQuotas();
            quotas.MaxArrayLength = DefaultMaxMessageSize;
            quotas.MaxStringContentLength = DefaultMaxMessageSize;
            quotas.MaxBytesPerRead = DefaultMaxMessageSize;
            quotas.MaxNameTableCharCount = DefaultMaxMessageSize;
            serviceEndpointBinding.ReaderQuotas = quotas;
            
            var endpoint = _serviceHost.AddServiceEndpoint(typeof(ICaptureManager),
                                    serviceEndpointBinding,
                                    "");

            if (_licenseMode.Equals("MA", StringComparison.InvariantCultureIgnoreCase))
            {
                endpoint.Behaviors.Add(new JwtValidationEndpointBehavior());
            }

            ServiceMetadataBehavior behavior = new ServiceMetadataBehavior();
            // Metadata is served by plain HTTP GET.
            behavior.HttpGetEnabled = true;
            _serviceHost.Description.Behaviors.Add(behavior);
            ServiceDebugBehavior debug = _serviceHost.Description.Behaviors.Find<ServiceDebugBehavior>();
            if (debug == null)
            {
                _serviceHost.Description.Behaviors.Add(new ServiceDebugBehavior() { IncludeExceptionDetailInFaults = false });
            }
            _serviceHost.Open();
        }

        /// <summary>
        /// Builds a host on baseAddressNamedPipe with a NetNamedPipeBinding sized like the HTTP
        /// bindings, plus a metadata exchange endpoint.
        /// </summary>
        private void OpenNamedPipeConnection()
        {
            _serviceHost = new ServiceHost(typeof(CaptureManagerService),
                                           new Uri(ConfigurationManager.AppSettings["baseAddressNamedPipe"]));

            var serviceEndpointBinding = new NetNamedPipeBinding();
            serviceEndpointBinding.MaxReceivedMessageSize = DefaultMaxMessageSize;
            serviceEndpointBinding.MaxBufferPoolSize = DefaultMaxMessageSize;
            serviceEndpointBinding.MaxBufferSize = DefaultMaxMessageSize;
            var quotas = new XmlDictionaryReaderQuotas();
            quotas.MaxArrayLength = DefaultMaxMessageSize;
            quotas.MaxStringContentLength = DefaultMaxMessageSize;
            quotas.MaxBytesPerRead = DefaultMaxMessageSize;
            quotas.MaxNameTableCharCount = DefaultMaxMessageSize;
            serviceEndpointBinding.ReaderQuotas = quotas;
            _serviceHost.AddServiceEndpoint(typeof(ICaptureManager),
                                            serviceEndpointBinding,
                                            "");

            _serviceHost.AddServiceEndpoint("IMetadataExchange",
                                            MetadataExchangeBindings.CreateMexNamedPipeBinding(),
                                            _serviceHost + "mex");

            ServiceMetadataBehavior behavior = new ServiceMetadataBehavior();
            _serviceHost.Description.Behaviors.Add(behavior);
            ServiceDebugBehavior debug = _serviceHost.Description.Behaviors.Find<ServiceDebugBehavior>();
            if (debug == null)
            {
                _serviceHost.Description.Behaviors.Add(new ServiceDebugBehavior() { IncludeExceptionDetailInFaults = false });
            }
            _serviceHost.Open();
        }

        private void Initialize()
        {
            // Both settings are read outside the try. A missing baseAddress or LicenseMode
            // therefore throws out of Start instead of being logged.
            _protocol = GetProtocolFromAddress();
            _licenseMode = ConfigurationManager.AppSettings["LicenseMode"];

            // The https plus MA combination is refused before anything is opened.
            if(_protocol.Equals("https", StringComparison.InvariantCultureIgnoreCase) && _licenseMode.Equals("MA", StringComparison.InvariantCultureIgnoreCase))
            {
                throw new Exception("Invalid configuration. Mutual Authentication can only be used in http. Verify settings baseAddress and LicenseMode.");
            }

            // http with MA switches off the license requirement, so InitializeLicenseServer is
            // skipped below.
            if (_protocol.Equals("http", StringComparison.InvariantCultureIgnoreCase) && _licenseMode.Equals("MA", StringComparison.InvariantCultureIgnoreCase))
            {
                License.LicenseRequired = false;
            }    

            try
            {
                // Any scheme other than https, compared ignoring case, goes to plain HTTP.
                if(_protocol.Equals("https", StringComparison.InvariantCultureIgnoreCase))
                {
                    OpenHTTPSConnection();
                }
                else
                {
                    OpenHTTPConnection();
                }
                
                // The license server starts only after the host has opened; if opening throws,
                // this is skipped.
                if (License.LicenseRequired)
                {
                    InitializeLicenseServer();
                }

                Log.WriteInformation("Service started.");
            }
            catch (Exception ex)
            {
                Log.WriteError("Initialize Error");
                Log.WriteError(ex);
            }

            // The expiry watcher starts once opening the host has been tried, so an expired
            // license always ends with the host closed. It still runs if opening fails, because
            // that exception is only logged.
            _expirationTokenSource = new CancellationTokenSource();
            var ct = _expirationTokenSource.Token;
            _expirationTask = Task.Factory.StartNew(() => ExpirationCheck(ct), ct);
        }

        private void InitializeLicenseServer()
        {
            // The message server task has no token and is not kept. Only the heartbeat can be
            // cancelled, through _licenseServerTokenSource.
            Task.Factory.StartNew(() => StartLicenseMessageServer(_applicationType));

            _licenseServerTokenSource = new CancellationTokenSource();
            var ctls = _licenseServerTokenSource.Token;
            _licenseServerHeartBeatTask = Task.Factory.StartNew(() => ServerHeartBeatCheck(ctls), ctls);
        }

        /// <summary>
        /// Pings the license message server every 30 s until the license expires or the token is
        /// cancelled.
        /// </summary>
        private void ServerHeartBeatCheck(CancellationToken ctls)
        {
            string ackResponse;
            while (!License.Expired() && !ctls.IsCancellationRequested)
            {
                try
                {
                    // The sleep comes first, so the first ping happens 30 s after start-up.
                    Thread.Sleep(30000);
                    ackResponse = NamedPipeAction(_applicationType.ToString(), "ping", null);
                    // Any reply other than "ack", including null, starts another server task.
                    if(ackResponse != "ack")
                    {
                        Task.Factory.StartNew(() => StartLicenseMessageServer(_applicationType));
                        Log.WriteWarning(string.Format("Named pipe {0} not responding. Restarting...", _applicationType.ToString()));
                    }
                }
                catch (Exception ex)
                {
                    // An exception from the ping is logged and the loop continues. No restart is
                    // attempted for that round.
                    Log.WriteError(ex);
                }
            }
        }

        private void ExpirationCheck(CancellationToken ct)
        {
            // Sets notified when HasRemainingTime(30) is false. The flag is cleared once more than
            // an hour has passed since notifyDate, then set again on the next pass. For example,
            // if it is set at 10:00, it is cleared on the first check after 11:00 and set again
            // with notifyDate near 11:00.
            bool notified = false;
            DateTime notifyDate = DateTime.Now;
            while (!License.Expired() && !ct.IsCancellationRequested)
            {
                if (!notified && !License.HasRemainingTime(30))
                {
                    notified = true;
                    notifyDate = DateTime.Now;
                }
                // Polling every 5 s means expiry or cancellation is noticed within about 5 s.
                Thread.Sleep(5000);
                if (DateTime.Now.CompareTo(notifyDate.AddHours(1)) > 0)
                {
                    notified = false;
                }
            }
            // Cancellation alone leaves closing to Dispose; only an actual expiry shuts the host
            // down here.
            if (License.Expired())
            {
                ShutdownService();
            }
        }

        private void ShutdownService()
        {
            Log.WriteInformation("Shutting down service");
            // Each step has its own try, so a failed certificate removal does not stop the
            // check-in, and neither failure prevents the host from closing.
            try
            {
                X509Certificate2 certificate = GetCertificate(ConfigurationManager.AppSettings["certificate"]);
                X509Store hkcuCertLocalStore = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                hkcuCertLocalStore.Open(OpenFlags.ReadWrite);
                if (hkcuCertLocalStore.Certificates.Contains(certificate))
                {
                    hkcuCertLocalStore.Remove(certificate);
                }
                hkcuCertLocalStore.Close();
            }
            catch (Exception ex)
            {
                Log.WriteError(ex);
            }

            try
            {
                License.Checkin();
            }
            catch(Exception ex)
            {
                Log.WriteError(ex);
            }
            
            // This stops serving calls, but the process itself keeps running.
            _serviceHost.Close();
            Log.WriteInformation("Service closed.");
        }
    }
}
