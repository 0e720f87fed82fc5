/*
 * One broker entry: its CollectionName serves as an MQTT topic, alongside its pages.
 */
namespace renraro.Model.Company
{
    public class BrokerDetails
    {
        public string? CollectionName { get; set; }
        public List<Pages> Pages { get; set; }
    }
}
