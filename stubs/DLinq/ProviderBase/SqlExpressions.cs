// Part of the stand-in for DLinq's provider base (System.Data.DLinq.ProviderBase), written from the
// provider's calls in Lorsafen.Data.Linq. The expression nodes of the query tree.
using System;
using System.Collections.Generic;
using System.Data.DLinq.Provider;
using System.Expressions;
using System.Reflection;

namespace System.Data.DLinq.ProviderBase {
    /// <summary>
    /// A reference to the row of an alias. Its types are those of what the alias names: a select's
    /// selection, a union's left side, a table's or table-valued function's row type, or an expression.
    /// </summary>
    internal class SqlAliasRef : SqlExpression {
        internal SqlAliasRef(SqlAlias alias) : base(SqlNodeType.AliasRef, null, alias.SourceExpression) { Alias = alias; }
        internal SqlAlias Alias { get; set; }

        internal override Type ClrType {
            get {
                SqlExpression e = RowExpression(Alias.Node);
                if (e != null) return e.ClrType;
                SqlTable table = Alias.Node as SqlTable;
                return table != null ? table.RowType.Type : ((SqlTableValuedFunctionCall)Alias.Node).RowType.Type;
            }
        }

        internal override ProviderType SqlType {
            get {
                SqlExpression e = RowExpression(Alias.Node);
                if (e != null) return e.SqlType;
                SqlTable table = Alias.Node as SqlTable;
                return table != null ? table.SqlType : ((SqlTableValuedFunctionCall)Alias.Node).SqlType;
            }
        }

        private static SqlExpression RowExpression(SqlNode node) {
            SqlSelect select = node as SqlSelect;
            if (select != null) return select.Selection;
            SqlUnion union = node as SqlUnion;
            if (union != null) return RowExpression(union.Left);
            return node is SqlTableValuedFunctionCall ? null : node as SqlExpression;
        }
    }

    internal class SqlBinary : SqlSimpleTypeExpression {
        internal SqlBinary(SqlNodeType op, Type clrType, ProviderType sqlType, SqlExpression left, SqlExpression right, Expression source)
            : base(op, clrType, sqlType, source) { Left = left; Right = right; }
        internal SqlExpression Left { get; set; }
        internal SqlExpression Right { get; set; }
    }

    /// <summary>Kinds Avg … Treat, Convert, Cast, and Value (a client value, always over a SqlClientParameter).</summary>
    internal class SqlUnary : SqlSimpleTypeExpression {
        internal SqlUnary(SqlNodeType op, Type clrType, ProviderType sqlType, SqlExpression operand, Expression source)
            : base(op, clrType, sqlType, source) { Operand = operand; }
        internal SqlExpression Operand { get; set; }
    }

    /// <summary>new[] { … } built on the client (kind ArrayConstructor, 13).</summary>
    internal class SqlClientArray : SqlSimpleTypeExpression {
        internal SqlClientArray(Type clrType, ProviderType sqlType, SqlExpression[] exprs, Expression source)
            : base(SqlNodeType.ArrayConstructor, clrType, sqlType, source) { Expressions = new List<SqlExpression>(exprs); }
        internal List<SqlExpression> Expressions { get; }
    }

    /// <summary>A CASE decided on the client; a When whose Match is null is the ELSE branch.</summary>
    internal class SqlClientCase : SqlSimpleTypeExpression {
        internal SqlClientCase(Type clrType, ProviderType sqlType, SqlExpression expr, IEnumerable<SqlClientWhen> whens, Expression source)
            : base(SqlNodeType.ClientCase, clrType, sqlType, source) { Expression = expr; Whens = new List<SqlClientWhen>(whens); }
        internal SqlExpression Expression { get; set; }
        internal List<SqlClientWhen> Whens { get; }
    }

    internal class SqlClientWhen {
        internal SqlClientWhen(SqlExpression match, SqlExpression value) { Match = match; Value = value; }
        internal SqlExpression Match { get; set; }
        internal SqlExpression Value { get; set; }
    }

    /// <summary>A value known on the client (a query constant).</summary>
    internal class SqlClientParameter : SqlSimpleTypeExpression {
        internal SqlClientParameter(Type clrType, ProviderType sqlType, object value, Expression source)
            : base(SqlNodeType.ClientParameter, clrType, sqlType, source) { Value = value; }
        internal object Value { get; }
    }

