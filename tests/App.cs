using System.Net.Http.Json;
using System.Net.WebSockets;
using Microsoft.AspNetCore.Mvc.Testing;
using MQTTnet;

namespace renraro.Tests
{
    // One program for all tests, on Kestrel as it is started: Main runs once, so the shared MQTT
    // client connects once.
    public class App : IDisposable
    {
        private readonly WebApplicationFactory<Program> _factory = new();

        public App()
        {
            _factory.UseKestrel(0);
            _factory.StartServer();
            // Main connects to the broker on its own thread; give it time to subscribe.
            Thread.Sleep(TimeSpan.FromSeconds(2));
        }

        public HttpClient CreateClient() => _factory.CreateClient();

        public async Task<WebSocket> ConnectWebSocket(string path)
        {
            var socket = new ClientWebSocket();
            await socket.ConnectAsync(new UriBuilder(new Uri(CreateClient().BaseAddress!, path)) { Scheme = "ws" }.Uri, CancellationToken.None);
            return socket;
        }

        public Task<HttpResponseMessage> Post(string url, object body) => CreateClient().PostAsJsonAsync(url, body);

        public static string NewName() => Guid.NewGuid().ToString("N")[..10];

        public static async Task Publish(string topic, string payload)
        {
            using var client = new MqttClientFactory().CreateMqttClient();
            await client.ConnectAsync(new MqttClientOptionsBuilder().WithTcpServer("localhost").Build());
            await client.PublishStringAsync(topic, payload);
            await client.DisconnectAsync();
        }

        public void Dispose() => _factory.Dispose();
    }

    [CollectionDefinition("app")]
    public class AppCollection : ICollectionFixture<App>
    {
    }
}
