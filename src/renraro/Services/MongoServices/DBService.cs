/*
 * Stores and reads per-company data, users and companies through one MongoDB client. Readings come
 * in through InsertMQTTToDatabase, which stamps them with a UTC "timestamp". If the company
 * database is not listed yet, it first creates the topic collection with an ascending timestamp
 * index. The date-range GetDocument overload and both metric pipelines then filter on that field.
 * Users live in the "users" collection of the "User" database and companies in "companies" of
 * "Companies". The public databases list is shared state: RefreshDatabases overwrites it from the
 * server and IsDatabaseExist reads it right after, so every existence check costs a server round
 * trip.
 */
using renraro.Model.Company;
using Microsoft.AspNetCore.Identity;
using MongoDB.Bson;
using MongoDB.Driver;
using Company = renraro.Model.Company.Company;

namespace renraro.Services.MongoServices
{
    public class DBService : IDBService
    {
        /// <summary>
        /// One client per instance, reused by every method and handed out unchanged by GetDBClient,
        /// so all callers share its connection pool.
        /// </summary>
        private readonly MongoClient client = new MongoClient("mongodb://localhost:27017");
        /// <summary>
        /// Server database descriptions, each a BsonDocument with a "name" field. RefreshDatabases
        /// and GetDatabasesAsync replace the list, and IsDatabaseExist reads it.
        /// </summary>
        public List<BsonDocument> databases = new();

        public DBService()
        {

        }

        /// <summary>
        /// Adds a freshly generated ObjectId as "_id" to the caller's document before inserting, so
        /// the caller sees the new id afterwards. BsonDocument.Add throws when "_id" is already
        /// present, so such a document ends in the catch and yields false without being inserted.
        /// </summary>
        public async Task<bool> InsertDocumentAsync(string dbName, string collectionName, BsonDocument document)
        {
            try
            { 
                ObjectId _id = ObjectId.GenerateNewId();

                document.Add("_id", _id);

                var database = client.GetDatabase(dbName);
                var collection = database.GetCollection<BsonDocument>(collectionName);

                await collection.InsertOneAsync(document);

                return true;
            }
            catch (Exception e)
            {
                Console.WriteLine("Exception: {0}", e.Message);
                return false;
            }
        }

        /// <summary>
        /// Gated on the user being both admin and isAriaUser. Such a user gets true whether or not
        /// anything was created. Null arguments or any other user give false. Unlike the async
        /// overload, no timestamp index is made here.
        /// </summary>
        public bool CreateDatabase(string companyPrefix, string collectionName, Model.Company.User user)
        {
            if (companyPrefix == null) return false;
            if (collectionName == null) return false;
            if (user == null) return false;

            if (user.isAdmin && user.isAriaUser)
            {
                // MongoDB creates a database lazily with its first collection, so creating the
                // collection is what makes the prefix database appear.
                if (!IsDatabaseExist(companyPrefix))
                {
                    client.GetDatabase(companyPrefix).CreateCollection(collectionName);
                }
                return true;
            }
            else
            {
                return false;
            }    
        }

        /// <summary>
        /// Creates the company database with its first collection and an ascending "timestamp"
        /// index, which the range queries and metric pipelines filter on. If the database already
        /// exists, nothing is created and true is still returned, so a later topic in that database
        /// gets no index from this method.
        /// </summary>
        public async Task<bool> CreateDatabase(string companyPrefix, string collectionName)
        {
            if (companyPrefix == null) return false;
            if (collectionName == null) return false;

            if (!IsDatabaseExist(companyPrefix))
            {
                await client.GetDatabase(companyPrefix).CreateCollectionAsync(collectionName);
                var collection = client.GetDatabase(companyPrefix).GetCollection<BsonDocument>(collectionName);
                var indexKeysDefinition = Builders<BsonDocument>.IndexKeys.Ascending("timestamp");
                var indexModel = new CreateIndexModel<BsonDocument>(indexKeysDefinition);
                await collection.Indexes.CreateOneAsync(indexModel);
            }
            return true;
        }

