/*
 * Header record with id, number, name, origin and master folder, all kept as strings.
 */
namespace DraraRa.Service.Model.DraraRa
{
    public class DraraRaHeader
    {
        public string HeaderId { get; set; }

        public string HeaderNumber { get; set; }

        public string HeaderName { get; set; }

        public string Origin { get; set; }

        public string MasterFolder { get; set; }

    }
}
