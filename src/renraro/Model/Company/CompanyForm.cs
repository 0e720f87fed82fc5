/*
 * Registration body for RegisterCompany: company name and prefix, its users, a configuration and a
 * separately checked admin user.
 */
using MongoDB.Bson;

namespace renraro.Model.Company
{
    public class CompanyForm
    {
        public ObjectId _id;
        public string? Id { get; set; }
        public string? Name { get; set; }
        public string? Prefix { get; set; }
        public List<User>? Users { get; set; }

        public CompanyConfig? Configuration { get; set; }

        public User? AdminUser { get; set; }
    }
}
