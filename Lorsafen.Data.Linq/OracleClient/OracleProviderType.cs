/*
 * Describes Oracle column types for the LINQ provider base and converts between them and CLR
 * types. Instances come only from the static factories: From maps a CLR type, Parse reads a type
 * declaration string, CreateUDT wraps a CLR type with no Oracle mapping, and CreateApplicationType
 * stores an index. Each instance is one of three kinds: an OracleType with an optional size or
 * precision and scale, a runtime-only CLR type, or an application-type index. The provider base
 * asks an instance for its closest runtime type, its query text, its coercion precedence and its
 * type family. Equality, ordering and the comparison operators all go through one private Compare.
 */
using System;
using Lorsafen.Data.Linq.OracleClient;
using System.Data.Common;
using System.Data.SqlTypes;
using System.Data.OracleClient;
using System.Data.DLinq.ProviderBase;
using System.Data.DLinq;
using System.Text;

namespace Lorsafen.Data.Linq.OracleClient
{
    // This class is an intermediate format from the interchange types
    internal class OracleProviderType : ProviderType, IComparable<OracleProviderType>, IComparable
    {
        private const int _defaultDecimalPrecision = 29;
        private const int _defaultDecimalScale = 4;
        /// <summary>
        /// Which constructor ran decides the kind of instance: _oracleType with optional _size or
        /// _precision/_scale, _runtimeOnlyType, or _applicationTypeIndex. The fields left unset
        /// keep their defaults of 0 or null.
        /// </summary>
        private readonly OracleType _oracleType;
        private readonly int _precision;
        private readonly Type _runtimeOnlyType;
        private readonly int _scale;
        private readonly int _size;
        /// <summary>
        /// Holds the int index from CreateApplicationType, widened to decimal; HasValue alone marks
        /// an application type.
        /// </summary>
        private decimal? _applicationTypeIndex;

        private OracleProviderType(OracleType type) :
            base()
        {
            _oracleType = type;
        }

        private OracleProviderType(decimal applicationTypeIndex) :
            base()
        {
            _applicationTypeIndex = applicationTypeIndex;
        }

        private OracleProviderType(Type type) :
            base()
        {
            _runtimeOnlyType = type;
        }

        private OracleProviderType(OracleType type, int size) :
            base()
        {
            _oracleType = type;
            _size = size;
        }

        private OracleProviderType(OracleType type, int precision, int scale) :
            base()
        {
            _oracleType = type;
            _precision = precision;
            _scale = scale;
        }

        private bool IsApplicationType
        {
            get
            {
                return _applicationTypeIndex.HasValue;
            }
        }
        internal override bool IsRuntimeOnlyType
        {
            get
            {
                return (null != _runtimeOnlyType);
            }
        }
        /// <summary>
        /// For character and raw types this holds the length; Parse stores the number in
        /// parentheses here for Char, NChar, VarChar, NVarChar and LongVarChar.
        /// </summary>
        internal int Size
        {
            get
            {
                return _size;
            }
        }
        internal OracleType OracleType
        {
            get
            {
                return _oracleType;
            }
        }

        internal static OracleProviderType Create(OracleType type)
        {
            return new OracleProviderType(type);
        }

        /// <summary>
        /// A size of 0 takes the one-argument constructor, but _size ends at 0 either way, so
        /// Create(VarChar, 0) compares equal to Create(VarChar).
        /// </summary>
        internal static OracleProviderType Create(OracleType type, int size)
        {
            OracleProviderType op;

            if (0 == size)
            {
                op = new OracleProviderType(type);
            }
            else
            {
                op = new OracleProviderType(type, size);
            }
            return op;
        }

        internal static OracleProviderType Create(OracleType type, int precision, int scale)
        {
            return new OracleProviderType(type, precision, scale);
        }

        internal static OracleProviderType CreateApplicationType(int applicationTypeIndex)
        {
            return new OracleProviderType(applicationTypeIndex);
        }

        /// <summary>
        /// Wraps a CLR type that has no Oracle mapping; IsRuntimeOnlyType becomes true, and
        /// GetClosestRuntimeType and ToQueryString use this type instead of _oracleType.
        /// </summary>
        internal static OracleProviderType CreateUDT(Type type)
        {
            return new OracleProviderType(type);
        }

