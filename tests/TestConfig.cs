using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

/// <summary>
/// Switches settings by rewriting a config file: this test assembly's own, whose appSettings are
/// then reloaded, unless another file is named.
/// </summary>
static class TestConfig
{
    static readonly string OwnFile = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
    static readonly string Original = File.ReadAllText(OwnFile);

    public static void Set(string key, string value, string file = null)
    {
        var config = XDocument.Load(file ?? OwnFile);
        config.Descendants("add").Single(setting => (string)setting.Attribute("key") == key).SetAttributeValue("value", value);
        Write(file ?? OwnFile, config.ToString());
    }

    public static void Reset()
    {
        Write(OwnFile, Original);
    }

    static void Write(string file, string text)
    {
        // The file is replaced whole, so that the service's threads never read half of it.
        File.WriteAllText(file + ".new", text);
        File.Replace(file + ".new", file, null);
        ConfigurationManager.RefreshSection("appSettings");
        // Under Mono RefreshSection does nothing: its config system keeps the configuration that
        // it read first, so that is dropped as well.
        var system = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.NonPublic | BindingFlags.Static)?.GetValue(null);
        system?.GetType().GetField("cfg", BindingFlags.NonPublic | BindingFlags.Instance)?.SetValue(system, null);
    }
}
