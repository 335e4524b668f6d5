/*
 * Runs the licence client against a stub server that refuses every activation, on a loopback port
 * picked for each test instance. The constructor points the client's server-address variable and
 * XDG_DATA_HOME at that stub and at a fresh temp folder before any client is built. Dispose stops
 * the server, clears the address variable and deletes the folder. Assertions split by platform
 * because activation off Windows ends in PlatformNotSupportedException.
 */
using System.Net;
using System.Net.Sockets;
using LicenseServerStub;
using Xunit;

namespace VideoLoopCutter.Tests;

/// <summary>
/// The licence client reads its server address and storage folder from the environment, so these
/// tests share one class and run one at a time.
/// </summary>
public sealed class LicenseClientTests : IDisposable
{
    private readonly string _dataFolder = Path.Combine(Path.GetTempPath(), "vlc-tests-" + Guid.NewGuid().ToString("N"));
    private readonly RefusingLicenseServer _server;

    public LicenseClientTests()
    {
        // Binding to port 0 makes the OS assign a free port, and the listener is stopped at once
        // so the stub server can bind that same number.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        _server = new RefusingLicenseServer($"http://127.0.0.1:{port}/api/v1/");
        Environment.SetEnvironmentVariable(LicenseClient.LicenseManagerUrlVariable, $"http://127.0.0.1:{port}/api/v1");
        // A unique folder for each instance keeps stored licence data from carrying over between
        // tests.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataFolder);
    }

    public void Dispose()
    {
        _server.Dispose();
        Environment.SetEnvironmentVariable(LicenseClient.LicenseManagerUrlVariable, null);
        if (Directory.Exists(_dataFolder))
        {
            Directory.Delete(_dataFolder, recursive: true);
        }
    }

    [Fact]
    public async Task ActivationAgainstTheServerIsRefusedAndLeavesTheStateUnusable()
    {
        var client = new LicenseClient();

        var error = await Record.ExceptionAsync(() => client.ActivateAsync("ABCD-1234-EFGH-5678"));

        // Exactly one request shows the key reached the server, even where the call later throws.
        Assert.Equal(1, _server.RequestCount);
        Assert.False(client.CurrentState.Usable);
        if (OperatingSystem.IsWindows())
        {
            Assert.Null(error);
            Assert.Equal("invalid", client.CurrentState.Status);
            Assert.True(client.CurrentState.HasStoredLicenseKey);
        }
        else
        {
            // The refused reply is parsed only after the key is protected with Windows DPAPI.
            Assert.IsType<PlatformNotSupportedException>(error);
        }
    }

    [Fact]
    public async Task BlankKeyGivesTheValidKeyPromptWithoutContactingTheServer()
    {
        var client = new LicenseClient();

        var error = await Record.ExceptionAsync(() => client.ActivateAsync("   "));

        Assert.True(error is null or PlatformNotSupportedException);
        // Zero requests means a whitespace-only key is turned away before any network call.
        Assert.Equal(0, _server.RequestCount);
        Assert.Equal("Introduce una licencia valida.", client.CurrentState.Message);
        Assert.False(client.CurrentState.Usable);
        Assert.False(client.CurrentState.HasStoredLicenseKey);
    }
}
