// Stand-in for the HiveMQtt client library, which no registry here serves: the options, results,
// events and MQTT 5 types that the program uses. Exceptions and ReasonCodes are imported but hold
// nothing that the program uses.
namespace HiveMQtt.Client.Options
{
    public class HiveMQClientOptions
    {
        public string Host { get; set; } = "localhost";
        public int Port { get; set; } = 1883;
        public string? UserName { get; set; }
        public string? Password { get; set; }
        public bool AutomaticReconnect { get; set; }
        public int KeepAlive { get; set; } = 60;
        public bool PreferIPv6 { get; set; }
    }
}

namespace HiveMQtt.Client.Results
{
    public class ConnectResult
    {
    }
}

namespace HiveMQtt.Client.Events
{
    using HiveMQtt.MQTT5.Types;

    public class AfterConnectEventArgs : EventArgs
    {
    }

    public class OnMessageReceivedEventArgs : EventArgs
    {
        public OnMessageReceivedEventArgs(MQTT5PublishMessage message)
        {
            PublishMessage = message;
        }

        public MQTT5PublishMessage PublishMessage { get; set; }
    }
}

namespace HiveMQtt.Client.Exceptions
{
}

namespace HiveMQtt.MQTT5.ReasonCodes
{
}

namespace HiveMQtt.MQTT5.Types
{
    public enum QualityOfService
    {
        AtLeastOnceDelivery = 1
    }

    public class TopicFilter
    {
        // The quality of service is taken as the callers give it; they subscribe by topic alone.
        public TopicFilter(string topic, QualityOfService qos)
        {
            Topic = topic;
        }

        public string Topic { get; set; }
    }

    public class MQTT5PublishMessage
    {
        public string? Topic { get; set; }
        public byte[]? Payload { get; set; }
        public string? PayloadAsString { get; set; }
    }
}
