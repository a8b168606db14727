/*
 * Names the column a property is read from, and an optional divisor where 0 means none.
 */
using System;

namespace Norvorio.Payment.DataAccess
{
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class AutoMapFieldAttribute : Attribute
    {
        public string FieldName { get; set; }
        public int DividedBy { get; set; } = 0;
    }
}
