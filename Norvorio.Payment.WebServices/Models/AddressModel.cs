/*
 * Binds an address from a request: Required makes street, district, city, state, country and zip
 * code mandatory, while ExternalId and Complement may be absent and a missing HouseNumber binds as
 * 0. AddressType is checked by its own attribute.
 */
using System.ComponentModel.DataAnnotations;
using Norvorio.Payment.WebServices.Attributes;

namespace Norvorio.Payment.WebServices.Models
{
    public class AddressModel
    {
        public string ExternalId { get; set; }

        [Required]
        public string Street { get; set; }

        public int HouseNumber { get; set; }

        public string Complement { get; set; }

        [Required]
        public string District { get; set; }

        [Required]
        public string City { get; set; }

        [Required]
        public string State { get; set; }

        [Required]
        public string Country { get; set; }

        [Required]
        public string ZipCode { get; set; }

        /// <summary>
        /// 'C' comercial ou 'R' residencial
        /// </summary>
        [AddressType]
        public char AddressType { get; set; }
    }
}
