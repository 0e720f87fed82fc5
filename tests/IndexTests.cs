using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace renraro.Tests
{
    [Collection("app")]
    public class IndexTests(App app)
    {
        [Fact]
        public async Task Welcome()
        {
            var client = app.CreateClient();
            Assert.Equal("Welcome to the IOT Middleware API", await client.GetStringAsync("/api/Index"));
        }

        [Fact]
        public async Task LiveFeedRelaysTheCompanysReadings()
        {
            string prefix = App.NewName();
            await app.Post("/api/RegisterCompany", RegisterCompanyTests.Company(prefix));
            using var socket = await app.ConnectWebSocket($"/api/Index/ws?databasePrefix={prefix}");
            await socket.SendAsync(Encoding.UTF8.GetBytes("start"), WebSocketMessageType.Text, true, CancellationToken.None);
            Assert.Equal("WebSocket connection established", await Receive(socket));

            foreach (var reading in new[] { $"{{\"sensor\":\"{prefix}\",\"n\":1}}", $"{{\"sensor\":\"{prefix}\",\"n\":2}}" })
            {
                await App.Publish("Vib_Temp_Measurements", reading);
                var relayed = JsonDocument.Parse(await Receive(socket)).RootElement.GetProperty("PublishMessage");
                Assert.Equal(reading, relayed.GetProperty("PayloadAsString").GetString());
                await Task.Delay(500);
            }

            await socket.SendAsync(Encoding.UTF8.GetBytes("stop"), WebSocketMessageType.Text, true, CancellationToken.None);
            var closing = await socket.ReceiveAsync(new byte[256], CancellationToken.None);
            Assert.Equal(WebSocketMessageType.Close, closing.MessageType);

            var unknown = await app.CreateClient().GetAsync($"/api/Index/ws?databasePrefix={App.NewName()}");
            Assert.Equal(HttpStatusCode.BadRequest, unknown.StatusCode);
        }

        [Fact]
        public async Task LiveFeedOutlivesAClientThatDropsMidBurst()
        {
            string prefix = App.NewName();
            await app.Post("/api/RegisterCompany", RegisterCompanyTests.Company(prefix));
            var socket = await app.ConnectWebSocket($"/api/Index/ws?databasePrefix={prefix}");
            await socket.SendAsync(Encoding.UTF8.GetBytes("start"), WebSocketMessageType.Text, true, CancellationToken.None);
            await Receive(socket);

            // Readings that the client does not read wait on the socket until it goes away.
            string pad = new('x', 200000);
            await Task.WhenAll(Enumerable.Range(0, 150).Select(i => App.Publish("Vib_Temp_Measurements", $"{{\"pad\":\"{pad}\"}}")));
            await Task.Delay(1000);
            socket.Abort();
            await Task.Delay(1000);
            Assert.Equal("Welcome to the IOT Middleware API", await app.CreateClient().GetStringAsync("/api/Index"));
        }

        private static async Task<string> Receive(WebSocket socket)
        {
            var buffer = new byte[4096];
            var result = await socket.ReceiveAsync(buffer, new CancellationTokenSource(TimeSpan.FromSeconds(10)).Token);
            return Encoding.UTF8.GetString(buffer, 0, result.Count);
        }
    }
}