        /// <summary>
        /// Creates a collection explicitly. The server rejects creating one that already exists,
        /// and that error is caught and reported as false.
        /// </summary>
        public bool CreateCollection(string dbName, string collectionName)
        {
            try
            {
                var database = client.GetDatabase(dbName);
                database.CreateCollection(collectionName);
                return true;
            }
            catch (Exception e)
            {
                Console.WriteLine("Exception: {0}", e.Message);
                return false;
            }
        }

        /// <summary>
        /// Overwrites the listed fields of the user matched by userID, not _id. The password is
        /// written as given, while GetUserAsync verifies input against it as a PasswordHasher hash.
        /// True is returned even when no user matched, since the update result is not inspected.
        /// </summary>
        public bool UpdateUser(Model.Company.User user)
        {
            try
            {
                var database = client.GetDatabase("User");
                var collection = database.GetCollection<Model.Company.User>("users");

                var filter = Builders<Model.Company.User>.Filter.Eq("userID", user.userID);

                var update = Builders<Model.Company.User>.Update
                    .Set("username", user.username)
                    .Set("password", user.password)
                    .Set("accessLevel", user.accessLevel)
                    .Set("isActive", user.isActive)
                    .Set("isAdmin", user.isAdmin)
                    .Set("creationDate", user.creationDate)
                    .Set("updateDate", user.updateDate)
                    .Set("subscriptionStatus", user.subscriptionStatus);

                collection.UpdateOne(filter, update);

                return true;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                return false;
            }
        }

        /// <summary>
        /// Inserts the document as given; unlike InsertDocumentAsync it adds no _id itself, leaving
        /// that to the driver when the document lacks one.
        /// </summary>
        public async Task<bool> AddToCollectionAsync(string dbName, string collectionName, BsonDocument document)
        {
            try
            {
                var database = client.GetDatabase(dbName);
                var collection = database.GetCollection<BsonDocument>(collectionName);

                await collection.InsertOneAsync(document);

                return true;
            }
            catch (Exception e)
            {
                Console.WriteLine("Exception: {0}", e.Message);
                return false;
            }
        }

        /// <summary>
        /// ListCollections().ToList() yields a list, empty when the database has no collections, so
        /// the null branch is not reached in practice.
        /// </summary>
        public List<BsonDocument> GetCollections(string dbName)
        {
            var myCollections = client.GetDatabase(dbName).ListCollections().ToList();
            if (myCollections != null) return myCollections;
            return null;
        }

        /// <summary>
        /// Exact match on any field name and value, deserialized as users. Nothing found gives an
        /// empty list, unlike the document-filter overload, which gives null.
        /// </summary>
        public async Task<List<Model.Company.User>> GetDocument(string dbName, string collectionName, string field, string value)
        {
            var database = client.GetDatabase(dbName);
            var collection = database.GetCollection<Model.Company.User>(collectionName);
            var filter = Builders<Model.Company.User>.Filter.Eq(field, value);
            var documents = await collection.Find(filter).ToListAsync();

            if (documents == null || documents.Count == 0) 
            {
                Console.WriteLine("Document not found");
            }

            return documents;
        }

        /// <summary>
        /// Inclusive range on fieldName. Both bounds go through DateTime.Parse with the current
        /// culture, and text it cannot parse throws to the caller, since nothing here catches it.
        /// </summary>
        public async Task<List<BsonDocument>> GetDocument(string dbName, string collectionName, string fieldName, string dateFrom, string dateTo)
        {
            var database = client.GetDatabase(dbName);
            var collection = database.GetCollection<BsonDocument>(collectionName);
            var filterBuilder = Builders<BsonDocument>.Filter;
            var filter = filterBuilder.Gte(fieldName, DateTime.Parse(dateFrom)) & filterBuilder.Lte(fieldName, DateTime.Parse(dateTo));
            var documents = await collection.Find(filter).ToListAsync();

            if (documents == null || documents.Count == 0)
            {
                Console.WriteLine("Document not found");
            }

            return documents;
        }

        /// <summary>
        /// The document itself is the filter, so every field in it must match. Returns null rather
        /// than an empty list when nothing matches.
        /// </summary>
        public async Task<List<Model.Company.User>> GetDocument(string dbName, string collectionName, BsonDocument document)
        {
            var database = client.GetDatabase(dbName);
            var collection = database.GetCollection<Model.Company.User>(collectionName);

            var documents = await collection.Find(document).ToListAsync();

            if (documents == null || documents.Count == 0)
            {
                Console.WriteLine("Document not found");
                return null;
            }

            return documents;
        }

