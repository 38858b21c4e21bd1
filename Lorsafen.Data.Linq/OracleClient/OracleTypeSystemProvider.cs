/*
 * Oracle implementation of the type system provider. Conversions from CLR types and type names are
 * delegated to OracleProviderType, and expression type prediction goes to OracleTypePredictor.
 * Application types are created once per index and cached, so repeated requests for the same index
 * return the same object.
 */
using System;
using System.Collections.Generic;
using System.Data.OracleClient;
using System.Data.DLinq;
using System.Data.DLinq.ProviderBase;

namespace Lorsafen.Data.Linq.OracleClient
{
    internal class OracleTypeSystemProvider : TypeSystemProvider
    {
        private Dictionary<int, OracleProviderType> _applicationTypes;

        internal OracleTypeSystemProvider()
        {
            this._applicationTypes = new Dictionary<int, OracleProviderType>();
        }

        internal override ProviderType From(Type clrType)
        {
            return OracleProviderType.From(clrType);
        }

        /// <summary>
        /// A cache miss creates the type for this index and stores it, so later calls with the same
        /// index get the identical instance.
        /// </summary>
        internal override ProviderType GetApplicationType(int index)
        {
            OracleProviderType applicationType;
            if (!this._applicationTypes.TryGetValue(index, out applicationType))
            {
                applicationType = OracleProviderType.CreateApplicationType(index);
                this._applicationTypes.Add(index, applicationType);
            }
            return applicationType;
        }

        /// <summary>
        /// Booleans are encoded as the numbers 1 and 0.
        /// </summary>
        internal override int GetBoolValue(bool value)
        {
            return value ? 1 : 0;
        }

        /// <summary>
        /// Date, timestamp and interval types map to DateTime and TimeSpan, Float maps to Decimal,
        /// and the fixed integer types map to their CLR counterparts; any other type is returned
        /// unchanged. The cast requires an OracleProviderType.
        /// </summary>
        internal override ProviderType MostPreciseTypeInFamily(ProviderType type)
        {
            switch (((OracleProviderType)type).OracleType)
            {
                case OracleType.DateTime:
                case OracleType.Timestamp:
                case OracleType.TimestampLocal:
                case OracleType.TimestampWithTZ:
                    return From(typeof(DateTime));
                case OracleType.IntervalDayToSecond:
                case OracleType.IntervalYearToMonth:
                    return From(typeof(TimeSpan));
                case OracleType.Double:
                    return From(typeof(double));
                case OracleType.Float:
                    return From(typeof(Decimal));
                case OracleType.Int16:
                    return From(typeof(short));
                case OracleType.Int32:
                    return From(typeof(int));
                case OracleType.UInt16:
                    return From(typeof(ushort));
                case OracleType.UInt32:
                    return From(typeof(uint));
                default:
                    return type;
            }
        }

        internal override ProviderType Parse(string text)
        {
            return OracleProviderType.Parse(text);
        }

        internal override ProviderType PredictTypeForBinary(SqlNodeType binary, ProviderType left, ProviderType right)
        {
            return OracleTypePredictor.PredictTypeForBinary(this, binary, left, right);
        }

        internal override ProviderType PredictTypeForUnary(SqlNodeType unary, ProviderType operand)
        {
            return OracleTypePredictor.PredictTypeForUnary(this, unary, operand);
        }
    }
}
