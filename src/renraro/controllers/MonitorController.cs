/*
 * Two POST endpoints read metric data for one key of one topic in a company database, over a date
 * range. Both reject a missing prefix, topic or key, fill a missing bound with a default covering
 * the last 24 hours of server time, and pass the five strings to DBService. MonitorMetrics returns
 * counts as Newtonsoft JSON text and answers 404 when there are none. The stats endpoint returns
 * its dictionary as is.
 */
using renraro.Model.Metrics;
using renraro.Services;
using renraro.Services.MongoServices;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;

namespace renraro.controllers
{
    [ApiController]
    [Route("api/[controller]")]
    public class MonitorController : Controller
    {
        private readonly DBService _dbServices = new ();
        [HttpPost]
        public async Task<IActionResult> MonitorMetrics(MetricForm metricForm){

            if(metricForm == null){
                return BadRequest("Metrics cannot be null");
            }
            if( metricForm.databasePrefix == null){
                return BadRequest("Database prefix cannot be null");
            }
            if( metricForm.topic == null){
                return BadRequest("Topic cannot be null");
            }
            if( metricForm.key == null){
                return BadRequest("Key cannot be null");
            }
            // Defaults come from DateTime.Now.ToString(), which gives local server time in the
            // current culture's format. Called at 10:00 with no dates, the range runs from 10:00
            // yesterday to 10:00 today; supplied dates pass through unparsed.
            if(metricForm.dateFrom == null || string.IsNullOrEmpty(metricForm.dateFrom)){
                metricForm.dateFrom = DateTime.Now.AddDays(-1).ToString();
            }
            if(metricForm.dateTo == null || string.IsNullOrEmpty(metricForm.dateTo)){
                metricForm.dateTo = DateTime.Now.ToString();
            }

            Dictionary<string, int> results = await _dbServices.GetMetricsAsync(metricForm.databasePrefix, metricForm.topic, metricForm.key, metricForm.dateFrom, metricForm.dateTo);
            // A null or empty count dictionary is treated as a wrong key name and answered with
            // 404.
            if(results == null || results.Count == 0){
                return NotFound("Most probably key name is wrong. Try again with the correct key name");
            }
            // Ok receives a string here, so the body is the JSON text Newtonsoft produced, not an
            // object formatted by ASP.NET Core.
            string responseString = JsonConvert.SerializeObject(results);
            this.HttpContext.Response.Headers.Append("Access-Control-Allow-Origin", "*");
            return Ok(responseString);
        }

        [HttpPost("stats")]
        public async Task<IActionResult> MonitorMetricsStats(MetricForm metricForm){
            if(metricForm == null){
                return BadRequest("Metrics cannot be null");
            }
            if( metricForm.databasePrefix == null){
                return BadRequest("Database prefix cannot be null");
            }
            if( metricForm.topic == null){
                return BadRequest("Topic cannot be null");
            }
            if( metricForm.key == null){
                return BadRequest("Key cannot be null");
            }
            if(metricForm.dateFrom == null || string.IsNullOrEmpty(metricForm.dateFrom)){
                metricForm.dateFrom = DateTime.Now.AddDays(-1).ToString();
            }
            if(metricForm.dateTo == null || string.IsNullOrEmpty(metricForm.dateTo)){
                metricForm.dateTo = DateTime.Now.ToString();
            }
            
            // There is no empty-result check here: whatever the stats call returns, including an
            // empty dictionary, goes back with 200.
            Dictionary<string, double> result = await _dbServices.GetMetricsStatsAsync(metricForm.databasePrefix,metricForm.topic,metricForm.key,metricForm.dateFrom,metricForm.dateTo);

            this.HttpContext.Response.Headers.Append("Access-Control-Allow-Origin", "*");
            return Ok(result);
        }
    }
}
