// Part of the stand-in for DLinq's provider base (System.Data.DLinq.ProviderBase), written from the
// provider's calls in Lorsafen.Data.Linq. Selects, sources, tables, rows and commands.
using System;
using System.Collections.Generic;
using System.Data.DLinq.Provider;
using System.Expressions;

namespace System.Data.DLinq.ProviderBase {
    /// <summary>
    /// SELECT Selection FROM From WHERE … GROUP BY … HAVING … ORDER BY …, limited by Top. Selection is
    /// the value each row becomes on the client; Row holds the SQL columns, filled by OracleFlattener.
    /// </summary>
    internal class SqlSelect : SqlStatement {
        internal SqlSelect(SqlExpression selection, SqlSource from, Expression source) : base(SqlNodeType.Select, source) {
            Selection = selection;
            From = from;
            Row = new SqlRow(source);
            GroupBy = new List<SqlExpression>();
            OrderBy = new List<SqlOrderExpression>();
        }
        internal SqlExpression Selection { get; set; }
        internal SqlSource From { get; set; }
        internal SqlExpression Where { get; set; }
        internal List<SqlExpression> GroupBy { get; }
        internal SqlExpression Having { get; set; }
        internal List<SqlOrderExpression> OrderBy { get; }
        internal SqlExpression Top { get; set; }
        internal SqlRow Row { get; set; }
        internal bool IsDistinct { get; set; }
        internal SqlOrderingType OrderingType { get; set; }
    }

    internal class SqlOrderExpression {
        internal SqlOrderExpression(SqlOrderType type, SqlExpression expr) { OrderType = type; Expression = expr; }
        internal SqlOrderType OrderType { get; }
        internal SqlExpression Expression { get; set; }
    }

    /// <summary>The columns of a select, an insert or a cursor's local declarations.</summary>
    internal class SqlRow : SqlNode {
        internal SqlRow(Expression source) : base(SqlNodeType.Row, source) { Columns = new List<SqlColumn>(); }
        internal List<SqlColumn> Columns { get; }
    }

    /// <summary>Names Node (a table, select, union, table-valued function or expression) as a source; Name is set by SqlNamer.</summary>
    internal class SqlAlias : SqlSource {
        internal SqlAlias(SqlNode node) : base(SqlNodeType.Alias, node != null ? node.SourceExpression : null) { Node = node; }
        internal SqlNode Node { get; set; }
        internal string Name { get; set; }
    }

    internal class SqlJoin : SqlSource {
        internal SqlJoin(SqlJoinType type, SqlSource left, SqlSource right, SqlExpression condition, Expression source)
            : base(SqlNodeType.Join, source) { JoinType = type; Left = left; Right = right; Condition = condition; }
        internal SqlJoinType JoinType { get; set; }
        internal SqlSource Left { get; set; }
        internal SqlSource Right { get; set; }
        internal SqlExpression Condition { get; set; }
    }

    /// <summary>
    /// A mapped table. Columns has one SqlColumn per persistent data member of RowType, in member order,
    /// named by MappedName, with no Expression; SqlBinder binds member access on the table's alias to them.
    /// </summary>
    internal class SqlTable : SqlNode {
        internal SqlTable(MetaTable table, MetaType rowType, ProviderType sqlType, Expression source) : base(SqlNodeType.Table, source) {
            MetaTable = table;
            RowType = rowType;
            SqlType = sqlType;
            Columns = new List<SqlColumn>();
        }
        internal string Name { get { return MetaTable.TableName; } }
        internal MetaTable MetaTable { get; }
        internal MetaType RowType { get; }
        internal ProviderType SqlType { get; }
        internal List<SqlColumn> Columns { get; }

        /// <summary>The column with that (mapped) name, or null.</summary>
        internal SqlColumn Find(string name) {
            foreach (SqlColumn c in Columns) {
                if (string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase)) return c;
            }
            return null;
        }
    }

    internal class SqlUnion : SqlNode {
        internal SqlUnion(SqlNode left, SqlNode right, bool all) : base(SqlNodeType.Union, left.SourceExpression) { Left = left; Right = right; All = all; }
        internal SqlNode Left { get; set; }
        internal SqlNode Right { get; set; }
        internal bool All { get; }
    }

    /// <summary>The queries of one request; the first is the primary one, the others are follow-up queries.</summary>
    internal class SqlQuerySet : SqlNode {
        internal SqlQuerySet(Expression source) : base(SqlNodeType.QuerySet, source) { Queries = new List<SqlNode>(); }
        internal List<SqlNode> Queries { get; }
    }

    internal class SqlBlock : SqlStatement {
        internal SqlBlock(Expression source) : base(SqlNodeType.Block, source) { Statements = new List<SqlStatement>(); }
        internal List<SqlStatement> Statements { get; }
    }

    /// <summary>SET LValue = RValue of an update.</summary>
    internal class SqlAssign : SqlStatement {
        internal SqlAssign(SqlExpression lValue, SqlExpression rValue, Expression source) : base(SqlNodeType.Assign, source) { LValue = lValue; RValue = rValue; }
        internal SqlExpression LValue { get; set; }
        internal SqlExpression RValue { get; set; }
    }

    /// <summary>INSERT INTO Table: Expression (a SqlNew) is flattened into Row, whose columns are the inserted values.</summary>
    internal class SqlInsert : SqlStatement {
        internal SqlInsert(SqlTable table, SqlExpression expr, Expression source) : base(SqlNodeType.Insert, source) { Table = table; Expression = expr; Row = new SqlRow(source); }
        internal SqlTable Table { get; set; }
        internal SqlExpression Expression { get; set; }
        internal SqlRow Row { get; set; }
    }

    internal class SqlUpdate : SqlStatement {
        internal SqlUpdate(SqlSelect select, IEnumerable<SqlAssign> assignments, Expression source)
            : base(SqlNodeType.Update, source) { Select = select; Assignments = new List<SqlAssign>(assignments); }
        internal SqlSelect Select { get; set; }
        internal List<SqlAssign> Assignments { get; }
    }

    internal class SqlDelete : SqlStatement {
        internal SqlDelete(SqlSelect select, Expression source) : base(SqlNodeType.Delete, source) { Select = select; }
        internal SqlSelect Select { get; set; }
    }

    /// <summary>A cursor opened for Select (kind RefCursor); Locals are the variables it declares.</summary>
    internal class SqlCursor : SqlStatement {
        internal SqlCursor(Expression source) : base(SqlNodeType.RefCursor, source) { Locals = new SqlRow(source); }
        internal SqlSelect Select { get; set; }
        internal SqlRow Locals { get; }
    }

    /// <summary>SQL text given by the user; Projection (if any) reads its rows.</summary>
    internal class SqlUserQuery : SqlStatement {
        internal SqlUserQuery(string queryText, SqlExpression projection, IEnumerable<SqlExpression> args, Expression source)
            : base(SqlNodeType.UserQuery, source) { QueryText = queryText; Projection = projection; Args = new List<SqlExpression>(args ?? new SqlExpression[0]); }
        internal string QueryText { get; }
        internal SqlExpression Projection { get; set; }
        internal List<SqlExpression> Args { get; }
    }
}
