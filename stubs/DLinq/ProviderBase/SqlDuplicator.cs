// Part of the stand-in for DLinq's provider base (System.Data.DLinq.ProviderBase), written from the
// provider's calls in Lorsafen.Data.Linq. Deep copies of query trees.
using System;
using System.Collections.Generic;

namespace System.Data.DLinq.ProviderBase {
    /// <summary>
    /// Deep copies of trees. Each alias, column (of rows and tables) and sub-expression is copied once
    /// per duplicator, and references to a copied one point to its copy. A reference to one that has not
    /// been copied keeps the original when ignoreExternalRefs is true (the default: it lies outside the
    /// copied tree); when false it gets the copy at once, filled in when a later Duplicate call on the
    /// same duplicator reaches the original (OracleMultiplexer copies a subquery, then its outer selects).
    /// </summary>
    internal class SqlDuplicator {
        private readonly Visitor _visitor;

        internal SqlDuplicator() : this(true) {
        }

        internal SqlDuplicator(bool ignoreExternalRefs) {
            _visitor = new Visitor(ignoreExternalRefs);
        }

        internal SqlNode Duplicate(SqlNode node) {
            return _visitor.Visit(node);
        }

        private class Visitor : SqlVisitor {
            private readonly bool _ignoreExternalRefs;
            private readonly Dictionary<object, object> _copies = new Dictionary<object, object>();
            private readonly HashSet<object> _defined = new HashSet<object>();

            internal Visitor(bool ignoreExternalRefs) {
                _ignoreExternalRefs = ignoreExternalRefs;
            }

            private SqlAlias AliasFor(SqlAlias alias, bool defining) {
                object copy;
                if (alias == null) return null;
                if (_copies.TryGetValue(alias, out copy)) return (SqlAlias)copy;
                if (!defining && _ignoreExternalRefs) return alias;
                SqlAlias a = new SqlAlias(null);
                a.Name = alias.Name;
                _copies.Add(alias, a);
                return a;
            }

            private SqlColumn ColumnFor(SqlColumn column, bool defining) {
                object copy;
                if (_copies.TryGetValue(column, out copy)) return (SqlColumn)copy;
                if (!defining && _ignoreExternalRefs) return column;
                SqlColumn c = new SqlColumn(column.ClrType, column.SqlType, column.Name, null, column.SourceExpression);
                _copies.Add(column, c);
                return c;
            }

            /// <summary>Copies a defined column: its expression, and its alias (mapped like a reference).</summary>
            private SqlColumn DefineColumn(SqlColumn column) {
                SqlColumn c = ColumnFor(column, true);
                if (!_defined.Add(column)) return c;
                c.Expression = VisitExpression(column.Expression);
                c.Alias = AliasFor(column.Alias, false);
                return c;
            }

            private SqlRow CopyRow(SqlRow row, SqlRow into) {
                foreach (SqlColumn c in row.Columns) {
                    into.Columns.Add(DefineColumn(c));
                }
                return into;
            }

            private List<SqlExpression> CopyList(List<SqlExpression> exprs) {
                List<SqlExpression> list = new List<SqlExpression>(exprs.Count);
                foreach (SqlExpression e in exprs) {
                    list.Add(VisitExpression(e));
                }
                return list;
            }

            internal override SqlExpression VisitAliasRef(SqlAliasRef aref) {
                return new SqlAliasRef(AliasFor(aref.Alias, false));
            }

            internal override SqlExpression VisitBinaryOperator(SqlBinary bo) {
                return new SqlBinary(bo.NodeType, bo.ClrType, bo.SqlType, VisitExpression(bo.Left), VisitExpression(bo.Right), bo.SourceExpression);
            }

            internal override SqlExpression VisitUnaryOperator(SqlUnary uo) {
                return new SqlUnary(uo.NodeType, uo.ClrType, uo.SqlType, VisitExpression(uo.Operand), uo.SourceExpression);
            }

            internal override SqlExpression VisitCast(SqlUnary cast) {
                return VisitUnaryOperator(cast);
            }

            internal override SqlExpression VisitClientExpression(SqlUnary expr) {
                return VisitUnaryOperator(expr);
            }

            internal override SqlExpression VisitClientArray(SqlClientArray array) {
                return new SqlClientArray(array.ClrType, array.SqlType, CopyList(array.Expressions).ToArray(), array.SourceExpression);
            }

