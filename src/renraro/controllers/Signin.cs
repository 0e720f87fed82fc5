/*
 * Sign-in and user-creation endpoints. signin looks up a user from a posted username and password
 * and returns it with the password blanked. adduser rejects a taken username, stores the user with
 * a PasswordHasher hash, and echoes the user back without the password.
 */
using renraro.Model.Company;
using renraro.Services.MongoServices;
using HiveMQtt.MQTT5.Types;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using MongoDB.Bson;
using Newtonsoft.Json;

namespace renraro.controllers
{
    [ApiController]
    [Route("api/[controller]")]
    public class Signin : Controller
    {
        private readonly DBService _dbService = new();

        [HttpPost]
        public async Task<IActionResult> signin(UserRecord userRecord)
        {
            try
            {
                if (userRecord == null)
                {
                    return BadRequest("User cannot be empty.");
                }
                // A null result means no match and gives 404. Any exception from the lookup is
                // turned into a generic 500 with no details.
                User tempUser = await _dbService.GetUserAsync(userRecord);
                if (tempUser == null)
                {
                    return NotFound("Wrong username or password");
                }
                tempUser.password = null;
                this.HttpContext.Response.Headers.Append("Access-Control-Allow-Origin", "*");
                return Ok(tempUser);
            }
            catch
            {
                return StatusCode(500, "Something went wrong, please try again.\nOr you can contact us with this code.");
            }

        }
        [HttpPost("adduser")]
        public async Task<IActionResult> adduser(User newuser)
        {
            if (newuser == null)
                return BadRequest("User cannot be empty.");
            if (newuser.username == null)
                return BadRequest("Username is needed for the registration.");
            if (newuser.password == null)
                return BadRequest("User must have password.");
            // The taken-name check comes first, so a rejected request neither hashes nor writes
            // anything.
            if (!await _dbService.isUsernameTaken(newuser.username))
            {
                // The plain text is replaced in place, so the stored BSON document carries the
                // hash; the field is cleared afterwards so the response holds no password.
                newuser.password = new PasswordHasher<User>().HashPassword(newuser, newuser.password);
                await _dbService.AddToCollectionAsync("User", "users", newuser.ToBsonDocument());
                newuser.password = null;
                return Ok(newuser);
            }
            return BadRequest("User already exists");

        }
    }
}
