/*
 * Groups error items for one transaction under a category.
 */
using System;
using System.Collections.Generic;

namespace Norvorio.Payment.Repositories.Entities
{
    
    public class Error
    {
        public Error()
        {
            // Starting with an empty list lets callers add items without a null check.
            ErrorItems = new List<ErrorItem>();
        }

        public Int64    Id { get; set; }
        public Int64    TransactionId { get; set; }
        public String   Category { get; set; }

        public IList<ErrorItem> ErrorItems { get; set; }

       
    }
}