        /// <summary>
        /// Maps a CLR type to an Oracle column type; for example, int? is unwrapped to int, whose
        /// TypeCode Int32 gives OracleType.Int32 with no size.
        /// </summary>
        internal static OracleProviderType From(Type type)
        {
            OracleProviderType op;

            if (type.IsGenericType && (typeof(Nullable<>) == type.GetGenericTypeDefinition()))
            {
                type = type.GetGenericArguments()[0];
            }

            switch (Type.GetTypeCode(type))
            {
                // TypeCode.Object covers Guid, arrays, TimeSpan and any other class or struct;
                // anything not matched below becomes a runtime-only type rather than an exception.
                case TypeCode.Object:
                    if (typeof(Guid) == type)
                    {
                        // A Guid takes 16 bytes, so it maps to Raw with size 16, which
                        // GetClosestRuntimeType reads back as byte[] rather than Guid.
                        op = Create(OracleType.Raw, 16);
                    }
                    else if ((typeof(byte[]) == type) || (typeof(Binary) == type))
                    {
                        // Both byte[] and Binary map to Blob, which GetClosestRuntimeType maps
                        // back to byte[].
                        op = Create(OracleType.Blob);
                    }
                    else if (typeof(char[]) == type)
                    {
                        // char[] gets the same VarChar(4000) as string, and GetClosestRuntimeType
                        // reads it back as string.
                        op = Create(OracleType.VarChar, 4000);
                    }
                    else if (typeof(TimeSpan) == type)
                    {
                        op = Create(OracleType.IntervalDayToSecond);
                    }
                    else
                    {
                        op = CreateUDT(type);
                    }
                    break;
                case TypeCode.Boolean:
                    // Boolean becomes Number with size 1, not precision 1; ToQueryString prints
                    // Number without the size.
                    op = Create(OracleType.Number, 1);
                    break;
                case TypeCode.Char:
                    op = Create(OracleType.NChar, 1);
                    break;
                case TypeCode.SByte:
                    op = Create(OracleType.SByte);
                    break;
                case TypeCode.Byte:
                    op = Create(OracleType.Byte);
                    break;
                case TypeCode.UInt16:
                    op = Create(OracleType.UInt16);
                    break;
                case TypeCode.Int16:
                    op = Create(OracleType.Int16);
                    break;
                case TypeCode.Int32:
                    op = Create(OracleType.Int32);
                    break;
                case TypeCode.UInt32:
                    op = Create(OracleType.UInt32);
                    break;
                case TypeCode.Int64:
                // Int64 and Decimal share an unsized Number, which GetClosestRuntimeType maps back
                // to decimal.
                case TypeCode.Decimal:
                    op = Create(OracleType.Number);
                    break;
                case TypeCode.Single:
                    op = Create(OracleType.Float);
                    break;
                case TypeCode.Double:
                    op = Create(OracleType.Double);
                    break;
                case TypeCode.DateTime:
                    op = Create(OracleType.DateTime);
                    break;
                case TypeCode.String:
                    op = Create(OracleType.VarChar, 4000);
                    break;
                // Other type codes, such as UInt64, DBNull and Empty, throw
                // NotImplementedException.
                default:
                    throw new NotImplementedException();
            }
            return op;
        }

        #region IComparable Members

        /// <summary>
        /// An argument of another class fails the cast with InvalidCastException; null casts to
        /// null, and Compare ranks this above it and returns 1.
        /// </summary>
        int IComparable.CompareTo(object obj)
        {
            OracleProviderType that = (OracleProviderType)obj;
            return Compare(this, that);
        }

        #endregion

        #region IComparable<OracleProviderType> Members

        public int CompareTo(OracleProviderType that)
        {
            return Compare(this, that);
        }

        #endregion



        /// <summary>
        /// Application types rank 99, above every ordinary type except the LongRaw, LongVarChar,
        /// RowId and Timestamp family; types with no precedence entry, such as Cursor, throw.
        /// </summary>
        internal override int ComparePrecedenceTo(ProviderType type)
        {
            // The cast throws InvalidCastException for a provider type of another class. For
            // example, VarChar ranks 0 and Number ranks 18, so VarChar.ComparePrecedenceTo(Number)
            // returns -1.
            OracleProviderType that = (OracleProviderType)type;
            int r1 = IsApplicationType ? 99 : GetTypeCoercionPrecedence(this.OracleType);
            int r2 = that.IsApplicationType ? 99 : GetTypeCoercionPrecedence(that.OracleType);

            return r1.CompareTo(r2);
        }

