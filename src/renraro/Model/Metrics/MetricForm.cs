/*
 * Body for the monitor endpoints: database, topic, key and an optional date range.
 */
namespace renraro.Model.Metrics{
    public class MetricForm{
        public string? databasePrefix {get;set;}
        public string? topic {get;set;}
        public string? key {get;set;}
        public string? dateFrom {get;set;}
        public string? dateTo {get;set;}
    }
}
