/*
 * Points to a library asset by library id, remote asset id and version, all as strings.
 */
namespace Cyrivia.Core.Domain._3dparty.TechpackV2
{
    public class AssetLibrary
    {
        public string library_id { get; set; }
        public string asset_remote_id { get; set; }
        public string version { get; set; }
    }
}