        /// <summary>
        /// Equality means Compare returns 0, and Compare looks only at OracleType, _size,
        /// _precision and _scale; _runtimeOnlyType and _applicationTypeIndex take no part. A null
        /// argument returns false, and an argument of another class throws InvalidCastException.
        /// </summary>
        public override bool Equals(object obj)
        {
            OracleProviderType that = (OracleProviderType)obj;
            return (0 == Compare(this, that));
        }
        /// <summary>
        /// Either operand may be null: two nulls compare equal, and one null against an instance
        /// compares unequal.
        /// </summary>
        public static bool operator ==(OracleProviderType x, OracleProviderType y)
        {
            return (0 == Compare(x, y));
        }
        public static bool operator !=(OracleProviderType x, OracleProviderType y)
        {
            return (0 != Compare(x, y));
        }

        /// <summary>
        /// A runtime-only type returns its wrapped CLR type; every other instance maps through the
        /// static overload, which throws for OracleType values it does not list.
        /// </summary>
        internal override Type GetClosestRuntimeType()
        {
            Type type;

            if (null != _runtimeOnlyType)
            {
                type = _runtimeOnlyType;
            }
            else
            {
                type = GetClosestRuntimeType(_oracleType);
            }
            return type;
        }
        /// <summary>
        /// Maps an Oracle type to the CLR type its values are read as. This is not an exact inverse
        /// of From: Int64 goes to Number and comes back as decimal, and IntervalYearToMonth comes
        /// back as int. Unlisted types, such as Cursor, throw NotImplementedException.
        /// </summary>
        internal static Type GetClosestRuntimeType(OracleType oracleType)
        {
            Type type;

            switch (oracleType)
            {
                case OracleType.Byte: type = typeof(byte); break;
                case OracleType.SByte: type = typeof(sbyte); break;

                case OracleType.Char:
                case OracleType.Clob:
                case OracleType.LongVarChar:
                case OracleType.NChar:
                case OracleType.NClob:
                case OracleType.NVarChar:
                case OracleType.RowId:
                case OracleType.VarChar: type = typeof(string); break;

                case OracleType.BFile:
                case OracleType.Blob:
                case OracleType.LongRaw:
                case OracleType.Raw: type = typeof(byte[]); break;

                case OracleType.DateTime:
                case OracleType.Timestamp:
                case OracleType.TimestampLocal:
                case OracleType.TimestampWithTZ: type = typeof(DateTime); break;

                case OracleType.IntervalDayToSecond: type = typeof(TimeSpan); break;

                case OracleType.Double: type = typeof(double); break;
                case OracleType.Number: type = typeof(decimal); break;
                case OracleType.Float: type = typeof(float); break;
                case OracleType.Int16: type = typeof(short); break;
                case OracleType.IntervalYearToMonth:
                case OracleType.Int32: type = typeof(int); break;
                case OracleType.UInt16: type = typeof(ushort); break;
                case OracleType.UInt32: type = typeof(uint); break;

                default:
                    throw new NotImplementedException();
            }
            return type;
        }

        /// <summary>
        /// Combines the fields by XOR, with scale shifted left 8 bits so it does not overlap small
        /// sizes and precisions. For example, precision 2 and scale 2 contribute 2 ^ 512 = 514
        /// instead of cancelling to 0.
        /// </summary>
        public override int GetHashCode()
        {
            int hashCode = 0;
            if (null != _runtimeOnlyType)
            {
                hashCode = _runtimeOnlyType.GetHashCode();
            }
            return hashCode ^ OracleType.GetHashCode() ^ _size ^ _precision ^ (_scale << 8);
        }

        /// <summary>
        /// Prepares a value for binding as a parameter of the given Oracle type. Null becomes
        /// DBNull.Value, a value already of the closest runtime type passes through unchanged, and
        /// anything else goes through DBConvert.ChangeType. For example, an int 5 bound to Number
        /// targets decimal, so it is converted.
        /// </summary>
        internal static object GetParameterData(OracleType oracleType, object value)
        {
            object op;
            if (null == value)
            {
                op = DBNull.Value;
            }
            else
            {
                Type clrDataType = value.GetType();
                // Throws NotImplementedException for an Oracle type with no runtime mapping,
                // before any conversion is tried.
                Type runtimeType = GetClosestRuntimeType(oracleType);
                if (clrDataType == runtimeType)
                {
                    op = value;
                }
                else
                {
                    op = DBConvert.ChangeType(value, runtimeType);
                }
            }
            return op;
        }

