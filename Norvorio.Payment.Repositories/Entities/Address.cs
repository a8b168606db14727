/*
 * Holds one user's address, with a numeric id, a string external id, location fields, a type and a
 * status. Each property carries an AutoMapField attribute that names the database field it pairs
 * with.
 */
using System;
using Norvorio.Payment.DataAccess;
using Norvorio.Payment.Repositories.Entities.Enums;

namespace Norvorio.Payment.Repositories.Entities
{
    public class Address
    {
        [AutoMapField(FieldName = "ADDRESSID")]
        public Int64 Id { get; set; }

        [AutoMapField(FieldName = "USERID")]
        public Int64 UserId { get; set; }

        [AutoMapField(FieldName = "CITY")]
        public String City { get; set; }

        [AutoMapField(FieldName = "COUNTRY")]
        public String Country { get; set; }

        [AutoMapField(FieldName = "DISTRICT")]
        public String District { get; set; }

        /// <summary>
        /// HouseNumber is an Int32, so a number with letters or separators cannot be held here. Any
        /// extra detail has to go in Complement.
        /// </summary>
        [AutoMapField(FieldName = "HOUSENUMBER")]
        public Int32 HouseNumber { get; set; }

        [AutoMapField(FieldName = "STATE")]
        public String State { get; set; }

        [AutoMapField(FieldName = "STREET")]
        public String Street { get; set; }

        [AutoMapField(FieldName = "ZIPCODE")]
        public String ZipCode { get; set; }

        [AutoMapField(FieldName = "COMPLEMENT")]
        public String Complement { get; set; }

        [AutoMapField(FieldName = "ADDRESSTYPEID")]
        public AddressType Type { get; set; }

        /// <summary>
        /// ExternalId is a string key kept apart from the numeric Id.
        /// </summary>
        [AutoMapField(FieldName = "ADDRESSUID")]
        public String ExternalId { get; set; }

        [AutoMapField(FieldName = "STATUS")]
        public Char Status { get; set; }
    }
}
