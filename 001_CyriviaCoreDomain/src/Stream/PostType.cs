/*
 * Post kinds numbered 0 to 7; StatusUpdate is the default value.
 */
namespace Cyrivia.Core.Domain.Stream
{
    public enum PostType
    {
        StatusUpdate,
        Question,
        Praise,
        Event,
        Comment,
        Like,
        Task,
        Revisions
    }
}