        /// <summary>
        /// The int index is compared with the stored decimal; GetValueOrDefault gives 0 when no
        /// index is set, but the IsApplicationType test already excludes that case.
        /// </summary>
        internal override bool IsApplicationTypeOf(int index)
        {
            return (IsApplicationType && (index == _applicationTypeIndex.GetValueOrDefault()) && _applicationTypeIndex.HasValue);
        }

        /// <summary>
        /// Application types never share a family, even with an equal application type. Otherwise
        /// the family comes from GetCategory, which throws ArgumentException for types it does not
        /// list, such as BFile or LongRaw.
        /// </summary>
        internal override bool IsSameTypeFamily(ProviderType type)
        {
            OracleProviderType that = (OracleProviderType)type;
            bool compare;
            if (IsApplicationType)
            {
                compare = false;
            }
            else if (that.IsApplicationType)
            {
                compare = false;
            }
            else
            {
                TypeCategory thisCategory = GetCategory(this);
                TypeCategory thatCategory = GetCategory(that);
                compare = (thisCategory == thatCategory);
            }
            return compare;
        }

        /// <summary>
        /// Reads a type declaration such as "VARCHAR2(50)" or "NUMBER(10,2)". The name ends at
        /// whichever of the first '(' or first space comes earlier, so "TIMESTAMP WITH TIME ZONE"
        /// is read as TIMESTAMP.
        /// </summary>
        internal static OracleProviderType Parse(string stype)
        {
            var i = stype.IndexOf('(');
            var ib = stype.IndexOf(' ');
            // e is the smaller index of '(' and space among those found, or -1 when neither
            // occurs, in which case the whole string is the name.
            int e = (-1 != i && -1 != ib) ? Math.Min(ib, i) : ((-1 != i) ? i : ((-1 != ib) ? ib : -1));
            string type;
            string precision = null;
            string scale = null;
            if (-1 == e)
            {
                type = stype;
                e = stype.Length;
            }
            else
            {
                type = stype.Substring(0, e);
            }
            int n = e;
            // Trace for "NUMBER(10,2)": e = 6 and n = 7; the ',' at 9 gives precision "10", then
            // the ')' at 11 gives scale "2". A name ended by a space has no '(' at e, so any
            // parenthesised part after the space is skipped.
            if (n < stype.Length && ('(' == stype[e]))
            {
                ++n;
                e = stype.IndexOf(',', n);
                if (0 < e)
                {
                    precision = stype.Substring(n, e - n);
                    n = e + 1;
                    e = stype.IndexOf(')', n);
                    scale = stype.Substring(n, e - n);
                }
                else
                {
                    // Without a comma, everything up to ')' is the precision; if ')' is missing,
                    // IndexOf returns -1 and Substring throws ArgumentOutOfRangeException.
                    e = stype.IndexOf(')', n);
                    precision = stype.Substring(n, e - n);
                }
                n = e++;
            }
            // some Oracle types are not supported by the System.Data.OracleClient.OracleType enum
            if (0 == string.Compare(type, "rowid", StringComparison.OrdinalIgnoreCase))
            {
                // these are actually byte arrays not text
                type = "raw";
            }
            // varchar2 and date are renamed to the OracleType member names VarChar and DateTime so
            // that Enum.Parse can match them.
            if (0 == string.Compare(type, "varchar2", StringComparison.OrdinalIgnoreCase))
            {
                type = "varchar";
            }
            if (0 == string.Compare(type, "date", StringComparison.OrdinalIgnoreCase))
            {
                type = "datetime";
            }
            if (0 == string.Compare(type, "cursor", StringComparison.OrdinalIgnoreCase))
            {
                type = "cursor";
            }
            // Matching ignores case, so "NUMBER" parses as Number; a name with no OracleType
            // member throws ArgumentException.
            OracleType sqltype = (OracleType)Enum.Parse(typeof(OracleType), type, true);

            // Numbers that are absent become 0; non-numeric text such as "*" makes int.Parse throw
            // FormatException.
            int cprecision = (null != precision) ? int.Parse(precision) : 0;
            int cscale = (null != scale) ? int.Parse(scale) : 0;

            OracleProviderType op;
            switch (sqltype)
            {
                // For character types the number in parentheses becomes the size; for example,
                // "VARCHAR2(50)" gives VarChar with _size 50.
                case OracleType.Char:
                case OracleType.LongVarChar:
                case OracleType.NChar:
                case OracleType.NVarChar:
                case OracleType.VarChar:
                    op = Create(sqltype, cprecision);
                    break;
                // Float and Double keep the parsed precision and scale, which ToQueryString prints
                // back.
                case OracleType.Float:
                case OracleType.Double:
                    op = Create(sqltype, cprecision, cscale);
                    break;
                // Number and every other type drop the parsed numbers, so "NUMBER(10,2)" compares
                // equal to a plain Number.
                case OracleType.NClob:
                case OracleType.Number:
                default:
                    op = Create(sqltype);
                    break;
            }
            return op;
        }

