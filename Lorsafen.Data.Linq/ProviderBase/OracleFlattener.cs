/*
 * Rewrites a SQL node tree so that each select and insert projects plain columns: scalar parts of
 * the selection or insert expression are moved into the statement's row and replaced by references
 * to those row columns. OracleFlattener holds one private Visitor that walks the tree through
 * SqlVisitor overrides. VisitSelect and VisitInsert point the shared row field at the statement's
 * row and let the base walk rewrite inner nodes first. They then pass the projected expression
 * through the recursive Flatten. The isInput, isUpdate and topLevel flags are saved and restored
 * around each statement; they decide column names, whether parameters and discriminators become
 * columns, and whether a select keeps its selection. GROUP BY and ORDER BY lists are expanded in
 * place into scalar parts.
 */
using System.Collections.Generic;
using System.Data.DLinq.Provider;
using System.Data.DLinq.ProviderBase;

namespace Lorsafen.Data.Linq.ProviderBase
{
    /// <summary>
    /// Holds one Visitor for its whole life, so the visitor's flags and current row carry over
    /// between Flatten calls. Each override restores what it changed, so a call that completes
    /// leaves them as they began.
    /// </summary>
    internal class OracleFlattener
    {
        private readonly Visitor _visitor;

        internal OracleFlattener()
        {
            _visitor = new Visitor();
        }

        /// <summary>
        /// Nodes handled by the overrides below are changed in place, so the caller's tree is
        /// modified as well as returned.
        /// </summary>
        internal SqlNode Flatten(SqlNode node)
        {
            return _visitor.Visit(node);
        }

        private class Visitor : SqlVisitor
        {
            /// <summary>
            /// True while an insert is visited. In that state parameters become row columns and
            /// member assignments take mapped names; VisitSelect clears it for selects nested
            /// inside.
            /// </summary>
            private bool isInput;
            /// <summary>
            /// True while an update is visited. Unlike isInput it is not cleared by VisitSelect, so
            /// selects inside an update also use mapped names and leave type-case discriminators
            /// unflattened.
            /// </summary>
            private bool isUpdate;
            /// <summary>
            /// Receives every column made by Flatten and VisitColumn; set by VisitSelect and
            /// VisitInsert, and null outside them.
            /// </summary>
            private SqlRow row;
            /// <summary>
            /// A select entered while this is false had an enclosing select, and its selection is
            /// replaced by a SqlNop.
            /// </summary>
            private bool topLevel;

            internal Visitor()
            {
                // Starting true lets the outermost select keep its flattened selection.
                topLevel = true;
                isInput = false;
                isUpdate = false;
            }

            /// <summary>
            /// Returns the first of columns for which RefersToColumn(column, col) holds, or null
            /// when none does or columns is empty. Flatten uses it to reuse a row column instead of
            /// adding a second one.
            /// </summary>
            private SqlColumn FindColumn(IEnumerable<SqlColumn> columns, 
                SqlColumn col)
            {
                foreach (SqlColumn column in columns)
                {
                    if (RefersToColumn(column, col))
                    {
                        return column;
                    }

                }
                return null;    
            }

            /// <summary>
            /// Returns the first column that expr matches, or null. Example: flattening new { A = x
            /// + 1, B = x + 1 } adds column A for x + 1; the second member then matches A, so both
            /// members refer to one column.
            /// </summary>
            private static SqlColumn FindColumnWithExpression(IEnumerable<SqlColumn> columns, SqlExpression expr)
            {
                SqlColumnRef sqlColumnRef = expr as SqlColumnRef;
                foreach (SqlColumn sqlColumn in columns)
                {
                    SqlColumnRef columnExpressionRef = sqlColumn.Expression as SqlColumnRef;
                    // A match is any of three cases: expr is a reference to this very column; expr
                    // equals the column's own expression and that expression is a reference; or
                    // SqlComparer.AreEqual finds the two expressions equal. Because && binds
                    // tighter than ||, the SqlComparer test applies whether or not expr is a
                    // column reference.
                    if (sqlColumnRef != null && (sqlColumnRef.Column == sqlColumn || sqlColumnRef.Equals(columnExpressionRef)) || SqlComparer.AreEqual(sqlColumn.Expression, expr))
                    {
                        return sqlColumn;
                    }

                }
                return null;
            }

