/*
 * Snake-case user id and name pair, used for modified-by fields.
 */
namespace DraraRa.Service.Model.DraraRa
{
    public class UserInfo
    {
        public string user_id { get; set; }
        public string user_name { get; set; }
    }
}
