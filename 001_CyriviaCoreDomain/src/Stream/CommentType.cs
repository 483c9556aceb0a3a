/*
 * Comment kinds numbered from 0; inserting a member renumbers later ones.
 */
namespace Cyrivia.Core.Domain.Stream
{
    public enum CommentType
    {
        Comment,
        Like,
        Task,
        Revisions,
        TechPack
    }
}
