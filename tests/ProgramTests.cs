/*
 * Tests the private static UpdateAppSetting of the service's Program class by reflection, on a
 * temporary copy of this test assembly's config. Writing an encrypted certificatePassword must
 * round-trip through CertificateCryptoPassword, and a key that appSettings does not contain must
 * throw.
 */
using System;
using System.IO;
using System.Reflection;
using System.Xml;
using Calbevex.BELVIZA.CaptureManagerService;
using Calbevex.BELVIZA.Utilities;
using Xunit;

/// <summary>
/// The write path of the setcertpwd command, on a copy of a config file.
/// </summary>
public class ProgramTests
{
    [Fact]
    public void UpdateAppSettingWritesTheEncryptedPasswordAndNeedsTheKey()
    {
        var update = typeof(CaptureManagerWindowsService).Assembly.GetType("Calbevex.BELVIZA.CaptureManagerService.Program")
            .GetMethod("UpdateAppSetting", BindingFlags.NonPublic | BindingFlags.Static);
        var file = Path.GetTempFileName();
        // Working on a copy leaves this assembly's config, which the other tests rewrite and
        // reset, untouched.
        File.Copy(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile, file, true);

        update.Invoke(null, new object[] { file, "certificatePassword", CertificateCryptoPassword.Encrypt("pfx password") });
        var config = new XmlDocument();
        config.Load(file);
        var written = config.SelectSingleNode("//appSettings/add[@key='certificatePassword']/@value").Value;
        Assert.Equal("pfx password", CertificateCryptoPassword.Decrypt(written));

        var missing = Assert.Throws<TargetInvocationException>(() => update.Invoke(null, new object[] { file, "noSuchKey", "value" }));
        // Reflection wraps whatever the method throws, so the NullReferenceException raised for
        // the absent key is found as the inner exception.
        Assert.IsType<NullReferenceException>(missing.InnerException);
        File.Delete(file);
    }
}
