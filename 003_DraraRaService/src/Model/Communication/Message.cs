/*
 * Shape of the JSON hub messages: MethodName picks the action and Data holds string arguments.
 */
using System.Collections.Generic;

namespace DraraRa.Service.Model.Communication
{
    public class Message
    {
        public string MethodName { get; set; }
        public Dictionary<string, string> Data { get; set; }
    }
}
