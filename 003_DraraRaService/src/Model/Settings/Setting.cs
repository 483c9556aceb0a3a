/*
 * One key/value setting string that belongs to a user identified by a Guid.
 */
using System;

namespace DraraRa.Service.Model.Settings
{
    public class Setting
    {
        public Guid UserId { get; set; }
        public string Key { get; set; }
        public string Value { get; set; }
    }
}
