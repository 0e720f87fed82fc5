using HiveMQtt.Client;
using HiveMQtt.Client.Options;


namespace renraro.Model{
    /// <summary>
    /// Static broker connection settings shared process-wide.
    /// </summary>
    public static class MQTT{
        public static readonly string brokerUrl = "localhost"; //Change To Your Own Broker Domain
        /// <summary>
        /// 1883 is the standard unencrypted MQTT port.
        /// </summary>
        public static readonly int port = 1883; // Broker Port
        public static readonly string username = "YOUR_MQTT_USERNAME"; //HiveMQ Username
        public static readonly string password = "YOUR_MQTT_PASSWORD"; //HiveMQ Password
        public static readonly string CallbackAPIVersion = "2";
    }
}
