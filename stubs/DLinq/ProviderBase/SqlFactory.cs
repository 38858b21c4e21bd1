// Part of the stand-in for DLinq's provider base (System.Data.DLinq.ProviderBase), written from the
// provider's calls in Lorsafen.Data.Linq. Creates typed nodes.
using System;
using System.Collections.Generic;
using System.Data.DLinq.Provider;
using System.Expressions;
using System.Reflection;

namespace System.Data.DLinq.ProviderBase {
    /// <summary>
    /// Creates nodes with their CLR and provider types. Provider types come from the type provider:
    /// From(clrType) for values, PredictTypeForBinary/Unary for operators, application type 0 for
    /// predicates. Helpers without a source expression take the first operand's.
    /// </summary>
    internal class SqlFactory {
        private readonly TypeSystemProvider _typeProvider;

        internal SqlFactory(TypeSystemProvider typeProvider) {
            _typeProvider = typeProvider;
        }

        internal ProviderType Default(Type clrType) {
            return _typeProvider.From(clrType);
        }

        /// <summary>The member's DBType when it has one, else the type of its CLR type.</summary>
        internal ProviderType Default(MetaDataMember member) {
            return string.IsNullOrEmpty(member.DBType) ? _typeProvider.From(member.MemberType) : _typeProvider.Parse(member.DBType);
        }

