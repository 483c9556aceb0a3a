/*
 * Ties a product id and client id to a single FileStorage record.
 */
using System;

namespace Cyrivia.Core.Domain.Storage
{
    public class ProductStorage
    {
        #region Properties
        public Guid Id { get; set; }

        public Guid ClientId { get; set; }

        public FileStorage Storage { get; set; }
        #endregion
    }
}
