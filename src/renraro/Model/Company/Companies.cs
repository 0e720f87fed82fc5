/*
 * Wrapper model that holds a list of Company records.
 */
namespace renraro.Model.Company
{
    public class Companies
    {
        public List<Company> companies { get; set; }
    }
}