            /// <summary>
            /// Rewrites expr so that every scalar value it projects becomes a SqlColumnRef to a
            /// column of the current row. Composite nodes (new, grouping, link, client case and the
            /// like) are kept and only their parts are replaced. A null input gives null, and name
            /// becomes the name of any column created.
            /// </summary>
            private SqlExpression Flatten(SqlExpression expr, string name)
            {
                if (expr != null)
                {
                    SqlNodeType nodeType = expr.NodeType;
                    // The range tests follow the numeric order of SqlNodeType. Any node type not
                    // caught by a case below falls through to the generic column creation at the end.
                    if (nodeType <= SqlNodeType.Grouping)
                    {
                        switch (nodeType)
                        {
                            case SqlNodeType.Link:
                                {
                                    // Each link expression is flattened in place without a name,
                                    // and the link node stays in the tree.
                                    SqlLink sqlLink = (SqlLink)expr;
                                    for (int index = 0; index < sqlLink.Expressions.Count; ++index)
                                    {
                                        sqlLink.Expressions[index] = Flatten(sqlLink.Expressions[index], null);
                                    }
                                    return sqlLink;
                                }
                            case SqlNodeType.Grouping:
                                {
                                    SqlGrouping sqlGrouping = (SqlGrouping)expr;
                                    // Columns created for the key and the group get the fixed
                                    // names "Key" and "GroupSequence".
                                    sqlGrouping.Key = Flatten(sqlGrouping.Key, "Key");
                                    sqlGrouping.Group = Flatten(sqlGrouping.Group, "GroupSequence");
                                    return sqlGrouping;
                                }
                            case SqlNodeType.ArrayConstructor:
                                {
                                    SqlClientArray sqlClientArray = (SqlClientArray)expr;
                                    for (int index = 0; index < sqlClientArray.Expressions.Count; ++index)
                                    {
                                        sqlClientArray.Expressions[index] = Flatten(sqlClientArray.Expressions[index], null);
                                    }
                                    return sqlClientArray;
                                }
                            case SqlNodeType.ClientCase:
                                {
                                    SqlClientCase sqlClientCase = (SqlClientCase)expr;
                                    // The tested expression and every when value take the caller's
                                    // name, so columns created for them share it.
                                    sqlClientCase.Expression = Flatten(sqlClientCase.Expression, name);
                                    foreach (SqlClientWhen sqlClientWhen in sqlClientCase.Whens)
                                    {
                                        sqlClientWhen.Value = Flatten(sqlClientWhen.Value, name);
                                    }
                                    return sqlClientCase;
                                }
                            case SqlNodeType.ClientQuery:
                            case SqlNodeType.ClientArray:
                                {
                                    // Both node types are treated as SqlClientQuery; only Count is
                                    // flattened and the rest is kept.
                                    SqlClientQuery sqlClientQuery = (SqlClientQuery)expr;
                                    sqlClientQuery.Count = Flatten(sqlClientQuery.Count, name);
                                    return sqlClientQuery;
                                }
                            case SqlNodeType.Parameter:
                                // Outside an insert a parameter stays as it is. Inside one, break
                                // sends it to the generic path at the end, which makes it a row
                                // column.
                                if (!isInput)
                                {
                                    return expr;
                                }
                                break;
                            case SqlNodeType.Column:
                                {
                                    // A column already in the row is reused. Otherwise the column
                                    // object itself is added to the row, and a reference to it is
                                    // returned.
                                    SqlColumn sqlColumn = FindColumn(row.Columns, (SqlColumn)expr);
                                    if (sqlColumn == null)
                                    {
                                        row.Columns.Add((SqlColumn)expr);
                                        sqlColumn = (SqlColumn)expr;
                                    }
                                    return new SqlColumnRef(sqlColumn);
                                }
                            case SqlNodeType.ColumnRef:
                                {
                                    SqlColumnRef sqlColumnRef = (SqlColumnRef)expr;
                                    // When a row column is found for the referenced column, a
                                    // fresh reference to it is returned. Otherwise break sends the
                                    // reference to the generic path, which wraps it in a new
                                    // column unless one with a matching expression exists.
                                    SqlColumn column = FindColumn(row.Columns, sqlColumnRef.Column);
                                    if (column != null)
                                    {
                                        return new SqlColumnRef(column);
                                    }
                                    break;
                                }
                            case SqlNodeType.AliasRef:
                                return expr;
                        }
                    }
                    else if (nodeType <= SqlNodeType.OptionalValue)
                    {
                        switch (nodeType)
                        {
                            case SqlNodeType.New:
                                {
                                    SqlNew sqlNew = (SqlNew)expr;
                                    for (int index = 0; index < sqlNew.Args.Count; ++index)
                                    {
                                        // Each argument is named after the constructor parameter
                                        // at the same index, so Args must line up with the
                                        // constructor's parameters.
                                        sqlNew.Args[index] = Flatten(sqlNew.Args[index], sqlNew.Constructor.GetParameters()[index].Name);
                                    }
                                    foreach (SqlMemberAssign sqlMemberAssign in sqlNew.Members)
                                    {
                                        string columnName = sqlMemberAssign.Member.Name;
                                        // In a select a member keeps its member name. Inside an
                                        // insert or update it takes the name the metadata maps it
                                        // to, so any created column carries that mapped name.
                                        if (isInput || isUpdate)
                                        {
                                            columnName = sqlNew.MetaType.GetDataMember(sqlMemberAssign.Member).MappedName;
                                        }
                                        sqlMemberAssign.Expression = Flatten(sqlMemberAssign.Expression, columnName);
                                    }
                                    return sqlNew;
                                }
                            case SqlNodeType.Nop:
                                // A SqlNop, such as one VisitSelect leaves in a nested select, is
                                // returned unchanged.
                                return expr;
                            case SqlNodeType.OptionalValue:
                                {
                                    SqlOptionalValue sqlOptionalValue = (SqlOptionalValue)expr;
                                    // The HasValue test gets the column name "test"; the value
                                    // gets none.
                                    sqlOptionalValue.HasValue = Flatten(sqlOptionalValue.HasValue, "test");
                                    sqlOptionalValue.Value = Flatten(sqlOptionalValue.Value, null);
                                    return sqlOptionalValue;
                                }
                            case SqlNodeType.MethodCall:
                                {
                                    SqlMethodCall sqlMethodCall = (SqlMethodCall)expr;
                                    // The target and each argument are flattened separately, so
                                    // the call stays in the tree with column references as
                                    // operands; a null target stays null.
                                    sqlMethodCall.Object = Flatten(sqlMethodCall.Object, null);
                                    for (int index = 0; index < sqlMethodCall.Arguments.Count; ++index)
                                    {
                                        sqlMethodCall.Arguments[index] = Flatten(sqlMethodCall.Arguments[index], null);
                                    }
                                    return sqlMethodCall;
                                }
                        }
                    }
                    else if (nodeType == SqlNodeType.TypeCase)
                    {
                        SqlTypeCase sqlTypeCase = (SqlTypeCase)expr;
                        // The discriminator is flattened only in a plain select and is left as is
                        // inside an insert or update. Each when's type binding is flattened in
                        // every case.
                        if (!isInput && !isUpdate)
                        {
                            sqlTypeCase.Discriminator = Flatten(sqlTypeCase.Discriminator, name);
                        }
                        foreach (SqlTypeCaseWhen sqlTypeCaseWhen in sqlTypeCase.Whens)
                        {
                            sqlTypeCaseWhen.TypeBinding = Flatten(sqlTypeCaseWhen.TypeBinding, name);
                        }
                        return sqlTypeCase;
                    }
                    // Generic path: a row column with a matching expression is reused. Otherwise a
                    // new column is appended with expr's CLR and SQL types, the given name (which
                    // may be null) and expr as its expression. The caller always gets a reference.
                    SqlColumn rowColumn = FindColumnWithExpression(row.Columns, expr);
                    if (rowColumn == null)
                    {
                        rowColumn = new SqlColumn(expr.ClrType, expr.SqlType, name, expr, expr.SourceExpression);
                        row.Columns.Add(rowColumn);
                    }
                    return new SqlColumnRef(rowColumn);
                }
                return null;
            }

