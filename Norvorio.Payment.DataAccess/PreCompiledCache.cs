/*
 * Caches compiled expression-tree delegates that create model objects and read or write their
 * attribute-marked properties, so reflection runs once per model type instead of on every use.
 * Analyze is the entry point: it asks two concurrent dictionaries for a parameterless constructor
 * per model type and for a list of (attribute, PropertyControl) pairs per model and attribute
 * type, building missing entries through PreCompiledControl. PreCompiledControl scans the
 * properties, classifies each one by TypeCode and nullability, and compiles typed getter and
 * setter lambdas. PropertyControl stores those lambdas untyped and casts them back when called.
 * ConvertToString walks the same cached list to write one "Name: value" line per property. Entries
 * are built lazily on first request, shared by every caller and never removed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;

namespace Norvorio.Payment.DataAccess
{
    /// <summary>
    /// PreCompiled reflection 
    /// </summary>
    public static class PreCompiledCache
    {
        #region Fields

        /// <summary>
        /// Values are Func&lt;T&gt; delegates stored as plain Delegate so that one dictionary can
        /// serve every model type; the key is always typeof(T), which is what makes the cast in
        /// Analyze valid.
        /// </summary>
        private static ConcurrentDictionary<Type, Delegate> _constructorsCache;
        /// <summary>
        /// Keyed by model type and attribute type, so one T can be analyzed with several Z, each
        /// with its own list.
        /// </summary>
        private static ConcurrentDictionary<Tuple<Type, Type>, Object> _propertiesCache;
        private static Object _addObjectLock;

        #endregion

        #region Ctor

        /// <summary>
        /// The runtime runs a static constructor once, before the first member access, so both
        /// dictionaries exist before any Analyze call reaches GetOrAdd.
        /// </summary>
        static PreCompiledCache()
        {
            _constructorsCache = new ConcurrentDictionary<Type, Delegate>();
            _propertiesCache = new ConcurrentDictionary<Tuple<Type, Type>, Object>();
            _addObjectLock = new object();
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Both out parameters are always assigned on success. The constructor delegate returns a
        /// new T on each call, while the property list is one shared instance per (T, Z).
        /// </summary>
        public static void Analyze<T, Z>(out Func<T> pConstructor, out List<Tuple<Z, PropertyControl>> pPropertiesManipulator) where T : class, new() where Z : Attribute
        {
            Type _type = (typeof(T));
            // GetOrAdd may run the factory more than once when threads ask for the same new type
            // at the same time; only one result is stored, and every caller gets that stored
            // delegate.
            pConstructor = (Func<T>)_constructorsCache.GetOrAdd(_type, CreateModelConstructor<T>);
            Analyze<T, Z>(out pPropertiesManipulator); // Pozisyonun degismemesine dikkat edelim
        }

        /// <summary>
        /// The list returned here is the same instance for every caller with the same T and Z.
        /// Changing it, or the PropertyControl objects in it through their public setters, changes
        /// what every later caller sees.
        /// </summary>
        public static void Analyze<T, Z>(out List<Tuple<Z, PropertyControl>> pPropertiesManipulator) where T : class, new() where Z : Attribute
        {
            Type _type = (typeof(T));
            // If building the readers throws, for example on an unsupported property type, nothing
            // is stored. Every later call for that T rebuilds and throws again.
            pPropertiesManipulator = (List<Tuple<Z, PropertyControl>>)_propertiesCache.GetOrAdd(Tuple.Create(_type, typeof(Z)), CreateModelReaders<T, Z>);// Pozisyonun degismemesine dikkat edelim
        }

        //Reserved for monitoring.
        public static string ConvertToString<T, Z>(T pEntity, Func<object, string> pAnalyzeObject = null) where T : class, new() where Z : Attribute
        {
            List<Tuple<Z, PropertyControl>> propertManipulators; PropertyControl propControl; object objValue; string strValue;
            UInt16 @ushort; UInt32 @uint; UInt64 @ulong; DateTime @datetime; SByte @sbyte; Int64 @long; Int32 @int; Int16 @short; Double @double; Decimal @decimal;
            Char @char; Byte @byte; Boolean @bool; Single @float; UInt16? nullable_ushort; UInt32? nullable_uint; UInt64? nullable_ulong; DateTime? nullable_datetime; SByte? nullable_sbyte; Int64? nullable_long;
            Int32? nullable_int; Int16? nullable_short; Double? nullable_double; Decimal? nullable_decimal; Char? nullable_char; Byte? nullable_byte; Boolean? nullable_bool;
            Single? nullable_float;

            // The callback is consulted only for properties classified as TypeCode.Object; every
            // other branch formats with ToString.
            var _isFuncExist = (pAnalyzeObject != null);
            StringBuilder _sb = new StringBuilder();
            // Builds or reuses the same cached list as Analyze, kept per T and Z.
            Analyze<T, Z>(out propertManipulators);

            // The count is read once because the cached list is not expected to change while it is
            // walked.
            var count = propertManipulators.Count;
            for (int i = 0; i < count; i++)
            {
                propControl = propertManipulators[i].Item2;
                // The name and separator are written before the value is known. When a nullable
                // has no value, or a string is null or empty, only the line break follows.
                _sb.Append(propControl.PropertyName);
                _sb.Append(": ");
                // The position right after ": " is recorded so the check after the switch can tell
                // whether any branch wrote a value.
                var _valueStart = _sb.Length;
                // Each branch must read with the same Z that CreateModelReaders used when
                // compiling the getter for this TypeCode and nullability. GetDelegate casts with
                // "as", so a mismatch gives null and the Invoke throws NullReferenceException. A
                // null pEntity also fails inside the compiled getter.
                switch (propControl.TypeCode)
                {
                    case TypeCode.Boolean:
                        // Nullable properties are read as T?, and a missing value writes nothing
                        // here, which leaves the line break to the check after the switch.
                        if (propControl.IsNullableProperty)
                        {
                            nullable_bool = propControl.GetDelegate<T, Boolean?>(pEntity);
                            if (nullable_bool.HasValue)
                                _sb.AppendLine(nullable_bool.ToString());
                        }
                        else
                        {
                            @bool = propControl.GetDelegate<T, Boolean>(pEntity);
                            _sb.AppendLine(@bool.ToString());
                        }
                        break;
                    case TypeCode.Byte:
                        if (propControl.IsNullableProperty)
                        {
                            nullable_byte = propControl.GetDelegate<T, Byte?>(pEntity);
                            if (nullable_byte.HasValue)
                                _sb.AppendLine(nullable_byte.ToString());
                        }
                        else
                        {
                            @byte = propControl.GetDelegate<T, Byte>(pEntity);
                            _sb.AppendLine(@byte.ToString());
                        }
                        break;
                    case TypeCode.Char:
                        if (propControl.IsNullableProperty)
                        {
                            nullable_char = propControl.GetDelegate<T, Char?>(pEntity);
                            if (nullable_char.HasValue)
                                _sb.AppendLine(nullable_char.ToString());
                        }
                        else
                        {
                            @char = propControl.GetDelegate<T, Char>(pEntity);
                            _sb.AppendLine(@char.ToString());
                        }
                        break;
                    case TypeCode.DateTime:
                        if (propControl.IsNullableProperty)
                        {
                            nullable_datetime = propControl.GetDelegate<T, DateTime?>(pEntity);
                            // DateTime.ToString and the numeric ToString calls use the current
                            // culture. A decimal 12.5 can come out as "12,5" under a culture whose
                            // decimal separator is a comma, so the output differs between
                            // machines.
                            if (nullable_datetime.HasValue)
                                _sb.AppendLine(nullable_datetime.ToString());
                        }
                        else
                        {
                            @datetime = propControl.GetDelegate<T, DateTime>(pEntity);
                            _sb.AppendLine(@datetime.ToString());
                        }
                        break;
                    case TypeCode.Decimal:
                        if (propControl.IsNullableProperty)
                        {
                            nullable_decimal = propControl.GetDelegate<T, Decimal?>(pEntity);
                            if (nullable_decimal.HasValue)
                                _sb.AppendLine(nullable_decimal.ToString());
                        }
                        else
                        {
                            @decimal = propControl.GetDelegate<T, Decimal>(pEntity);
                            _sb.AppendLine(@decimal.ToString());
                        }
                        break;
                    case TypeCode.Double:
                        if (propControl.IsNullableProperty)
                        {
                            nullable_double = propControl.GetDelegate<T, Double?>(pEntity);
                            if (nullable_double.HasValue)
                                _sb.AppendLine(nullable_double.ToString());
                        }
                        else
                        {
                            @double = propControl.GetDelegate<T, Double>(pEntity);
                            _sb.AppendLine(@double.ToString());
                        }
                        break;
                    case TypeCode.Int16:
                        if (propControl.IsNullableProperty)
                        {
                            nullable_short = propControl.GetDelegate<T, Int16?>(pEntity);
                            if (nullable_short.HasValue)
                                _sb.AppendLine(nullable_short.ToString());
                        }
                        else
                        {
                            @short = propControl.GetDelegate<T, Int16>(pEntity);
                            _sb.AppendLine(@short.ToString());
                        }
                        break;
                    case TypeCode.Int32:
                        if (propControl.IsNullableProperty)
                        {
                            nullable_int = propControl.GetDelegate<T, Int32?>(pEntity);
                            if (nullable_int.HasValue)
                                _sb.AppendLine(nullable_int.ToString());
                        }
                        else
                        {
                            @int = propControl.GetDelegate<T, Int32>(pEntity);
                            _sb.AppendLine(@int.ToString());
                        }
                        break;
                    case TypeCode.Int64:
                        if (propControl.IsNullableProperty)
                        {
                            nullable_long = propControl.GetDelegate<T, Int64?>(pEntity);
                            if (nullable_long.HasValue)
                                _sb.AppendLine(nullable_long.ToString());
                        }
                        else
                        {
                            @long = propControl.GetDelegate<T, Int64>(pEntity);
                            _sb.AppendLine(@long.ToString());
                        }
                        break;
                    case TypeCode.Object:
                        // This branch ignores IsNullableProperty. A Nullable of a struct whose
                        // code is Object, such as Guid?, is read as a boxed object, and boxing a
                        // nullable with no value gives null.
                        objValue = propControl.GetDelegate<T, Object>(pEntity);
                        // When a callback is given, it also receives null values and must handle
                        // them. Its result is appended even when it is null or empty, and
                        // AppendLine then writes just the line break.
                        if (_isFuncExist)
                            _sb.AppendLine(pAnalyzeObject(objValue));
                        else if (objValue != null)
                            _sb.AppendLine(objValue.ToString());
                        break;
                    case TypeCode.SByte:
                        if (propControl.IsNullableProperty)
                        {
                            nullable_sbyte = propControl.GetDelegate<T, SByte?>(pEntity);
                            if (nullable_sbyte.HasValue)
                                _sb.AppendLine(nullable_sbyte.ToString());
                        }
                        else
                        {
                            @sbyte = propControl.GetDelegate<T, SByte>(pEntity);
                            _sb.AppendLine(@sbyte.ToString());
                        }
                        break;
                    case TypeCode.Single:
                        if (propControl.IsNullableProperty)
                        {
                            nullable_float = propControl.GetDelegate<T, Single?>(pEntity);
                            if (nullable_float.HasValue)
                                _sb.AppendLine(nullable_float.ToString());
                        }
                        else
                        {
                            @float = propControl.GetDelegate<T, Single>(pEntity);
                            _sb.AppendLine(@float.ToString());
                        }
                        break;
                    case TypeCode.String:
                        // Null and empty strings are treated alike. A string of spaces is printed
                        // as is, and a string containing line breaks spreads the entry over
                        // several lines.
                        strValue = propControl.GetDelegate<T, String>(pEntity);
                        if (!string.IsNullOrEmpty(strValue))
                            _sb.AppendLine(strValue);
                        break;
                    case TypeCode.UInt16:
                        if (propControl.IsNullableProperty)
                        {
                            nullable_ushort = propControl.GetDelegate<T, UInt16?>(pEntity);
                            if (nullable_ushort.HasValue)
                                _sb.AppendLine(nullable_ushort.ToString());
                        }
                        else
                        {
                            @ushort = propControl.GetDelegate<T, UInt16>(pEntity);
                            _sb.AppendLine(@ushort.ToString());
                        }
                        break;
                    case TypeCode.UInt32:
                        if (propControl.IsNullableProperty)
                        {
                            nullable_uint = propControl.GetDelegate<T, UInt32?>(pEntity);
                            if (nullable_uint.HasValue)
                                _sb.AppendLine(nullable_uint.ToString());
                        }
                        else
                        {
                            @uint = propControl.GetDelegate<T, UInt32>(pEntity);
                            _sb.AppendLine(@uint.ToString());
                        }
                        break;
                    case TypeCode.UInt64:
                        if (propControl.IsNullableProperty)
                        {
                            nullable_ulong = propControl.GetDelegate<T, UInt64?>(pEntity);
                            if (nullable_ulong.HasValue)
                                _sb.AppendLine(nullable_ulong.ToString());
                        }
                        else
                        {
                            @ulong = propControl.GetDelegate<T, UInt64>(pEntity);
                            _sb.AppendLine(@ulong.ToString());
                        }
                        break;
                    // CreateModelReaders throws for these codes before caching anything, so this
                    // is reached only when TypeCode was changed through its public setter. The
                    // text built so far is then lost, because nothing is returned.
                    case TypeCode.DBNull:
                    case TypeCode.Empty:
                    default: throw new NotImplementedException("This type was not implemented.");
                }
                // Example: with decimal Amount = 12.5, string Note = null and int? Count = null,
                // the result is "Amount: 12.5", "Note: " and "Count: ", each ended by
                // Environment.NewLine. Every marked property therefore gets its own line, even
                // when it has no value.
                if (_sb.Length == _valueStart) _sb.AppendLine();
            }
            // When T has no property carrying Z, the list is empty and the result is an empty
            // string. Otherwise the text ends with a line break.
            return _sb.ToString();
        }

        #endregion

        #region Create Methods

        /// <summary>
        /// The signature matches the Func&lt;Type, Delegate&gt; factory that GetOrAdd expects. The
        /// Func&lt;T&gt; it returns is stored untyped and cast back in Analyze.
        /// </summary>
        private static Delegate CreateModelConstructor<T>(Type pType) where T : class, new()
        {
            return PreCompiledControl.CreateModelConstructor<T>();
        }

        /// <summary>
        /// The key parameter is unused, as in CreateModelConstructor. The list is returned as
        /// object because the cache stores lists for many different Z.
        /// </summary>
        private static object CreateModelReaders<T, Z>(Tuple<Type, Type> pKey) where T : class, new() where Z : Attribute
        {
            return PreCompiledControl.CreateModelReaders<T, Z>();
        } 

        #endregion
    }

    /// <summary>
    /// PreCompiled Control
    /// </summary>
    internal static class PreCompiledControl
    {
        #region Model Creation

        /// <summary>
        /// Extracts all informations of T property creation over Reflection
        /// </summary>
        /// <typeparam name="T">Generic Type</typeparam>
        /// <typeparam name="Z">Description attribute</typeparam>
        /// <returns>All informations of delegates in property</returns>
        internal static List<Tuple<Z, PropertyControl>> CreateModelReaders<T, Z>() where T : class, new() where Z : Attribute
        {
            // Scans public and non-public instance properties and keeps only those carrying Z,
            // including inherited attributes. GetProperties guarantees no particular order, so
            // ConvertToString output order follows whatever reflection returns. A getter is compiled
            // for every kept property, and a setter for those that have one; a property without a
            // setter gets none.
            Type _type = typeof(T);
            Z _descriptionAttribute; PropertyControl _propertyControl; UInt32 _counter; PropertyInfo _propertyInfo; bool _isNullableProperty; Type _propertyType;
            List<Tuple<Z, PropertyControl>> _extensionList = new List<Tuple<Z, PropertyControl>>();
            // Static properties are excluded. Public and non-public instance properties are both
            // candidates, so a private property marked with Z gets compiled accessors too.
            var _propertyInfos = _type.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            {
                _counter = (uint)_propertyInfos.Length;
                for (int i = 0; i < _counter; i++)
                {
                    _propertyInfo = _propertyInfos[i];
                    // The true argument also searches attributes inherited from an overridden base
                    // property. Attribute types that derive from Z also match. If more than one
                    // matching attribute is found on one property, GetCustomAttribute throws
                    // AmbiguousMatchException, which fails the whole scan.
                    _descriptionAttribute = _propertyInfo.GetCustomAttribute<Z>(true);
                    if (_descriptionAttribute != null)
                    {
                        _propertyControl = new PropertyControl();
                        // The tuple is added before the PropertyControl is filled in. This works
                        // because the tuple holds a reference, and any exception further down
                        // discards the whole list anyway.
                        _extensionList.Add(new Tuple<Z, PropertyControl>(_descriptionAttribute, _propertyControl));
                        _propertyControl.PropertyName = _propertyInfo.Name;
                        _propertyType = _propertyInfo.PropertyType;
                        // Example: int? is generic with definition Nullable<>, so it is flagged
                        // nullable. List<int> is generic but has a different definition, so it is
                        // not flagged and later classifies as Object.
                        _isNullableProperty = _propertyType.IsGenericType && _propertyType.GetGenericTypeDefinition() == typeof(Nullable<>);
                        _propertyControl.IsNullableProperty = _isNullableProperty;
                        // Type.GetTypeCode reports an enum by its underlying type. An enum
                        // declared as byte gives TypeCode.Byte, and the accessors below then
                        // convert between the enum and byte.
                        if (_isNullableProperty) // Is Nullable
                            _propertyControl.TypeCode = Type.GetTypeCode(Nullable.GetUnderlyingType(_propertyInfo.PropertyType));
                        else
                            _propertyControl.TypeCode = Type.GetTypeCode(_propertyInfo.PropertyType);

                        // Each case compiles the setter and getter with Z set to the CLR type
                        // named by the code, using the T? form when the property is nullable. The
                        // setter may come back null, and the getter is always built.
                        switch (_propertyControl.TypeCode)
                        {
                            case TypeCode.Boolean:
                                if (_isNullableProperty)
                                {
                                    _propertyControl.DefineSetDelegate(CreateSetDelegate<T, Boolean?>(_propertyInfo));
                                    _propertyControl.DefineGetDelegate(CreateGetDelegate<T, Boolean?>(_propertyInfo));
                                }
                                else
                                {
                                    _propertyControl.DefineSetDelegate(CreateSetDelegate<T, Boolean>(_propertyInfo));
                                    _propertyControl.DefineGetDelegate(CreateGetDelegate<T, Boolean>(_propertyInfo));
                                }
                                break;
                            case TypeCode.Byte:
                                if (_isNullableProperty)
                                {
                                    _propertyControl.DefineSetDelegate(CreateSetDelegate<T, Byte?>(_propertyInfo));
                                    _propertyControl.DefineGetDelegate(CreateGetDelegate<T, Byte?>(_propertyInfo));
                                }
                                else
                                {
                                    _propertyControl.DefineSetDelegate(CreateSetDelegate<T, Byte>(_propertyInfo));
                                    _propertyControl.DefineGetDelegate(CreateGetDelegate<T, Byte>(_propertyInfo));
                                }
                                break;
                            case TypeCode.Char:
                                if (_isNullableProperty)
                                {
                                    _propertyControl.DefineSetDelegate(CreateSetDelegate<T, Char?>(_propertyInfo));
                                    _propertyControl.DefineGetDelegate(CreateGetDelegate<T, Char?>(_propertyInfo));
                                }
                                else
                                {
                                    _propertyControl.DefineSetDelegate(CreateSetDelegate<T, Char>(_propertyInfo));
                                    _propertyControl.DefineGetDelegate(CreateGetDelegate<T, Char>(_propertyInfo));
                                }
                                break;
                            case TypeCode.DateTime:
                                if (_isNullableProperty)
                                {
                                    _propertyControl.DefineSetDelegate(CreateSetDelegate<T, DateTime?>(_propertyInfo));
                                    _propertyControl.DefineGetDelegate(CreateGetDelegate<T, DateTime?>(_propertyInfo));
                                }
                                else
                                {
                                    _propertyControl.DefineSetDelegate(CreateSetDelegate<T, DateTime>(_propertyInfo));
                                    _propertyControl.DefineGetDelegate(CreateGetDelegate<T, DateTime>(_propertyInfo));
                                }
                                break;
                            case TypeCode.Decimal:
                                if (_isNullableProperty)
                                {
                                    _propertyControl.DefineSetDelegate(CreateSetDelegate<T, Decimal?>(_propertyInfo));
                                    _propertyControl.DefineGetDelegate(CreateGetDelegate<T, Decimal?>(_propertyInfo));
                                }
                                else
                                {
                                    _propertyControl.DefineSetDelegate(CreateSetDelegate<T, Decimal>(_propertyInfo));
                                    _propertyControl.DefineGetDelegate(CreateGetDelegate<T, Decimal>(_propertyInfo));
                                }
                                break;
                            case TypeCode.Double:
                                if (_isNullableProperty)
                                {
                                    _propertyControl.DefineSetDelegate(CreateSetDelegate<T, Double?>(_propertyInfo));
                                    _propertyControl.DefineGetDelegate(CreateGetDelegate<T, Double?>(_propertyInfo));
                                }
                                else
                                {
                                    _propertyControl.DefineSetDelegate(CreateSetDelegate<T, Double>(_propertyInfo));
                                    _propertyControl.DefineGetDelegate(CreateGetDelegate<T, Double>(_propertyInfo));
                                }
                                break;
                            case TypeCode.Int16:
                                if (_isNullableProperty)
                                {
                                    _propertyControl.DefineSetDelegate(CreateSetDelegate<T, Int16?>(_propertyInfo));
                                    _propertyControl.DefineGetDelegate(CreateGetDelegate<T, Int16?>(_propertyInfo));
                                }
                                else
                                {
                                    _propertyControl.DefineSetDelegate(CreateSetDelegate<T, Int16>(_propertyInfo));
                                    _propertyControl.DefineGetDelegate(CreateGetDelegate<T, Int16>(_propertyInfo));
                                }
                                break;
                            case TypeCode.Int32:
                                if (_isNullableProperty)
                                {
                                    _propertyControl.DefineSetDelegate(CreateSetDelegate<T, Int32?>(_propertyInfo));
                                    _propertyControl.DefineGetDelegate(CreateGetDelegate<T, Int32?>(_propertyInfo));
                                }
                                else
                                {
                                    _propertyControl.DefineSetDelegate(CreateSetDelegate<T, Int32>(_propertyInfo));
                                    _propertyControl.DefineGetDelegate(CreateGetDelegate<T, Int32>(_propertyInfo));
                                }
                                break;
                            case TypeCode.Int64:
                                if (_isNullableProperty)
                                {
                                    _propertyControl.DefineSetDelegate(CreateSetDelegate<T, Int64?>(_propertyInfo));
                                    _propertyControl.DefineGetDelegate(CreateGetDelegate<T, Int64?>(_propertyInfo));
                                }
                                else
                                {
                                    _propertyControl.DefineSetDelegate(CreateSetDelegate<T, Int64>(_propertyInfo));
                                    _propertyControl.DefineGetDelegate(CreateGetDelegate<T, Int64>(_propertyInfo));
                                }
                                break;
                            // Object covers classes, arrays, and structs without their own code
                            // such as Guid or TimeSpan, including their nullable forms. Value
                            // types are boxed on read and unboxed on write.
                            case TypeCode.Object:
                                _propertyControl.DefineSetDelegate(CreateSetDelegate<T, Object>(_propertyInfo));
                                _propertyControl.DefineGetDelegate(CreateGetDelegate<T, Object>(_propertyInfo));
                                break;
                            case TypeCode.SByte:
                                if (_isNullableProperty)
                                {
                                    _propertyControl.DefineSetDelegate(CreateSetDelegate<T, SByte?>(_propertyInfo));
                                    _propertyControl.DefineGetDelegate(CreateGetDelegate<T, SByte?>(_propertyInfo));
                                }
                                else
                                {
                                    _propertyControl.DefineSetDelegate(CreateSetDelegate<T, SByte>(_propertyInfo));
                                    _propertyControl.DefineGetDelegate(CreateGetDelegate<T, SByte>(_propertyInfo));
                                }
                                break;
                            case TypeCode.Single:
                                if (_isNullableProperty)
                                {
                                    _propertyControl.DefineSetDelegate(CreateSetDelegate<T, Single?>(_propertyInfo));
                                    _propertyControl.DefineGetDelegate(CreateGetDelegate<T, Single?>(_propertyInfo));
                                }
                                else
                                {
                                    _propertyControl.DefineSetDelegate(CreateSetDelegate<T, Single>(_propertyInfo));
                                    _propertyControl.DefineGetDelegate(CreateGetDelegate<T, Single>(_propertyInfo));
                                }
                                break;
                            // String is a reference type, so there is no nullable variant. The
                            // property type equals Z, and no conversion is compiled.
                            case TypeCode.String:
                                _propertyControl.DefineSetDelegate(CreateSetDelegate<T, String>(_propertyInfo));
                                _propertyControl.DefineGetDelegate(CreateGetDelegate<T, String>(_propertyInfo));
                                break;
                            case TypeCode.UInt16:
                                if (_isNullableProperty)
                                {
                                    _propertyControl.DefineSetDelegate(CreateSetDelegate<T, UInt16?>(_propertyInfo));
                                    _propertyControl.DefineGetDelegate(CreateGetDelegate<T, UInt16?>(_propertyInfo));
                                }
                                else
                                {
                                    _propertyControl.DefineSetDelegate(CreateSetDelegate<T, UInt16>(_propertyInfo));
                                    _propertyControl.DefineGetDelegate(CreateGetDelegate<T, UInt16>(_propertyInfo));
                                }
                                break;
                            case TypeCode.UInt32:
                                if (_isNullableProperty)
                                {
                                    _propertyControl.DefineSetDelegate(CreateSetDelegate<T, UInt32?>(_propertyInfo));
                                    _propertyControl.DefineGetDelegate(CreateGetDelegate<T, UInt32?>(_propertyInfo));
                                }
                                else
                                {
                                    _propertyControl.DefineSetDelegate(CreateSetDelegate<T, UInt32>(_propertyInfo));
                                    _propertyControl.DefineGetDelegate(CreateGetDelegate<T, UInt32>(_propertyInfo));
                                }
                                break;
                            case TypeCode.UInt64:
                                if (_isNullableProperty)
                                {
                                    _propertyControl.DefineSetDelegate(CreateSetDelegate<T, UInt64?>(_propertyInfo));
                                    _propertyControl.DefineGetDelegate(CreateGetDelegate<T, UInt64?>(_propertyInfo));
                                }
                                else
                                {
                                    _propertyControl.DefineSetDelegate(CreateSetDelegate<T, UInt64>(_propertyInfo));
                                    _propertyControl.DefineGetDelegate(CreateGetDelegate<T, UInt64>(_propertyInfo));
                                }
                                break;
                            // One Z-marked property of type DBNull aborts the scan for the whole
                            // type. Empty is never produced by a real property type.
                            case TypeCode.DBNull:
                            case TypeCode.Empty:
                            default: throw new NotImplementedException("This type was not implemented.");
                        }
                    }

                }
            }
            // A new list is built on each call. Sharing comes only from the cache that stores it.
            return _extensionList;
        }
        internal static Func<T> CreateModelConstructor<T>() where T : class, new()
        {
            return CreateConstructor<T>();
        }

        /// <summary>
        /// Unlike its caller, this method has no new() constraint. Expression.New throws
        /// ArgumentException for a type without a parameterless constructor, so the constraint on
        /// CreateModelConstructor is what keeps the call valid.
        /// </summary>
        static Func<T> CreateConstructor<T>()
        {
            // Compiling is the costly step and happens once per T through the cache. Each call of
            // the resulting delegate creates a fresh instance.
            return Expression.Lambda<Func<T>>(Expression.New(typeof(T))).Compile();
        }
        /// <summary>
        /// Builds (target, value) =&gt; target.Prop = value. When Z differs from the property type,
        /// e.g. Object or an enum's underlying int, a Convert is inserted, and it may throw at call
        /// time if the value cannot be converted. A property without a setter gets null.
        /// </summary>
        private static Action<T, Z> CreateSetDelegate<T, Z>(PropertyInfo pPropertyInfo)
        {
            if (!pPropertyInfo.CanWrite) return null;
            var target = Expression.Parameter(typeof(T), "target");
            var value_type = typeof(Z);
            var value = Expression.Parameter(value_type, "value");

            var member = Expression.Property(target, pPropertyInfo);
            BinaryExpression assign;
            if (value_type != pPropertyInfo.PropertyType)
            {
                // Example: for an enum property declared over int, Z is Int32, and the compiled
                // convert casts the int to the enum without a range check. The value 99 is stored
                // even if the enum declares no member with that value.
                UnaryExpression convert_value = Expression.Convert(value, pPropertyInfo.PropertyType);
                assign = Expression.Assign(member, convert_value);
            }
            else
            {
                assign = Expression.Assign(member, value);
            }

            // The lambda takes the target and the value as parameters, so one compiled delegate
            // serves every instance of T.
            return Expression.Lambda<Action<T, Z>>(assign, target, value).Compile();
        }

        /// <summary>
        /// Unlike the setter, no CanWrite-style check is made here, so every kept property is
        /// expected to be readable.
        /// </summary>
        private static Func<T, Z> CreateGetDelegate<T, Z>(PropertyInfo pPropertyInfo)
        {

            Func<T, Z> getter;
            var target = Expression.Parameter(typeof(T), "target");
            var member = Expression.Property(target, pPropertyInfo);

            var value_type = typeof(Z);

            // Example: a property of type int read with Z = Int32 gets no conversion, while an
            // enum over byte read with Z = Byte gets a convert to byte. An int? read with Z =
            // Int32? also matches exactly.
            if (value_type != pPropertyInfo.PropertyType)
            {
                // For Z = Object, a value-type property is boxed here. A class-typed property is
                // only widened to object.
                var convert = Expression.Convert(member, value_type);
                getter = Expression.Lambda<Func<T, Z>>(convert, target).Compile();
            }
            else
            {
                getter = Expression.Lambda<Func<T, Z>>(member, target).Compile();
            }

            return getter;
        }
        #endregion
    }

    /// <summary>
    /// Property Control Structure
    /// </summary>
    public sealed class PropertyControl
    {
        #region Private Properties

        /// <summary>
        /// Both delegates are kept as plain Delegate so one class can hold accessors for any T and
        /// Z. They are typed again only when called.
        /// </summary>
        Delegate _setDelegate;
        Delegate _getDelegate;

        #endregion

        #region Public Properties

        /// <summary>
        /// For nullable and enum properties, this holds the code of the underlying type, for
        /// example Int32 for both int? and an int-based enum. ConvertToString uses it to pick which
        /// Z to read with.
        /// </summary>
        public TypeCode TypeCode { get; set; }

        public String PropertyName { get; set; }

        /// <summary>
        /// Combined with TypeCode, this decides between the T and T? delegate forms, except for
        /// Object and String, whose delegates do not depend on it.
        /// </summary>
        public Boolean IsNullableProperty { get; set; }

        #endregion

        #region Public Methods

        /// <summary>
        /// T and Z must match the types the setter was compiled with, and the property must have a
        /// setter. Otherwise the as-cast gives null and Invoke throws NullReferenceException.
        /// </summary>
        public void SetDelegate<T, Z>(T pTarget, Z pValue) { (_setDelegate as Action<T, Z>).Invoke(pTarget, pValue); }

        /// <summary>
        /// The same rule applies here: the getter was compiled for one exact (T, Z) pair. Asking
        /// for int from a delegate built for int? gives null from the cast and a
        /// NullReferenceException.
        /// </summary>
        public Z GetDelegate<T, Z>(T pTarget) { return (_getDelegate as Func<T, Z>).Invoke(pTarget); }

        #endregion

        #region Internal Methods

        /// <summary>
        /// CreateModelReaders passes the result of CreateSetDelegate here, and that result is null
        /// for properties without a setter.
        /// </summary>
        internal void DefineSetDelegate(Delegate pDelegate)
        {
            _setDelegate = pDelegate;
        }

        /// <summary>
        /// CreateModelReaders calls this right after defining the setter, so a PropertyControl in a
        /// cached list always has a getter.
        /// </summary>
        internal void DefineGetDelegate(Delegate pDelegate)
        {
            _getDelegate = pDelegate;
        }

        #endregion
    }
}