    /// <summary>A nested sequence (ClientQuery) or element (ClientArray) read by a follow-up query of the set.</summary>
    internal class SqlClientQuery : SqlSimpleTypeExpression {
        internal SqlClientQuery(SqlNodeType kind, Type clrType, ProviderType sqlType, SqlSubSelect subselect, Expression source)
            : base(kind, clrType, sqlType, source) { Count = subselect; }
        /// <summary>The scalar subselect that counts the child rows; printed in place of the query.</summary>
        internal SqlExpression Count { get; set; }
        internal int Index { get; set; }
        internal SqlSelect Query { get; set; }
        internal SqlQuerySet QuerySet { get; set; }
    }

    /// <summary>A column of a row (select, insert, cursor locals) or of a table. Alias is set by SqlAliaser.</summary>
    internal class SqlColumn : SqlSimpleTypeExpression {
        internal SqlColumn(Type clrType, ProviderType sqlType, string name, SqlExpression expr, Expression source)
            : base(SqlNodeType.Column, clrType, sqlType, source) { Name = name; Expression = expr; }
        internal SqlColumn(string name, SqlExpression expr) : this(expr.ClrType, expr.SqlType, name, expr, expr.SourceExpression) { }
        internal string Name { get; set; }
        internal SqlExpression Expression { get; set; }
        internal SqlAlias Alias { get; set; }
        /// <summary>The column's index in its select's row, set by SqlNamer.</summary>
        internal int Ordinal { get; set; }
    }

    internal class SqlColumnRef : SqlExpression {
        internal SqlColumnRef(SqlColumn column) : base(SqlNodeType.ColumnRef, null, column.SourceExpression) { Column = column; }
        internal SqlColumn Column { get; set; }
        internal override Type ClrType { get { return Column.ClrType; } }
        internal override ProviderType SqlType { get { return Column.SqlType; } }
    }

    /// <summary>Alternative expressions for one value; its types are those of the first.</summary>
    internal class SqlExprSet : SqlExpression {
        internal SqlExprSet(IEnumerable<SqlExpression> exprs, Expression source) : base(SqlNodeType.ExprSet, null, source) { Expressions = new List<SqlExpression>(exprs); }
        internal List<SqlExpression> Expressions { get; }
        internal override Type ClrType { get { return Expressions[0].ClrType; } }
        internal override ProviderType SqlType { get { return Expressions[0].SqlType; } }
    }

    internal class SqlFunctionCall : SqlSimpleTypeExpression {
        internal SqlFunctionCall(Type clrType, ProviderType sqlType, string name, IEnumerable<SqlExpression> args, Expression source)
            : base(SqlNodeType.FunctionCall, clrType, sqlType, source) { Name = name; Arguments = new List<SqlExpression>(args ?? new SqlExpression[0]); }
        internal string Name { get; }
        internal List<SqlExpression> Arguments { get; }
    }

    internal class SqlGrouping : SqlSimpleTypeExpression {
        internal SqlGrouping(Type clrType, ProviderType sqlType, SqlExpression key, SqlExpression group, Expression source)
            : base(SqlNodeType.Grouping, clrType, sqlType, source) { Key = key; Group = group; }
        internal SqlExpression Key { get; set; }
        internal SqlExpression Group { get; set; }
    }

    /// <summary>Expression with members to load eagerly; its types are those of Expression.</summary>
    internal class SqlIncluding : SqlExpression {
        internal SqlIncluding(SqlExpression expr, Expression source) : base(SqlNodeType.Including, null, source) { Expression = expr; Includes = new List<SqlIncludeMember>(); }
        internal SqlExpression Expression { get; set; }
        internal List<SqlIncludeMember> Includes { get; }
        internal override Type ClrType { get { return Expression.ClrType; } }
        internal override ProviderType SqlType { get { return Expression.SqlType; } }
    }

    internal class SqlIncludeMember {
        internal SqlIncludeMember(MemberInfo member, Expression source) { Member = member; SourceExpression = source; Includes = new List<SqlIncludeMember>(); }
        internal MemberInfo Member { get; }
        internal Expression SourceExpression { get; }
        internal List<SqlIncludeMember> Includes { get; }
    }

    internal class SqlLike : SqlSimpleTypeExpression {
        internal SqlLike(Type clrType, ProviderType sqlType, SqlExpression expr, SqlExpression pattern, SqlExpression escape, Expression source)
            : base(SqlNodeType.Like, clrType, sqlType, source) { Expression = expr; Pattern = pattern; Escape = escape; }
        internal SqlExpression Expression { get; set; }
        internal SqlExpression Pattern { get; set; }
        internal SqlExpression Escape { get; set; }
    }

