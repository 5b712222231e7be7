using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using PlayHub;
using Xunit;

namespace SwotLauncher.Core.Tests
{
    /// <summary>
    /// Starts the PlayHub stand-in on a free loopback port and points SWOTLAUNCHER_API_URL at it.
    /// </summary>
    public sealed class PlayHubFixture : IAsyncLifetime
    {
        private WebApplication _server;

        public string ApiUrl { get; private set; }

        public async Task InitializeAsync()
        {
            _server = PlayHubServer.Create(new[] { "--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning" });
            await _server.StartAsync();
            ApiUrl = _server.Urls.Single() + "/api/";
            Environment.SetEnvironmentVariable("SWOTLAUNCHER_API_URL", ApiUrl);
        }

        public async Task DisposeAsync()
        {
            await _server.DisposeAsync();
        }
    }

    /// <summary>
    /// The tests share one server and the process-wide SWOTLAUNCHER_API_URL, so they run one at a time.
    /// </summary>
    [CollectionDefinition("PlayHub")]
    public class PlayHubCollection : ICollectionFixture<PlayHubFixture>
    {
    }
}
