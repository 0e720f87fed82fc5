/*
 * Per-company configuration stored in Configurations/configurations; IndexController finds it by
 * CompanyPrefix and reads each broker's CollectionName as a topic.
 */
using MongoDB.Bson;

namespace renraro.Model.Company
{
    public class CompanyConfig
    {
        public ObjectId _id;
        public int ConfigID { get; set; }
        public string? CompanyID { get; set; }
        public string? ConfigName { get; set; }
        public string? createdAt { get; set; }
        public string? CompanyPrefix { get; set; }
        public List<BrokerDetails>? BrokerDetails { get; set; }
    }
}
