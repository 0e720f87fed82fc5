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
    }
}
