/*
 * Streams MQTT messages to browser clients over a WebSocket, limited to the topics their company
 * configured. WebSocketEndpoint reads the caller's databasePrefix from the query string and loads
 * the matching CompanyConfig from the Configurations database. It then turns each broker's
 * CollectionName into an allowed topic. After the upgrade, HandleWebSocketConnection waits for a
 * "start" text message and attaches a relay to the shared MQTTClient.client's OnMessageReceived
 * event. That relay forwards matching messages as JSON until the client closes or sends "stop",
 * and it is detached when the connection ends.
 */
using renraro.Model.Company;
using renraro.Services.MongoServices;
using HiveMQtt.Client;
using HiveMQtt.Client.Events;
using HiveMQtt.Client.Options;
using HiveMQtt.MQTT5.Types;
using Microsoft.AspNetCore.Mvc;
using MongoDB.Bson;
using MongoDB.Driver;
using System.Net.WebSockets;

namespace renraro.controllers
{
    [ApiController]
    [Route("api/[controller]")]
    public class IndexController : Controller
    {
        /// <summary>
        /// Used here only to obtain the MongoClient; the configuration query below is made directly
        /// through the driver.
        /// </summary>
        private readonly DBService _dbService = new();

        /// <summary>
        /// Plain greeting; the wildcard CORS header lets pages from any origin read it.
        /// </summary>
        [HttpGet]
        public IActionResult Index()
        {
            this.HttpContext.Response.Headers.Append("Access-Control-Allow-Origin", "*");
            return Ok("Welcome to the IOT Middleware API");
        }

        /// <summary>
        /// User is bound from query parameters, so a URL such as api/Index/ws?databasePrefix=abc
        /// fills only databasePrefix; no other User field is read.
        /// </summary>
        [HttpGet("ws")]
        public async Task<IActionResult> WebSocketEndpoint([FromQuery] User user)
        {
            if (user == null)
            {
                return BadRequest("User not found");
            }
            if (user.databasePrefix == null)
            {
                return BadRequest("Database prefix not found");
            }
            string databasePrefix = user.databasePrefix;


            // USE COMPANY CONFIG FILE TO FIND THE TOPICS ARE SUBSCRIBED BY EACH COMPANY
            MongoClient client = _dbService.GetDBClient();
            IMongoDatabase database = client.GetDatabase("Configurations");
            IMongoCollection<CompanyConfig> collection = database.GetCollection<CompanyConfig>("configurations");

            // Returns the first config whose CompanyPrefix equals the prefix exactly, or null; if
            // two configs share a prefix, only the first found is used.
            CompanyConfig configRecord = collection.Find(c => c.CompanyPrefix == databasePrefix).FirstOrDefault();
            if (configRecord == null)
            {
                return BadRequest("Company configuration not found");
            }
            if (configRecord.BrokerDetails == null)
            {
                return BadRequest("Broker details not found");
            }
            // Null and empty BrokerDetails are both rejected, so at least one broker exists past
            // this point.
            List<BrokerDetails> brokerDetails = configRecord.BrokerDetails;
            if (brokerDetails.Count == 0)
            {
                return BadRequest("Broker details not found");
            }
            List<string> topics = new List<string>();
            // Brokers without a CollectionName are skipped: brokers named temp, null and humid
            // give topics [temp, humid].
            foreach (BrokerDetails broker in brokerDetails)
            {
                if (broker.CollectionName != null)
                {
                    topics.Add(broker.CollectionName);
                }
            }
            // All the checks above run before this test, so a plain HTTP request with a bad prefix
            // gets those messages rather than "WebSocket connection expected."
            if (this.HttpContext.WebSockets.IsWebSocketRequest)
            {
                this.HttpContext.Response.Headers.Append("Access-Control-Allow-Origin", "*");
                // The socket is disposed only after HandleWebSocketConnection returns, so the
                // request stays open for the socket's whole life.
                using (WebSocket webSocket = await this.HttpContext.WebSockets.AcceptWebSocketAsync())
                    await HandleWebSocketConnection(webSocket, topics);

                // The upgrade started the response, so the header goes before it and no result is written after it.
                return new EmptyResult();
            }
            else
            {
                this.HttpContext.Response.Headers.Append("Access-Control-Allow-Origin", "*");
                return BadRequest("WebSocket connection expected.");
            }
        }

