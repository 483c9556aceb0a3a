namespace Cyrivia.Core.Domain.Stream
{
    /// <summary>
    /// Reply to a stream post.
    /// </summary>
    public class Reply
    {
    }
}
