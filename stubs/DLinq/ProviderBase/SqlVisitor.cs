// Part of the stand-in for DLinq's provider base (System.Data.DLinq.ProviderBase), written from the
// provider's calls in Lorsafen.Data.Linq. The base of every pass over the query tree.
using System;

namespace System.Data.DLinq.ProviderBase {
    /// <summary>
    /// Visit dispatches on NodeType to one Visit* member. Each Visit* visits the node's children, stores
    /// what they return back into the node, and returns the node itself; references (alias, column and
    /// sub-expression refs) and leaves are returned without visiting what they point to.
    /// </summary>
    internal class SqlVisitor {
        /// <summary>
        /// Walks the query tree in place. Visit maps each node kind to one overridable Visit*
        /// method, gives null for a null node, and throws InvalidOperationException for any kind it
        /// does not list. A pass derives from this class and overrides only the Visit* methods it
        /// needs. The base bodies reach children through Visit or VisitExpression and write the
        /// results back into the parent, so a pass can replace a node by returning another one.
        /// VisitSelect visits From first and then calls VisitSelectClauses for the remaining
        /// clauses, which an override can also call on its own after it has handled From.
        /// </summary>
        internal virtual SqlNode Visit(SqlNode node) {
            if (node == null) return null;
            switch (node.NodeType) {
                case SqlNodeType.Add:
                case SqlNodeType.And:
                case SqlNodeType.BitAnd:
                case SqlNodeType.BitOr:
                case SqlNodeType.BitXor:
                case SqlNodeType.Coalesce:
                case SqlNodeType.Concat:
                case SqlNodeType.Divide:
                case SqlNodeType.EQ:
                case SqlNodeType.GE:
                case SqlNodeType.GT:
                case SqlNodeType.LE:
                case SqlNodeType.LT:
                case SqlNodeType.Mod:
                case SqlNodeType.Multiply:
                case SqlNodeType.NE:
                case SqlNodeType.Or:
                case SqlNodeType.Sub:
                    return VisitBinaryOperator((SqlBinary)node);
                case SqlNodeType.Avg:
                case SqlNodeType.BitNot:
                case SqlNodeType.Convert:
                case SqlNodeType.Count:
                case SqlNodeType.Count_Big:
                case SqlNodeType.Covar:
                case SqlNodeType.IsNotNull:
                case SqlNodeType.IsNull:
                case SqlNodeType.Max:
                case SqlNodeType.Min:
                case SqlNodeType.Negate:
                case SqlNodeType.Not:
                case SqlNodeType.OuterJoinedValue:
                case SqlNodeType.StDev:
                case SqlNodeType.Sum:
                case SqlNodeType.Treat:
                    return VisitUnaryOperator((SqlUnary)node);
                case SqlNodeType.Cast:
                    return VisitCast((SqlUnary)node);
                case SqlNodeType.Value:
                case SqlNodeType.ClientExpression:
                    return VisitClientExpression((SqlUnary)node);
                case SqlNodeType.Exists:
                    return node is SqlSubSelect ? VisitExists((SqlSubSelect)node) : VisitUnaryOperator((SqlUnary)node);
                case SqlNodeType.Multiset:
                    return VisitMultiset((SqlSubSelect)node);
                case SqlNodeType.Element:
                    return VisitElement((SqlSubSelect)node);
                case SqlNodeType.ScalarSubSelect:
                    return VisitScalarSubSelect((SqlSubSelect)node);
                case SqlNodeType.AliasRef:
                    return VisitAliasRef((SqlAliasRef)node);
                case SqlNodeType.ArrayConstructor:
                    return VisitClientArray((SqlClientArray)node);
                case SqlNodeType.ClientCase:
                    return VisitClientCase((SqlClientCase)node);
                case SqlNodeType.ClientQuery:
                    return VisitClientCollection((SqlClientQuery)node);
                case SqlNodeType.ClientArray:
                    return VisitClientElement((SqlClientQuery)node);
                case SqlNodeType.ClientParameter:
                    return VisitClientParameter((SqlClientParameter)node);
                case SqlNodeType.Column:
                    return VisitColumn((SqlColumn)node);
                case SqlNodeType.ColumnRef:
                    return VisitColumnRef((SqlColumnRef)node);
                case SqlNodeType.ExprSet:
                    return VisitExprSet((SqlExprSet)node);
                case SqlNodeType.FunctionCall:
                    return VisitFunctionCall((SqlFunctionCall)node);
                case SqlNodeType.Grouping:
                    return VisitGrouping((SqlGrouping)node);
                case SqlNodeType.Including:
                    return VisitIncluding((SqlIncluding)node);
                case SqlNodeType.Like:
                    return VisitLike((SqlLike)node);
                case SqlNodeType.Link:
                    return VisitLink((SqlLink)node);
                case SqlNodeType.Literal:
                    return VisitLiteral((SqlLiteral)node);
                case SqlNodeType.Member:
                    return VisitMember((SqlMember)node);
                case SqlNodeType.MemberAssign:
                    return VisitMemberAssign((SqlMemberAssign)node);
                case SqlNodeType.MethodCall:
                    return VisitMethodCall((SqlMethodCall)node);
                case SqlNodeType.New:
                    return VisitNew((SqlNew)node);
                case SqlNodeType.Nop:
                    return VisitNop((SqlNop)node);
                case SqlNodeType.OptionalValue:
                    return VisitOptionalValue((SqlOptionalValue)node);
                case SqlNodeType.Parameter:
                    return VisitParameter((SqlParameter)node);
                case SqlNodeType.SearchedCase:
                    return VisitSearchedCase((SqlSearchedCase)node);
                case SqlNodeType.SimpleCase:
                    return VisitSimpleCase((SqlSimpleCase)node);
                case SqlNodeType.SubExpression:
                    return VisitSubExpression((SqlSubExpression)node);
                case SqlNodeType.SubExpressionRef:
                    return VisitSubExpressionRef((SqlSubExpressionRef)node);
                case SqlNodeType.TableValuedFunctionCall:
                    return VisitTableValuedFunctionCall((SqlTableValuedFunctionCall)node);
                case SqlNodeType.TypeCase:
                    return VisitTypeCase((SqlTypeCase)node);
                case SqlNodeType.UserRow:
                    return VisitUserRow((SqlUserRow)node);
                case SqlNodeType.Variable:
                    return VisitVariable((SqlVariable)node);
                case SqlNodeType.Alias:
                    return VisitAlias((SqlAlias)node);
                case SqlNodeType.Join:
                    return VisitJoin((SqlJoin)node);
                case SqlNodeType.Table:
                    return VisitTable((SqlTable)node);
                case SqlNodeType.Union:
                    return VisitUnion((SqlUnion)node);
                case SqlNodeType.Row:
                    return VisitRow((SqlRow)node);
                case SqlNodeType.Select:
                    return VisitSelect((SqlSelect)node);
                case SqlNodeType.QuerySet:
                    return VisitQuerySet((SqlQuerySet)node);
                case SqlNodeType.Block:
                    return VisitBlock((SqlBlock)node);
                case SqlNodeType.Assign:
                    return VisitAssign((SqlAssign)node);
                case SqlNodeType.Insert:
                    return VisitInsert((SqlInsert)node);
                case SqlNodeType.Update:
                    return VisitUpdate((SqlUpdate)node);
                case SqlNodeType.Delete:
                    return VisitDelete((SqlDelete)node);
                case SqlNodeType.RefCursor:
                    return VisitCursor((SqlCursor)node);
                case SqlNodeType.UserQuery:
                    return VisitUserQuery((SqlUserQuery)node);
            }
            throw new InvalidOperationException("Unexpected node kind: " + node.NodeType);
        }

