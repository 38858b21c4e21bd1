namespace Lorsafen.Data.Linq.ProviderBase
{
    internal class OracleFlattener
    {
        private readonly Visitor _visitor;

        internal OracleFlattener()
        {
            _visitor = new Visitor();
        }

        /// <summary>
        /// Visit walks the whole tree and returns the possibly replaced root, so callers must use
        /// the returned node rather than the one they passed in.
        /// </summary>
        internal System.Data.DLinq.ProviderBase.SqlNode Flatten(System.Data.DLinq.ProviderBase.SqlNode node)
        {
            System.Data.DLinq.ProviderBase.SqlNode gnarf = _visitor.Visit(node);
            return gnarf;
        }

        /// <summary>
        /// Turns projected expressions into columns of the enclosing row and references to them.
        /// The state fields track which row receives new columns and whether the walk is inside an
        /// insert, an update or a nested select. Each visit method saves and restores them, so one
        /// instance can be reused.
        /// </summary>
        private class Visitor : System.Data.DLinq.ProviderBase.SqlVisitor
        {
            /// <summary>
            /// The range tests in Flatten compare these values with &lt;= and depend on their
            /// numeric order, so changing a value can move a node type into the wrong branch.
            /// </summary>
            private const System.Data.DLinq.ProviderBase.SqlNodeType AliasRefNode = (System.Data.DLinq.ProviderBase.SqlNodeType)2;
            private const System.Data.DLinq.ProviderBase.SqlNodeType ClientArrayNode = (System.Data.DLinq.ProviderBase.SqlNodeType)13;
            private const System.Data.DLinq.ProviderBase.SqlNodeType ClientCaseNode = (System.Data.DLinq.ProviderBase.SqlNodeType)14;
            private const System.Data.DLinq.ProviderBase.SqlNodeType ClientQueryNode = (System.Data.DLinq.ProviderBase.SqlNodeType)15;
            private const System.Data.DLinq.ProviderBase.SqlNodeType ClientQueryCountNode = (System.Data.DLinq.ProviderBase.SqlNodeType)16;
            private const System.Data.DLinq.ProviderBase.SqlNodeType ParameterNode = (System.Data.DLinq.ProviderBase.SqlNodeType)17;
            private const System.Data.DLinq.ProviderBase.SqlNodeType ColumnNode = (System.Data.DLinq.ProviderBase.SqlNodeType)20;
            private const System.Data.DLinq.ProviderBase.SqlNodeType ColumnRefNode = (System.Data.DLinq.ProviderBase.SqlNodeType)21;
            private const System.Data.DLinq.ProviderBase.SqlNodeType LinkNode = (System.Data.DLinq.ProviderBase.SqlNodeType)41;
            private const System.Data.DLinq.ProviderBase.SqlNodeType LiteralNode = (System.Data.DLinq.ProviderBase.SqlNodeType)43;
            private const System.Data.DLinq.ProviderBase.SqlNodeType GroupingNode = (System.Data.DLinq.ProviderBase.SqlNodeType)48;
            private const System.Data.DLinq.ProviderBase.SqlNodeType MethodCallNode = (System.Data.DLinq.ProviderBase.SqlNodeType)53;
            private const System.Data.DLinq.ProviderBase.SqlNodeType NewNode = (System.Data.DLinq.ProviderBase.SqlNodeType)64;
            private const System.Data.DLinq.ProviderBase.SqlNodeType NopNode = (System.Data.DLinq.ProviderBase.SqlNodeType)66;
            private const System.Data.DLinq.ProviderBase.SqlNodeType OptionalValueNode = (System.Data.DLinq.ProviderBase.SqlNodeType)68;
            private const System.Data.DLinq.ProviderBase.SqlNodeType TypeCaseNode = (System.Data.DLinq.ProviderBase.SqlNodeType)86;

            private bool isInput;
            private bool isUpdate;
            /// <summary>
            /// Set only while inside VisitSelect or VisitInsert. Flatten adds to row.Columns, so it
            /// must run within one of those visits.
            /// </summary>
            private System.Data.DLinq.ProviderBase.SqlRow row;
            /// <summary>
            /// Starts true so that only the outermost select keeps its projection. VisitSelect
            /// clears it for everything nested below.
            /// </summary>
            private bool topLevel;

            internal Visitor()
            {
                topLevel = true;
                isInput = false;
                isUpdate = false;
            }

            /// <summary>
            /// Returns the first column in the row that RefersToColumn matches with col, or null
            /// when none does.
            /// </summary>
            private System.Data.DLinq.ProviderBase.SqlColumn FindColumn(System.Collections.Generic.IEnumerable<System.Data.DLinq.ProviderBase.SqlColumn> columns, 
                System.Data.DLinq.ProviderBase.SqlColumn col)
            {
                foreach (System.Data.DLinq.ProviderBase.SqlColumn column in columns)
                {
                    if (RefersToColumn(column, col))
                    {
                        return column;
                    }

                }
                return null;    
            }

            /// <summary>
            /// A column matches when expr is a reference to that same column, when expr equals the
            /// column's own reference expression, or when SqlComparer finds the two expressions
            /// structurally equal. This lets the same projected value reuse one row column instead
            /// of adding a duplicate.
            /// </summary>
            private static System.Data.DLinq.ProviderBase.SqlColumn FindColumnWithExpression(System.Collections.Generic.IEnumerable<System.Data.DLinq.ProviderBase.SqlColumn> columns, System.Data.DLinq.ProviderBase.SqlExpression expr)
            {
                System.Data.DLinq.ProviderBase.SqlColumnRef sqlColumnRef = expr as System.Data.DLinq.ProviderBase.SqlColumnRef;
                foreach (System.Data.DLinq.ProviderBase.SqlColumn sqlColumn in columns)
                {
                    System.Data.DLinq.ProviderBase.SqlColumnRef sqlColumnRef2 = sqlColumn.Expression as System.Data.DLinq.ProviderBase.SqlColumnRef;
                    if (sqlColumnRef != null && (sqlColumnRef.Column == sqlColumn || sqlColumnRef.Equals(sqlColumnRef2)) || System.Data.DLinq.ProviderBase.SqlComparer.AreEqual(sqlColumn.Expression, expr))
                    {
                        return sqlColumn;
                    }

                }
                return null;
            }

            /// <summary>
            /// Rewrites sex so that every scalar value it projects becomes a SqlColumnRef to a
            /// column of the current row. Composite nodes (new, grouping, link, client case and the
            /// like) are kept and only their parts are replaced. A null input gives null, and name
            /// becomes the name of any column created.
            /// </summary>
            private System.Data.DLinq.ProviderBase.SqlExpression Flatten(System.Data.DLinq.ProviderBase.SqlExpression sex, string name)
            {
                if (sex != null)
                {
                    System.Data.DLinq.ProviderBase.SqlNodeType nodeType = sex.NodeType;
                    System.Data.DLinq.ProviderBase.SqlNodeType sqlNodeType1 = nodeType;
                    // Any node type not caught by a case below falls through to the generic column
                    // creation at the end.
                    if (sqlNodeType1 <= GroupingNode)
                    {
                        switch (sqlNodeType1)
                        {
                            case LinkNode:
                                {
                                    System.Data.DLinq.ProviderBase.SqlLink sqlLink = (System.Data.DLinq.ProviderBase.SqlLink)sex;
                                    for (int index = 0; index < sqlLink.Expressions.Count; ++index)
                                    {
                                        sqlLink.Expressions[index] = Flatten(sqlLink.Expressions[index], null);
                                    }
                                    return sqlLink;
                                }
                            case GroupingNode:
                                {
                                    System.Data.DLinq.ProviderBase.SqlGrouping sqlGrouping = (System.Data.DLinq.ProviderBase.SqlGrouping)sex;
                                    // The fixed names "Key" and "GroupSequence" become the column
                                    // names for the two halves of a grouping.
                                    sqlGrouping.Key = Flatten(sqlGrouping.Key, "Key");
                                    sqlGrouping.Group = Flatten(sqlGrouping.Group, "GroupSequence");
                                    return sqlGrouping;
                                }
                            case ClientArrayNode:
                                {
                                    System.Data.DLinq.ProviderBase.SqlClientArray sqlClientArray = (System.Data.DLinq.ProviderBase.SqlClientArray)sex;
                                    for (int index = 0; index < sqlClientArray.Expressions.Count; ++index)
                                    {
                                        sqlClientArray.Expressions[index] = Flatten(sqlClientArray.Expressions[index], null);
                                    }
                                    return sqlClientArray;
                                }
                            case ClientCaseNode:
                                {
                                    System.Data.DLinq.ProviderBase.SqlClientCase sqlClientCase = (System.Data.DLinq.ProviderBase.SqlClientCase)sex;
                                    // Both the case expression and every when value receive the
                                    // caller's name, so any columns created for them share that
                                    // name.
                                    sqlClientCase.Expression = Flatten(sqlClientCase.Expression, name);
                                    using (System.Collections.Generic.List<System.Data.DLinq.ProviderBase.SqlClientWhen>.Enumerator enumerator = sqlClientCase.Whens.GetEnumerator())
                                    {
                                        while (enumerator.MoveNext())
                                        {
                                            System.Data.DLinq.ProviderBase.SqlClientWhen sqlClientWhen = enumerator.Current;
                                            sqlClientWhen.Value = Flatten(sqlClientWhen.Value, name);
                                        }
                                    }
                                    return sqlClientCase;
                                }
                            case ClientQueryNode:
                            case ClientQueryCountNode:
                                {
                                    System.Data.DLinq.ProviderBase.SqlClientQuery sqlClientQuery = (System.Data.DLinq.ProviderBase.SqlClientQuery)sex;
                                    sqlClientQuery.Count = Flatten(sqlClientQuery.Count, name);
                                    return sqlClientQuery;
                                }
                            // Outside an insert, a parameter stays inline as a parameter. Inside
                            // an insert it falls through and becomes a row column like any other
                            // value.
                            case ParameterNode:
                                if (!isInput)
                                {
                                    return sex;
                                }
                                break;
                            case ColumnNode:
                                {
                                    // A column already in the row is reused. Otherwise this very
                                    // column object is added, so each column appears in the row at
                                    // most once and is returned as a reference.
                                    System.Data.DLinq.ProviderBase.SqlColumn sqlColumn1 = FindColumn(row.Columns, (System.Data.DLinq.ProviderBase.SqlColumn)sex);
                                    if (sqlColumn1 == null)
                                    {
                                        row.Columns.Add((System.Data.DLinq.ProviderBase.SqlColumn)sex);
                                        sqlColumn1 = (System.Data.DLinq.ProviderBase.SqlColumn)sex;
                                    }
                                    return new System.Data.DLinq.ProviderBase.SqlColumnRef(sqlColumn1);
                                }
                            case ColumnRefNode:
                                {
                                    System.Data.DLinq.ProviderBase.SqlColumnRef sqlColumnRef = (System.Data.DLinq.ProviderBase.SqlColumnRef)sex;
                                    // A reference is redirected only when the row already holds a
                                    // matching column. A reference to a column outside this row
                                    // falls through and gets wrapped in a new column of this row.
                                    System.Data.DLinq.ProviderBase.SqlColumn column = FindColumn(row.Columns, sqlColumnRef.Column);
                                    if (column != null)
                                    {
                                        return new System.Data.DLinq.ProviderBase.SqlColumnRef(column);
                                    }
                                    break;
                                }
                            // Alias references are left as they are and never become columns.
                            case AliasRefNode:
                                return sex;
                        }
                    }
                    else if (sqlNodeType1 <= OptionalValueNode)
                    {
                        switch (sqlNodeType1)
                        {
                            case NewNode:
                                {
                                    System.Data.DLinq.ProviderBase.SqlNew sqlNew = (System.Data.DLinq.ProviderBase.SqlNew)sex;
                                    for (int index = 0; index < sqlNew.Args.Count; ++index)
                                    {
                                        // Each constructor argument's column is named after the
                                        // matching constructor parameter. This assumes Args lines
                                        // up one to one with the constructor's parameters.
                                        sqlNew.Args[index] = Flatten(sqlNew.Args[index], sqlNew.Constructor.GetParameters()[index].Name);
                                    }
                                    using (System.Collections.Generic.List<System.Data.DLinq.ProviderBase.SqlMemberAssign>.Enumerator enumerator = sqlNew.Members.GetEnumerator())
                                    {
                                        while (enumerator.MoveNext())
                                        {
                                            System.Data.DLinq.ProviderBase.SqlMemberAssign sqlMemberAssign = enumerator.Current;
                                            string name1 = sqlMemberAssign.Member.Name;
                                            // In an insert or update the column must carry the
                                            // member's mapped storage name rather than the CLR
                                            // member name.
                                            if (isInput || isUpdate)
                                            {
                                                name1 = sqlNew.MetaType.GetDataMember(sqlMemberAssign.Member).MappedName;
                                            }
                                            sqlMemberAssign.Expression = Flatten(sqlMemberAssign.Expression, name1);
                                        }
                                    }
                                    return sqlNew;
                                }
                            case NopNode:
                                return sex;
                            case OptionalValueNode:
                                {
                                    System.Data.DLinq.ProviderBase.SqlOptionalValue sqlOptionalValue = (System.Data.DLinq.ProviderBase.SqlOptionalValue)sex;
                                    sqlOptionalValue.HasValue = Flatten(sqlOptionalValue.HasValue, "test");
                                    sqlOptionalValue.Value = Flatten(sqlOptionalValue.Value, null);
                                    return sqlOptionalValue;
                                }
                            case MethodCallNode:
                                {
                                    System.Data.DLinq.ProviderBase.SqlMethodCall sqlMethodCall = (System.Data.DLinq.ProviderBase.SqlMethodCall)sex;
                                    sqlMethodCall.Object = Flatten(sqlMethodCall.Object, null);
                                    for (int index = 0; index < sqlMethodCall.Arguments.Count; ++index)
                                    {
                                        sqlMethodCall.Arguments[index] = Flatten(sqlMethodCall.Arguments[index], null);
                                    }
                                    return sqlMethodCall;
                                }
                        }
                    }
                    else if (sqlNodeType1 == TypeCaseNode)
                    {
                        System.Data.DLinq.ProviderBase.SqlTypeCase sqlTypeCase = (System.Data.DLinq.ProviderBase.SqlTypeCase)sex;
                        // The discriminator is flattened only for queries. Inside an insert or
                        // update it stays as it is, while the type bindings are always flattened.
                        if (!isInput && !isUpdate)
                        {
                            sqlTypeCase.Discriminator = Flatten(sqlTypeCase.Discriminator, name);
                        }
                        using (System.Collections.Generic.List<System.Data.DLinq.ProviderBase.SqlTypeCaseWhen>.Enumerator enumerator = sqlTypeCase.Whens.GetEnumerator())
                        {
                            while (enumerator.MoveNext())
                            {
                                System.Data.DLinq.ProviderBase.SqlTypeCaseWhen sqlTypeCaseWhen = enumerator.Current;
                                sqlTypeCaseWhen.TypeBinding = Flatten(sqlTypeCaseWhen.TypeBinding, name);
                            }
                        }
                        return sqlTypeCase;
                    }
                    // Generic case: an equal expression already in the row is reused. For example,
                    // projecting a.X + 1 twice yields one column and two references to it.
                    System.Data.DLinq.ProviderBase.SqlColumn column1 = FindColumnWithExpression(row.Columns, sex);
                    if (column1 == null)
                    {
                        column1 = new System.Data.DLinq.ProviderBase.SqlColumn(sex.ClrType, sex.SqlType, name, sex, sex.SourceExpression);
                        row.Columns.Add(column1);
                    }
                    return new System.Data.DLinq.ProviderBase.SqlColumnRef(column1);
                }
                return null;
            }

            /// <summary>
            /// Rewrites the group-by list in place, expanding composite keys into their member
            /// expressions. Key order is kept. If every key is a literal, the list ends up empty.
            /// </summary>
            private void FlattenGroupBy(System.Collections.Generic.List<System.Data.DLinq.ProviderBase.SqlExpression> exprs)
            {
                System.Collections.Generic.List<System.Data.DLinq.ProviderBase.SqlExpression> list = new System.Collections.Generic.List<System.Data.DLinq.ProviderBase.SqlExpression>(exprs.Count);
                using (System.Collections.Generic.List<System.Data.DLinq.ProviderBase.SqlExpression>.Enumerator enumerator = exprs.GetEnumerator())
                {
                    while (enumerator.MoveNext())
                    {
                        System.Data.DLinq.ProviderBase.SqlExpression sqlExpression = enumerator.Current;
                        FlattenGroupByExpression(list, sqlExpression);
                    }
                }
                exprs.Clear();
                exprs.AddRange(list);
            }

            private void FlattenGroupByExpression(System.Collections.Generic.ICollection<System.Data.DLinq.ProviderBase.SqlExpression> exprs, 
                System.Data.DLinq.ProviderBase.SqlExpression expr)
            {
                System.Data.DLinq.ProviderBase.SqlNew sqlNew = expr as System.Data.DLinq.ProviderBase.SqlNew;
                if (sqlNew != null)
                {
                    System.Data.DLinq.Provider.MetaType metaType = sqlNew.MetaType;
                    // An entity groups by its identity members only. Any other constructed type
                    // contributes every member, recursively.
                    if (metaType.IsEntity)
                    {
                        using (System.Collections.Generic.List<System.Data.DLinq.ProviderBase.SqlMemberAssign>.Enumerator enumerator = sqlNew.Members.GetEnumerator())
                        {
                            while (enumerator.MoveNext())
                            {
                                System.Data.DLinq.ProviderBase.SqlMemberAssign sqlMemberAssign = enumerator.Current;
                                System.Data.DLinq.Provider.MetaDataMember dataMember = metaType.GetDataMember(sqlMemberAssign.Member);
                                if (dataMember.IsIdentity)
                                {
                                    FlattenGroupByExpression(exprs, sqlMemberAssign.Expression);
                                }
                            }
                        }
                    }
                    else
                    {
                        using (System.Collections.Generic.List<System.Data.DLinq.ProviderBase.SqlMemberAssign>.Enumerator enumerator = sqlNew.Members.GetEnumerator())
                        {
                            while (enumerator.MoveNext())
                            {
                                System.Data.DLinq.ProviderBase.SqlMemberAssign sqlMemberAssign = enumerator.Current;
                                FlattenGroupByExpression(exprs, sqlMemberAssign.Expression);
                            }
                        }
                    }
                }
                else if (expr.NodeType == TypeCaseNode)
                {
                    System.Data.DLinq.ProviderBase.SqlTypeCase sqlTypeCase = (System.Data.DLinq.ProviderBase.SqlTypeCase)expr;
                    FlattenGroupByExpression(exprs, sqlTypeCase.Discriminator);
                    using (System.Collections.Generic.List<System.Data.DLinq.ProviderBase.SqlTypeCaseWhen>.Enumerator enumerator = sqlTypeCase.Whens.GetEnumerator())
                    {
                        while (enumerator.MoveNext())
                        {
                            System.Data.DLinq.ProviderBase.SqlTypeCaseWhen sqlTypeCaseWhen = enumerator.Current;
                            FlattenGroupByExpression(exprs, sqlTypeCaseWhen.TypeBinding);
                        }
                    }
                }
                else if (expr.NodeType != LiteralNode)
                {
                    exprs.Add(expr);
                }
            }

            /// <summary>
            /// Same expansion as FlattenGroupBy, with each resulting key keeping its source's sort
            /// direction. For example, ordering descending by new { A, B } becomes A descending, B
            /// descending.
            /// </summary>
            private void FlattenOrderBy(System.Collections.Generic.List<System.Data.DLinq.ProviderBase.SqlOrderExpression> exprs)
            {
                System.Collections.Generic.List<System.Data.DLinq.ProviderBase.SqlOrderExpression> list = new System.Collections.Generic.List<System.Data.DLinq.ProviderBase.SqlOrderExpression>(exprs.Count);
                using (System.Collections.Generic.List<System.Data.DLinq.ProviderBase.SqlOrderExpression>.Enumerator enumerator = exprs.GetEnumerator())
                {
                    while (enumerator.MoveNext())
                    {
                        System.Data.DLinq.ProviderBase.SqlOrderExpression sqlOrderExpression = enumerator.Current;
                        FlattenOrderByExpression(list, sqlOrderExpression.Expression, sqlOrderExpression.OrderType);
                    }
                }
                exprs.Clear();
                exprs.AddRange(list);
            }

            private void FlattenOrderByExpression(System.Collections.Generic.ICollection<System.Data.DLinq.ProviderBase.SqlOrderExpression> exprs, 
                System.Data.DLinq.ProviderBase.SqlExpression expr, System.Data.DLinq.ProviderBase.SqlOrderType otype)
            {
                System.Data.DLinq.ProviderBase.SqlNew sqlNew = expr as System.Data.DLinq.ProviderBase.SqlNew;
                if (sqlNew != null)
                {
                    System.Data.DLinq.Provider.MetaType metaType = sqlNew.MetaType;
                    if (metaType.IsEntity)
                    {
                        using (System.Collections.Generic.List<System.Data.DLinq.ProviderBase.SqlMemberAssign>.Enumerator enumerator = sqlNew.Members.GetEnumerator())
                        {
                            while (enumerator.MoveNext())
                            {
                                System.Data.DLinq.ProviderBase.SqlMemberAssign sqlMemberAssign = enumerator.Current;
                                System.Data.DLinq.Provider.MetaDataMember dataMember = metaType.GetDataMember(sqlMemberAssign.Member);
                                if (dataMember.IsIdentity)
                                {
                                    FlattenOrderByExpression(exprs, sqlMemberAssign.Expression, otype);
                                }
                            }
                        }
                    }
                    else
                    {
                        using (System.Collections.Generic.List<System.Data.DLinq.ProviderBase.SqlMemberAssign>.Enumerator enumerator = sqlNew.Members.GetEnumerator())
                        {
                            while (enumerator.MoveNext())
                            {
                                System.Data.DLinq.ProviderBase.SqlMemberAssign sqlMemberAssign = enumerator.Current;
                                FlattenOrderByExpression(exprs, sqlMemberAssign.Expression, otype);
                            }
                        }
                    }
                }
                else if (expr.NodeType == TypeCaseNode)
                {
                    System.Data.DLinq.ProviderBase.SqlTypeCase sqlTypeCase = (System.Data.DLinq.ProviderBase.SqlTypeCase)expr;
                    FlattenOrderByExpression(exprs, sqlTypeCase.Discriminator, otype);
                    using (System.Collections.Generic.List<System.Data.DLinq.ProviderBase.SqlTypeCaseWhen>.Enumerator enumerator = sqlTypeCase.Whens.GetEnumerator())
                    {
                        while (enumerator.MoveNext())
                        {
                            System.Data.DLinq.ProviderBase.SqlTypeCaseWhen sqlTypeCaseWhen = enumerator.Current;
                            FlattenOrderByExpression(exprs, sqlTypeCaseWhen.TypeBinding, otype);
                        }
                    }
                }
                else if (expr.NodeType != LiteralNode)
                {
                    exprs.Add(new System.Data.DLinq.ProviderBase.SqlOrderExpression(otype, expr));
                }
            }

            /// <summary>
            /// Columns met during the base walk are registered in the current row and replaced by
            /// references to them.
            /// </summary>
            internal override System.Data.DLinq.ProviderBase.SqlExpression VisitColumn(System.Data.DLinq.ProviderBase.SqlColumn col)
            {
                row.Columns.Add(col);
                return new System.Data.DLinq.ProviderBase.SqlColumnRef(col);
            }

            /// <summary>
            /// The base visit runs before the inserted expression is flattened, so nested nodes are
            /// processed first. New columns then go into the insert's own row, and the previous row
            /// and input flag are restored afterwards.
            /// </summary>
            internal override System.Data.DLinq.ProviderBase.SqlStatement VisitInsert(System.Data.DLinq.ProviderBase.SqlInsert sin)
            {
                System.Data.DLinq.ProviderBase.SqlRow sqlRow = row;
                bool flag = isInput;
                row = sin.Row;
                isInput = true;
                base.VisitInsert(sin);
                sin.Expression = Flatten(sin.Expression, null);
                isInput = flag;
                row = sqlRow;
                return sin;
            }

            /// <summary>
            /// The row and flags are saved before and restored after, because nested selects reuse
            /// the same fields.
            /// </summary>
            internal override System.Data.DLinq.ProviderBase.SqlSelect VisitSelect(System.Data.DLinq.ProviderBase.SqlSelect select)
            {
                System.Data.DLinq.ProviderBase.SqlRow sqlRow = row;
                bool flag1 = topLevel;
                bool flag2 = isInput;
                row = select.Row;
                topLevel = false;
                isInput = false;
                // Nested selects are visited with topLevel false, so their projections are later
                // replaced by Nop.
                select = base.VisitSelect(select);
                // topLevel is restored before this select's own selection is flattened, and flag1
                // keeps its value for the Nop test below.
                topLevel = flag1;
                // Flattening runs while row is still this select's row, so the projected columns
                // land in it.
                select.Selection = Flatten(select.Selection, null);
                isInput = flag2;
                row = sqlRow;
                // Group-by and order-by are expanded after row is restored. They stay as
                // expressions and add no row columns.
                if (select.GroupBy.Count > 0)
                {
                    FlattenGroupBy(select.GroupBy);
                }
                if (select.OrderBy.Count > 0)
                {
                    FlattenOrderBy(select.OrderBy);
                }
                // A nested select keeps only a Nop of the same CLR and SQL type as its selection.
                // Its values are reached through the row columns already created, and only the
                // outermost select keeps the full projection.
                if (!flag1)
                {
                    select.Selection = new System.Data.DLinq.ProviderBase.SqlNop(select.Selection.ClrType, select.Selection.SqlType, select.SourceExpression);
                }
                return select;
            }

            /// <summary>
            /// isUpdate stays set for the whole base walk, including any selects nested in the
            /// update, because VisitSelect does not reset it.
            /// </summary>
            internal override System.Data.DLinq.ProviderBase.SqlStatement VisitUpdate(System.Data.DLinq.ProviderBase.SqlUpdate sud)
            {
                bool flag = isUpdate;
                isUpdate = true;
                base.VisitUpdate(sud);
                isUpdate = flag;
                return sud;
            }
        }
    }
}
