/*
 * Holds skip and take counts for paging; nothing here checks their bounds.
 */
namespace DraraRa.Service.Model.Pagination
{
    public class Pagination
    {
        public int Skip { get; set; }
        public int Take { get; set; }
    }
}