        /// <summary>Visit for an expression slot; null gives null.</summary>
        internal SqlExpression VisitExpression(SqlExpression expr) {
            return (SqlExpression)Visit(expr);
        }

        /// <summary>True when exp is col, or a column or column reference that leads to col through column expressions.</summary>
        internal static bool RefersToColumn(SqlExpression exp, SqlColumn col) {
            while (exp != null) {
                if (exp == col) return true;
                if (exp.NodeType == SqlNodeType.ColumnRef) {
                    exp = ((SqlColumnRef)exp).Column;
                }
                else if (exp.NodeType == SqlNodeType.Column) {
                    exp = ((SqlColumn)exp).Expression;
                }
                else {
                    return false;
                }
            }
            return false;
        }

        private void VisitList(System.Collections.Generic.List<SqlExpression> exprs) {
            for (int i = 0, n = exprs.Count; i < n; i++) {
                exprs[i] = VisitExpression(exprs[i]);
            }
        }

        // Expressions

        internal virtual SqlExpression VisitAliasRef(SqlAliasRef aref) {
            return aref;
        }

        internal virtual SqlExpression VisitBinaryOperator(SqlBinary bo) {
            bo.Left = VisitExpression(bo.Left);
            bo.Right = VisitExpression(bo.Right);
            return bo;
        }

