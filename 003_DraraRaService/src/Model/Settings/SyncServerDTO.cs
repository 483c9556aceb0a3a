/*
 * Holds one sync server's name, server address and shared storage address.
 */
namespace DraraRa.Service.Model.Settings
{
    public class SyncServerDTO
    {
        public string Name { get; set; }
        public string ServerAddress { get; set; }
        public string SharedStorageAddress { get; set; }
    }
}
