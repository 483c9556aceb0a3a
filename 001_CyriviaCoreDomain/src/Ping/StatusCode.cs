namespace Cyrivia.Core.Domain.Ping
{
    /// <summary>
    /// Ping status code
    /// </summary>
    public enum StatusCode
    {
        /// <summary>
        /// OK is 0 and so is also the default value.
        /// </summary>
        OK = 0,
        INVALID_IP = 1,
        SERVER_DOWN = 2,
        HTTP_REQUEST = 3
    }
}
