using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;

namespace renraro.Tests
{
    [Collection("app")]
    public class MonitorTests(App app)
    {
        [Fact]
        public async Task StoredReadingsAreCountedAndSummed()
        {
            string sensor = App.NewName();
            string from = DateTime.Now.AddSeconds(-1).ToString("o");
            await App.Publish("Vib_Temp_Measurements", $"{{\"sensor\":\"{sensor}\",\"temperature\":21.5}}");
            // The first reading may create the database; the next waits until it has.
            await Task.Delay(1000);
            await App.Publish("Vib_Temp_Measurements", $"{{\"sensor\":\"{sensor}\",\"temperature\":\"23.5\"}}");
            await Task.Delay(1000);
            var form = new { databasePrefix = "Vib", topic = "Vib_Temp_Measurements", key = "sensor", dateFrom = from, dateTo = DateTime.Now.ToString("o") };

            var counts = await app.Post("/api/Monitor", form);
            Assert.Equal($"{{\"{sensor}\":2}}", await counts.Content.ReadAsStringAsync());
            var byValue = await app.Post("/api/Monitor", form with { key = "temperature" });
            Assert.Equal(new Dictionary<string, int> { ["21.5"] = 1, ["23.5"] = 1 }, await byValue.Content.ReadFromJsonAsync<Dictionary<string, int>>());

            var stats = await (await app.Post("/api/Monitor/stats", form with { key = "temperature" })).Content.ReadFromJsonAsync<Dictionary<string, double>>();
            Assert.Equal(new Dictionary<string, double> { ["max"] = 23.5, ["min"] = 21.5, ["avg"] = 22.5 }, stats);
        }

        [Fact]
        public async Task ReadingsAreStoredOnceAfterBadPayloadsAndBrokerRestarts()
        {
            string sensor = App.NewName();
            string from = DateTime.Now.AddSeconds(-1).ToString("o");
            using (var restart = Process.Start("bash", "-c \"pkill -x mosquitto; while pgrep -x mosquitto; do sleep 0.1; done; PATH=$PATH:/usr/sbin mosquitto -d\""))
                await restart.WaitForExitAsync();
            // The program reconnects 5 s after the broker went away.
            await Task.Delay(7000);
            await App.Publish("Vib_Temp_Measurements", "not json");
            await App.Publish("Vib_Temp_Measurements", $"{{\"sensor\":\"{sensor}\"}}");
            await Task.Delay(1000);

            var counts = await app.Post("/api/Monitor", new { databasePrefix = "Vib", topic = "Vib_Temp_Measurements", key = "sensor", dateFrom = from, dateTo = DateTime.Now.ToString("o") });
            Assert.Contains($"\"{sensor}\":1", await counts.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task MetricRequestNeedsAKey()
        {
            var response = await app.Post("/api/Monitor", new { databasePrefix = "Vib", topic = "Vib_Temp_Measurements" });
            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        }
    }
}
