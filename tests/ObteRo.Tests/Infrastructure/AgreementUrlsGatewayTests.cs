/*
 * Runs the agreement-links gateway against a local HTTP listener whose address reaches the gateway
 * through an environment variable. One test checks that the server's links come back; the other
 * checks that a failed request gives null and is not kept. The constructor clears the gateway's
 * process-wide cached result and starts the server on a free loopback port. Dispose closes the
 * server and removes the variable, so the next test starts clean.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using AgreementUrls;
using ObteRo.Application.Auth;
using ObteRo.Domain.Auth;
using ObteRo.Infrastructure.Auth;
using Xunit;

namespace ObteRo.Tests.Infrastructure;

public class AgreementUrlsGatewayTests : IDisposable
{
    private const string Setting = "OBTERO_AGREEMENT_URLS_URL";
    /// <summary>
    /// These are the links the test server is expected to return; the result is compared by value.
    /// </summary>
    private static readonly AgreementUrlsResultValueObject FileLinks = new(
        "https://agreement-urls.example/privacy-policy",
        "https://agreement-urls.example/terms-of-use",
        "https://video-manual.example/playlist");

    private readonly string _prefix;
    private readonly HttpListener _server;

    public AgreementUrlsGatewayTests()
    {
        // The gateway keeps its first result for the process; each test starts with none kept.
        typeof(AgreementUrlsGateway).Assembly.GetType("ObteRo.Infrastructure.Auth.AgreementUrlsCache")!
            .GetField("_cached", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, null);
        // Port 0 lets the OS pick a free port. The probe stops at once so the listener can take
        // that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        _prefix = $"http://localhost:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        _server = AgreementUrlsServer.Start(_prefix);
    }

    public void Dispose()
    {
        _server.Close();
        Environment.SetEnvironmentVariable(Setting, null);
    }

    [Fact]
    public async Task HelpCommandsGetTheServersLinks()
    {
        Environment.SetEnvironmentVariable(Setting, _prefix + "api/agreementUrls");

        var urls = await new AgreementUrlsApplicationService(new AgreementUrlsGateway()).GetAgreementUrlsAsync();

        Assert.Equal(FileLinks, urls);
    }

    [Fact]
    public async Task RefusedRequestGivesNullAndIsNotKept()
    {
        var gateway = new AgreementUrlsGateway();
        // The missing path gives null. The same gateway then returns links from the good path,
        // which shows the failure was not cached.
        Environment.SetEnvironmentVariable(Setting, _prefix + "api/missing");
        Assert.Null(await gateway.GetAgreementUrlsAsync());

        Environment.SetEnvironmentVariable(Setting, _prefix + "api/agreementUrls");
        Assert.Equal(FileLinks, await gateway.GetAgreementUrlsAsync());
    }
}