            internal override SqlExpression VisitClientCase(SqlClientCase c) {
                List<SqlClientWhen> whens = new List<SqlClientWhen>(c.Whens.Count);
                foreach (SqlClientWhen w in c.Whens) {
                    whens.Add(new SqlClientWhen(VisitExpression(w.Match), VisitExpression(w.Value)));
                }
                return new SqlClientCase(c.ClrType, c.SqlType, VisitExpression(c.Expression), whens, c.SourceExpression);
            }

            internal override SqlExpression VisitClientQuery(SqlClientQuery query) {
                SqlClientQuery q = new SqlClientQuery(query.NodeType, query.ClrType, query.SqlType, null, query.SourceExpression);
                q.Count = VisitExpression(query.Count);
                q.Index = query.Index;
                q.Query = query.Query;
                q.QuerySet = query.QuerySet;
                return q;
            }

            internal override SqlExpression VisitClientParameter(SqlClientParameter p) {
                return new SqlClientParameter(p.ClrType, p.SqlType, p.Value, p.SourceExpression);
            }

            internal override SqlExpression VisitColumn(SqlColumn column) {
                return DefineColumn(column);
            }

            internal override SqlExpression VisitColumnRef(SqlColumnRef cref) {
                return new SqlColumnRef(ColumnFor(cref.Column, false));
            }

            internal override SqlExpression VisitExprSet(SqlExprSet set) {
                return new SqlExprSet(CopyList(set.Expressions), set.SourceExpression);
            }

            internal override SqlExpression VisitFunctionCall(SqlFunctionCall fc) {
                return new SqlFunctionCall(fc.ClrType, fc.SqlType, fc.Name, CopyList(fc.Arguments), fc.SourceExpression);
            }

            internal override SqlExpression VisitGrouping(SqlGrouping g) {
                return new SqlGrouping(g.ClrType, g.SqlType, VisitExpression(g.Key), VisitExpression(g.Group), g.SourceExpression);
            }

            internal override SqlExpression VisitIncluding(SqlIncluding including) {
                SqlIncluding i = new SqlIncluding(VisitExpression(including.Expression), including.SourceExpression);
                i.Includes.AddRange(including.Includes);
                return i;
            }

            internal override SqlExpression VisitLike(SqlLike like) {
                return new SqlLike(like.ClrType, like.SqlType, VisitExpression(like.Expression), VisitExpression(like.Pattern), VisitExpression(like.Escape), like.SourceExpression);
            }

            internal override SqlNode VisitLink(SqlLink link) {
                return new SqlLink(link.ClrType, link.SqlType, CopyList(link.Expressions), VisitExpression(link.Expansion), link.SourceExpression);
            }

            internal override SqlExpression VisitLiteral(SqlLiteral literal) {
                return new SqlLiteral(literal.ClrType, literal.SqlType, literal.Value, literal.SourceExpression);
            }

            internal override SqlNode VisitMember(SqlMember m) {
                SqlMember copy = new SqlMember(m.ClrType, m.SqlType, VisitExpression(m.Expression), m.Member);
                return copy;
            }

            internal override SqlMemberAssign VisitMemberAssign(SqlMemberAssign ma) {
                return new SqlMemberAssign(ma.Member, VisitExpression(ma.Expression));
            }

            internal override SqlExpression VisitMethodCall(SqlMethodCall mc) {
                return new SqlMethodCall(mc.ClrType, mc.SqlType, mc.Method, VisitExpression(mc.Object), CopyList(mc.Arguments), mc.SourceExpression);
            }

            internal override SqlExpression VisitNew(SqlNew sox) {
                List<SqlMemberAssign> members = new List<SqlMemberAssign>(sox.Members.Count);
                foreach (SqlMemberAssign ma in sox.Members) {
                    members.Add(VisitMemberAssign(ma));
                }
                return new SqlNew(sox.ClrType, sox.SqlType, sox.MetaType, sox.Constructor, CopyList(sox.Args), members, sox.SourceExpression);
            }

            internal override SqlExpression VisitNop(SqlNop nop) {
                return new SqlNop(nop.ClrType, nop.SqlType, nop.SourceExpression);
            }

            internal override SqlExpression VisitOptionalValue(SqlOptionalValue value) {
                return new SqlOptionalValue(VisitExpression(value.HasValue), VisitExpression(value.Value));
            }

