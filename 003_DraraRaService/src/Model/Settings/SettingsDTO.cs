/*
 * Transfer shape carrying a company name and a path.
 */
namespace DraraRa.Service.Model.Settings
{
    public class SettingsDTO
    {
        public string companyName { get; set; }
        public string path { get; set; }
    }
}