            /// <summary>
            /// Builds the expanded list separately, then clears and refills exprs, so the select's
            /// own GroupBy list object is changed in place and the order of entries is kept.
            /// </summary>
            private void FlattenGroupBy(List<SqlExpression> exprs)
            {
                List<SqlExpression> list = new List<SqlExpression>(exprs.Count);
                foreach (SqlExpression sqlExpression in exprs)
                {
                    FlattenGroupByExpression(list, sqlExpression);
                }
                exprs.Clear();
                exprs.AddRange(list);
            }

            /// <summary>
            /// Expands composite keys recursively: an entity construction contributes only its
            /// identity members and any other construction all its members. A type case contributes
            /// its discriminator and every type binding. Literals are dropped because they add no
            /// distinction between rows, and anything else is added unchanged, not as a column
            /// reference. Example: grouping by an entity built from Id and Name, with only Id as
            /// identity, leaves just the Id expression.
            /// </summary>
            private void FlattenGroupByExpression(ICollection<SqlExpression> exprs, 
                SqlExpression expr)
            {
                SqlNew sqlNew = expr as SqlNew;
                if (sqlNew != null)
                {
                    MetaType metaType = sqlNew.MetaType;
                    if (metaType.IsEntity)
                    {
                        foreach (SqlMemberAssign sqlMemberAssign in sqlNew.Members)
                        {
                            MetaDataMember dataMember = metaType.GetDataMember(sqlMemberAssign.Member);
                            if (dataMember.IsIdentity)
                            {
                                FlattenGroupByExpression(exprs, sqlMemberAssign.Expression);
                            }
                        }
                    }
                    else
                    {
                        foreach (SqlMemberAssign sqlMemberAssign in sqlNew.Members)
                        {
                            FlattenGroupByExpression(exprs, sqlMemberAssign.Expression);
                        }
                    }
                }
                else if (expr.NodeType == SqlNodeType.TypeCase)
                {
                    SqlTypeCase sqlTypeCase = (SqlTypeCase)expr;
                    FlattenGroupByExpression(exprs, sqlTypeCase.Discriminator);
                    foreach (SqlTypeCaseWhen sqlTypeCaseWhen in sqlTypeCase.Whens)
                    {
                        FlattenGroupByExpression(exprs, sqlTypeCaseWhen.TypeBinding);
                    }
                }
                else if (expr.NodeType != SqlNodeType.Literal)
                {
                    exprs.Add(expr);
                }
            }