        internal virtual SqlExpression VisitUnaryOperator(SqlUnary uo) {
            uo.Operand = VisitExpression(uo.Operand);
            return uo;
        }

        internal virtual SqlExpression VisitCast(SqlUnary cast) {
            cast.Operand = VisitExpression(cast.Operand);
            return cast;
        }

        /// <summary>A Value (or ClientExpression) unary: a value computed on the client.</summary>
        internal virtual SqlExpression VisitClientExpression(SqlUnary expr) {
            expr.Operand = VisitExpression(expr.Operand);
            return expr;
        }

        internal virtual SqlExpression VisitClientArray(SqlClientArray array) {
            VisitList(array.Expressions);
            return array;
        }

        internal virtual SqlExpression VisitClientCase(SqlClientCase c) {
            c.Expression = VisitExpression(c.Expression);
            foreach (SqlClientWhen when in c.Whens) {
                when.Match = VisitExpression(when.Match);
                when.Value = VisitExpression(when.Value);
            }
            return c;
        }

        /// <summary>Kind ClientQuery (a nested sequence) comes here; the base goes on to VisitClientQuery.</summary>
        internal virtual SqlExpression VisitClientCollection(SqlClientQuery query) {
            return VisitClientQuery(query);
        }

        /// <summary>Kind ClientArray (a nested element) comes here; the base goes on to VisitClientQuery.</summary>
        internal virtual SqlExpression VisitClientElement(SqlClientQuery query) {
            return VisitClientQuery(query);
        }

        internal virtual SqlExpression VisitClientQuery(SqlClientQuery query) {
            query.Count = VisitExpression(query.Count);
            return query;
        }

        internal virtual SqlExpression VisitClientParameter(SqlClientParameter parameter) {
            return parameter;
        }

        /// <summary>A column met as an expression (rows visit their columns' expressions, not the columns).</summary>
        internal virtual SqlExpression VisitColumn(SqlColumn column) {
            column.Expression = VisitExpression(column.Expression);
            return column;
        }

        internal virtual SqlExpression VisitColumnRef(SqlColumnRef cref) {
            return cref;
        }

        internal virtual SqlExpression VisitExprSet(SqlExprSet set) {
            VisitList(set.Expressions);
            return set;
        }

        internal virtual SqlExpression VisitFunctionCall(SqlFunctionCall function) {
            VisitList(function.Arguments);
            return function;
        }

        internal virtual SqlExpression VisitGrouping(SqlGrouping grouping) {
            grouping.Key = VisitExpression(grouping.Key);
            grouping.Group = VisitExpression(grouping.Group);
            return grouping;
        }

        internal virtual SqlExpression VisitIncluding(SqlIncluding including) {
            including.Expression = VisitExpression(including.Expression);
            return including;
        }

