/*
 * Binds a buyer: FullName, Email and FiscalDocument are required, FiscalDocument is also checked
 * as a person's document, and BirthDate is checked by an attribute given 18. Ddd and PhoneNumber
 * are nullable longs, so both may be left out.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Norvorio.Payment.WebServices.Attributes;
using Norvorio.Payment.WebServices.Attributes.Enums;

namespace Norvorio.Payment.WebServices.Models
{
    public class UserModel
    {
        public string ExternalId { get; set; }

        [Required]
        public string FullName { get; set; }

        [Required]
        public string Email { get; set; }

        [BirthDate(18)]
        public DateTime BirthDate { get; set; }

        [Required]
        [FiscalDocument(DocumentType.Person)]
        public string FiscalDocument { get; set; }

        public string FiscalDocumentType { get; set; }

        [Gender]
        public char Gender { get; set; }

        public long? Ddd { get; set; }

        [PhoneNumber]
        public long? PhoneNumber { get; set; }
    }
}
