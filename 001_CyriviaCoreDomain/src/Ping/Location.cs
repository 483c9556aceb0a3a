namespace Cyrivia.Core.Domain.Ping
{
    /// <summary>
    /// Location of a logged access.
    /// </summary>
    public class Location
    {
    }
}
