/*
 * A named page with selected key/value pairs, stored per broker in Configurations/Topics.
 */
namespace renraro.Model.Company
{
    public class Pages
    {
        public string PageName { get; set; }
        public List<KeyValuePair<string, string>> SelectedKeys { get; set; }
    }
}