            internal override SqlExpression VisitParameter(SqlParameter p) {
                return new SqlParameter(p.ClrType, p.SqlType, p.Name, p.SourceExpression);
            }

            internal override SqlExpression VisitSearchedCase(SqlSearchedCase c) {
                List<SqlWhen> whens = new List<SqlWhen>(c.Whens.Count);
                foreach (SqlWhen w in c.Whens) {
                    whens.Add(new SqlWhen(VisitExpression(w.Match), VisitExpression(w.Value)));
                }
                return new SqlSearchedCase(c.ClrType, c.SqlType, whens, VisitExpression(c.Else), c.SourceExpression);
            }

            internal override SqlExpression VisitSimpleCase(SqlSimpleCase c) {
                List<SqlWhen> whens = new List<SqlWhen>(c.Whens.Count);
                SqlExpression expr = VisitExpression(c.Expression);
                foreach (SqlWhen w in c.Whens) {
                    whens.Add(new SqlWhen(VisitExpression(w.Match), VisitExpression(w.Value)));
                }
                return new SqlSimpleCase(c.ClrType, c.SqlType, expr, whens, c.SourceExpression);
            }

            internal override SqlExpression VisitSubExpression(SqlSubExpression sub) {
                object copy;
                SqlSubExpression s;
                if (_copies.TryGetValue(sub, out copy)) {
                    s = (SqlSubExpression)copy;
                }
                else {
                    s = new SqlSubExpression(sub.Expression);
                    _copies.Add(sub, s);
                }
                s.Expression = VisitExpression(sub.Expression);
                return s;
            }

            internal override SqlExpression VisitSubExpressionRef(SqlSubExpressionRef sref) {
                object copy;
                if (_copies.TryGetValue(sref.SubExpression, out copy)) return new SqlSubExpressionRef((SqlSubExpression)copy);
                if (_ignoreExternalRefs) return new SqlSubExpressionRef(sref.SubExpression);
                SqlSubExpression s = new SqlSubExpression(sref.SubExpression.Expression);
                _copies.Add(sref.SubExpression, s);
                return new SqlSubExpressionRef(s);
            }

            private SqlExpression CopySubSelect(SqlSubSelect ss) {
                return new SqlSubSelect(ss.NodeType, ss.ClrType, ss.SqlType, (SqlSelect)Visit(ss.Select));
            }

            internal override SqlExpression VisitMultiset(SqlSubSelect ss) {
                return CopySubSelect(ss);
            }

            internal override SqlExpression VisitElement(SqlSubSelect ss) {
                return CopySubSelect(ss);
            }

            internal override SqlExpression VisitScalarSubSelect(SqlSubSelect ss) {
                return CopySubSelect(ss);
            }

            internal override SqlExpression VisitExists(SqlSubSelect ss) {
                return CopySubSelect(ss);
            }

            internal override SqlExpression VisitTableValuedFunctionCall(SqlTableValuedFunctionCall fc) {
                SqlTableValuedFunctionCall f = new SqlTableValuedFunctionCall(fc.ClrType, fc.SqlType, fc.RowType, fc.Name, CopyList(fc.Args), fc.SourceExpression);
                foreach (SqlColumn c in fc.Columns) {
                    f.Columns.Add(DefineColumn(c));
                }
                return f;
            }

            internal override SqlExpression VisitTypeCase(SqlTypeCase tc) {
                List<SqlTypeCaseWhen> whens = new List<SqlTypeCaseWhen>(tc.Whens.Count);
                SqlExpression discriminator = VisitExpression(tc.Discriminator);
                foreach (SqlTypeCaseWhen w in tc.Whens) {
                    whens.Add(new SqlTypeCaseWhen(VisitExpression(w.Match), VisitExpression(w.TypeBinding)));
                }
                return new SqlTypeCase(tc.ClrType, tc.SqlType, discriminator, whens, tc.SourceExpression);
            }

            internal override SqlExpression VisitUserRow(SqlUserRow row) {
                return new SqlUserRow(row.RowType, row.SqlType, row.Query, row.SourceExpression);
            }

            internal override SqlExpression VisitVariable(SqlVariable v) {
                return new SqlVariable(v.ClrType, v.SqlType, v.Name, v.SourceExpression);
            }