            /// <summary>
            /// Uses the same in-place refill as FlattenGroupBy. Each expanded part keeps the order
            /// type of the entry it came from, so ordering by an entity descending sorts descending
            /// on each identity member, in member order.
            /// </summary>
            private void FlattenOrderBy(List<SqlOrderExpression> exprs)
            {
                List<SqlOrderExpression> list = new List<SqlOrderExpression>(exprs.Count);
                foreach (SqlOrderExpression sqlOrderExpression in exprs)
                {
                    FlattenOrderByExpression(list, sqlOrderExpression.Expression, sqlOrderExpression.OrderType);
                }
                exprs.Clear();
                exprs.AddRange(list);
            }

            /// <summary>
            /// Mirrors FlattenGroupByExpression, but wraps each kept part in a new
            /// SqlOrderExpression that carries otype.
            /// </summary>
            private void FlattenOrderByExpression(ICollection<SqlOrderExpression> exprs, 
                SqlExpression expr, SqlOrderType otype)
            {
                SqlNew sqlNew = expr as SqlNew;
                if (sqlNew != null)
                {
                    MetaType metaType = sqlNew.MetaType;
                    if (metaType.IsEntity)
                    {
                        foreach (SqlMemberAssign sqlMemberAssign in sqlNew.Members)
                        {
                            MetaDataMember dataMember = metaType.GetDataMember(sqlMemberAssign.Member);
                            if (dataMember.IsIdentity)
                            {
                                FlattenOrderByExpression(exprs, sqlMemberAssign.Expression, otype);
                            }
                        }
                    }
                    else
                    {
                        foreach (SqlMemberAssign sqlMemberAssign in sqlNew.Members)
                        {
                            FlattenOrderByExpression(exprs, sqlMemberAssign.Expression, otype);
                        }
                    }
                }
                else if (expr.NodeType == SqlNodeType.TypeCase)
                {
                    SqlTypeCase sqlTypeCase = (SqlTypeCase)expr;
                    FlattenOrderByExpression(exprs, sqlTypeCase.Discriminator, otype);
                    foreach (SqlTypeCaseWhen sqlTypeCaseWhen in sqlTypeCase.Whens)
                    {
                        FlattenOrderByExpression(exprs, sqlTypeCaseWhen.TypeBinding, otype);
                    }
                }
                else if (expr.NodeType != SqlNodeType.Literal)
                {
                    exprs.Add(new SqlOrderExpression(otype, expr));
                }
            }

