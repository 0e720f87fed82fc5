/*
 * Username and password pair posted to the Signin endpoint for lookup.
 */
namespace renraro.Model.Company
{
    public record class UserRecord
    {
        public string? Username { get; set; }
        public string? Password { get; set; }
    }
}
