/*
 * A WCF service, created once for the whole host, whose operations either relay workflow calls to
 * a separate UI endpoint or answer locally from configuration, licensing and device plugins. Each
 * public operation first adds a permissive cross-origin header to the web response, then runs its
 * body inside a SafeExecute wrapper that logs any exception and rethrows it as a FaultException
 * carrying only the message. Workflow loading, parameter setting and plugin queries run on a fresh
 * STA thread that the caller blocks on. UI calls go through ProxyUI, which builds a channel
 * factory from the clientAddress setting, picks the binding from the URI scheme and applies the
 * size and timeout limits read in the constructor.
 */
using Calbevex.BELVIZA.API;
using Calbevex.BELVIZA.DCCI.Device.Api;
using Calbevex.BELVIZA.Utilities;
using Calbevex.BELVIZA.Utilities.JWT;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.Text;
using System.Threading;
using Calbevex.BELVIZA.Core;
using System.ServiceModel.Web;
using System.Xml;

namespace Calbevex.BELVIZA.CaptureManagerService
{
    /// <summary>
    /// Single mode makes one service object serve every call, so its constructor, which sets the
    /// static limits, runs once for that object.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class CaptureManagerService : ICaptureManager
    {
        /// <summary>
        /// Limit, in bytes or characters, used for every message size, buffer size and reader quota
        /// of the UI bindings; replaced by the maxMessageSize setting when that parses to a
        /// positive number.
        /// </summary>
        private static int DefaultMaxMessageSize = 300000;
        /// <summary>
        /// Timeout in minutes for opening, closing, sending, receiving and each operation on UI
        /// channels; replaced by the clientTimeout setting when positive.
        /// </summary>
        private static int DefaultTimeout = 3;

        public CaptureManagerService()
        {
            try
            {
                int timeout;
                // TryParse leaves 0 for a missing or non-numeric setting, so the check below keeps
                // the default then and for zero or negative values; e.g. "5" gives five-minute
                // timeouts, "abc" keeps 3.
                int.TryParse(ConfigurationManager.AppSettings["clientTimeout"], out timeout);
                if (timeout > 0)
                    DefaultTimeout = timeout;

                int maxMessageSize;
                int.TryParse(ConfigurationManager.AppSettings["maxMessageSize"], out maxMessageSize);
                if (maxMessageSize > 0)
                    DefaultMaxMessageSize = maxMessageSize;
            }
            catch(Exception ex)
            {
                // Configuration errors are only logged; the service keeps whichever values were
                // set before the failure.
                Log.WriteError(ex);
            }
        }

        /// <summary>
        /// Runs the action on the calling thread; any exception is logged, then replaced by a
        /// FaultException holding only its message, so the client sees a fault and the stack trace
        /// stays in the log.
        /// </summary>
        private void SafeExecute(Action action)
        {
            try
            {
                action.Invoke();
            }
            catch (Exception ex)
            {
                LogHelper.LogException(GetType(), ex);
                throw new FaultException(ex.Message);
            }
        }

        /// <summary>
        /// Value-returning form of the wrapper above, with the same logging and fault conversion.
        /// </summary>
        private T SafeExecute<T>(Func<T> func)
        {
            try
            {
                return func.Invoke();
            }
            catch (Exception ex)
            {
                LogHelper.LogException(GetType(), ex);
                throw new FaultException(ex.Message);
            }
        }

        /// <summary>
        /// Variant that does not throw: the caught exception, or null on success, comes back
        /// through the out parameter, and nothing is logged.
        /// </summary>
        private void SafeExecute(Action action, out Exception exception)
        {
            exception = null;

            try
            {
                action.Invoke();
            }
            catch (Exception ex)
            {
                exception = ex;
            }
        }

        /// <summary>
        /// Runs the action on a new single-threaded-apartment thread and blocks until it ends. An
        /// exception on that thread would not reach this caller, so it is captured in the closure
        /// and rethrown here, where the outer catch logs and wraps it like SafeExecute.
        /// </summary>
        private void SafeExecuteNewThreadSTA(Action action)
        {
            try
            {
                Exception exception = null;
                Thread safeActionThread = new Thread(() =>
                {
                    try
                    {
                        action.Invoke();
                    }
                    catch (Exception ex)
                    {
                        exception = ex;
                    }
                });

                // The apartment state can only be set before Start; setting it on a started thread
                // throws.
                safeActionThread.SetApartmentState(ApartmentState.STA);

                safeActionThread.Start();
                // Join makes the call synchronous, so the captured exception is read only after
                // the worker has finished writing it.
                safeActionThread.Join();

                if (exception != null)
                    throw exception;
            }
            catch (Exception ex)
            {
                LogHelper.LogException(GetType(), ex);
                throw new FaultException(ex.Message);
            }
        }

        /// <summary>
        /// Value-returning STA form; on failure the catch always throws, so the default(T) start
        /// value is never returned.
        /// </summary>
        private T SafeExecuteNewThreadSTA<T>(Func<T> func)
        {
            T returnValue = default(T);
            Exception exception = null;

            try
            {
                Thread safeActionThread = new Thread(() =>
                {
                    try
                    {
                        returnValue = func.Invoke();
                    }
                    catch (Exception ex)
                    {
                        exception = ex;
                    }
                });

                safeActionThread.SetApartmentState(ApartmentState.STA);

                safeActionThread.Start();
                safeActionThread.Join();

                if (exception != null)
                    throw exception;
            }
            catch (Exception ex)
            {
                LogHelper.LogException(GetType(), ex);
                throw new FaultException(ex.Message);
            }

            return returnValue;

        }

        private void BypassCrossDomain()
        {
            // Runs outside the SafeExecute wrappers, so a failure here reaches the client as the
            // raw exception instead of a logged FaultException; "*" lets a page from any origin
            // read the reply.
            WebOperationContext.Current.OutgoingResponse.Headers.Add("Access-Control-Allow-Origin", "*");
        }

        #region - UI interaction -

        /// <summary>
        /// Forwards with a null capture device.
        /// </summary>
        public void LoadWorkflow(string workflowName, string cultureCode = null)
        {
            LoadWorkflowWParams(workflowName, cultureCode, null);
        }

        public void LoadWorkflowWParams(string workflowName, string cultureCode = null, string captureDevice = null)
        {

            BypassCrossDomain();

            // A new ProxyUI, and with it a new channel factory, is built for each call and closed
            // when the using block ends.
            SafeExecuteNewThreadSTA(() =>
            {
                using (ProxyUI proxy = new ProxyUI())
                {

                    // Each read of Client builds a fresh factory and channel, so one remote call
                    // should use one read.
                    proxy.Client.LoadWorkflowWParams(workflowName, cultureCode, captureDevice);
                };
            });
        }

        public void AddWorkflowParameter(string activityName, string propertyName, string value)
        {
            BypassCrossDomain();

            // Nothing is stored in this service; any parameter state lives on the UI endpoint,
            // reached on a new channel per call.
            SafeExecuteNewThreadSTA(() =>
            {
                using (ProxyUI proxy = new ProxyUI())
                {
                    proxy.Client.AddWorkflowParameter(activityName, propertyName, value);
                }
            });
        }

        public bool ExecuteWorkflow()
        {
            BypassCrossDomain();

            // Unlike loading and parameter calls, this runs on the calling thread, not an STA
            // thread.
            return SafeExecute(() =>
            {
                using (ProxyUI proxy = new ProxyUI())
                {
                    return proxy.Client.ExecuteWorkflow();
                }
            });
        }

        public string GetWorkflowResult(string activityName, string propertyName)
        {
            BypassCrossDomain();

            // Remote errors come back as a FaultException with the UI endpoint's message.
            return SafeExecute(() =>
            {
                using (ProxyUI proxy = new ProxyUI())
                {
                    return proxy.Client.GetWorkflowResult(activityName, propertyName);
                }
            });
        }

        public Dictionary<string, string> GetWorkflowResults()
        {
            BypassCrossDomain();

            return SafeExecute(() =>
            {
                using (ProxyUI proxy = new ProxyUI())
                {
                    return proxy.Client.GetWorkflowResults();
                }
            });
        }

        public string GetProductKey()
        {
            BypassCrossDomain();

            return SafeExecute(() =>
            {
                // Null when the key is absent; that is returned, not raised.
                return ConfigurationManager.AppSettings["LicenseServerProductKey"];
            });
        }

        public void SetLicenseResponse(string featureid, string response)
        {
            BypassCrossDomain();

            // The response is Base64 text decrypted with 128-bit-block Rijndael in CBC mode with
            // PKCS7 padding, and the plaintext goes to licensing. Bad Base64, bad padding or any
            // decrypt failure throws inside SafeExecute and reaches the client as a
            // FaultException.
            SafeExecute(() =>
            {
                byte[] licenseData = null;

                RijndaelManaged cryptic = new RijndaelManaged();
                cryptic.Padding = PaddingMode.PKCS7;
                cryptic.Mode = CipherMode.CBC;
                cryptic.KeySize = 128;
                cryptic.BlockSize = 128;


                SHA256 sha256 = SHA256.Create();
                var iv = new byte[16];
                // Takes the first 16 of the 32 SHA-256 bytes of the feature id; ASCII encoding
                // turns each non-ASCII character into '?', so ids that differ only in such
                // characters yield the same bytes.
                Array.Copy(sha256.ComputeHash(Encoding.ASCII.GetBytes(featureid)), iv, 16);

                byte[] key = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

                using (var memoryStream = new MemoryStream(Convert.FromBase64String(response)))
                {
                    // Reading through a CryptoStream checks and strips the padding of the final
                    // block when the end of the input is reached.
                    using (CryptoStream cryptoStream = new CryptoStream(memoryStream, cryptic.CreateDecryptor(iv, key), CryptoStreamMode.Read))
                    {
                        using (MemoryStream reader = new MemoryStream())
                        {
                            // CopyTo drains the whole stream, so the array taken next includes the
                            // final block.
                            cryptoStream.CopyTo(reader);
                            licenseData = reader.ToArray();
                        }
                    }
                }

                // The decrypted bytes are passed on unchanged; their meaning is decided in
                // Licensing.
                Licensing.License.Response(licenseData);
            });
        }

        #endregion

        #region - Plugins -

        public List<string> GetPhotoDeviceNames()
        {
            BypassCrossDomain();

            // Like the other device-name queries below, this filters plugin devices by one DevType
            // on a new STA thread and returns the list from Core.Plugins as is.
            return SafeExecuteNewThreadSTA(() =>
            {
                return Core.Plugins.GetDeviceNamesByType(DevType.Photo);
            });
        }

        public List<string> GetSignatureDeviceNames()
        {
            BypassCrossDomain();

            return SafeExecuteNewThreadSTA(() =>
            {
                return Core.Plugins.GetDeviceNamesByType(DevType.Signature);
            });
        }

        public List<string> GetDocumentDeviceNames()
        {
            BypassCrossDomain();

            return SafeExecuteNewThreadSTA(() =>
            {
                return Core.Plugins.GetDeviceNamesByType(DevType.Document);
            });
        }

        public List<string> GetFingerprintVerifyDeviceNames()
        {
            BypassCrossDomain();

            // FingerprintScan backs the verify list while Fingerprint backs the capture list; keep
            // these two mappings apart.
            return SafeExecuteNewThreadSTA(() =>
            {
                return Core.Plugins.GetDeviceNamesByType(DevType.FingerprintScan);
            });
        }

        public List<string> GetFingerprintCaptureDeviceNames()
        {
            BypassCrossDomain();

            return SafeExecuteNewThreadSTA(() =>
            {
                return Core.Plugins.GetDeviceNamesByType(DevType.Fingerprint);
            });
        }

        public List<string> GetIrisDeviceNames()
        {
            BypassCrossDomain();

            return SafeExecuteNewThreadSTA(() =>
            {
                return Core.Plugins.GetDeviceNamesByType(DevType.Iris);
            });
        }

        public List<string> GetPinPadDeviceNames()
        {
            BypassCrossDomain();

            return SafeExecuteNewThreadSTA(() =>
            {
                return Core.Plugins.GetDeviceNamesByType(DevType.PinPad);
            });
        }

        public List<string> GetOtherDeviceNames()
        {
            BypassCrossDomain();

            return SafeExecuteNewThreadSTA(() =>
            {
                return Core.Plugins.GetDeviceNamesByType(DevType.Other);
            });
        }

        #endregion
        /// <summary>
        /// Disposable holder for a channel factory to the UI endpoint, used in one using block per
        /// service operation.
        /// </summary>
        public class ProxyUI : IDisposable
        {

            /// <summary>
            /// Each read of Client replaces this factory, and Dispose closes only the one held at
            /// that time.
            /// </summary>
            private ChannelFactory<ICaptureManagerUI> ChannelFactory = null;

            /// <summary>
            /// Set to the latest channel handed out by Client and cleared on dispose.
            /// </summary>
            private ICaptureManagerUI _client = null;

            public ICaptureManagerUI Client
            {
                // The getter has side effects: every access builds a new factory and channel.
                get { return _client = CreateUIChannel(); }
            }

            #region - Service Wrappers for the client address -

            /// <summary>
            /// Picks the binding from the clientAddress scheme: http gives a plain
            /// BasicHttpBinding, https adds transport security with a client certificate, net.tcp a
            /// NetTcpBinding and net.pipe a NetNamedPipeBinding. Each gets the same size quotas and
            /// DefaultTimeout, e.g. 300000 and three minutes with defaults. Any other scheme
            /// matches none of the branches.
            /// </summary>
            private ICaptureManagerUI CreateUIChannel()
            {
                // Parses clientAddress, as does the next line; a missing or malformed value throws
                // here, before the try, so only the caller's SafeExecute wrapper logs it.
                var protocol = GetProtocolFromAddress();
                var mode = ConfigurationManager.AppSettings["LicenseMode"];
                EndpointAddress endpointAddress = new EndpointAddress(new Uri(ConfigurationManager.AppSettings["clientAddress"]));
                try
                {

                    // The match ignores case; Uri also returns the scheme in lower case.
                    if (protocol.Equals("http", StringComparison.InvariantCultureIgnoreCase))
                    {
                        BasicHttpBinding binding = new BasicHttpBinding();

                        // All three take one value; in the default buffered transfer mode WCF
                        // rejects a MaxBufferSize that differs from MaxReceivedMessageSize.
                        binding.MaxReceivedMessageSize = DefaultMaxMessageSize;
                        binding.MaxBufferPoolSize = DefaultMaxMessageSize;
                        binding.MaxBufferSize = DefaultMaxMessageSize;

                        // The XML reader quotas reuse the same limit so large strings or arrays in
                        // a reply are not rejected by the smaller default quotas.
                        XmlDictionaryReaderQuotas readerQuotas = new XmlDictionaryReaderQuotas();
                        readerQuotas.MaxArrayLength = DefaultMaxMessageSize;
                        readerQuotas.MaxStringContentLength = DefaultMaxMessageSize;
                        readerQuotas.MaxBytesPerRead = DefaultMaxMessageSize;
                        readerQuotas.MaxNameTableCharCount = DefaultMaxMessageSize;
                        binding.ReaderQuotas = readerQuotas;

                        // TimeSpan(hours, minutes, seconds) makes DefaultTimeout a count of
                        // minutes, e.g. 3 gives 00:03:00.
                        binding.CloseTimeout = new TimeSpan(0, DefaultTimeout, 0);
                        binding.OpenTimeout = new TimeSpan(0, DefaultTimeout, 0);
                        binding.ReceiveTimeout = new TimeSpan(0, DefaultTimeout, 0);
                        binding.SendTimeout = new TimeSpan(0, DefaultTimeout, 0);

                        ChannelFactory = new ChannelFactory<ICaptureManagerUI>(
                            binding,
                            endpointAddress);
                    }
                    else if (protocol.Equals("https", StringComparison.InvariantCultureIgnoreCase))
                    {
                        BasicHttpBinding binding = new BasicHttpBinding();

                        binding.MaxReceivedMessageSize = DefaultMaxMessageSize;
                        binding.MaxBufferPoolSize = DefaultMaxMessageSize;
                        binding.MaxBufferSize = DefaultMaxMessageSize;

                        XmlDictionaryReaderQuotas readerQuotas = new XmlDictionaryReaderQuotas();
                        readerQuotas.MaxArrayLength = DefaultMaxMessageSize;
                        readerQuotas.MaxStringContentLength = DefaultMaxMessageSize;
                        readerQuotas.MaxBytesPerRead = DefaultMaxMessageSize;
                        readerQuotas.MaxNameTableCharCount = DefaultMaxMessageSize;
                        binding.ReaderQuotas = readerQuotas;

                        binding.CloseTimeout = new TimeSpan(0, DefaultTimeout, 0);
                        binding.OpenTimeout = new TimeSpan(0, DefaultTimeout, 0);
                        binding.ReceiveTimeout = new TimeSpan(0, DefaultTimeout, 0);
                        binding.SendTimeout = new TimeSpan(0, DefaultTimeout, 0);

                        // HTTPS transport security, with the client proving itself by the
                        // certificate set on the factory below.
                        binding.Security.Mode = BasicHttpSecurityMode.Transport;

                        binding.Security.Transport.ClientCredentialType = HttpClientCredentialType.Certificate;


                        ChannelFactory = new ChannelFactory<ICaptureManagerUI>(
                            binding,
                            endpointAddress);

                        // Must be set before a channel is created, because the factory's
                        // credentials become read-only once it opens.
                        ChannelFactory.Credentials.ClientCertificate.Certificate = CaptureManagerWindowsService.GetCertificate(ConfigurationManager.AppSettings["certificate"]);
                    }
                    else if (protocol.Equals("net.tcp", StringComparison.InvariantCultureIgnoreCase))
                    {
                        NetTcpBinding binding = new NetTcpBinding();

                        binding.MaxReceivedMessageSize = DefaultMaxMessageSize;
                        binding.MaxBufferPoolSize = DefaultMaxMessageSize;
                        binding.MaxBufferSize = DefaultMaxMessageSize;

                        XmlDictionaryReaderQuotas readerQuotas = new XmlDictionaryReaderQuotas();
                        readerQuotas.MaxArrayLength = DefaultMaxMessageSize;
                        readerQuotas.MaxStringContentLength = DefaultMaxMessageSize;
                        readerQuotas.MaxBytesPerRead = DefaultMaxMessageSize;
                        readerQuotas.MaxNameTableCharCount = DefaultMaxMessageSize;
                        binding.ReaderQuotas = readerQuotas;

                        binding.CloseTimeout = new TimeSpan(0, DefaultTimeout, 0);
                        binding.OpenTimeout = new TimeSpan(0, DefaultTimeout, 0);
                        binding.ReceiveTimeout = new TimeSpan(0, DefaultTimeout, 0);
                        binding.SendTimeout = new TimeSpan(0, DefaultTimeout, 0);

                        ChannelFactory = new ChannelFactory<ICaptureManagerUI>(binding, endpointAddress);
                    }
                    else if (protocol.Equals("net.pipe", StringComparison.InvariantCultureIgnoreCase))
                    {
                        NetNamedPipeBinding binding = new NetNamedPipeBinding();
                        binding.MaxReceivedMessageSize = DefaultMaxMessageSize;
                        binding.MaxBufferPoolSize = DefaultMaxMessageSize;
                        binding.MaxBufferSize = DefaultMaxMessageSize;

                        XmlDictionaryReaderQuotas readerQuotas = new XmlDictionaryReaderQuotas();
                        readerQuotas.MaxArrayLength = DefaultMaxMessageSize;
                        readerQuotas.MaxStringContentLength = DefaultMaxMessageSize;
                        readerQuotas.MaxBytesPerRead = DefaultMaxMessageSize;
                        readerQuotas.MaxNameTableCharCount = DefaultMaxMessageSize;
                        binding.ReaderQuotas = readerQuotas;

                        binding.CloseTimeout = new TimeSpan(0, DefaultTimeout, 0);
                        binding.OpenTimeout = new TimeSpan(0, DefaultTimeout, 0);
                        binding.ReceiveTimeout = new TimeSpan(0, DefaultTimeout, 0);
                        binding.SendTimeout = new TimeSpan(0, DefaultTimeout, 0);

                        ChannelFactory = new ChannelFactory<ICaptureManagerUI>(
                            binding,
                            endpointAddress);
                    }
                    // Endpoint behaviors take effect when the factory opens, so the JWT behavior
                    // is added before CreateChannel. A missing LicenseMode setting makes this
                    // comparison throw, which the catch below logs and rethrows.
                    if (mode.Equals("MA", StringComparison.InvariantCultureIgnoreCase))
                    {
                        ChannelFactory.Endpoint.EndpointBehaviors.Add(new JwtCreationEndpointBehavior());
                    }        

                    if (ChannelFactory != null)
                    {
                        var channel = ChannelFactory.CreateChannel();
                        ((IContextChannel)channel).OperationTimeout = new TimeSpan(0, DefaultTimeout, 0);
                        if (channel != null)
                        {
                            return channel;
                        }
                        throw new ApplicationException("Failed to create service channel.");
                    }
                    throw new ApplicationException("Failed to create service channel.");
                }
                catch (Exception ex)
                {
                    // Logged here and again by the SafeExecute wrapper of the calling operation,
                    // so one failure is written twice when debug logging is on.
                    LogHelper.LogException(GetType(), ex);
                    throw ex;
                }
            }

            /// <summary>
            /// Finds in LocalMachine\My the certificate whose thumbprint matches the configured one
            /// and wraps it as an X509 endpoint identity; any failure, including no match (index 0
            /// of an empty collection throws), is logged and yields null.
            /// </summary>
            private EndpointIdentity CreateEndpointIdentity()
            {
                try
                {
                    X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
                    store.Open(OpenFlags.ReadOnly);
                    var foundCertificates = store.Certificates.Find(X509FindType.FindByThumbprint, CaptureManagerWindowsService.GetCertificate(ConfigurationManager.AppSettings["certificate"]).Thumbprint, false);
                    X509Certificate2 cert = foundCertificates[0];
                    store.Close();
                    return EndpointIdentity.CreateX509CertificateIdentity(cert);
                }
                catch (Exception ex)
                {
                    LogHelper.LogException(GetType(), ex);
                    return null;
                }
            }

            private string GetProtocolFromAddress()
            {
                Uri clientAddress = new Uri(ConfigurationManager.AppSettings["clientAddress"]);
                return clientAddress.Scheme;
            }

            #endregion
            #region - IDisposable Support -

            /// <summary>
            /// Makes a second Dispose a no-op.
            /// </summary>
            private bool disposedValue = false;

            /// <summary>
            /// Closing the factory also closes the channels created from it; with disposing false
            /// nothing is released, as only managed objects are held.
            /// </summary>
            protected virtual void Dispose(bool disposing)
            {
                if (!disposedValue)
                {
                    if (disposing)
                    {
                        ChannelFactory?.Close();
                        ChannelFactory = null;
                        _client = null;

                    }

                    disposedValue = true;
                }
            }

            public void Dispose()
            {
                // Runs at the end of each using block in the service operations.
                Dispose(true);
            }

            #endregion
        }
    }
}
