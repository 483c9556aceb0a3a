/*
 * Error view data; the request id is shown only when it is non-empty.
 */
namespace DraraRa.Service.Model
{
    public class ErrorViewModel
    {
        public string RequestId { get; set; }

        public bool ShowRequestId => !string.IsNullOrEmpty(RequestId);
    }
}
