/*
 * Company record: Users holds its users' ObjectIds, and ConfigurationID links to a CompanyConfig's
 * _id.
 */
using MongoDB.Bson;

namespace renraro.Model.Company
{
    public class Company
    {
        public ObjectId _id;
        public string? CompanyId { get; set; }
        public string? Name { get; set; }
        public string? Prefix { get; set; }
        public List<ObjectId> Users { get; set; }
        public ObjectId? ConfigurationID { get; set; }
    }
}
