namespace Calbevex.BELVIZA.CaptureManagerService {
    using System.Reflection;
    
    
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "15.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class  Strings {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Strings() {
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Calbevex.BELVIZA.CaptureManagerService.Strings", typeof(Strings).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        internal static string CertificateError {
            get {
                return ResourceManager.GetString("CertificateError", resourceCulture);
            }
        }
        
        internal static string Error {
            get {
                return ResourceManager.GetString("Error", resourceCulture);
            }
        }
        
        internal static string Initializing {
            get {
                return ResourceManager.GetString("Initializing", resourceCulture);
            }
        }
        
        internal static string LicenseExpirationDate {
            get {
                return ResourceManager.GetString("LicenseExpirationDate", resourceCulture);
            }
        }
        
        internal static string LicenseExpirationTitle {
            get {
                return ResourceManager.GetString("LicenseExpirationTitle", resourceCulture);
            }
        }
        
        internal static string ServiceAlreadyRunning {
            get {
                return ResourceManager.GetString("ServiceAlreadyRunning", resourceCulture);
            }
        }
        
        internal static string ServiceNotLicensed {
            get {
                return ResourceManager.GetString("ServiceNotLicensed", resourceCulture);
            }
        }
        
        internal static string ServiceStarted {
            get {
                return ResourceManager.GetString("ServiceStarted", resourceCulture);
            }
        }
        
        internal static string ServiceStopped {
            get {
                return ResourceManager.GetString("ServiceStopped", resourceCulture);
            }
        }
        
        internal static string ValueCannotBeEmpty {
            get {
                return ResourceManager.GetString("ValueCannotBeEmpty", resourceCulture);
            }
        }
        
        internal static string WindowTitle {
            get {
                return ResourceManager.GetString("WindowTitle", resourceCulture);
            }
        }
        
        internal static string WndProcError {
            get {
                return ResourceManager.GetString("WndProcError", resourceCulture);
            }
        }
        
        internal static string WorkflowDoesNotExist {
            get {
                return ResourceManager.GetString("WorkflowDoesNotExist", resourceCulture);
            }
        }
        
        internal static string WorkflowIsNotLoaded {
            get {
                return ResourceManager.GetString("WorkflowIsNotLoaded", resourceCulture);
            }
        }
    }
}
