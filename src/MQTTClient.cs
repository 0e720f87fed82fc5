using System;
using System.Text;
using HiveMQtt.Client;
using HiveMQtt.Client.Options;
using HiveMQtt.Client.Results;
using HiveMQtt.MQTT5.Types;
using renraro.Model;
using HiveMQtt.Client.Exceptions;
using HiveMQtt.Client.Events;
using renraro.Services.MongoServices;
using MongoDB.Driver;
using MongoDB.Bson;
using HiveMQtt.MQTT5.ReasonCodes;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;


/// <summary>
/// Static holder for one shared broker connection; options, client and database service are built
/// once in the static constructor before first use.
/// </summary>
public static class MQTTClient
{
    private static readonly HiveMQClientOptions _options;

    private static readonly DBService _dBService;
    public static HiveMQClient client;

    private static TaskCompletionSource<bool> _messageReceivedTcs;

    public static List<string> _keys = new List<string>();

    private static bool _storeHandlerAttached;

    static MQTTClient()
    {
        _options = new HiveMQClientOptions
        {
            Host = renraro.Model.MQTT.brokerUrl,
            Port = renraro.Model.MQTT.port,
            Password = renraro.Model.MQTT.password,
            UserName = renraro.Model.MQTT.username,
            AutomaticReconnect = true,
            KeepAlive = 60,
            PreferIPv6 = false
        };

        client = new HiveMQClient(_options);
        _dBService = new DBService();
    }

    /// <summary>
    /// Subscribes to an MQTT topic and waits for a message. If no message is received within 10 seconds,
    /// the method times out and returns false. Each topic is expected to have a JSON payload, and the keys 
    /// of this JSON payload are extracted and stored for further processing.
    /// </summary>
    /// <param name="topic">The MQTT topic to subscribe to and wait for a message on.</param>
    /// <returns>
    /// Returns true if a message is successfully received and processed within 10 seconds.
    /// Returns false if no message is received within the timeout period or if other issues arise.
    /// </returns>
    public static async Task<bool> SubscribeToTopic(string topic)
    {
        // A fresh completion source per call, so a result set by an earlier call cannot complete
        // this one.
        _messageReceivedTcs = new TaskCompletionSource<bool>();

        var startTime = DateTime.Now;
        bool timeout = false;
        bool received = false;
        EventHandler<OnMessageReceivedEventArgs>? handler = null;

        try
        {
            await client.SubscribeAsync(topic);
            // The handler is added on every call and removed after the first message on this topic,
            // or when the call gives up, so it cannot overwrite a later call's keys.
            handler = (s, e) =>
            {
                // Only messages on the requested topic count; other subscribed feeds also reach
                // this handler.
                if (e.PublishMessage.Topic == topic)
                {
                    string jsonPayload = Encoding.UTF8.GetString(e.PublishMessage.Payload);

                    var deserializedKey = JsonConvert.DeserializeObject<Dictionary<string, object>>(jsonPayload);
                    var keys = deserializedKey?.Keys.ToList();

                        // An empty JSON object or a payload that deserializes to null yields no
                        // keys and completes with false.
                        if (keys != null && keys.Any())
                        {
                            _keys = keys;
                            received = true;
                            _messageReceivedTcs.TrySetResult(true);
                        }
                        else
                        {
                            Console.WriteLine("No keys found in the payload.");
                            _messageReceivedTcs.TrySetResult(false);
                        }
                        client.OnMessageReceived -= handler;
                }
            };
            client.OnMessageReceived += handler;

            // Busy-waits on the flag set by the handler, checking elapsed wall-clock time; after
            // 10 seconds without a message it returns false without awaiting the completion
            // source.
            while (!received && !timeout)
            {
                if (DateTime.Now - startTime > TimeSpan.FromSeconds(10))
                {
                    timeout = true;
                }
                if(timeout)
                {
                    client.OnMessageReceived -= handler;
                    return false;
                }
            }
            // Reached only after the handler ran, so the task is already complete and holds true
            // or false.
            return await _messageReceivedTcs.Task;
        }
        catch (Exception ex)
        {
            Console.WriteLine("Exception: {0}", ex.Message);
            client.OnMessageReceived -= handler;
            return false;
        }
    }

    /// <summary>
    /// Handles the event after a successful connection to the MQTT broker, and subscribes to multiple topics.
    /// Each received message is stored in the database named after the topic prefix,
    /// in a collection named after the topic.
    /// </summary>
    /// <param name="sender">The sender of the event, typically the MQTT client.</param>
    /// <param name="eventArgs">The event arguments containing connection information.</param>
    private static void AfterConnectHandler(object sender, AfterConnectEventArgs eventArgs)
    {
        // All three feeds use at-least-once delivery, so the same reading can arrive and be stored
        // more than once.
        var topicFilters = new List<TopicFilter>
        {
            new TopicFilter("Vib_Temp_Measurements", QualityOfService.AtLeastOnceDelivery),
            new TopicFilter("Energy_Monitoring", QualityOfService.AtLeastOnceDelivery),
            new TopicFilter("MP_Energy_Monitoring", QualityOfService.AtLeastOnceDelivery)
        };

        if (sender is HiveMQClient client)
        {
            foreach (var topicFilter in topicFilters)
            {
                // Not awaited, so subscriptions are sent without waiting for the broker's
                // acknowledgement.
                client.SubscribeAsync(topicFilter.Topic);


            }
            // Attached on the first connect only; a reconnect sends the subscriptions again and
            // keeps the one handler, so each message is stored once.
            if (_storeHandlerAttached) return;
            _storeHandlerAttached = true;
            client.OnMessageReceived += async (s, e) =>
            {
                if (e.PublishMessage == null) return;
                try
                {
                    if (e.PublishMessage.Payload == null)
                    {
                        return;
                    }

                    if (e.PublishMessage.Topic == null)
                    {
                        return;
                    }

                    string jsonPayload = e.PublishMessage.PayloadAsString;
                    // Parsing and re-serializing normalizes the payload text before BSON parsing;
                    // non-JSON or a bare JSON value that is not an object throws here.
                    object? parsedJson = JsonConvert.DeserializeObject(jsonPayload);
                    var payload = JsonConvert.SerializeObject(parsedJson);
                    var bsonDocument = BsonDocument.Parse(payload);
                    // The database is the topic up to the first underscore, e.g.
                    // "MP_Energy_Monitoring" gives "MP", "Energy_Monitoring" gives "Energy"; a
                    // topic with no underscore is used whole.
                    int underscoreIndex = e.PublishMessage.Topic.IndexOf('_');
                    string dbName = underscoreIndex >= 0 ? e.PublishMessage.Topic.Substring(0, underscoreIndex) : e.PublishMessage.Topic;
                    string collectionName = e.PublishMessage.Topic;

                    if (_dBService.IsDatabaseExist(dbName))
                    {
                    }
                    await _dBService.InsertMQTTToDatabase(dbName, collectionName, bsonDocument);
                }
                catch (Exception ex)
                {
                    // Nothing awaits this handler: a payload that is not a JSON object, or a failed
                    // insert, loses this message only.
                    Console.WriteLine("Exception: {0}", ex.Message);
                }
            };
        }
    }

    public static async Task ConnectAsync()
    {
        try
        {
            // Registered before connecting so the subscriptions run on the first successful
            // connection.
            client.AfterConnect += AfterConnectHandler;
            await client.ConnectAsync().ConfigureAwait(true);
        }
        catch (System.Exception ex)
        {
            Console.WriteLine("Connection failed: {0}", ex.Message);
            return;
        }
    }
}
