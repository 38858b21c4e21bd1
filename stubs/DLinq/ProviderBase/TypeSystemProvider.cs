// Part of the stand-in for DLinq's provider base (System.Data.DLinq.ProviderBase), written from the
// provider's calls in Lorsafen.Data.Linq. The provider's type system and formatter bases.
using System;

namespace System.Data.DLinq.ProviderBase {
    /// <summary>A SQL type of the provider. == and != compare with Equals, since From gives a new instance each call.</summary>
    internal abstract class ProviderType {
        internal abstract bool IsRuntimeOnlyType { get; }
        internal abstract int ComparePrecedenceTo(ProviderType type);
        internal abstract Type GetClosestRuntimeType();
        internal abstract bool IsApplicationTypeOf(int index);
        internal abstract bool IsSameTypeFamily(ProviderType type);
        internal abstract bool SupportsComparison();
        internal abstract string ToQueryString();
        internal abstract string ToQueryString(QueryFormatOptions formatFlags);

        public static bool operator ==(ProviderType x, ProviderType y) {
            if ((object)x == (object)y) return true;
            if ((object)x == null || (object)y == null) return false;
            return x.Equals(y);
        }

        public static bool operator !=(ProviderType x, ProviderType y) {
            return !(x == y);
        }

        public override bool Equals(object obj) {
            return base.Equals(obj);
        }

        public override int GetHashCode() {
            return base.GetHashCode();
        }
    }

    /// <summary>
    /// Maps CLR types and type text to provider types and predicts result types. Application type 0 is
    /// the boolean predicate type, 1 the type of a user query's row.
    /// </summary>
    internal abstract class TypeSystemProvider {
        internal abstract ProviderType From(Type clrType);
        internal abstract ProviderType GetApplicationType(int index);
        internal abstract int GetBoolValue(bool value);
        internal abstract ProviderType MostPreciseTypeInFamily(ProviderType type);
        internal abstract ProviderType Parse(string text);
        internal abstract ProviderType PredictTypeForBinary(SqlNodeType binary, ProviderType left, ProviderType right);
        internal abstract ProviderType PredictTypeForUnary(SqlNodeType unary, ProviderType operand);
    }

    /// <summary>Writes a query tree as command text: one command per query of a SqlQuerySet, in order.</summary>
    internal abstract class DbFormatter {
        internal abstract string[] Format(SqlNode node);
        internal abstract string[] Format(SqlNode node, bool showProjection);
    }
}
