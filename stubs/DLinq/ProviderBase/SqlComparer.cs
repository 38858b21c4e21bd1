// Part of the stand-in for DLinq's provider base (System.Data.DLinq.ProviderBase), written from the
// provider's calls in Lorsafen.Data.Linq. Structural equality of expressions.
using System;
using System.Collections.Generic;

namespace System.Data.DLinq.ProviderBase {
    /// <summary>
    /// True when two trees compute the same value: same kind and CLR type, equal parts, references to the
    /// same alias, column or sub-expression. Selects, statements and sources are equal only to themselves.
    /// </summary>
    internal static class SqlComparer {
        internal static bool AreEqual(SqlNode a, SqlNode b) {
            if (a == b) return true;
            if (a == null || b == null || a.NodeType != b.NodeType) return false;
            SqlExpression ea = a as SqlExpression;
            SqlExpression eb = b as SqlExpression;
            if (ea == null || eb == null || ea.ClrType != eb.ClrType) return false;
            switch (a.NodeType) {
                case SqlNodeType.AliasRef:
                    return ((SqlAliasRef)a).Alias == ((SqlAliasRef)b).Alias;
                case SqlNodeType.ColumnRef:
                    return ((SqlColumnRef)a).Column == ((SqlColumnRef)b).Column;
                case SqlNodeType.SubExpressionRef:
                    return ((SqlSubExpressionRef)a).SubExpression == ((SqlSubExpressionRef)b).SubExpression;
                case SqlNodeType.Column:
                    return false;
                case SqlNodeType.Literal:
                    return object.Equals(((SqlLiteral)a).Value, ((SqlLiteral)b).Value);
                case SqlNodeType.Parameter:
                    return ((SqlParameter)a).Name == ((SqlParameter)b).Name;
                case SqlNodeType.Variable:
                    return ((SqlVariable)a).Name == ((SqlVariable)b).Name;
                case SqlNodeType.ClientParameter:
                    return object.Equals(((SqlClientParameter)a).Value, ((SqlClientParameter)b).Value);
                case SqlNodeType.Member:
                    return ((SqlMember)a).Member == ((SqlMember)b).Member && AreEqual(((SqlMember)a).Expression, ((SqlMember)b).Expression);
                case SqlNodeType.FunctionCall:
                    return ((SqlFunctionCall)a).Name == ((SqlFunctionCall)b).Name && AreEqual(((SqlFunctionCall)a).Arguments, ((SqlFunctionCall)b).Arguments);
                case SqlNodeType.MethodCall: {
                    SqlMethodCall ma = (SqlMethodCall)a, mb = (SqlMethodCall)b;
                    return ma.Method == mb.Method && AreEqual(ma.Object, mb.Object) && AreEqual(ma.Arguments, mb.Arguments);
                }
                case SqlNodeType.Like: {
                    SqlLike la = (SqlLike)a, lb = (SqlLike)b;
                    return AreEqual(la.Expression, lb.Expression) && AreEqual(la.Pattern, lb.Pattern) && AreEqual(la.Escape, lb.Escape);
                }
                case SqlNodeType.SearchedCase: {
                    SqlSearchedCase ca = (SqlSearchedCase)a, cb = (SqlSearchedCase)b;
                    if (ca.Whens.Count != cb.Whens.Count || !AreEqual(ca.Else, cb.Else)) return false;
                    for (int i = 0; i < ca.Whens.Count; i++) {
                        if (!AreEqual(ca.Whens[i].Match, cb.Whens[i].Match) || !AreEqual(ca.Whens[i].Value, cb.Whens[i].Value)) return false;
                    }
                    return true;
                }
                case SqlNodeType.New: {
                    SqlNew na = (SqlNew)a, nb = (SqlNew)b;
                    if (na.Constructor != nb.Constructor || na.Members.Count != nb.Members.Count || !AreEqual(na.Args, nb.Args)) return false;
                    for (int i = 0; i < na.Members.Count; i++) {
                        if (na.Members[i].Member != nb.Members[i].Member || !AreEqual(na.Members[i].Expression, nb.Members[i].Expression)) return false;
                    }
                    return true;
                }
                case SqlNodeType.OptionalValue:
                    return AreEqual(((SqlOptionalValue)a).HasValue, ((SqlOptionalValue)b).HasValue) && AreEqual(((SqlOptionalValue)a).Value, ((SqlOptionalValue)b).Value);
                case SqlNodeType.ExprSet:
                    return AreEqual(((SqlExprSet)a).Expressions, ((SqlExprSet)b).Expressions);
            }
            SqlBinary ba = a as SqlBinary;
            if (ba != null) {
                SqlBinary bb = (SqlBinary)b;
                return AreEqual(ba.Left, bb.Left) && AreEqual(ba.Right, bb.Right);
            }
            SqlUnary ua = a as SqlUnary;
            if (ua != null) {
                SqlUnary ub = (SqlUnary)b;
                return ua.SqlType == ub.SqlType && AreEqual(ua.Operand, ub.Operand);
            }
            return false;
        }

        private static bool AreEqual(List<SqlExpression> a, List<SqlExpression> b) {
            if (a.Count != b.Count) return false;
            for (int i = 0; i < a.Count; i++) {
                if (!AreEqual(a[i], b[i])) return false;
            }
            return true;
        }
    }
}
