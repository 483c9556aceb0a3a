/*
 * User id with a Settings object from the Services namespace.
 */
namespace DraraRa.Service.Model
{
    public class User
    {
        public string Id { get; set; }
        public global::DraraRa.Service.Services.Settings Settings { get; set; }
    }
}
