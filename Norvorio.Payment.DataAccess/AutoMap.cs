/*
 * Maps rows of a data reader onto new objects of a class, and builds command parameters from an
 * object's properties, both driven by attributes on those properties. Map reads the reader's
 * column names once, then for each row creates an item and, for each AutoMapFieldAttribute
 * property whose column is present and not DBNull, converts the value to the property's TypeCode,
 * optionally divides it, and sets it through the PropertyControl setter. CreateParameters walks
 * the AutoQueryFieldAttribute properties and keeps those whose Query flags include the requested
 * one. For each, it reads the value and optionally multiplies it, then adds a parameter named with
 * a P_ prefix to the command.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Oracle.ManagedDataAccess.Client;

namespace Norvorio.Payment.DataAccess
{
    internal static class AutoMap
    {
        /// <summary>
        /// Returns an empty list for a null reader; otherwise it reads the reader to its end but
        /// neither closes nor disposes it, which is left to the caller (GetData wraps it in a
        /// using).
        /// </summary>
        internal static List<T> Map<T>(IDataReader pReader) where T : class, new()
        {
            List<T> list = new List<T>();
            if (pReader == null)
            {
                return list;
            }

            // Supplies a factory for new T and the list of attribute/property pairs before the
            // loop, so the per-row work is delegate calls and a lookup per property.
            PreCompiledCache.Analyze<T, AutoMapFieldAttribute>(out Func<T> createNew, out List<Tuple<AutoMapFieldAttribute, PropertyControl>> propertiesControl);

            // Column names are collected once. The set uses the default case-sensitive comparer,
            // so a FieldName must match the column name exactly as the reader reports it. A
            // property whose column is absent from the result set is skipped and keeps whatever
            // value createNew gave it.
            HashSet<string> listColumns = PrepareColumnsControl(pReader);

            while (pReader.Read())
            {
                int field_count = propertiesControl.Count;
                // A fresh item per row, so nothing carries over from one row to the next.
                T item = createNew();
                for (int i = 0; i < field_count; i++)
                {
                    Tuple<AutoMapFieldAttribute, PropertyControl> map = propertiesControl[i];
                    AutoMapFieldAttribute attributeControl = map.Item1;
                    string fieldName = attributeControl.FieldName;

                    if (!listColumns.Contains(fieldName)) continue;

                    PropertyControl propertyControl = map.Item2;
                    TypeCode typeCode = propertyControl.TypeCode;
                    object valueRaw = pReader[fieldName];
                    // A DBNull column leaves the property at its initial value instead of
                    // assigning null, so a nullable property stays null and a non-nullable one
                    // keeps its default.
                    if (valueRaw == System.DBNull.Value) continue;
                    // Converting first makes the boxed value's runtime type match the property's
                    // TypeCode, which the unboxing casts in the switch require. For example, a
                    // value read as a boxed decimal for an Int32 property becomes a boxed int, so
                    // (Int32)valueRaw succeeds instead of throwing InvalidCastException. A value
                    // outside the target range, such as 300 for a Byte property, throws
                    // OverflowException here.
                    if (typeCode != TypeCode.Object)
                    {
                        valueRaw = Convert.ChangeType(valueRaw, typeCode);
                    }

                    // TypeCodes without a case, such as DBNull or Empty, fall out of the switch
                    // and leave the property unset. A boxed non-null value unboxes to either its
                    // type or that type's nullable form, which is why each nullable branch can
                    // cast the same object.
                    switch (typeCode)
                    {
                        case TypeCode.Boolean:
                            if (propertyControl.IsNullableProperty)
                            {
                                propertyControl.SetDelegate<T, Boolean?>(item, (bool?)valueRaw);
                            }
                            else
                            {
                                propertyControl.SetDelegate<T, Boolean>(item, (Boolean)valueRaw);
                            }
                            break;
                        case TypeCode.Byte:
                            if (propertyControl.IsNullableProperty)
                            {
                                propertyControl.SetDelegate<T, Byte?>(item, (byte?)valueRaw);
                            }
                            else
                            {
                                propertyControl.SetDelegate<T, Byte>(item, (Byte)valueRaw);
                            }
                            break;
                        case TypeCode.Char:
                            if (propertyControl.IsNullableProperty)
                            {
                                propertyControl.SetDelegate<T, Char?>(item, (char?)valueRaw);
                            }
                            else
                            {
                                propertyControl.SetDelegate<T, Char>(item, (Char)valueRaw);
                            }
                            break;
                        case TypeCode.DateTime:
                            if (propertyControl.IsNullableProperty)
                            {
                                propertyControl.SetDelegate<T, DateTime?>(item, (DateTime?)valueRaw);
                            }
                            else
                            {
                                propertyControl.SetDelegate<T, DateTime>(item, (DateTime)valueRaw);
                            }
                            break;
                        case TypeCode.Decimal:
                            // Decimal, Double, Single and the signed and unsigned integer types of
                            // 16 bits and up pass through VerifyDivideBy, which converts back to
                            // the same TypeCode so the cast below still matches; Byte, SByte,
                            // Char, Boolean and DateTime are never scaled.
                            valueRaw = VerifyDivideBy(attributeControl, propertyControl, valueRaw);
                            if (propertyControl.IsNullableProperty)
                            {
                                propertyControl.SetDelegate<T, Decimal?>(item, (decimal?)valueRaw);
                            }
                            else
                            {
                                propertyControl.SetDelegate<T, Decimal>(item, (Decimal)valueRaw);
                            }
                            break;
                        case TypeCode.Double:
                            valueRaw = VerifyDivideBy(attributeControl, propertyControl, valueRaw);
                            if (propertyControl.IsNullableProperty)
                            {
                                propertyControl.SetDelegate<T, Double?>(item, (double?)valueRaw);
                            }
                            else
                            {
                                propertyControl.SetDelegate<T, Double>(item, (Double)valueRaw);
                            }
                            break;
                        case TypeCode.Int16:
                            valueRaw = VerifyDivideBy(attributeControl, propertyControl, valueRaw);
                            if (propertyControl.IsNullableProperty)
                            {
                                propertyControl.SetDelegate<T, Int16?>(item, (short?)valueRaw);
                            }
                            else
                            {
                                propertyControl.SetDelegate<T, Int16>(item, (Int16)valueRaw);
                            }
                            break;
                        case TypeCode.Int32:
                            valueRaw = VerifyDivideBy(attributeControl, propertyControl, valueRaw);
                            if (propertyControl.IsNullableProperty)
                            {
                                propertyControl.SetDelegate<T, Int32?>(item, (Int32?)valueRaw);
                            }
                            else
                            {
                                propertyControl.SetDelegate<T, Int32>(item, (Int32)valueRaw);
                            }
                            break;
                        case TypeCode.Int64:
                            valueRaw = VerifyDivideBy(attributeControl, propertyControl, valueRaw);
                            if (propertyControl.IsNullableProperty)
                            {
                                propertyControl.SetDelegate<T, Int64?>(item, (Int64?)valueRaw);
                            }
                            else
                            {
                                propertyControl.SetDelegate<T, Int64>(item, (Int64)valueRaw);
                            }
                            break;
                        case TypeCode.Object:
                            // Object-typed properties get the reader's value as is, with no
                            // conversion or scaling.
                            propertyControl.SetDelegate<T, object>(item, valueRaw);
                            break;
                        case TypeCode.SByte:
                            if (propertyControl.IsNullableProperty)
                            {
                                propertyControl.SetDelegate<T, SByte?>(item, (sbyte?)valueRaw);
                            }
                            else
                            {
                                propertyControl.SetDelegate<T, SByte>(item, (SByte)valueRaw);
                            }
                            break;
                        case TypeCode.Single:
                            valueRaw = VerifyDivideBy(attributeControl, propertyControl, valueRaw);
                            if (propertyControl.IsNullableProperty)
                            {
                                propertyControl.SetDelegate<T, Single?>(item, (float?)valueRaw);
                            }
                            else
                            {
                                propertyControl.SetDelegate<T, Single>(item, (Single)valueRaw);
                            }
                            break;
                        case TypeCode.String:
                            // Strings have no nullable form, so one setter serves every case; a
                            // DBNull string column was already skipped above.
                            propertyControl.SetDelegate<T, String>(item, (String)valueRaw);
                            break;
                        case TypeCode.UInt16:
                            valueRaw = VerifyDivideBy(attributeControl, propertyControl, valueRaw);
                            if (propertyControl.IsNullableProperty)
                            {
                                propertyControl.SetDelegate<T, UInt16?>(item, (ushort?)valueRaw);
                            }
                            else
                            {
                                propertyControl.SetDelegate<T, UInt16>(item, (UInt16)valueRaw);
                            }
                            break;
                        case TypeCode.UInt32:
                            valueRaw = VerifyDivideBy(attributeControl, propertyControl, valueRaw);
                            if (propertyControl.IsNullableProperty)
                            {
                                propertyControl.SetDelegate<T, UInt32?>(item, (uint?)valueRaw);
                            }
                            else
                            {
                                propertyControl.SetDelegate<T, UInt32>(item, (UInt32)valueRaw);
                            }
                            break;
                        case TypeCode.UInt64:
                            valueRaw = VerifyDivideBy(attributeControl, propertyControl, valueRaw);
                            if (propertyControl.IsNullableProperty)
                            {
                                propertyControl.SetDelegate<T, UInt64?>(item, (ulong?)valueRaw);
                            }
                            else
                            {
                                propertyControl.SetDelegate<T, UInt64>(item, (UInt64)valueRaw);
                            }
                            break;
                    }
                }
                // The item is added after all its properties are set, so the list holds one item
                // per row read, in reader order.
                list.Add(item);
            }
            return list;
        }

        /// <summary>
        /// Does nothing when the command is null. A null pObject is allowed: GetPropertyValueByType
        /// then yields DBNull for every property. Parameters are appended in the order of the
        /// analyzed property list, which matters when the command binds by position.
        /// </summary>
        internal static void CreateParameters<T>(T pObject, BaseCommand pCommand, QueryType pQuery) where T : class, new()
        {
            if (pCommand == null) return;

            PreCompiledCache.Analyze<T, AutoQueryFieldAttribute>(out List<Tuple<AutoQueryFieldAttribute, PropertyControl>> propertiesControl);

            for (int i = 0, field_count = propertiesControl.Count; i < field_count; i++)
            {
                Tuple<AutoQueryFieldAttribute, PropertyControl> map = propertiesControl[i];
                AutoQueryFieldAttribute attributeControl = map.Item1;
                // HasFlag requires every bit of pQuery to be set in the attribute's Query, so a
                // property tagged for several query kinds is included for each of them.
                if (!attributeControl.Query.HasFlag(pQuery)) continue;

                // For example, FieldName "AMOUNT" becomes the parameter name "P_AMOUNT".
                string fieldName = "P_" + attributeControl.FieldName;
                PropertyControl propertyControl = map.Item2;

                // The value is read for every direction, but only Input and InputOutput pass it
                // on; Output and ReturnValue parameters get only type and size.
                object valueRaw = GetPropertyValueByType(pObject,
                    propertyControl,
                    attributeControl);

                switch (attributeControl.Direction)
                {
                    case ParameterDirection.Input:
                        pCommand.AddInputParameter(fieldName, attributeControl.FieldType, valueRaw,
                            attributeControl.Size);
                        break;
                    case ParameterDirection.InputOutput:
                        pCommand.AddInputOutputParameter(fieldName, attributeControl.FieldType, valueRaw,
                            attributeControl.Size);
                        break;
                    case ParameterDirection.Output:
                        pCommand.AddOutputParameter(fieldName, attributeControl.FieldType,
                            attributeControl.Size);
                        break;
                    case ParameterDirection.ReturnValue:
                        pCommand.AddReturnParameter(fieldName, attributeControl.FieldType,
                            attributeControl.Size);
                        break;
                    default:
                        // Any other direction stops with NotImplementedException, and parameters
                        // added before it stay on the command.
                        throw new NotImplementedException("This type was not implemented.");
                }
            }
        }

        /// <summary>
        /// Reads the property through the getter delegate matching its TypeCode and nullability and
        /// boxes the result. Numeric types are then scaled by MultiplyBy. A null pObject, a null
        /// value or an empty string becomes DBNull.Value, so the provider sends a database NULL.
        /// </summary>
        private static object GetPropertyValueByType<T>(T pObject, PropertyControl pPropertyControl, AutoQueryFieldAttribute pMap) where T : class, new()
        {
            object result;
            if (pObject != null)
            {
                switch (pPropertyControl.TypeCode)
                {
                    case TypeCode.Boolean:
                        result = pPropertyControl.IsNullableProperty
                            ? pPropertyControl.GetDelegate<T, bool?>(pObject)
                            : pPropertyControl.GetDelegate<T, bool>(pObject);
                        break;
                    case TypeCode.Byte:
                        result = pPropertyControl.IsNullableProperty
                            ? pPropertyControl.GetDelegate<T, byte?>(pObject)
                            : pPropertyControl.GetDelegate<T, byte>(pObject);
                        break;
                    case TypeCode.Char:
                        result = pPropertyControl.IsNullableProperty
                            ? pPropertyControl.GetDelegate<T, char?>(pObject)
                            : pPropertyControl.GetDelegate<T, char>(pObject);
                        break;
                    case TypeCode.DateTime:
                        result = pPropertyControl.IsNullableProperty
                            ? pPropertyControl.GetDelegate<T, DateTime?>(pObject)
                            : pPropertyControl.GetDelegate<T, DateTime>(pObject);
                        break;
                    case TypeCode.Decimal:
                        result = pPropertyControl.IsNullableProperty
                            ? pPropertyControl.GetDelegate<T, decimal?>(pObject)
                            : pPropertyControl.GetDelegate<T, decimal>(pObject);
                        // Decimal, Double, Single and the integer types from 16 bits up are
                        // scaled; a null nullable value passes through unchanged and becomes
                        // DBNull below.
                        result = AutoQueryMultiplyBy(pMap, pPropertyControl, result);
                        break;
                    case TypeCode.Double:
                        result = pPropertyControl.IsNullableProperty
                            ? pPropertyControl.GetDelegate<T, double?>(pObject)
                            : pPropertyControl.GetDelegate<T, double>(pObject);
                        result = AutoQueryMultiplyBy(pMap, pPropertyControl, result);
                        break;
                    case TypeCode.Int16:
                        result = pPropertyControl.IsNullableProperty
                            ? pPropertyControl.GetDelegate<T, short?>(pObject)
                            : pPropertyControl.GetDelegate<T, short>(pObject);
                        result = AutoQueryMultiplyBy(pMap, pPropertyControl, result);
                        break;
                    case TypeCode.Int32:
                        result = pPropertyControl.IsNullableProperty
                            ? pPropertyControl.GetDelegate<T, int?>(pObject)
                            : pPropertyControl.GetDelegate<T, int>(pObject);
                        result = AutoQueryMultiplyBy(pMap, pPropertyControl, result);
                        break;
                    case TypeCode.Int64:
                        result = pPropertyControl.IsNullableProperty
                            ? pPropertyControl.GetDelegate<T, long?>(pObject)
                            : pPropertyControl.GetDelegate<T, long>(pObject);
                        result = AutoQueryMultiplyBy(pMap, pPropertyControl, result);
                        break;
                    case TypeCode.Object:
                        result = pPropertyControl.GetDelegate<T, object>(pObject);
                        break;
                    case TypeCode.SByte:
                        result = pPropertyControl.IsNullableProperty
                            ? pPropertyControl.GetDelegate<T, sbyte?>(pObject)
                            : pPropertyControl.GetDelegate<T, sbyte>(pObject);
                        break;
                    case TypeCode.Single:
                        result = pPropertyControl.IsNullableProperty
                            ? pPropertyControl.GetDelegate<T, float?>(pObject)
                            : pPropertyControl.GetDelegate<T, float>(pObject);
                        result = AutoQueryMultiplyBy(pMap, pPropertyControl, result);
                        break;
                    case TypeCode.String:
                        result = pPropertyControl.GetDelegate<T, string>(pObject);
                        break;
                    case TypeCode.UInt16:
                        result = pPropertyControl.IsNullableProperty
                            ? pPropertyControl.GetDelegate<T, ushort?>(pObject)
                            : pPropertyControl.GetDelegate<T, ushort>(pObject);
                        result = AutoQueryMultiplyBy(pMap, pPropertyControl, result);
                        break;
                    case TypeCode.UInt32:
                        result = pPropertyControl.IsNullableProperty
                            ? pPropertyControl.GetDelegate<T, uint?>(pObject)
                            : pPropertyControl.GetDelegate<T, uint>(pObject);
                        result = AutoQueryMultiplyBy(pMap, pPropertyControl, result);
                        break;
                    case TypeCode.UInt64:
                        result = pPropertyControl.IsNullableProperty
                            ? pPropertyControl.GetDelegate<T, ulong?>(pObject)
                            : pPropertyControl.GetDelegate<T, ulong>(pObject);
                        result = AutoQueryMultiplyBy(pMap, pPropertyControl, result);
                        break;
                    // A DBNull-typed property sends DBNull without reading the property.
                    case TypeCode.DBNull:
                        result = System.DBNull.Value;
                        break;
                    default:
                        // TypeCodes without a case, such as Empty, throw instead of sending a
                        // value.
                        throw new NotImplementedException("This type was not implemented.");
                }

                // An empty string is sent as NULL as well, so this path never binds ""; the check
                // runs after scaling, so a null that passed through scaling is caught too.
                if (result == null || (result is string && string.IsNullOrEmpty(result as string)))
                {
                    result = System.DBNull.Value;
                }
            }
            else
            {
                result = System.DBNull.Value;
            }
            return result;
        }

        /// <summary>
        /// Takes the ColumnName of each row in the reader's schema table; duplicate column names in
        /// the result set collapse into one entry.
        /// </summary>
        private static HashSet<string> PrepareColumnsControl(IDataReader pReader)
        {
            DataTable colSchema = pReader.GetSchemaTable();
            HashSet<string> column_names = new HashSet<string>();
            for (int i = 0, field_count = colSchema.Rows.Count; i < field_count; i++)
            {
                column_names.Add(colSchema.Rows[i]["ColumnName"].ToString());
            }
            return column_names;
        }

        /// <summary>
        /// A DividedBy of 0 leaves the value unchanged. Otherwise the value is parsed from its
        /// string form into a double, divided, and converted back to the property's TypeCode. For
        /// example, 12345 read into a decimal property with DividedBy 100 becomes 123.45; into an
        /// Int32 property, Convert rounds that to 123. A value that does not parse is returned
        /// unchanged.
        /// </summary>
        private static object VerifyDivideBy(AutoMapFieldAttribute pMap, PropertyControl pPropertyControl, object pValue)
        {
            if (pMap.DividedBy != 0)
            {
                if (pValue != null && double.TryParse(pValue.ToString(), out double valueRaw))
                {
                    pValue = valueRaw / pMap.DividedBy;
                    pValue = Convert.ChangeType(pValue, pPropertyControl.TypeCode);
                }
            }

            return pValue;
        }

        /// <summary>
        /// The outgoing counterpart of VerifyDivideBy. With MultiplyBy 100, a decimal 123.45 is
        /// sent as 12345, and the product is converted back to the property's TypeCode. A
        /// MultiplyBy of 0, a null value or an unparsable one leaves the value as is.
        /// </summary>
        private static object AutoQueryMultiplyBy(AutoQueryFieldAttribute pQuery, PropertyControl pPropertyControl, object pValue)
        {
            if (pQuery.MultiplyBy != 0)
            {
                if (pValue != null && double.TryParse(pValue.ToString(), out double valueRaw))
                {
                    pValue = valueRaw * pQuery.MultiplyBy;
                    pValue = Convert.ChangeType(pValue, pPropertyControl.TypeCode);
                }
            }

            return pValue;
        }
    }
}
