using System;
using System.Configuration;
using System.IO;
using System.Reflection;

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
        var config = ConfigurationManager.OpenMappedExeConfiguration(new ExeConfigurationFileMap { ExeConfigFilename = file ?? OwnFile }, ConfigurationUserLevel.None);
        config.AppSettings.Settings[key].Value = value;
        config.Save();
        Refresh();
    }

    public static void Reset()
    {
        File.WriteAllText(OwnFile, Original);
        Refresh();
    }

    static void Refresh()
    {
        ConfigurationManager.RefreshSection("appSettings");
        // Under Mono RefreshSection does nothing: its config system keeps the configuration that
        // it read first, so that is dropped as well.
        var system = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.NonPublic | BindingFlags.Static)?.GetValue(null);
        system?.GetType().GetField("cfg", BindingFlags.NonPublic | BindingFlags.Instance)?.SetValue(system, null);
    }
}
