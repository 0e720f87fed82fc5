/*
 * Sign-in helper over DBService: Signin asks GetUserAsync for a username/password match and
 * returns that user or null.
 */
using renraro.Model.Company;
using renraro.Services.MongoServices;

namespace renraro.Services.AuothServices
{
    public class AuothService
    {
        private readonly DBService _dbConnection;

        User _user;
        public AuothService(DBService dBService)
        {
            this._dbConnection = dBService;
            _user = new User();
        }

        public async Task<User> Signin(string username, string password)
        {
            // Any exception is logged to the console and returned as null, so a caller sees an
            // error and a failed match the same way.
            try
            {
                User user = await _dbConnection.GetUserAsync(username, password);
                if (user != null)
                {
                    return user;
                }
                return null;
            }
            catch (Exception e)
            {
                Console.WriteLine("Exception: {0}", e.Message);
                return null;
            }
        }
    }
}
