/*
 * Reply kinds: Like is 0 and the default, Comment is 1.
 */
namespace Cyrivia.Core.Domain.Stream
{
    public enum ReplyType
    {
        Like,
        Comment
    }
}