        internal virtual SqlExpression VisitLike(SqlLike like) {
            like.Expression = VisitExpression(like.Expression);
            like.Pattern = VisitExpression(like.Pattern);
            like.Escape = VisitExpression(like.Escape);
            return like;
        }

        internal virtual SqlNode VisitLink(SqlLink link) {
            VisitList(link.Expressions);
            link.Expansion = VisitExpression(link.Expansion);
            return link;
        }

        internal virtual SqlExpression VisitLiteral(SqlLiteral literal) {
            return literal;
        }

        internal virtual SqlNode VisitMember(SqlMember member) {
            member.Expression = VisitExpression(member.Expression);
            return member;
        }

        internal virtual SqlMemberAssign VisitMemberAssign(SqlMemberAssign assign) {
            assign.Expression = VisitExpression(assign.Expression);
            return assign;
        }

        internal virtual SqlExpression VisitMethodCall(SqlMethodCall call) {
            call.Object = VisitExpression(call.Object);
            VisitList(call.Arguments);
            return call;
        }

        internal virtual SqlExpression VisitNew(SqlNew sox) {
            VisitList(sox.Args);
            for (int i = 0, n = sox.Members.Count; i < n; i++) {
                sox.Members[i] = VisitMemberAssign(sox.Members[i]);
            }
            return sox;
        }

        internal virtual SqlExpression VisitNop(SqlNop nop) {
            return nop;
        }

        internal virtual SqlExpression VisitOptionalValue(SqlOptionalValue value) {
            value.HasValue = VisitExpression(value.HasValue);
            value.Value = VisitExpression(value.Value);
            return value;
        }

        internal virtual SqlExpression VisitParameter(SqlParameter p) {
            return p;
        }

        internal virtual SqlExpression VisitSearchedCase(SqlSearchedCase c) {
            foreach (SqlWhen when in c.Whens) {
                when.Match = VisitExpression(when.Match);
                when.Value = VisitExpression(when.Value);
            }
            c.Else = VisitExpression(c.Else);
            return c;
        }

        internal virtual SqlExpression VisitSimpleCase(SqlSimpleCase c) {
            c.Expression = VisitExpression(c.Expression);
            foreach (SqlWhen when in c.Whens) {
                when.Match = VisitExpression(when.Match);
                when.Value = VisitExpression(when.Value);
            }
            return c;
        }

        internal virtual SqlExpression VisitSubExpression(SqlSubExpression sub) {
            sub.Expression = VisitExpression(sub.Expression);
            return sub;
        }

        internal virtual SqlExpression VisitSubExpressionRef(SqlSubExpressionRef sref) {
            return sref;
        }

        internal virtual SqlExpression VisitMultiset(SqlSubSelect sms) {
            sms.Select = (SqlSelect)Visit(sms.Select);
            return sms;
        }

        internal virtual SqlExpression VisitElement(SqlSubSelect elem) {
            elem.Select = (SqlSelect)Visit(elem.Select);
            return elem;
        }

        internal virtual SqlExpression VisitScalarSubSelect(SqlSubSelect ss) {
            ss.Select = (SqlSelect)Visit(ss.Select);
            return ss;
        }

        internal virtual SqlExpression VisitExists(SqlSubSelect ss) {
            ss.Select = (SqlSelect)Visit(ss.Select);
            return ss;
        }

        internal virtual SqlExpression VisitTableValuedFunctionCall(SqlTableValuedFunctionCall fc) {
            VisitList(fc.Args);
            return fc;
        }

        internal virtual SqlExpression VisitTypeCase(SqlTypeCase tc) {
            tc.Discriminator = VisitExpression(tc.Discriminator);
            foreach (SqlTypeCaseWhen when in tc.Whens) {
                when.Match = VisitExpression(when.Match);
                when.TypeBinding = VisitExpression(when.TypeBinding);
            }
            return tc;
        }

