/*
 * Maps one sale client row. Its ConfigurationId holds the CONFIGURATIONID value that
 * SalesConfiguration uses as its Id.
 */
using Norvorio.Payment.DataAccess;
using System;

namespace Norvorio.Payment.Repositories.Entities
{
    public class SaleClient
    {
        [AutoMapField(FieldName = "SALECLIENTID")]
        public Int64 Id { get; set; }
        [AutoMapField(FieldName = "CONFIGURATIONID")]
        public Int32 ConfigurationId { get; set; }
        [AutoMapField(FieldName = "DESCRIPTION")]
        public String Description { get; set; }
        [AutoMapField(FieldName = "ENABLEANTIFRAUD")]
        public Boolean EnableAntiFraud { get; set; }
        /// <summary>
        /// The property is spelled RedDate but reads the REGDATE column.
        /// </summary>
        [AutoMapField(FieldName = "REGDATE")]
        public DateTime RedDate { get; set; }
        [AutoMapField(FieldName = "SALECLIENTKEY")]
        public String SaleClientKey { get; set; }
        /// <summary>
        /// A single char, so the column must yield one character.
        /// </summary>
        [AutoMapField(FieldName = "STATUS")]
        public char Status { get; set; }
    }
}
