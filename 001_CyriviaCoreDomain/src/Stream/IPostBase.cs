/*
 * Members every stream post exposes: title, body, author, creation and update times, replies and
 * owning company id, all with both getters and setters.
 */
using System;
using System.Collections.Generic;

namespace Cyrivia.Core.Domain.Stream
{
    public interface IPostBase
    {
        string Id { get; set; }
        string Title { get; set; }
        string Body { get; set; }
        StreamUser From { get; set; }
        DateTime CreateDate { get; set; }
        DateTime UpdateDate { get; set; }
        List<Reply> Replies { get; set; }
        string CompanyId { get; set; }
    }
}
