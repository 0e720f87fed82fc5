// Stand-in for the HiveMQtt client library, which no registry here serves: only the members that
// the program uses, handing the MQTT work on to MQTTnet.
using System.Buffers;
using System.Net.Sockets;
using System.Text;
using HiveMQtt.Client.Events;
using HiveMQtt.Client.Options;
using HiveMQtt.Client.Results;
using HiveMQtt.MQTT5.Types;
using MQTTnet;

namespace HiveMQtt.Client
{
    public class HiveMQClient
    {
        private readonly HiveMQClientOptions _options;
        private readonly IMqttClient _client = new MqttClientFactory().CreateMqttClient();

        public event EventHandler<AfterConnectEventArgs>? AfterConnect;
        public event EventHandler<OnMessageReceivedEventArgs>? OnMessageReceived;

        public HiveMQClient(HiveMQClientOptions options)
        {
            _options = options;
            _client.ConnectedAsync += e =>
            {
                AfterConnect?.Invoke(this, new AfterConnectEventArgs());
                return Task.CompletedTask;
            };
            _client.ApplicationMessageReceivedAsync += e =>
            {
                var payload = e.ApplicationMessage.Payload.ToArray();
                var message = new MQTT5PublishMessage
                {
                    Topic = e.ApplicationMessage.Topic,
                    Payload = payload,
                    PayloadAsString = Encoding.UTF8.GetString(payload)
                };
                OnMessageReceived?.Invoke(this, new OnMessageReceivedEventArgs(message));
                return Task.CompletedTask;
            };
            _client.DisconnectedAsync += async e =>
            {
                if (!_options.AutomaticReconnect || !e.ClientWasConnected) return;
                while (!_client.IsConnected)
                {
                    await Task.Delay(TimeSpan.FromSeconds(5));
                    try
                    {
                        await ConnectAsync();
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Reconnect failed: {0}", ex.Message);
                    }
                }
            };
        }

        public async Task<ConnectResult> ConnectAsync()
        {
            var options = new MqttClientOptionsBuilder()
                .WithTcpServer(_options.Host, _options.Port, _options.PreferIPv6 ? AddressFamily.InterNetworkV6 : AddressFamily.InterNetwork)
                .WithCredentials(_options.UserName, _options.Password)
                .WithKeepAlivePeriod(TimeSpan.FromSeconds(_options.KeepAlive))
                .WithProtocolVersion(MQTTnet.Formatter.MqttProtocolVersion.V500)
                .Build();
            await _client.ConnectAsync(options);
            return new ConnectResult();
        }

        public async Task SubscribeAsync(string topic)
        {
            await _client.SubscribeAsync(topic);
        }
    }
}
