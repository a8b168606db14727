/*
 * Maps one user row of a sale client. ExternalId reads the USERUID column, and the repositories
 * take that value as userExternalId to find the user. Phone fields are nullable longs, while
 * BirthDate is a DateTime that needs a value.
 */
using System;
using Norvorio.Payment.DataAccess;

namespace Norvorio.Payment.Repositories.Entities
{
    public class User
    {
        [AutoMapField(FieldName = "USERID")]
        public long Id { get; set; }

        [AutoMapField(FieldName = "FULLNAME")]
        public string FullName { get; set; }

        [AutoMapField(FieldName = "EMAIL")]
        public string Email { get; set; }

        /// <summary>
        /// Not nullable, so a row needs a birth date to map.
        /// </summary>
        [AutoMapField(FieldName = "BIRTHDATE")]
        public DateTime BirthDate { get; set; }

        [AutoMapField(FieldName = "DOCUMENTNBR")]
        public string FiscalDocument { get; set; }

        [AutoMapField(FieldName = "DOCUMENTTYPE")]
        public string FiscalDocumentType { get; set; }

        [AutoMapField(FieldName = "GENDER")]
        public char Gender { get; set; }

        /// <summary>
        /// Area code and number are stored as longs, so a leading zero is not kept.
        /// </summary>
        [AutoMapField(FieldName = "DDD")]
        public long? Ddd { get; set; }

        [AutoMapField(FieldName = "PHONENUMBER")]
        public long? PhoneNumber { get; set; }

        /// <summary>
        /// The USERUID column; every repository method that takes a userExternalId matches it
        /// against this value.
        /// </summary>
        [AutoMapField(FieldName = "USERUID")]
        public string ExternalId { get; set; }

        [AutoMapField(FieldName = "STATUS")]
        public char Status { get; set; }

        [AutoMapField(FieldName = "REQUIREUPDATE")]
        public bool RequiresUpdate { get; set; }

        /// <summary>
        /// Ties the user to a SaleClient row by SALECLIENTID.
        /// </summary>
        [AutoMapField(FieldName = "SALECLIENTID")]
        public long SaleClientId { get; set; }
    }
}
