/*
 * Contract for the MongoDB data layer, where most calls address a database and collection by name.
 * It covers inserting BsonDocuments, creating a company database, reading and updating users and
 * companies, and querying documents by field, filter or date range. It also covers metric counts
 * and stats over a date range, storing incoming MQTT messages, deleting by ObjectId, and existence
 * checks for databases and company names.
 */
using renraro.Model;
using renraro.Model.Company;
using MongoDB.Bson;
using MongoDB.Driver;
namespace renraro.Services.MongoServices
{
    public interface IDBService{
        Task<bool> InsertDocumentAsync(string dbName, string collectionName, BsonDocument document);
        bool CreateDatabase(string companyPrefix, string collectionName, User user);

        bool UpdateUser(User user);
        Task<bool> AddToCollectionAsync(string dbName, string collectionName, BsonDocument document);
        List<BsonDocument> GetCollections(string dbName);
        /// <summary>
        /// The three GetDocument overloads differ by parameters: the field/value and BsonDocument
        /// forms return Users, and the date-range form returns raw BsonDocuments.
        /// </summary>
        Task<List<User>> GetDocument(string dbName, string collectionName, string field, string value);
        Task<List<BsonDocument>> GetDocument(string dbName, string collectionName, string fieldName, string dateFrom, string dateTo);
        Task<List<User>> GetDocument(string dbName, string collectionName, BsonDocument document);
        Task<bool> AddCompanyAsync(Company company);
        Task<bool> UpdateCompanyUsersAsync(ObjectId? configId, Company company);
        Task<User> GetUserAsync(string _id);
        Task<User> GetUserAsync(string username, string password);
        Task<List<BsonDocument>> GetDatabasesAsync();
        MongoClient GetDBClient();
        Task<List<BsonDocument>> GetAllDocuments(User user, string dbName, string collectionName);
        /// <summary>
        /// Both metric calls take the range as strings; MonitorController passes either the
        /// client's text or DateTime.Now.ToString() values.
        /// </summary>
        Task<Dictionary<string, int>> GetMetricsAsync(string databasePrefix, string topic, string key, string dateFrom, string dateTo);
        Task<Dictionary<string, double>> GetMetricsStatsAsync(string databasePrefix, string topic, string key, string dateFrom, string dateTo);
        Task InsertMQTTToDatabase(string databasePrefix, string topic, BsonDocument doc);
        Task<bool> DeleteDocuments(List<ObjectId> ids, string dbName, string collectionName);
        List<BsonDocument> RefreshDatabases();
        bool IsDatabaseExist(string dbName);
        bool IsClientExist(string clientName, string? prefix=null);  //For checking if the company name is already used or not.

    }
}
