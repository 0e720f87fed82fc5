/*
 * Integration tests for user sign-up and sign-in, plus the username check exposed under
 * RegisterCompany. Each test creates its users through adduser, with names from App.NewName. The
 * tests then check duplicate and missing-password refusals, the fields returned by sign-in against
 * the stored document, and that testusername switches from OK to BadRequest once the name is
 * taken.
 */
using System.Net;
using System.Net.Http.Json;
using renraro.Services.MongoServices;

namespace renraro.Tests
{
    [Collection("app")]
    public class SigninTests(App app)
    {
        [Fact]
        public async Task AddUserStoresOnceAndNeedsPassword()
        {
            string name = App.NewName();
            Assert.Equal(HttpStatusCode.OK, (await app.Post("/api/Signin/adduser", new { username = name, password = "pw" })).StatusCode);

            var taken = await app.Post("/api/Signin/adduser", new { username = name, password = "other" });
            Assert.Equal(HttpStatusCode.BadRequest, taken.StatusCode);
            Assert.Equal("User already exists", await taken.Content.ReadAsStringAsync());

            // This body omits the password field, and that alone must give BadRequest.
            var noPassword = await app.Post("/api/Signin/adduser", new { username = App.NewName() });
            Assert.Equal(HttpStatusCode.BadRequest, noPassword.StatusCode);
        }

        [Fact]
        public async Task SignInGivesStoredUser()
        {
            string name = App.NewName();
            await app.Post("/api/Signin/adduser", new { username = name, password = "pw", accessLevel = 3 });

            // Reading the body as a dictionary lets the test look up fields by their camelCase
            // JSON names, including fields whose value is null.
            var user = await (await app.Post("/api/Signin", new { Username = name, Password = "pw" })).Content.ReadFromJsonAsync<Dictionary<string, object>>();
            Assert.Equal(name, user!["username"].ToString());
            Assert.Equal("3", user["accessLevel"].ToString());
            Assert.Null(user["password"]);
            // Reads the stored user from MongoDB and checks that the saved password is not the
            // plain text that was sent.
            Assert.NotEqual("pw", (await new DBService().GetDocument("User", "users", "username", name)).Single().password);

            var wrong = await app.Post("/api/Signin", new { Username = name, Password = "nope" });
            // A wrong password for an existing user gives 404 Not Found.
            Assert.Equal(HttpStatusCode.NotFound, wrong.StatusCode);
        }

        [Fact]
        public async Task TestUsernameTellsFreeFromTaken()
        {
            string name = App.NewName();
            var client = app.CreateClient();
            // The username goes in the query string and the body is empty.
            Assert.Equal(HttpStatusCode.OK, (await client.PostAsync($"/api/RegisterCompany/testusername?username={name}", null)).StatusCode);

            await app.Post("/api/Signin/adduser", new { username = name, password = "pw" });
            Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsync($"/api/RegisterCompany/testusername?username={name}", null)).StatusCode);
        }
    }
}