    /// <summary>A deferred association: its key expressions, and the query that loads it once expanded.</summary>
    internal class SqlLink : SqlSimpleTypeExpression {
        internal SqlLink(Type clrType, ProviderType sqlType, IEnumerable<SqlExpression> exprs, SqlExpression expansion, Expression source)
            : base(SqlNodeType.Link, clrType, sqlType, source) { Expressions = new List<SqlExpression>(exprs); Expansion = expansion; }
        internal List<SqlExpression> Expressions { get; }
        internal SqlExpression Expansion { get; set; }
    }

    internal class SqlLiteral : SqlSimpleTypeExpression {
        internal SqlLiteral(Type clrType, ProviderType sqlType, object value, Expression source)
            : base(SqlNodeType.Literal, clrType, sqlType, source) { Value = value; }
        internal object Value { get; }
    }

    /// <summary>Member access on Expression; SqlBinder turns it into the column (or the part of a projection) it names.</summary>
    internal class SqlMember : SqlSimpleTypeExpression {
        internal SqlMember(Type clrType, ProviderType sqlType, SqlExpression expr, MemberInfo member)
            : base(SqlNodeType.Member, clrType, sqlType, expr.SourceExpression) { Expression = expr; Member = member; }
        internal SqlExpression Expression { get; set; }
        internal MemberInfo Member { get; }
    }

    internal class SqlMemberAssign : SqlNode {
        internal SqlMemberAssign(MemberInfo member, SqlExpression expr) : base(SqlNodeType.MemberAssign, expr != null ? expr.SourceExpression : null) { Member = member; Expression = expr; }
        internal MemberInfo Member { get; }
        internal SqlExpression Expression { get; set; }
    }

    internal class SqlMethodCall : SqlSimpleTypeExpression {
        internal SqlMethodCall(Type clrType, ProviderType sqlType, MethodInfo method, SqlExpression obj, IEnumerable<SqlExpression> args, Expression source)
            : base(SqlNodeType.MethodCall, clrType, sqlType, source) { Method = method; Object = obj; Arguments = new List<SqlExpression>(args ?? new SqlExpression[0]); }
        internal MethodInfo Method { get; }
        internal SqlExpression Object { get; set; }
        internal List<SqlExpression> Arguments { get; }
    }

    /// <summary>Construction of an object: constructor arguments, then member assignments.</summary>
    internal class SqlNew : SqlSimpleTypeExpression {
        internal SqlNew(Type clrType, ProviderType sqlType, MetaType metaType, ConstructorInfo ctor, IEnumerable<SqlExpression> args,
            IEnumerable<SqlMemberAssign> members, Expression source) : base(SqlNodeType.New, clrType, sqlType, source) {
            MetaType = metaType;
            Constructor = ctor;
            Args = new List<SqlExpression>(args ?? new SqlExpression[0]);
            Members = new List<SqlMemberAssign>(members ?? new SqlMemberAssign[0]);
        }
        internal MetaType MetaType { get; }
        internal ConstructorInfo Constructor { get; }
        internal List<SqlExpression> Args { get; }
        internal List<SqlMemberAssign> Members { get; }
    }

    /// <summary>Nothing: a placeholder for a value that is not computed here.</summary>
    internal class SqlNop : SqlSimpleTypeExpression {
        internal SqlNop(Type clrType, ProviderType sqlType, Expression source) : base(SqlNodeType.Nop, clrType, sqlType, source) { }
    }

    /// <summary>Value, or null when HasValue is null (the outer side of DefaultIfEmpty); its types are those of Value.</summary>
    internal class SqlOptionalValue : SqlExpression {
        internal SqlOptionalValue(SqlExpression hasValue, SqlExpression value) : base(SqlNodeType.OptionalValue, null, value.SourceExpression) { HasValue = hasValue; Value = value; }
        internal SqlExpression HasValue { get; set; }
        internal SqlExpression Value { get; set; }
        internal override Type ClrType { get { return Value.ClrType; } }
        internal override ProviderType SqlType { get { return Value.SqlType; } }
    }

    /// <summary>A bind parameter (or ref-cursor parameter) of the command text, by name.</summary>
    internal class SqlParameter : SqlSimpleTypeExpression {
        internal SqlParameter(Type clrType, ProviderType sqlType, string name, Expression source)
            : base(SqlNodeType.Parameter, clrType, sqlType, source) { Name = name; }
        internal string Name { get; }
    }

    internal class SqlSearchedCase : SqlSimpleTypeExpression {
        internal SqlSearchedCase(Type clrType, ProviderType sqlType, IEnumerable<SqlWhen> whens, SqlExpression @else, Expression source)
            : base(SqlNodeType.SearchedCase, clrType, sqlType, source) { Whens = new List<SqlWhen>(whens); Else = @else; }
        internal List<SqlWhen> Whens { get; }
        internal SqlExpression Else { get; set; }
    }