            /// <summary>
            /// Appends a column reached by the base walk to the current row and replaces it by a
            /// reference. It relies on row having been set by an enclosing VisitSelect or
            /// VisitInsert.
            /// </summary>
            internal override SqlExpression VisitColumn(SqlColumn col)
            {
                row.Columns.Add(col);
                return new SqlColumnRef(col);
            }

            internal override SqlStatement VisitInsert(SqlInsert sin)
            {
                // Saves row and isInput so the surrounding state returns after the insert;
                // topLevel is not changed here.
                SqlRow savedRow = row;
                bool wasInput = isInput;
                row = sin.Row;
                isInput = true;
                // The base walk runs while isInput is already true, so inner nodes are rewritten
                // before the insert's expression is flattened into sin.Row.
                base.VisitInsert(sin);
                sin.Expression = Flatten(sin.Expression, null);
                isInput = wasInput;
                row = savedRow;
                return sin;
            }

            internal override SqlSelect VisitSelect(SqlSelect select)
            {
                SqlRow savedRow = row;
                bool wasTopLevel = topLevel;
                bool wasInput = isInput;
                row = select.Row;
                topLevel = false;
                isInput = false;
                // Inner nodes, nested selects included, are visited with topLevel false, so each
                // nested select ends with a SqlNop. isInput is false there, so parameters inside
                // the select stay parameters even within an insert.
                select = base.VisitSelect(select);
                // topLevel is restored before this select's own selection is flattened, and
                // wasTopLevel keeps its value for the Nop test below.
                topLevel = wasTopLevel;
                select.Selection = Flatten(select.Selection, null);
                // row is restored only after the selection is flattened, because Flatten adds its
                // columns to select.Row.
                isInput = wasInput;
                row = savedRow;
                // GROUP BY and ORDER BY are expanded after the base walk, on expressions it has
                // already rewritten, and they do not use row.
                if (select.GroupBy.Count > 0)
                {
                    FlattenGroupBy(select.GroupBy);
                }
                if (select.OrderBy.Count > 0)
                {
                    FlattenOrderBy(select.OrderBy);
                }
                // Example: for an outer select holding a subquery, the outer call sees wasTopLevel
                // true and keeps its selection. The inner call saw false, so its selection becomes
                // a SqlNop with the same CLR and SQL types, while its columns stay in its Row.
                if (!wasTopLevel)
                {
                    select.Selection = new SqlNop(select.Selection.ClrType, select.Selection.SqlType, select.SourceExpression);
                }
                return select;
            }

            internal override SqlStatement VisitUpdate(SqlUpdate sud)
            {
                // Only the flag changes here. It takes effect in Flatten calls made while the base
                // walk visits the update's children.
                bool wasUpdate = isUpdate;
                isUpdate = true;
                base.VisitUpdate(sud);
                isUpdate = wasUpdate;
                return sud;
            }
        }
    }
}
