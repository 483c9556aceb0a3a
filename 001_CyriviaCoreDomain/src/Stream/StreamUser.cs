namespace Cyrivia.Core.Domain.Stream
{
    /// <summary>
    /// Author of a stream post or like.
    /// </summary>
    public class StreamUser
    {
    }
}
