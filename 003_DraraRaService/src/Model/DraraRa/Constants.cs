/*
 * Holds one shared JSON file name as a static readonly string.
 */
namespace DraraRa.Service.Model.DraraRa
{
    public static class Constants
    {
        public static readonly string CLOVISEFILENAME = "clovise-style.json";
    }
}