        /// <summary>
        /// Every instance reports itself as comparable, whatever kind it is.
        /// </summary>
        internal override bool SupportsComparison()
        {
            return true;
        }

        internal override string ToQueryString()
        {
            return ToQueryString(QueryFormatOptions.None);
        }

        /// <summary>
        /// A runtime-only type prints its CLR type name. Other instances print the OracleType enum
        /// name rather than the SQL keyword, for example VarChar rather than VARCHAR2.
        /// </summary>
        internal override string ToQueryString(QueryFormatOptions formatFlags)
        {
            string text;
            if (_runtimeOnlyType != null)
            {
                text = _runtimeOnlyType.ToString();
            }
            else
            {
                StringBuilder sb = new StringBuilder();
                switch (_oracleType)
                {
                    case OracleType.DateTime:
                    case OracleType.Number:
                    case OracleType.Int16:
                    case OracleType.Int32:
                    case OracleType.Blob:
                        sb.Append(_oracleType.ToString());
                        break;
                    case OracleType.Float:
                    case OracleType.Double:
                        // Example: Double with precision 10 and scale 2 prints "Double(10,2)", and
                        // scale 0 gives "Double(10)". With precision 0 the scale is not printed at
                        // all.
                        sb.Append(_oracleType);
                        if (0 != _precision)
                        {
                            sb.Append("(");
                            sb.Append(_precision);
                            if (0 != _scale)
                            {
                                sb.Append(",");
                                sb.Append(_scale);
                            }
                            sb.Append(")");
                        }
                        break;
                    case OracleType.Char:
                    case OracleType.LongVarChar:
                    case OracleType.NChar:
                    case OracleType.NVarChar:
                    case OracleType.VarChar:
                    case OracleType.Raw:
                        sb.Append(_oracleType);
                        // A size of 0 prints no parentheses, and the SuppressSize flag drops a
                        // nonzero size too; VarChar from From(typeof(string)) prints
                        // "VarChar(4000)".
                        if (0 < _size && (0 == (formatFlags & QueryFormatOptions.SuppressSize)))
                        {
                            sb.Append("(");
                            sb.Append(_size);
                            sb.Append(")");
                        }
                        break;

                    case OracleType.IntervalDayToSecond:
                        // The interval type is written as its multiword keyword rather than the
                        // enum name.
                        sb.Append("INTERVAL DAY TO SECOND");
                        break;

                    // These types produce empty text; types with no case at all, such as Clob,
                    // also fall through to an empty string.
                    case OracleType.IntervalYearToMonth:
                    case OracleType.LongRaw:
                    case OracleType.NClob:
                    case OracleType.Byte:
                    case OracleType.UInt16:
                    case OracleType.UInt32:
                    case OracleType.SByte:
                        break;
                }
                text = sb.ToString();
            }
            return text;
        }

        /// <summary>
        /// Orders by OracleType, then breaks ties by size, then precision, then scale. For example,
        /// VarChar(50) sorts before VarChar(100) because the sizes 50 and 100 decide it.
        /// </summary>
        private static int Compare(OracleProviderType x, OracleProviderType y)
        {
            int r;
            if (ReferenceEquals(x, y))
            {
                r = 0;
            }
            else if (ReferenceEquals(x, null))
            {          // Our comparison handles null in a manner that is symetric (x =  -y), and antitransitive (null < x && null < y)
                r = -1;
            }
            else if (ReferenceEquals(y, null))
            {
                r = 1;
            }
            else
            {
                r = x.OracleType.CompareTo(y.OracleType);
                if (0 == r)
                {
                    r = x._size.CompareTo(y._size);
                    if (0 == r)
                    {
                        r = x._precision.CompareTo(y._precision);
                        if (0 == r)
                        {
                            r = x._scale.CompareTo(y._scale);
                        }
                    }
                }
            }
            return r;
        }