    internal class SqlSimpleCase : SqlSimpleTypeExpression {
        internal SqlSimpleCase(Type clrType, ProviderType sqlType, SqlExpression expr, IEnumerable<SqlWhen> whens, Expression source)
            : base(SqlNodeType.SimpleCase, clrType, sqlType, source) { Expression = expr; Whens = new List<SqlWhen>(whens); }
        internal SqlExpression Expression { get; set; }
        internal List<SqlWhen> Whens { get; }
    }

    internal class SqlWhen {
        internal SqlWhen(SqlExpression match, SqlExpression value) { Match = match; Value = value; }
        internal SqlExpression Match { get; set; }
        internal SqlExpression Value { get; set; }
    }

    /// <summary>An expression shared by several places (a group key); the places hold SqlSubExpressionRefs to it.</summary>
    internal class SqlSubExpression : SqlExpression {
        internal SqlSubExpression(SqlExpression expr) : base(SqlNodeType.SubExpression, null, expr.SourceExpression) { Expression = expr; }
        internal SqlExpression Expression { get; set; }
        internal override Type ClrType { get { return Expression.ClrType; } }
        internal override ProviderType SqlType { get { return Expression.SqlType; } }
    }

    internal class SqlSubExpressionRef : SqlExpression {
        internal SqlSubExpressionRef(SqlSubExpression sub) : base(SqlNodeType.SubExpressionRef, null, sub.SourceExpression) { SubExpression = sub; }
        internal SqlSubExpression SubExpression { get; set; }
        internal override Type ClrType { get { return SubExpression.ClrType; } }
        internal override ProviderType SqlType { get { return SubExpression.SqlType; } }
    }

    /// <summary>A select used as a value; kind Multiset, Element, ScalarSubSelect or Exists.</summary>
    internal class SqlSubSelect : SqlSimpleTypeExpression {
        internal SqlSubSelect(SqlNodeType kind, Type clrType, ProviderType sqlType, SqlSelect select)
            : base(kind, clrType, sqlType, select.SourceExpression) { Select = select; }
        internal SqlSelect Select { get; set; }
    }

    /// <summary>A table-valued function in a FROM clause; Columns as for SqlTable.</summary>
    internal class SqlTableValuedFunctionCall : SqlSimpleTypeExpression {
        internal SqlTableValuedFunctionCall(Type clrType, ProviderType sqlType, MetaType rowType, string name, IEnumerable<SqlExpression> args, Expression source)
            : base(SqlNodeType.TableValuedFunctionCall, clrType, sqlType, source) {
            RowType = rowType;
            Name = name;
            Args = new List<SqlExpression>(args ?? new SqlExpression[0]);
            Columns = new List<SqlColumn>();
        }
        internal MetaType RowType { get; }
        internal string Name { get; }
        internal List<SqlExpression> Args { get; }
        internal List<SqlColumn> Columns { get; }
    }

    /// <summary>The object built depends on Discriminator: each When's TypeBinding is built when its Match equals it.</summary>
    internal class SqlTypeCase : SqlSimpleTypeExpression {
        internal SqlTypeCase(Type clrType, ProviderType sqlType, SqlExpression discriminator, IEnumerable<SqlTypeCaseWhen> whens, Expression source)
            : base(SqlNodeType.TypeCase, clrType, sqlType, source) { Discriminator = discriminator; Whens = new List<SqlTypeCaseWhen>(whens); }
        internal SqlExpression Discriminator { get; set; }
        internal List<SqlTypeCaseWhen> Whens { get; }
    }

    internal class SqlTypeCaseWhen {
        internal SqlTypeCaseWhen(SqlExpression match, SqlExpression typeBinding) { Match = match; TypeBinding = typeBinding; }
        internal SqlExpression Match { get; set; }
        internal SqlExpression TypeBinding { get; set; }
    }

    /// <summary>The current row of a user query, read by column name.</summary>
    internal class SqlUserRow : SqlSimpleTypeExpression {
        internal SqlUserRow(MetaType rowType, ProviderType sqlType, SqlUserQuery query, Expression source)
            : base(SqlNodeType.UserRow, rowType.Type, sqlType, source) { RowType = rowType; Query = query; }
        internal MetaType RowType { get; }
        internal SqlUserQuery Query { get; set; }
    }

    /// <summary>A name written as is into the SQL (a PL/SQL variable, a format mask).</summary>
    internal class SqlVariable : SqlSimpleTypeExpression {
        internal SqlVariable(Type clrType, ProviderType sqlType, string name, Expression source)
            : base(SqlNodeType.Variable, clrType, sqlType, source) { Name = name; }
        internal string Name { get; }
    }
}
