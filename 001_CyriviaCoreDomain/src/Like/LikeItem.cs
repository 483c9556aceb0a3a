/*
 * Just a like's user and time, without ids or company.
 */
using System;

namespace Cyrivia.Core.Domain.Like
{
    public class LikeItem
    {
        public Cyrivia.Core.Domain.Stream.StreamUser User { get; set; }
        public DateTime CreateDate { get; set; }
    }
}
