/*
 * Registers a company from a CompanyForm. It validates users, configuration, brokers and the admin
 * user, gives each user and the configuration a new ObjectId, and rejects a taken prefix or name.
 * It then writes the configuration, the company record, a database for the prefix with one
 * collection per broker, and each broker's pages into Configurations/Topics. The controller fields
 * carry state between these steps within a call. Two smaller endpoints subscribe to a new topic
 * and test whether a username is taken.
 */
using renraro.Model.Company;
using renraro.Services.MongoServices;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Mvc;
using MongoDB.Bson;
using MongoDB.Driver;
using Newtonsoft.Json;

namespace renraro.controllers
{
    [ApiController]
    [Route("api/[controller]")]
    public class RegisterCompany : Controller
    {
        private CompanyConfig _config = new();
        private readonly DBService _dbService = new();
        Company company = new();
        List<User> users = new();

        private List<Company> _companies = new List<Company>();

        [HttpPost]
        public async Task<IActionResult> Registercompany(CompanyForm companyForm)
        {
            this.HttpContext.Response.Headers.Append("Access-Control-Allow-Origin", "*");
            if (company == null)
            {
                return BadRequest("Json format is Invalid");
            }
            // Checks run in this order and stop at the first failure; an empty Users list passes
            // here but fails the admin check further down.
            if (companyForm.Users is null)
            {
                return BadRequest("Company must has atleast 1 user");
            }
            users = companyForm.Users;

            if (companyForm.Configuration == null)
            {
                return BadRequest("Company must has configuration");
            }
            if (companyForm.Configuration.BrokerDetails == null || companyForm.Configuration.BrokerDetails.Count == 0)
            {
                return BadRequest("Configuration must has atleast 1 broker");
            }
            if (companyForm.AdminUser == null)
            {
                return BadRequest("Company must has an admin user");
            }
            // AdminUser needs both isAdmin and isAriaUser; it is checked on its own and need not
            // appear in Users.
            if (!companyForm.AdminUser.isAdmin)
            {
                return BadRequest("User must be an admin");
            }
            if (!companyForm.AdminUser.isAriaUser)
            {
                return BadRequest("Admin user must be an Orvel user");
            }
            // _config and companyForm.Configuration now refer to the same object, so an id set on
            // one is seen through the other.
            _config = companyForm.Configuration;
            company.Prefix = companyForm.Prefix;
            company.Name = companyForm.Name;
            company.Users = new List<ObjectId>();
            int counter = 0;

            bool hasAdmins = false;
            // One user in Users with isAdmin is enough; the loop stops at the first one.
            foreach (User _user in users)
            {
                if (_user.isAdmin)
                {
                    hasAdmins = true;
                    break;
                }
            }
            if (!hasAdmins)
            {
                return BadRequest("Company must has atleast 1 admin user");
            }


            // users holds the same User objects as the loop variable, so _user._id already reads
            // the id just written; three users get three fresh ids, added to company.Users in list
            // order.
            foreach (User _user in users)
            {
                users[counter]._id = ObjectId.GenerateNewId();
                company.Users.Add(_user._id);
                counter++;
            }

            // Ids are generated before the existence checks; if either check fails, nothing has
            // been written yet.
            companyForm.Configuration._id = ObjectId.GenerateNewId();
            company.ConfigurationID = companyForm.Configuration._id;

            // A taken database prefix and an already used company name both give the same "Company
            // already exists" reply.
            if (_dbService.IsDatabaseExist(company.Prefix))
                return BadRequest("Company already exists");

            if (_dbService.IsClientExist(companyForm.Name))
                return BadRequest("Company already exists");

            ObjectId configID = companyForm.Configuration._id;
            _config._id = configID;

            Task<bool> added = _dbService.AddToCollectionAsync("Configurations", "configurations", _config.ToBsonDocument());

            // When AddCompanyAsync returns false, the same company and its configuration ID are
            // passed to UpdateCompanyUsersAsync.
            bool companyExist = await _dbService.AddCompanyAsync(company);
            if (!companyExist)
            {
                await _dbService.UpdateCompanyUsersAsync(company.ConfigurationID, company);
            }
            // Index 0 exists because of the broker check above. With brokers a, b and c this calls
            // CreateDatabase(prefix, a, admin), and the loop then calls CreateCollection for b and
            // c.
            _dbService.CreateDatabase(company.Prefix, _config.BrokerDetails[0].CollectionName, companyForm.AdminUser);
            for (int i = 1; i < _config.BrokerDetails.Count; i++)
            {
                _dbService.CreateCollection(company.Prefix, _config.BrokerDetails[i].CollectionName);
            }
            foreach (BrokerDetails broker in _config.BrokerDetails)
            {
                // Each page becomes its own document in Configurations/Topics, holding only
                // PageName and SelectedKeys.
                foreach (Pages page in broker.Pages)
                {
                    await _dbService.InsertDocumentAsync("Configurations", "Topics", page.ToBsonDocument());
                }
            }
            List<string?> topics = new List<string?>();
            foreach (BrokerDetails broker in companyForm.Configuration.BrokerDetails)
            {
                if (broker.CollectionName != null)
                {
                    topics.Add(broker.CollectionName);
                }
            }
            Console.WriteLine("Topics:" + topics?.ToString());
            this.HttpContext.Response.Headers.Append("Access-Control-Allow-Origin", "*");
            return Ok($"Company successfully added with object ID {_config._id}");
        }


        /// <summary>
        /// Returns the key list that SubscribeToNewTopic produces for the topic given in the query
        /// string.
        /// </summary>
        [HttpGet("subtotopic")]
        public async Task<IActionResult> Subtotopic(string topic)
        {
            List<string> keys = await _dbService.SubscribeToNewTopic(topic);
            this.HttpContext.Response.Headers.Append("Access-Control-Allow-Origin", "*");
            return Ok(keys);
        }

        /// <summary>
        /// username binds from the query string; a 200 with no body means the name is free.
        /// </summary>
        [HttpPost("testusername")]
        public async Task<IActionResult> testusername(string username)
        {
            if (username == null)
            {
                this.HttpContext.Response.Headers.Append("Access-Control-Allow-Origin", "*");
                return BadRequest("Username cannot be empty");
            }
            bool userExist = await _dbService.isUsernameTaken(username);
            if (userExist)
            {
                this.HttpContext.Response.Headers.Append("Access-Control-Allow-Origin", "*");
                return BadRequest("Username already exists");
            }
            this.HttpContext.Response.Headers.Append("Access-Control-Allow-Origin", "*");
            return Ok();
        }
    }
}
