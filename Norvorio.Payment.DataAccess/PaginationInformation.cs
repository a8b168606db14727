using System;
using Oracle.ManagedDataAccess.Client;

namespace Norvorio.Payment.DataAccess
{
    /// <summary>
    /// <para>Made for Web Site Controller pagination operations.</para>
    /// </summary>
    public enum SortOrder : sbyte { DESC = -1, UNDEFINED = 0, ASC = 1 }

    /// <summary>
    /// <para>Made for Web Site Controller pagination operations.</para>
    /// </summary>
    [Flags]
    public enum QueryType : byte { None = 0x00, Select = 0x01, Insert = 0x02, Update = 0x04, Delete = 0x08 }
}
