/*
 * Holds a style's header id, number, name and origin as plain strings.
 */
namespace DraraRa.Service.Model.DraraRa
{
    public class DraraRaStyle
    {
        public string HeaderId { get; set; }
        public string HeaderNumber { get; set; }
        public string HeaderName { get; set; }
        public string Origin { get; set; }
    }
}