        /// <summary>
        /// Insert failures propagate to the caller; true is returned only after a successful
        /// insert.
        /// </summary>
        public async Task<bool> AddCompanyAsync(Model.Company.Company company)
        {
            var database = client.GetDatabase("Companies");
            var collection = database.GetCollection<Model.Company.Company>("companies");

            await collection.InsertOneAsync(company);
            return true;
        }

        /// <summary>
        /// Replaces only the Users array of the company whose _id equals configId. IsAcknowledged
        /// reflects write-concern acknowledgement, not a match, so true comes back even when no
        /// company had that id.
        /// </summary>
        public async Task<bool> UpdateCompanyUsersAsync(ObjectId? configId, Model.Company.Company company)
        {
            var database = client.GetDatabase("Companies");
            var collection = database.GetCollection<Model.Company.Company>("companies");

            var filter = Builders<Model.Company.Company>.Filter.Eq("_id", configId);
            var update = Builders<Model.Company.Company>.Update.Set("Users", company.Users);

            var updated = await collection.UpdateOneAsync(filter, update);

            if (updated.IsAcknowledged) return true;
            return false;
        }

        /// <summary>
        /// ObjectId.Parse throws for text that is not a valid ObjectId. A well-formed id with no
        /// matching user gives null.
        /// </summary>
        public async Task<Model.Company.User> GetUserAsync(string _id)
        {
            var database = client.GetDatabase("User");
            var collection = database.GetCollection<Model.Company.User>("users");
            var filter = Builders<Model.Company.User>.Filter.Eq("_id", ObjectId.Parse(_id));

            var user = await collection.Find(filter).FirstOrDefaultAsync();
            return user;
        }

        /// <summary>
        /// Takes the first user with the username and checks the plain password against the stored
        /// hash. Null covers an unknown user, a null password and a Failed result, while
        /// SuccessRehashNeeded is accepted as a match.
        /// </summary>
        public async Task<Model.Company.User> GetUserAsync(string username, string password)
        {
            var database = client.GetDatabase("User");
            var collection = database.GetCollection<Model.Company.User>("users");
            var filter = Builders<Model.Company.User>.Filter.Eq("username", username);

            var user = await collection.Find(filter).FirstOrDefaultAsync();
            if (user == null || password == null || new PasswordHasher<Model.Company.User>().VerifyHashedPassword(user, user.password, password) == PasswordVerificationResult.Failed)
            {
                return null;
            }
            return user;
        }

        /// <summary>
        /// Same check as the username/password overload, with the credentials taken from a
        /// UserRecord.
        /// </summary>
        public async Task<Model.Company.User> GetUserAsync(UserRecord user)
        {
            var database = client.GetDatabase("User");
            var collection = database.GetCollection<Model.Company.User>("users");
            var filter = Builders<Model.Company.User>.Filter.Eq("username", user.Username);

            var _user = await collection.Find(filter).FirstOrDefaultAsync();

            // adduser stores a salted hash of the password, so the password is checked against it.
            if (_user == null || user.Password == null || new PasswordHasher<Model.Company.User>().VerifyHashedPassword(_user, _user.password, user.Password) == PasswordVerificationResult.Failed)
            {
                return null;
            }
            return _user;
        }

        /// <summary>
        /// Async counterpart of RefreshDatabases: it replaces the shared list and returns it.
        /// </summary>
        public async Task<List<BsonDocument>> GetDatabasesAsync()
        {
            var dbs = await client.ListDatabases().ToListAsync();
            return databases = dbs;
        }

        public MongoClient GetDBClient()
        {
            return client;
        }

        /// <summary>
        /// Reads every document of the collection for admins. Any other user gets null without
        /// touching the database.
        /// </summary>
        public async Task<List<BsonDocument>> GetAllDocuments(Model.Company.User user, string dbName, string collectionName)
        {
            if (user.isAdmin)
            {
                var database = client.GetDatabase(dbName);
                var collection = database.GetCollection<BsonDocument>(collectionName);
                var documents = await collection.FindAsync(new BsonDocument()).Result.ToListAsync();
                return documents;
            }
            return null;
        }