        private static bool IsPredicate(SqlNodeType op) {
            switch (op) {
                case SqlNodeType.And:
                case SqlNodeType.Or:
                case SqlNodeType.EQ:
                case SqlNodeType.NE:
                case SqlNodeType.LT:
                case SqlNodeType.LE:
                case SqlNodeType.GT:
                case SqlNodeType.GE:
                case SqlNodeType.IsNull:
                case SqlNodeType.IsNotNull:
                case SqlNodeType.Not:
                case SqlNodeType.Exists:
                case SqlNodeType.Like:
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Comparisons and And/Or are bool; Concat is string; otherwise the CLR type of the operand whose
        /// provider type the prediction chose (the left one when it chose neither). Operands of runtime-only
        /// or missing provider types (entities, variables) are not given to the predictor.
        /// </summary>
        internal SqlExpression Binary(SqlNodeType op, SqlExpression left, SqlExpression right) {
            ProviderType l = left.SqlType;
            ProviderType r = right.SqlType;
            ProviderType sqlType;
            if (l == null || r == null || l.IsRuntimeOnlyType || r.IsRuntimeOnlyType) {
                sqlType = IsPredicate(op) ? _typeProvider.GetApplicationType(0) : (l ?? r);
            }
            else {
                sqlType = _typeProvider.PredictTypeForBinary(op, l, r);
            }
            Type clrType;
            if (IsPredicate(op)) {
                clrType = typeof(bool);
            }
            else if (op == SqlNodeType.Concat) {
                clrType = typeof(string);
            }
            else {
                clrType = (object)sqlType == (object)r && (object)sqlType != (object)l ? right.ClrType : left.ClrType;
            }
            return new SqlBinary(op, clrType, sqlType, left, right, left.SourceExpression ?? right.SourceExpression);
        }

        /// <summary>
        /// Predicates are bool, Count int and LongCount long, other kinds keep the operand's CLR type.
        /// Kinds the predictor knows take its type; Exists takes application type 0; Value, Convert, Cast
        /// and the rest keep the operand's provider type.
        /// </summary>
        internal virtual SqlExpression Unary(SqlNodeType op, SqlExpression operand, Expression source) {
            Type clrType;
            ProviderType sqlType;
            switch (op) {
                case SqlNodeType.IsNull:
                case SqlNodeType.IsNotNull:
                case SqlNodeType.Not:
                    clrType = typeof(bool);
                    sqlType = _typeProvider.PredictTypeForUnary(op, operand.SqlType);
                    break;
                case SqlNodeType.Exists:
                    clrType = typeof(bool);
                    sqlType = _typeProvider.GetApplicationType(0);
                    break;
                case SqlNodeType.Count:
                    clrType = typeof(int);
                    sqlType = _typeProvider.PredictTypeForUnary(op, operand != null ? operand.SqlType : null);
                    break;
                case SqlNodeType.LongCount:
                    clrType = typeof(long);
                    sqlType = _typeProvider.PredictTypeForUnary(op, operand != null ? operand.SqlType : null);
                    break;
                case SqlNodeType.Avg:
                case SqlNodeType.Covar:
                case SqlNodeType.StDev:
                case SqlNodeType.Sum:
                case SqlNodeType.Max:
                case SqlNodeType.Min:
                case SqlNodeType.BitNot:
                case SqlNodeType.Negate:
                case SqlNodeType.OuterJoinedValue:
                case SqlNodeType.Treat:
                    clrType = operand.ClrType;
                    sqlType = operand.SqlType == null || operand.SqlType.IsRuntimeOnlyType ? operand.SqlType : _typeProvider.PredictTypeForUnary(op, operand.SqlType);
                    break;
                default:
                    clrType = operand.ClrType;
                    sqlType = operand.SqlType;
                    break;
            }
            return new SqlUnary(op, clrType, sqlType, operand, source);
        }

        internal SqlUnary UnaryConvert(Type clrType, ProviderType sqlType, SqlExpression expr, Expression source) {
            return new SqlUnary(SqlNodeType.Convert, clrType, sqlType, expr, source);
        }

        /// <summary>Nullable .Value: a Treat (printed as its operand) typed as the non-nullable type.</summary>
        internal SqlExpression UnaryValueOf(SqlExpression expr, Expression source) {
            return new SqlUnary(SqlNodeType.Treat, TypeSystem.GetNonNullableType(expr.ClrType), expr.SqlType, expr, source);
        }

        /// <summary>Multiset is IEnumerable of the selection's type; Exists is bool; Element and ScalarSubSelect are the selection's type.</summary>
        internal SqlSubSelect SubSelect(SqlNodeType kind, SqlSelect select) {
            Type clrType;
            ProviderType sqlType;
            switch (kind) {
                case SqlNodeType.Multiset:
                    clrType = typeof(IEnumerable<>).MakeGenericType(select.Selection.ClrType);
                    sqlType = _typeProvider.From(clrType);
                    break;
                case SqlNodeType.Exists:
                    clrType = typeof(bool);
                    sqlType = _typeProvider.GetApplicationType(0);
                    break;
                default:
                    clrType = select.Selection.ClrType;
                    sqlType = select.Selection.SqlType;
                    break;
            }
            return new SqlSubSelect(kind, clrType, sqlType, select);
        }

        internal SqlMember Member(SqlExpression expr, MemberInfo member) {
            Type clrType = member is FieldInfo ? ((FieldInfo)member).FieldType : member is PropertyInfo ? ((PropertyInfo)member).PropertyType : ((MethodInfo)member).ReturnType;
            return new SqlMember(clrType, _typeProvider.From(clrType), expr, member);
        }

        internal SqlNew New(MetaType type, ConstructorInfo ctor, IEnumerable<SqlExpression> args, IEnumerable<SqlMemberAssign> bindings, Expression source) {
            Type clrType = type != null ? type.Type : ctor.DeclaringType;
            return new SqlNew(clrType, _typeProvider.From(clrType), type, ctor, args, bindings, source);
        }

        /// <summary>A table with one column per persistent data member of rowType (named by MappedName, typed by Default(member)).</summary>
        internal SqlTable Table(MetaTable table, MetaType rowType, Expression source) {
            SqlTable t = new SqlTable(table, rowType, _typeProvider.From(rowType.Type), source);
            foreach (MetaDataMember m in rowType.GetPersistentDataMembers()) {
                t.Columns.Add(new SqlColumn(m.MemberType, Default(m), m.MappedName, null, source));
            }
            return t;
        }

        internal SqlTableValuedFunctionCall TableValuedFunctionCall(MetaType rowType, Type clrType, string name, IEnumerable<SqlExpression> args, Expression source) {
            SqlTableValuedFunctionCall fc = new SqlTableValuedFunctionCall(clrType, _typeProvider.From(clrType), rowType, name, args, source);
            foreach (MetaDataMember m in rowType.GetPersistentDataMembers()) {
                fc.Columns.Add(new SqlColumn(m.MemberType, Default(m), m.MappedName, null, source));
            }
            return fc;
        }

        internal SqlIncluding Including(SqlExpression expr, Expression source) {
            return new SqlIncluding(expr, source);
        }

        internal SqlExpression FunctionCall(Type clrType, string name, IEnumerable<SqlExpression> args, Expression source) {
            return new SqlFunctionCall(clrType, _typeProvider.From(clrType), name, args, source);
        }

        internal SqlExpression MethodCall(MethodInfo method, SqlExpression obj, SqlExpression[] args, Expression source) {
            return new SqlMethodCall(method.ReturnType, _typeProvider.From(method.ReturnType), method, obj, args, source);
        }

        /// <summary>A constant written into the SQL; null is typed object.</summary>
        internal SqlExpression Literal(object value, Expression source) {
            Type clrType = value != null ? value.GetType() : typeof(object);
            return new SqlLiteral(clrType, _typeProvider.From(clrType), value, source);
        }

        /// <summary>A client value sent as a bind parameter: Value over a SqlClientParameter.</summary>
        internal SqlExpression Parameter(object value, Expression source) {
            Type clrType = value != null ? value.GetType() : typeof(object);
            return Unary(SqlNodeType.Value, new SqlClientParameter(clrType, _typeProvider.From(clrType), value, source), source);
        }

        internal SqlExpression Like(SqlExpression expr, SqlExpression pattern, SqlExpression escape, Expression source) {
            return new SqlLike(typeof(bool), _typeProvider.GetApplicationType(0), expr, pattern, escape, source);
        }

        /// <summary>Typed as the first when's value.</summary>
        internal SqlExpression SearchedCase(SqlWhen[] whens, SqlExpression @else, Expression source) {
            SqlExpression typed = whens.Length > 0 ? whens[0].Value : @else;
            return new SqlSearchedCase(typed.ClrType, typed.SqlType, whens, @else, source);
        }

        /// <summary>CASE discriminator WHEN match THEN value … as a SqlClientCase; a null match is the ELSE branch.</summary>
        internal SqlExpression Case(Type clrType, SqlExpression discriminator, List<SqlExpression> matches, List<SqlExpression> values, Expression source) {
            List<SqlClientWhen> whens = new List<SqlClientWhen>(matches.Count);
            for (int i = 0, n = matches.Count; i < n; i++) {
                whens.Add(new SqlClientWhen(matches[i], values[i]));
            }
            ProviderType sqlType = values.Count > 0 ? values[0].SqlType : _typeProvider.From(clrType);
            return new SqlClientCase(clrType, sqlType, discriminator, whens, source);
        }

        internal SqlExpression AndAccumulate(SqlExpression left, SqlExpression right) {
            return left == null ? right : Binary(SqlNodeType.And, left, right);
        }

        internal SqlExpression Add(params SqlExpression[] exprs) {
            return Fold(SqlNodeType.Add, exprs);
        }

        internal SqlExpression Add(SqlExpression expr, int value) {
            return Binary(SqlNodeType.Add, expr, Literal(value, expr.SourceExpression));
        }

        internal SqlExpression Subtract(SqlExpression expr, int value) {
            return Binary(SqlNodeType.Sub, expr, Literal(value, expr.SourceExpression));
        }

        internal SqlExpression Multiply(params SqlExpression[] exprs) {
            return Fold(SqlNodeType.Mul, exprs);
        }

        internal SqlExpression Multiply(SqlExpression expr, long value) {
            return Binary(SqlNodeType.Mul, expr, Literal(value, expr.SourceExpression));
        }

        internal SqlExpression Divide(SqlExpression first, SqlExpression second) {
            return Binary(SqlNodeType.Div, first, second);
        }

        internal SqlExpression Divide(SqlExpression expr, long value) {
            return Binary(SqlNodeType.Div, expr, Literal(value, expr.SourceExpression));
        }

        internal SqlExpression Mod(SqlExpression expr, long value) {
            return Binary(SqlNodeType.Mod, expr, Literal(value, expr.SourceExpression));
        }

        internal SqlExpression Concat(params SqlExpression[] exprs) {
            return Fold(SqlNodeType.Concat, exprs);
        }

        /// <summary>e0 op e1 op ... op en, left to right.</summary>
        private SqlExpression Fold(SqlNodeType op, SqlExpression[] exprs) {
            SqlExpression result = exprs[0];
            for (int i = 1; i < exprs.Length; i++) {
                result = Binary(op, result, exprs[i]);
            }
            return result;
        }

        internal SqlExpression ConvertTo(Type clrType, SqlExpression expr) {
            return UnaryConvert(clrType, _typeProvider.From(clrType), expr, expr.SourceExpression);
        }

        internal SqlExpression ConvertToBigint(SqlExpression expr) {
            return ConvertTo(typeof(long), expr);
        }

        internal SqlExpression ConvertToInt(SqlExpression expr) {
            return ConvertTo(typeof(int), expr);
        }

        internal SqlExpression ConvertToDouble(SqlExpression expr) {
            return ConvertTo(typeof(double), expr);
        }
    }
}
