using System;

namespace Cyrivia.Core.Domain.Event.Enum
{
    /// <summary>
    /// Type of the object participated in save event action
    /// </summary>
    public enum EventObjectType
    {
        /// <summary>
        /// Numbering starts at 1, so the default 0 matches no member.
        /// </summary>
        Folder = 1,
        Header = 2,
        Page = 3
    }
}
