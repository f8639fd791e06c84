using System;
using Calbevex.BELVIZA.API;
using System.Threading;
using Calbevex.BELVIZA.CaptureManagerService;
using Calbevex.BELVIZA.Licensing;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The service as WindowsServiceStarter drives it: Start, then Dispose.
/// </summary>
public class WindowsServiceTests : IDisposable
{
    public void Dispose()
    {
        TestConfig.Reset();
    }

    static bool Answers(ICaptureManager client)
    {
        try
        {
            client.GetProductKey();
            return true;
        }
        catch (Exception)
        {
            // Not only CommunicationException: Mono's client also fails with others on a call
            // that the closing host drops.
            return false;
        }
    }

    [Fact]
    public void MutualAuthenticationHostServesUntilDisposed()
    {
        var client = RunningService.Client();
        var service = new CaptureManagerWindowsService();
        service.Start();
        try
        {
            Assert.Equal("configured-product-key", client.GetProductKey());
        }
        finally
        {
            service.Dispose();
        }
        Assert.False(Answers(client));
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
            while (Answers(RunningService.Client(false)) && DateTime.Now < deadline)
            {
                Thread.Sleep(200);
            }
            Assert.False(Answers(RunningService.Client(false)));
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
