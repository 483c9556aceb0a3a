/*
 * Two-string message shape: a type label and its payload text.
 */
using DraraRa.Service.Model.Communication.Sync;

namespace DraraRa.Service.Model.Communication
{
    public class PipeMessage
    {
        public string type { get; set; }
        public string message { get; set; }
    }
}
