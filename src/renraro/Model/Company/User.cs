/*
 * Account model that is bound from request bodies and from the WebSocket query string, and is sent
 * back in responses. databasePrefix selects the company configuration in IndexController. Signin
 * stores password hashed and clears it before returning a User.
 */
using MongoDB.Bson;

namespace renraro.Model.Company
{
    public class User
    {
        public ObjectId _id;
        public int userID { get; set; }
        public string? companyID { get; set; }
        public string? username { get; set; }
        public string? password { get; set; }
        public int accessLevel { get; set; }
        public bool isActive { get; set; }
        public bool isAdmin { get; set; }
        public bool isAriaUser { get; set; }
        public string? creationDate { get; set; }
        public string? updateDate { get; set; }
        public string? subscriptionStatus { get; set; }
        public string? databasePrefix { get; set; }
    }
}
