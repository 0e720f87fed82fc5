using Microsoft.AspNetCore.Mvc.Testing;

namespace renraro.Tests
{
    // One program for all tests: Main runs once, so the shared MQTT client connects once.
    public class App : IDisposable
    {
        private readonly WebApplicationFactory<Program> _factory = new();

        public HttpClient CreateClient() => _factory.CreateClient();

        public void Dispose() => _factory.Dispose();
    }

    [CollectionDefinition("app")]
    public class AppCollection : ICollectionFixture<App>
    {
    }
}