        /// <summary>
        /// Counts readings per distinct value of key within the inclusive timestamp window. For
        /// example, three readings whose "state" values are on, on and off give {"on": 2, "off":
        /// 1}. Parse failures and aggregation errors are caught and give null.
        /// </summary>
        public async Task<Dictionary<string, int>> GetMetricsAsync(string databasePrefix, string topic, string key, string dateFrom, string dateTo)
        {
            try
            {
                var database = client.GetDatabase(databasePrefix);
                var collection = database.GetCollection<BsonDocument>(topic);

                DateTime startDate = DateTime.Parse(dateFrom);
                DateTime endDate = DateTime.Parse(dateTo);

                // Stages run in order: $match keeps the window, $sort orders by time, $group
                // buckets by the value of key (the "$" prefix makes it a field path) while $sum
                // adds 1 per document, and $project renames _id to value.
                var pipeline = new BsonDocument[]
                {


                    new BsonDocument("$match", new BsonDocument
                    {
                        { "timestamp", new BsonDocument
                        {
                            { "$gte", BsonDateTime.Create(startDate) },
                            { "$lte", BsonDateTime.Create(endDate) }
                        }
                    }
                }),
                new BsonDocument("$sort", new BsonDocument("timestamp", 1)),
                new BsonDocument("$group", new BsonDocument
                {
                    { "_id", "$" + key },
                    { "count", new BsonDocument("$sum", 1) }
                }),
                new BsonDocument("$project", new BsonDocument
                {
                    { "_id", 0 },
                    { "value", "$_id" },
                    { "count", "$count" }
                })
            };

                // Keys come from the BSON value's ToString. A numeric 1 and a string "1" would
                // give the same key, ToDictionary would then throw, and the catch returns null.
                // AsInt32 holds because $sum of the constant 1 yields an int32 count.
                var results = await collection.Aggregate<BsonDocument>(pipeline).ToListAsync();
                // Readings without the key group under null and are left out, so a wrong key gives no counts.
                var resultDict = results.Where(doc => !doc["value"].IsBsonNull).ToDictionary(doc => doc["value"].ToString(), doc => doc["count"].AsInt32);
                return resultDict;
            }
            catch (Exception e)
            {
                Console.WriteLine("Error while fetching metrics: {0}", e.Message);
                return null;
            }
        }