            internal override SqlAlias VisitAlias(SqlAlias alias) {
                SqlAlias a = AliasFor(alias, true);
                if (!_defined.Add(alias)) return a;
                a.Node = Visit(alias.Node);
                return a;
            }

            internal override SqlSource VisitJoin(SqlJoin join) {
                SqlSource left = (SqlSource)Visit(join.Left);
                SqlSource right = (SqlSource)Visit(join.Right);
                return new SqlJoin(join.JoinType, left, right, VisitExpression(join.Condition), join.SourceExpression);
            }

            internal override SqlTable VisitTable(SqlTable table) {
                object copy;
                if (_copies.TryGetValue(table, out copy)) return (SqlTable)copy;
                SqlTable t = new SqlTable(table.MetaTable, table.RowType, table.SqlType, table.SourceExpression);
                _copies.Add(table, t);
                foreach (SqlColumn c in table.Columns) {
                    t.Columns.Add(DefineColumn(c));
                }
                return t;
            }

            internal override SqlNode VisitUnion(SqlUnion su) {
                return new SqlUnion(Visit(su.Left), Visit(su.Right), su.All);
            }

            internal override SqlRow VisitRow(SqlRow row) {
                return CopyRow(row, new SqlRow(row.SourceExpression));
            }

            /// <summary>From first and the row next, so that references in the other clauses find their copies.</summary>
            internal override SqlSelect VisitSelect(SqlSelect select) {
                SqlSource from = (SqlSource)Visit(select.From);
                SqlSelect s = new SqlSelect(null, from, select.SourceExpression);
                CopyRow(select.Row, s.Row);
                s.Where = VisitExpression(select.Where);
                s.GroupBy.AddRange(CopyList(select.GroupBy));
                s.Having = VisitExpression(select.Having);
                foreach (SqlOrderExpression o in select.OrderBy) {
                    s.OrderBy.Add(new SqlOrderExpression(o.OrderType, VisitExpression(o.Expression)));
                }
                s.Top = VisitExpression(select.Top);
                s.Selection = VisitExpression(select.Selection);
                s.IsDistinct = select.IsDistinct;
                s.OrderingType = select.OrderingType;
                return s;
            }

            internal override SqlQuerySet VisitQuerySet(SqlQuerySet qs) {
                SqlQuerySet q = new SqlQuerySet(qs.SourceExpression);
                foreach (SqlNode n in qs.Queries) {
                    q.Queries.Add(Visit(n));
                }
                return q;
            }

            internal override SqlBlock VisitBlock(SqlBlock block) {
                SqlBlock b = new SqlBlock(block.SourceExpression);
                foreach (SqlStatement s in block.Statements) {
                    b.Statements.Add((SqlStatement)Visit(s));
                }
                return b;
            }

            internal override SqlStatement VisitAssign(SqlAssign assign) {
                return new SqlAssign(VisitExpression(assign.LValue), VisitExpression(assign.RValue), assign.SourceExpression);
            }

            internal override SqlStatement VisitInsert(SqlInsert insert) {
                SqlInsert i = new SqlInsert(VisitTable(insert.Table), VisitExpression(insert.Expression), insert.SourceExpression);
                CopyRow(insert.Row, i.Row);
                return i;
            }

            internal override SqlStatement VisitUpdate(SqlUpdate update) {
                SqlSelect select = (SqlSelect)Visit(update.Select);
                List<SqlAssign> assignments = new List<SqlAssign>(update.Assignments.Count);
                foreach (SqlAssign a in update.Assignments) {
                    assignments.Add((SqlAssign)VisitAssign(a));
                }
                return new SqlUpdate(select, assignments, update.SourceExpression);
            }

            internal override SqlStatement VisitDelete(SqlDelete delete) {
                return new SqlDelete((SqlSelect)Visit(delete.Select), delete.SourceExpression);
            }

            /// <summary>Cursors are provider subclasses that this duplicator cannot construct; they are shared, not copied.</summary>
            internal override SqlStatement VisitCursor(SqlCursor cursor) {
                return cursor;
            }

            internal override SqlUserQuery VisitUserQuery(SqlUserQuery suq) {
                return new SqlUserQuery(suq.QueryText, VisitExpression(suq.Projection), CopyList(suq.Args), suq.SourceExpression);
            }
        }
    }
}