        /// <summary>
        /// Gives each Oracle type a rank that ComparePrecedenceTo compares. Double and Number share
        /// 18, so neither outranks the other. Unlisted types, such as Cursor, throw a plain
        /// Exception.
        /// </summary>
        private static int GetTypeCoercionPrecedence(OracleType type)
        {
            int p;
            switch (type)
            {
                case OracleType.Byte: p = 16; break;
                case OracleType.Char: p = 1; break;
                case OracleType.DateTime: p = 22; break;
                case OracleType.Double: p = 18; break;
                case OracleType.Float: p = 20; break;
                case OracleType.Int16: p = 12; break;
                case OracleType.Int32: p = 13; break;
                case OracleType.IntervalDayToSecond: p = 32; break;
                case OracleType.IntervalYearToMonth: p = 33; break;
                case OracleType.BFile: p = 44; break;
                case OracleType.Blob: p = 45; break;
                case OracleType.Clob: p = 46; break;
                case OracleType.NClob: p = 47; break;
                case OracleType.LongRaw: p = 48; break;
                case OracleType.LongVarChar: p = 49; break;
                case OracleType.NChar: p = 2; break;
                case OracleType.Number: p = 18; break;
                case OracleType.NVarChar: p = 3; break;
                case OracleType.Raw: p = 10; break;
                case OracleType.RowId: p = 50; break;
                case OracleType.SByte: p = 11; break;
                case OracleType.Timestamp: p = 64; break;
                case OracleType.TimestampLocal: p = 65; break;
                case OracleType.TimestampWithTZ: p = 66; break;
                case OracleType.UInt16: p = 14; break;
                case OracleType.UInt32: p = 15; break;
                case OracleType.VarChar: p = 0; break; // shortest, strongest, most flexible - the constant type for a string literal

                default:
                    throw new Exception("Unhandled type: " + type);
            }
            return p;
        }

        /// <summary>
        /// Groups types for IsSameTypeFamily. Both interval types share the DateTime group with the
        /// timestamp types, while Clob is placed in Binary and NClob in Char.
        /// </summary>
        private static TypeCategory GetCategory(OracleProviderType type)
        {
            TypeCategory c;
            switch (type.OracleType)
            {
                case OracleType.Number:
                case OracleType.Byte:
                case OracleType.UInt16:
                case OracleType.UInt32:
                case OracleType.SByte:
                case OracleType.Int16:
                case OracleType.Int32:
                case OracleType.Float:
                case OracleType.Double:
                    c = TypeCategory.Numeric;
                    break;
                case OracleType.DateTime:
                case OracleType.Timestamp:
                case OracleType.TimestampLocal:
                case OracleType.TimestampWithTZ:
                    c = TypeCategory.DateTime;
                    break;
                case OracleType.Char:
                case OracleType.LongVarChar:
                case OracleType.NChar:
                case OracleType.NClob:
                case OracleType.NVarChar:
                case OracleType.RowId:
                case OracleType.VarChar:
                    c = TypeCategory.Char;
                    break;
                case OracleType.IntervalDayToSecond:
                case OracleType.IntervalYearToMonth:
                    c = TypeCategory.DateTime;
                    break;
                case OracleType.Blob:
                case OracleType.Clob:
                case OracleType.Raw:
                    c = TypeCategory.Binary;
                    break;
                default:
                    throw new ArgumentException("Unhandled type:" + type);
            }
            return c;
        }
        /// <summary>
        /// GetCategory produces only Numeric, Char, DateTime and Binary from this set.
        /// </summary>
        private enum TypeCategory
        {
            Numeric,
            Char,
            Text,   // essentially equals Char
            Binary, // essentially equals Image
            Image,  // essentially equals Binary
            Xml,    // essentially equals Text
            DateTime,
            UniqueIdentifier,
            Variant,
            Udt,  // User Defined Type
        }
    }
}
