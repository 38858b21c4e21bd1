// Part of the stand-in for DLinq's provider base (System.Data.DLinq.ProviderBase, .SqlClient), written
// from the provider's calls in Lorsafen.Data.Linq. The base of OracleMethodCallConverter, and SqlBuilder.
using System;
using System.Expressions;

namespace System.Data.DLinq.ProviderBase {
    /// <summary>A pass that translates member access and method calls; the provider's subclass does the work.</summary>
    internal class MethodCallConverter : SqlVisitor {
        internal readonly SqlFactory sql;
        private readonly SqlEval _eval;

        internal MethodCallConverter(SqlFactory factory, SqlEval eval) {
            sql = factory;
            _eval = eval;
        }

        /// <summary>The client-side value of expr.</summary>
        internal object Eval(SqlExpression expr) {
            return _eval.Visit(expr).Eval();
        }

        /// <summary>CAST(expr AS type).</summary>
        internal SqlExpression CastExpression(Type type, SqlExpression expr) {
            return new SqlUnary(SqlNodeType.Cast, type, sql.Default(type), expr, expr.SourceExpression);
        }

        /// <summary>-1, 0 or 1 as left is less than, equal to or greater than right (Compare, CompareTo).</summary>
        internal SqlExpression CreateComparison(SqlExpression left, SqlExpression right, Expression source) {
            SqlWhen[] whens = new SqlWhen[] {
                new SqlWhen(sql.Binary(SqlNodeType.LT, left, right), sql.Literal(-1, source)),
                new SqlWhen(sql.Binary(SqlNodeType.EQ, left, right), sql.Literal(0, source))
            };
            return sql.SearchedCase(whens, sql.Literal(1, source), source);
        }
    }
}

namespace System.Data.DLinq.SqlClient {
    internal static class SqlBuilder {
        internal static bool IsNullable(Type type) {
            return type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Nullable<>);
        }
    }
}