        private async Task HandleWebSocketConnection(WebSocket webSocket, List<string> topics)
        {
            // A 4096-byte buffer is reused by every receive, and each read decodes only
            // result.Count bytes. Longer text arrives over several reads, and each comparison sees
            // only the piece just read.
            var buffer = new byte[1024 * 4];
            // Declared outside try so finally can detach it. It stays null if the client never
            // sends start, and removing a null handler from an event changes nothing.
            EventHandler<OnMessageReceivedEventArgs>? relay = null;

            try
            {
                WebSocketReceiveResult result = await webSocket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);

                // Create a message for the client stating that the connection is established.
                string initSendMessage = "WebSocket connection established";
                byte[] initSendMessageBytes = System.Text.Encoding.UTF8.GetBytes(initSendMessage);

                if (result.MessageType == WebSocketMessageType.Text)
                {
                    string initMessage = System.Text.Encoding.UTF8.GetString(buffer, 0, result.Count);
                    Console.WriteLine("Received initial message: " + initMessage);

                    // Exact, case-sensitive match: "start" opens the stream, while "Start" or
                    // "start " closes the socket with InvalidMessageType.
                    if (initMessage == "start")
                    {
                        await webSocket.SendAsync(new ArraySegment<byte>(initSendMessageBytes, 0, initSendMessageBytes.Length), WebSocketMessageType.Text, true, CancellationToken.None);
                        // The relay fires for every message the shared client receives, on any
                        // topic; the topics check below is what limits this socket to its
                        // company's topics.
                        relay = async (sender, mqttMessage) =>
                        {
                            if (webSocket.State == WebSocketState.Open)
                            {
                                // The whole event-argument object, not just the payload, is
                                // serialized with System.Text.Json and sent as one text frame.
                                string mqttResponse = System.Text.Json.JsonSerializer.Serialize(mqttMessage);
                                byte[] mqttResponseBytes = System.Text.Encoding.UTF8.GetBytes(mqttResponse);
                                if (topics.Contains(mqttMessage.PublishMessage.Topic))
                                {
                                    try
                                    {
                                        await webSocket.SendAsync(new ArraySegment<byte>(mqttResponseBytes, 0, mqttResponseBytes.Length), WebSocketMessageType.Text, true, CancellationToken.None);
                                        Console.WriteLine("Sent MQTT message to WebSocket client");
                                    }
                                    catch (Exception e)
                                    {
                                        // Sends on one socket wait their turn; those still waiting when the
                                        // client goes away fail, and nothing awaits this handler.
                                        Console.WriteLine("Exception: " + e.Message);
                                    }
                                }

                            }
                        };
                        MQTTClient.client.OnMessageReceived += relay;

                        // After start, incoming text other than stop is read and ignored. Once
                        // CloseAsync completes the close handshake, State leaves Open and the loop
                        // ends.
                        while (webSocket.State == WebSocketState.Open)
                        {
                            result = await webSocket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                            string message = System.Text.Encoding.UTF8.GetString(buffer, 0, result.Count);
                            if (result.MessageType == WebSocketMessageType.Close || message == "stop")
                            {
                                Console.WriteLine("WebSocket connection closed by client");
                                await webSocket.CloseAsync(WebSocketCloseStatus.NormalClosure, "Closed by client", CancellationToken.None);
                            }
                        }
                    }
                    else
                    {
                        Console.WriteLine("Invalid initial message received");
                        await webSocket.CloseAsync(WebSocketCloseStatus.InvalidMessageType, "Invalid initial message", CancellationToken.None);
                    }
                }
                else
                {
                    Console.WriteLine("Invalid message type received");
                    await webSocket.CloseAsync(WebSocketCloseStatus.InvalidMessageType, "Invalid message type", CancellationToken.None);
                }
            }
            catch (Exception e)
            {
                // Any exception from the opening exchange or the receive loop is logged and
                // answered with an InternalServerError close; finally still detaches the relay
                // afterwards.
                Console.WriteLine("Exception: " + e.Message);
                await webSocket.CloseAsync(WebSocketCloseStatus.InternalServerError, "Internal server error", CancellationToken.None);
            }
            finally
            {
                // The shared MQTT client outlives this socket.
                MQTTClient.client.OnMessageReceived -= relay;
            }
        }
    }
}