        public async Task<Dictionary<string, double>> GetMetricsStatsAsync(string databasePrefix, string topic, string key, string dateFrom, string dateTo)
        {
            try
            {
                var database = client.GetDatabase(databasePrefix);
                var collection = database.GetCollection<BsonDocument>(topic);

                DateTime startDate = DateTime.Parse(dateFrom);
                DateTime endDate = DateTime.Parse(dateTo);

                var pipeline = new BsonDocument[]
                {
            new BsonDocument("$match", new BsonDocument
            {
                { "timestamp", new BsonDocument
                {
                    { "$gte", BsonDateTime.Create(startDate) },
                    { "$lte", BsonDateTime.Create(endDate) }
                }
            }
            }),
            new BsonDocument("$project", new BsonDocument
            {
                { key, new BsonDocument("$toDouble", "$" + key) }
            }),
            new BsonDocument("$group", new BsonDocument
            {
                { "_id", BsonNull.Value },
                { "max", new BsonDocument("$max", "$" + key) },
                { "min", new BsonDocument("$min", "$" + key) },
                { "avg", new BsonDocument("$avg", "$" + key) }
            }),
            new BsonDocument("$project", new BsonDocument
            {
                { "_id", 0 },
                { "max", "$max" },
                { "min", "$min" },
                { "avg", "$avg" }
            })
                };

                // A $group with null _id emits nothing for empty input, so a window with no
                // readings gives null here and takes the else branch.
                var result = await collection.Aggregate<BsonDocument>(pipeline).FirstOrDefaultAsync();

                if (result != null)
                {
                    var resultDict = new Dictionary<string, double>
                    {
                        { "max", result["max"].AsDouble },
                        { "min", result["min"].AsDouble },
                        { "avg", result["avg"].AsDouble }
                    };
                    return resultDict;
                }
                else
                {
                    Console.WriteLine("No documents found for the specified criteria.");
                    return null;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Error while fetching metrics statistics: {0}", e.Message);
                return null;
            }
        }

        /// <summary>
        /// Stamps the document with the current UTC time, which the range filters compare against.
        /// Getting the collection handle first is harmless, since handles are lazy. When the
        /// database is not listed, the async CreateDatabase adds the topic collection and its index
        /// before the insert. Otherwise the insert creates a new topic collection implicitly,
        /// without the index.
        /// </summary>
        public async Task InsertMQTTToDatabase(string databasePrefix, string topic, BsonDocument doc)
        {
            var database = client.GetDatabase(databasePrefix);
            var collection = database.GetCollection<BsonDocument>(topic);
            doc.Add("timestamp", DateTime.Now.ToUniversalTime());

            if (!IsDatabaseExist(databasePrefix))
            {
                 await CreateDatabase(databasePrefix, topic);
            }
            await collection.InsertOneAsync(doc);       
        }

        /// <summary>
        /// Returns MQTTClient._keys after SubscribeToTopic, or null when the subscribe returned
        /// false or the keys list is null or empty.
        /// </summary>
        public async Task<List<string>> SubscribeToNewTopic(string topic)
        {
            bool received = await MQTTClient.SubscribeToTopic(topic);
            var keys = MQTTClient._keys;
            if (!received || keys == null || keys.Count == 0)
            {
                return null;
            }
            return keys;
        }

        /// <summary>
        /// True when any user's username equals the given text exactly; no normalization is
        /// applied.
        /// </summary>
        public async Task<bool> isUsernameTaken(string username)
        {
            var database = client.GetDatabase("User");
            var collection = database.GetCollection<Model.Company.User>("users");
            var filter = Builders<Model.Company.User>.Filter.Eq("username", username);

            var user = await collection.Find(filter).FirstOrDefaultAsync();

            if (user == null)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Deletes every document whose _id is in ids; an empty list matches nothing. True means
        /// the call succeeded, not that anything was removed.
        /// </summary>
        public async Task<bool> DeleteDocuments(List<ObjectId> ids, string dbName, string collectionName)
        {
            try
            {
                var database = client.GetDatabase(dbName);
                var collection = database.GetCollection<BsonDocument>(collectionName);
                var filter = Builders<BsonDocument>.Filter.In("_id", ids);

                await collection.DeleteManyAsync(filter);
                return true;
            }
            catch (Exception e)
            {
                Console.WriteLine("Exception: {0}", e.Message);
                return false;
            }
        }

        /// <summary>
        /// Replaces the shared list with the server's current listing. The Clear empties the old
        /// list object for anyone still holding it.
        /// </summary>
        public List<BsonDocument> RefreshDatabases()
        {
            databases.Clear();
            return databases = client.ListDatabases().ToList();
        }

        /// <summary>
        /// Always queries the server through RefreshDatabases before scanning, so the answer
        /// reflects databases created since the last check.
        /// </summary>
        public bool IsDatabaseExist(string dbName)
        {
            RefreshDatabases();

            for (int i = 0; i < databases.Count; i++)
            {
                // The string converts implicitly to a BsonValue, so this is a case-sensitive
                // comparison with the listed database name.
                if (dbName == databases[i]["name"])
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// True when a company has Name equal to clientName and, when prefix is non-null, Prefix
        /// equal to it as well. A null prefix checks the name only.
        /// </summary>
        public bool IsClientExist(string clientName, string prefix = null)
        {
            var database = client.GetDatabase("Companies");
            var collection = database.GetCollection<Model.Company.Company>("companies");
            var filter = Builders<Model.Company.Company>.Filter.Eq("Name", clientName);

            if (prefix != null)
            {
                filter = filter & Builders<Model.Company.Company>.Filter.Eq("Prefix", prefix);
            }

            var company = collection.Find(filter).FirstOrDefault();
            if (company != null)
            {
                return true; 
            }
            return false;
        }

    }
}
