using System;
using System.Net;
using System.Threading;
using Calbevex.BELVIZA.CaptureManagerService;
using Calbevex.BELVIZA.Licensing;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The service as WindowsServiceStarter drives it: Start, then Dispose.
/// </summary>
public class WindowsServiceTests
{
    const string Wsdl = "http://localhost:18733/CaptureManager/?wsdl";

    public WindowsServiceTests()
    {
        TestConfig.Reset();
    }

    static bool Answers(string url)
    {
        try
        {
            new WebClient().DownloadString(url);
            return true;
        }
        catch (WebException)
        {
            return false;
        }
    }

    [Fact]
    public void MutualAuthenticationHostServesTheContractUntilDisposed()
    {
        var service = new CaptureManagerWindowsService();
        service.Start();
        try
        {
            Assert.Contains("GetWorkflowResults", new WebClient().DownloadString(Wsdl));
        }
        finally
        {
            service.Dispose();
        }
        Assert.False(Answers(Wsdl));
    }

    [Fact]
    public void UnlicensedStartEndsWithTheHostClosed()
    {
        TestConfig.Set("LicenseMode", "LSA");
        // An MA start earlier in this run turned the license check off; no license is held.
        License.LicenseRequired = true;
        var service = new CaptureManagerWindowsService();
        service.Start();
        try
        {
            var deadline = DateTime.Now.AddSeconds(20);
            while (Answers(Wsdl) && DateTime.Now < deadline)
            {
                Thread.Sleep(200);
            }
            Assert.False(Answers(Wsdl));
        }
        finally
        {
            service.Dispose();
        }
    }

    [Fact]
    public void MutualAuthenticationOverHttpsIsRefused()
    {
        TestConfig.Set("baseAddress", "https://localhost:18733/CaptureManager/");
        var ex = Assert.Throws<Exception>(() => new CaptureManagerWindowsService().Start());
        Assert.StartsWith("Invalid configuration.", ex.Message);
    }
}
