using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.ServiceModel;
using System.Text;
using Calbevex.BELVIZA.API;
using Calbevex.BELVIZA.CaptureManagerService;
using Calbevex.BELVIZA.Utilities.JWT;
using Xunit;

/// <summary>
/// The service started in MA mode as the starter starts it, with the capture UI stand-in
/// listening at clientAddress.
/// </summary>
public class RunningService : IDisposable
{
    readonly Process _ui;
    readonly CaptureManagerWindowsService _service = new CaptureManagerWindowsService();

    public RunningService()
    {
        var ui = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Calbevex.BELVIZA.CaptureManager.exe");
        TestConfig.Set("baseAddress", ConfigurationManager.AppSettings["clientAddress"], ui + ".config");
        TestConfig.Set("LicenseMode", "MA", ui + ".config");
        TestConfig.Set("certificateKey", ConfigurationManager.AppSettings["certificateKey"], ui + ".config");
        _ui = Process.Start(new ProcessStartInfo("mono", "\"" + ui + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
        // The stand-in prints one line once it listens.
        _ui.StandardOutput.ReadLine();
        _service.Start();
    }

    public static ICaptureManager Client(bool withToken = true)
    {
        // The baseAddress setting is read on each call, so a test that rewrote it gets a client
        // for the new address.
        var factory = new ChannelFactory<ICaptureManager>(new BasicHttpBinding(), ConfigurationManager.AppSettings["baseAddress"]);
        if (withToken)
        {
            // Without this behaviour no Authorization header is sent, and the MA-mode service
            // refuses the call with an Unauthorized fault.
            factory.Endpoint.Behaviors.Add(new JwtCreationEndpointBehavior());
        }
        return factory.CreateChannel();
    }

    public void Dispose()
    {
        _service.Dispose();
        _ui.Kill();
    }
}

public class CaptureManagerCallTests : IClassFixture<RunningService>, IDisposable
{
    public void Dispose()
    {
        // xUnit disposes each test's class instance, so settings that a test rewrote in this
        // assembly's config are restored before the next test runs.
        TestConfig.Reset();
    }

    [Fact]
    public void WorkflowCallsReachTheUIProgramAndComeBack()
    {
        var client = RunningService.Client();
        client.LoadWorkflowWParams("Enroll", "en-US", "Camera");
        client.AddWorkflowParameter("Photo", "Width", "640");
        client.AddWorkflowParameter("Photo", "Height", "480");
        Assert.True(client.ExecuteWorkflow());
        Assert.Equal("640", client.GetWorkflowResult("Photo", "Width"));
        Assert.Equal(new Dictionary<string, string> { { "Photo.Width", "640" }, { "Photo.Height", "480" } }, client.GetWorkflowResults());
    }

    [Fact]
    public void LicenseResponsesEndInFaults()
    {
        var client = RunningService.Client();
        // Encrypted the way SetLicenseResponse decrypts it, so it reaches the license library.
        var key = new byte[16];
        // Sixteen key bytes select AES-128; the IV is 16 zero bytes.
        Array.Copy(SHA256.Create().ComputeHash(Encoding.ASCII.GetBytes("feature")), key, 16);
        var data = Encoding.UTF8.GetBytes("license response");
        var response = Convert.ToBase64String(Aes.Create().CreateEncryptor(key, new byte[16]).TransformFinalBlock(data, 0, data.Length));
        var refused = Assert.ThrowsAny<FaultException>(() => client.SetLicenseResponse("feature", response));
        Assert.StartsWith("License response refused", refused.Message);
        Assert.ThrowsAny<FaultException>(() => client.SetLicenseResponse("feature", "not Base64!"));
    }

    [Fact]
    public void DeviceNamesAreListedByType()
    {
        foreach (var device in new[] { "Photo/Front", "Photo/Side", "Signature/Pad" })
        {
            // The service runs in this process and shares its base directory, so it lists these
            // folders as the plug-ins under Plugins/<type>.
            Directory.CreateDirectory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Plugins", device));
        }
        var client = RunningService.Client();
        // Sorted before comparing, because the order in which directories are listed is not
        // guaranteed.
        Assert.Equal(new[] { "Front", "Side" }, client.GetPhotoDeviceNames().OrderBy(name => name));
        Assert.Equal(new[] { "Pad" }, client.GetSignatureDeviceNames());
        // No Plugins/Iris folder is created, so an empty list comes back rather than a fault.
        Assert.Empty(client.GetIrisDeviceNames());
    }

    [Fact]
    public void CallWithoutTokenIsRefused()
    {
        // Client(false) sends no Authorization header, so the validation behaviour on the MA
        // endpoint rejects the call.
        var refused = Assert.ThrowsAny<FaultException>(() => RunningService.Client(false).GetProductKey());
        Assert.StartsWith("Unauthorized", refused.Message);
    }

    [Fact]
    public void UIChannelsOfEveryProtocolBufferWholeMessages()
    {
        // .NET refuses a buffered binding whose MaxBufferSize is not MaxReceivedMessageSize when
        // the channel is built; Mono does not check, so the rule is checked here.
        foreach (var address in new[] { "http://localhost:18736/UI/", "https://localhost:18736/UI/", "net.tcp://localhost:18736/UI/", "net.pipe://localhost/UI/" })
        {
            // Each scheme is set in turn as clientAddress for a new ProxyUI, whose binding is then
            // inspected.
            TestConfig.Set("clientAddress", address);
            using (var proxy = new CaptureManagerService.ProxyUI())
            {
                // The factory is made first; the channel may then fail here (https has no certificate,
                // and Mono's net.tcp channel connects at once).
                try { var client = proxy.Client; } catch (Exception) { }
                // The binding is reached through ProxyUI's private ChannelFactory field by
                // reflection, so renaming that field breaks this test.
                var binding = ((ChannelFactory)typeof(CaptureManagerService.ProxyUI).GetField("ChannelFactory", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(proxy)).Endpoint.Binding;
                // Both sizes are read by property name, since the base Binding type declares
                // neither of them.
                Func<string, long> size = name => Convert.ToInt64(binding.GetType().GetProperty(name).GetValue(binding));
                Assert.Equal(size("MaxReceivedMessageSize"), size("MaxBufferSize"));
            }
        }
    }

    [Fact]
    public void LoadWorkflowWithNoUIProgramListeningEndsInAFault()
    {
        // An address where no UI program listens, so the forwarded call fails inside the service.
        TestConfig.Set("clientAddress", "http://localhost:18735/CaptureManagerUI/");
        Assert.ThrowsAny<FaultException>(() => RunningService.Client().LoadWorkflow("Enroll"));
    }
}