        internal virtual SqlExpression VisitUserRow(SqlUserRow row) {
            return row;
        }

        internal virtual SqlExpression VisitVariable(SqlVariable v) {
            return v;
        }

        // Sources

        internal virtual SqlAlias VisitAlias(SqlAlias alias) {
            alias.Node = Visit(alias.Node);
            return alias;
        }

        internal virtual SqlSource VisitJoin(SqlJoin join) {
            join.Left = (SqlSource)Visit(join.Left);
            join.Right = (SqlSource)Visit(join.Right);
            join.Condition = VisitExpression(join.Condition);
            return join;
        }

        /// <summary>A table's columns are definitions, not visited.</summary>
        internal virtual SqlTable VisitTable(SqlTable table) {
            return table;
        }

        internal virtual SqlNode VisitUnion(SqlUnion su) {
            su.Left = Visit(su.Left);
            su.Right = Visit(su.Right);
            return su;
        }

        // Selects and statements

        /// <summary>Visits the expression of each column (not the SqlColumn nodes themselves).</summary>
        internal virtual SqlRow VisitRow(SqlRow row) {
            foreach (SqlColumn c in row.Columns) {
                c.Expression = VisitExpression(c.Expression);
            }
            return row;
        }

        /// <summary>From, Where, GroupBy, Having, OrderBy, Top, Row, then Selection.</summary>
        internal virtual SqlSelect VisitSelect(SqlSelect select) {
            select.From = (SqlSource)Visit(select.From);
            return VisitSelectClauses(select);
        }

        /// <summary>What VisitSelect visits after From.</summary>
        internal SqlSelect VisitSelectClauses(SqlSelect select) {
            select.Where = VisitExpression(select.Where);
            VisitList(select.GroupBy);
            select.Having = VisitExpression(select.Having);
            foreach (SqlOrderExpression o in select.OrderBy) {
                o.Expression = VisitExpression(o.Expression);
            }
            select.Top = VisitExpression(select.Top);
            select.Row = VisitRow(select.Row);
            select.Selection = VisitExpression(select.Selection);
            return select;
        }

        internal virtual SqlQuerySet VisitQuerySet(SqlQuerySet qs) {
            for (int i = 0, n = qs.Queries.Count; i < n; i++) {
                qs.Queries[i] = Visit(qs.Queries[i]);
            }
            return qs;
        }

        internal virtual SqlBlock VisitBlock(SqlBlock block) {
            for (int i = 0, n = block.Statements.Count; i < n; i++) {
                block.Statements[i] = (SqlStatement)Visit(block.Statements[i]);
            }
            return block;
        }

        internal virtual SqlStatement VisitAssign(SqlAssign assign) {
            assign.LValue = VisitExpression(assign.LValue);
            assign.RValue = VisitExpression(assign.RValue);
            return assign;
        }

        internal virtual SqlStatement VisitInsert(SqlInsert insert) {
            insert.Table = VisitTable(insert.Table);
            insert.Expression = VisitExpression(insert.Expression);
            insert.Row = VisitRow(insert.Row);
            return insert;
        }

        internal virtual SqlStatement VisitUpdate(SqlUpdate update) {
            update.Select = (SqlSelect)Visit(update.Select);
            for (int i = 0, n = update.Assignments.Count; i < n; i++) {
                update.Assignments[i] = (SqlAssign)VisitAssign(update.Assignments[i]);
            }
            return update;
        }

        internal virtual SqlStatement VisitDelete(SqlDelete delete) {
            delete.Select = (SqlSelect)Visit(delete.Select);
            return delete;
        }

        internal virtual SqlStatement VisitCursor(SqlCursor cursor) {
            cursor.Select = (SqlSelect)Visit(cursor.Select);
            return cursor;
        }

        internal virtual SqlUserQuery VisitUserQuery(SqlUserQuery suq) {
            VisitList(suq.Args);
            suq.Projection = VisitExpression(suq.Projection);
            return suq;
        }
    }
}
