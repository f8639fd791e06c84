// Stand-ins for the maker's core and device API libraries: the Debug setting, and the installed
// device plug-ins, one sub-folder of Plugins/<DevType> in the program's base directory each.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using Calbevex.BELVIZA.DCCI.Device.Api;

namespace Calbevex.BELVIZA.DCCI.Device.Api
{
    public enum DevType
    {
        Photo,
        Signature,
        Document,
        FingerprintScan,
        Fingerprint,
        Iris,
        PinPad,
        Other
    }
}

namespace Calbevex.BELVIZA.Core
{
    public static class Globals
    {
        public static bool Debug
        {
            get
            {
                bool debug;
                return bool.TryParse(ConfigurationManager.AppSettings["Debug"], out debug) && debug;
            }
        }
    }

    public static class Plugins
    {
        public static List<string> GetDeviceNamesByType(DevType type)
        {
            var folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Plugins", type.ToString());
            if (!Directory.Exists(folder))
            {
                return new List<string>();
            }
            return Directory.GetDirectories(folder).Select(Path.GetFileName).ToList();
        }
    }
}
