/*
 * Integration tests for the RegisterCompany endpoints, run against the shared app from the "app"
 * test collection. Company builds an anonymous registration body in which one admin user is the
 * only entry in Users and, optionally, also the AdminUser. The tests post that body to check that
 * a company can be registered once, that it is refused without an admin, and that the subtotopic
 * endpoint returns the keys of a message published on its topic.
 */
using System.Net;
using System.Net.Http.Json;
using MongoDB.Driver;
using renraro.Model.Company;
using renraro.Services.MongoServices;

namespace renraro.Tests
{
    [Collection("app")]
    public class RegisterCompanyTests(App app)
    {
        /// <summary>
        /// Passing withAdmin false leaves Users filled but sets AdminUser to null, so the refusal
        /// comes only from the missing AdminUser field.
        /// </summary>
        public static object Company(string prefix, bool withAdmin = true)
        {
            var admin = new { username = prefix + "-admin", password = "pw", isAdmin = true, isAriaUser = true };
            var page = new { PageName = "Vibration", SelectedKeys = new[] { new { Key = "temperature", Value = "Temperature" } } };
            return new
            {
                Name = prefix,
                Prefix = prefix,
                Users = new[] { admin },
                AdminUser = withAdmin ? admin : null,
                Configuration = new { CompanyPrefix = prefix, BrokerDetails = new[] { new { CollectionName = "Vib_Temp_Measurements", Pages = new[] { page } } } }
            };
        }

        [Fact]
        public async Task RegistersACompanyOnce()
        {
            string prefix = App.NewName();
            var first = await app.Post("/api/RegisterCompany", Company(prefix));
            Assert.Equal(HttpStatusCode.OK, first.StatusCode);
            string added = await first.Content.ReadAsStringAsync();
            Assert.StartsWith("Company successfully added", added);
            // Reads the stored company straight from MongoDB; Single throws unless exactly one
            // document has this name.
            var company = new DBService().GetDBClient().GetDatabase("Companies").GetCollection<Company>("companies").Find(c => c.Name == prefix).Single();
            // The success text must end with the stored ConfigurationID, which ties the response
            // to the record in the database.
            Assert.EndsWith(company.ConfigurationID.ToString()!, added);

            // Posting the same prefix a second time is what triggers the duplicate check.
            var again = await app.Post("/api/RegisterCompany", Company(prefix));
            Assert.Equal(HttpStatusCode.BadRequest, again.StatusCode);
            Assert.Equal("Company already exists", await again.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task RefusesACompanyWithoutAdminUser()
        {
            var response = await app.Post("/api/RegisterCompany", Company(App.NewName(), withAdmin: false));
            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            Assert.Equal("Company must has an admin user", await response.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task SubToTopicGivesTheKeysOfThatTopicOnly()
        {
            var client = app.CreateClient();
            string topic = App.NewName();
            // The request is started but not awaited, so it is already waiting on the topic when
            // the message is published; the one-second delay gives the endpoint time to subscribe
            // first.
            var asking = client.GetAsync($"/api/RegisterCompany/subtotopic?topic={topic}");
            await Task.Delay(1000);
            await App.Publish(topic, "{\"voltage\":230,\"current\":1.5}");
            // The expected keys follow the field order of the published JSON, with voltage before
            // current.
            Assert.Equal(new[] { "voltage", "current" }, await (await asking).Content.ReadFromJsonAsync<string[]>());

            // No message is ever published to this new topic, so the endpoint answers 204 No
            // Content.
            var silent = await client.GetAsync($"/api/RegisterCompany/subtotopic?topic={App.NewName()}");
            Assert.Equal(HttpStatusCode.NoContent, silent.StatusCode);
        }
    }
}
