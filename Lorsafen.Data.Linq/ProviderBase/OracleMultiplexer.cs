/*
 * Rewrites a query set so that each multiset or element subquery reached at the top level of a
 * query becomes a separate query appended to the same set, and its place is taken by a client
 * query node that refers to that query by index. A private SqlVisitor tracks a chain of Scope
 * records as it walks: selects, aliases, apply joins, EXISTS and scalar subqueries each push a
 * scope and restore the saved one on return. When a collection is converted, InvertSelect copies
 * its select and cross-applies it beneath copies of the enclosing selects found through those
 * scopes, so the new query also returns the outer rows it depends on. Collections are converted
 * only while a query set is being visited; elsewhere isTopLevel stays false and they become
 * SqlNop.
 */
using System;
using System.Collections.Generic;
using System.Data.DLinq.ProviderBase;
using System.Expressions;

namespace Lorsafen.Data.Linq.ProviderBase
{
    internal class OracleMultiplexer
    {
        /// <summary>
        /// The visitor and its fields are shared by every Multiplex call on this instance.
        /// </summary>
        private readonly Visitor visitor;
        internal OracleMultiplexer(SqlBinder binder, TypeSystemProvider typeProvider)
        {
            this.visitor = new Visitor(binder, typeProvider);
        }

        /// <summary>
        /// Returns the rewritten node; a query set is also changed in place, because VisitQuerySet
        /// writes each visited query back into its list.
        /// </summary>
        internal SqlNode Multiplex(SqlNode node)
        {
            return this.visitor.Visit(node);
        }

        private class Visitor : SqlVisitor
        {
            /// <summary>
            /// Immutable link in the scope chain: ContainingScope leads to the scope of the query
            /// that encloses a subquery, DownstreamScope leads to the scope whose select holds the
            /// current alias in its FROM, and Select is the select visited there, or null for
            /// scopes pushed by aliases, joins and subqueries.
            /// </summary>
            private class Scope
            {
                internal readonly Scope ContainingScope;
                internal readonly Scope DownstreamScope;
                internal readonly SqlSelect Select;
                internal Scope(Scope containing, Scope downstream, SqlSelect select)
                {
                    this.ContainingScope = containing;
                    this.DownstreamScope = downstream;
                    this.Select = select;
                }
            }
            private readonly SqlBinder binder;
            private readonly OracleFactory sql;
            /// <summary>
            /// Starts as an all-null root scope, so ContainingScope and DownstreamScope can be read
            /// without null checks at the outermost level.
            /// </summary>
            private Scope currentScope;
            /// <summary>
            /// True only directly under a query of the query set; aliases and conversions clear it,
            /// so collections inside a FROM source or inside a subquery being converted become
            /// SqlNop.
            /// </summary>
            private bool isTopLevel;
            /// <summary>
            /// Set by VisitQuerySet; ConvertToClientQuery appends its new queries here.
            /// </summary>
            private SqlQuerySet querySet;
            internal Visitor(SqlBinder binder, TypeSystemProvider typeProvider)
            {
                this.binder = binder;
                this.currentScope = new Scope(null, null, null);
                this.sql = new OracleFactory(typeProvider);
            }
            /// <summary>
            /// Turns a collection subquery into a client query: an inverted, bound copy of it is
            /// appended to the query set, and the returned node keeps the query's index together
            /// with a scalar subselect that stays where the subquery was.
            /// </summary>
            private SqlExpression ConvertToClientQuery(SqlSubSelect ss)
            {
                SqlDuplicator dup = new SqlDuplicator(false);
                // The subquery's scope keeps the current scope as its container so InvertSelect
                // can reach the enclosing selects; clearSelect true drops the directly enclosing
                // selection from the copy.
                SqlSelect source = this.InvertSelect(new Scope(this.currentScope, this.currentScope.DownstreamScope, ss.Select), dup, true, ss.SourceExpression);
                source.OrderingType = SqlOrderingType.Always;
                source = (SqlSelect)this.binder.Bind(source);
                // The index is read before Add, so it is the new query's position; with two
                // queries already present it is 2. VisitQuerySet re-reads Queries.Count, so this
                // appended query is later visited as a top-level query as well.
                int index = this.querySet.Queries.Count;
                this.querySet.Queries.Add(source);
                // Visited with isTopLevel already false, so collections nested in this subquery
                // become SqlNop here; they are converted when the appended copy is visited.
                SqlAlias alias = new SqlAlias(this.Visit(ss.Select));
                SqlSelect select = new SqlSelect(this.sql.Unary(SqlNodeType.Exists, null, ss.SourceExpression), alias, ss.SourceExpression);
                SqlSubSelect subselect = this.sql.SubSelect(SqlNodeType.ScalarSubSelect, select);
                // Only VisitMultiset and VisitElement call this method, so anything that is not a
                // multiset is an element subquery and becomes ClientArray.
                SqlNodeType nodeType = ss.NodeType == SqlNodeType.Multiset ? SqlNodeType.ClientQuery : SqlNodeType.ClientArray;
                SqlClientQuery cq = new SqlClientQuery(nodeType, ss.ClrType, ss.SqlType, subselect, ss.SourceExpression);
                cq.Query = ss.Select;
                cq.QuerySet = this.querySet;
                cq.Index = index;
                // The enclosing select, if any, is marked SqlOrderingType.Always, the same setting
                // InvertSelect puts on every select it copies.
                if (this.currentScope.Select != null)
                {
                    this.currentScope.Select.OrderingType = SqlOrderingType.Always;
                }
                return cq;
            }
            /// <summary>
            /// Follows DownstreamScope links while the next scope has a select and returns the last
            /// scope reached; a scope with no downstream select comes back as is.
            /// </summary>
            private static Scope GetFurthestDownstreamScope(Scope scope)
            {
                while (scope.DownstreamScope != null && scope.DownstreamScope.Select != null)
                {
                    scope = scope.DownstreamScope;
                }
                return scope;
            }
            /// <summary>
            /// Builds a select that yields the inner select's rows for each row of its enclosing
            /// selects. The inner select is duplicated; when a containing select exists, the scope
            /// furthest downstream of it is inverted recursively and the duplicate is cross-applied
            /// to that result's FROM, with the selection pointing at the duplicate's alias. With no
            /// containing select, the duplicate alone is returned.
            /// </summary>
            private SqlSelect InvertSelect(Scope innerScope, SqlDuplicator dup, bool clearSelect, Expression sourceExpression)
            {
                innerScope.Select.OrderingType = SqlOrderingType.Always;
                SqlSelect sel = (SqlSelect)dup.Duplicate(innerScope.Select);
                SqlSelect result;
                if (innerScope.ContainingScope == null || innerScope.ContainingScope.Select == null)
                {
                    result = sel;
                }
                else
                {
                    // Starting from the furthest downstream scope means the inversion wraps the
                    // outermost select that consumes the containing one through aliases.
                    Scope scope = GetFurthestDownstreamScope(innerScope.ContainingScope);
                    if (scope.Select == null)
                    {
                        result = sel;
                    }
                    else
                    {
                        scope.Select.OrderingType = SqlOrderingType.Always;
                        // The recursion passes clearSelect as false, so only the level directly
                        // enclosing the converted subquery can have its selection cleared.
                        SqlSelect prev = this.InvertSelect(scope, dup, false, sourceExpression);
                        // The enclosing copy's selection becomes a SqlNop and its row columns are
                        // emptied, unless its FROM is directly a table alias.
                        if (clearSelect && !IsTableAlias(prev.From))
                        {
                            prev.Selection = new SqlNop(prev.Selection.ClrType, prev.Selection.SqlType, prev.SourceExpression);
                            prev.Row.Columns.Clear();
                        }
                        // A join added to the FROM of a DISTINCT, TOP or GROUP BY select would
                        // change which rows those clauses act on, so such a select is first
                        // wrapped as the aliased source of a new select.
                        if (!IsInvertible(prev))
                        {
                            SqlAlias alias = new SqlAlias(prev);
                            prev = new SqlSelect(new SqlAliasRef(alias), alias, sourceExpression);
                        }
                        SqlAlias sqlAlias = new SqlAlias(sel);
                        prev.From = new SqlJoin(SqlJoinType.CrossApply, prev.From, sqlAlias, null, sourceExpression);
                        prev.Selection = new SqlAliasRef(sqlAlias);
                        result = prev;
                    }
                }
                return result;
            }
            private static bool IsInvertible(SqlSelect select)
            {
                return (!select.IsDistinct && select.Top == null && select.GroupBy.Count == 0);
            }
            private static bool IsTableAlias(SqlSource source)
            {
                SqlAlias alias = source as SqlAlias;
                return (alias != null && alias.Node is SqlTable);
            }
            /// <summary>
            /// An alias gets a scope whose DownstreamScope is the scope containing the alias, the
            /// link GetFurthestDownstreamScope follows; isTopLevel is cleared so collections in
            /// FROM sources are not converted, and both values are restored afterwards.
            /// </summary>
            internal override SqlAlias VisitAlias(SqlAlias a)
            {
                bool wasTopLevel = this.isTopLevel;
                Scope save = this.currentScope;
                this.currentScope = new Scope(this.currentScope.ContainingScope, this.currentScope, null);
                this.isTopLevel = false;
                SqlAlias result = base.VisitAlias(a);
                this.currentScope = save;
                this.isTopLevel = wasTopLevel;
                return result;
            }
            /// <summary>
            /// Builds a new case only when some match or value came back as a different node;
            /// otherwise the original node is returned, though its Expression has already been
            /// replaced in place.
            /// </summary>
            internal override SqlExpression VisitClientCase(SqlClientCase c)
            {
                c.Expression = this.VisitExpression(c.Expression);
                List<SqlExpression> list = new List<SqlExpression>();
                List<SqlExpression> clist = new List<SqlExpression>();
                bool isChanged = false;
                int i = 0;
                int n = c.Whens.Count;
                while (i < n)
                {
                    SqlClientWhen when = c.Whens[i];
                    SqlExpression m = this.VisitExpression(when.Match);
                    SqlExpression v = this.VisitExpression(when.Value);
                    list.Add(m);
                    clist.Add(v);
                    isChanged = (isChanged || (m != when.Match | v != when.Value));
                    i++;
                }
                SqlExpression result;
                if (isChanged)
                {
                    result = this.sql.Case(c.ClrType, c.Expression, list, clist, c.SourceExpression);
                }
                else
                {
                    result = c;
                }
                return result;
            }
            /// <summary>
            /// At top level the element subquery is converted, with isTopLevel cleared during the
            /// conversion; anywhere else it is replaced by a SqlNop of the same types.
            /// </summary>
            internal override SqlExpression VisitElement(SqlSubSelect elem)
            {
                SqlExpression result;
                if (this.isTopLevel)
                {
                    bool saveTopLevel = this.isTopLevel;
                    this.isTopLevel = false;
                    SqlExpression cq = this.ConvertToClientQuery(elem);
                    this.isTopLevel = saveTopLevel;
                    result = cq;
                }
                else
                {
                    result = new SqlNop(elem.ClrType, elem.SqlType, elem.SourceExpression);
                }
                return result;
            }
            /// <summary>
            /// The EXISTS subquery is visited in a scope contained by the current one, so the
            /// select inside it finds the current select through ContainingScope.
            /// </summary>
            internal override SqlExpression VisitExists(SqlSubSelect ss)
            {
                Scope save = this.currentScope;
                this.currentScope = new Scope(this.currentScope, this.currentScope.DownstreamScope, null);
                SqlExpression result = base.VisitExists(ss);
                this.currentScope = save;
                return result;
            }
            /// <summary>
            /// For CROSS APPLY and OUTER APPLY the left side, right side and condition are visited
            /// in successively nested scopes, each containing the one before; other joins use the
            /// base walk. The saved scope is restored and the join itself is returned.
            /// </summary>
            internal override SqlSource VisitJoin(SqlJoin join)
            {
                Scope save = this.currentScope;
                switch (join.JoinType)
                {
                    case SqlJoinType.CrossApply:
                    case SqlJoinType.OuterApply:
                        this.currentScope = new Scope(this.currentScope.ContainingScope, this.currentScope.DownstreamScope, null);
                        this.Visit(join.Left);
                        this.currentScope = new Scope(this.currentScope, this.currentScope.DownstreamScope, null);
                        this.Visit(join.Right);
                        this.currentScope = new Scope(this.currentScope, this.currentScope.DownstreamScope, null);
                        this.Visit(join.Condition);
                        break;
                    default:
                        base.VisitJoin(join);
                        break;
                }
                this.currentScope = save;
                return join;
            }
            /// <summary>
            /// Same handling as VisitElement, for multiset subqueries.
            /// </summary>
            internal override SqlExpression VisitMultiset(SqlSubSelect sms)
            {
                SqlExpression result;
                if (this.isTopLevel)
                {
                    bool saveTopLevel = this.isTopLevel;
                    this.isTopLevel = false;
                    SqlExpression cq = this.ConvertToClientQuery(sms);
                    this.isTopLevel = saveTopLevel;
                    result = cq;
                }
                else
                {
                    result = new SqlNop(sms.ClrType, sms.SqlType, sms.SourceExpression);
                }
                return result;
            }
            internal override SqlQuerySet VisitQuerySet(SqlQuerySet qs)
            {
                this.querySet = qs;
                int i = 0;
                // Count is read on every pass, so queries appended by ConvertToClientQuery during
                // the loop are visited too, each starting with isTopLevel set to true.
                while (i < qs.Queries.Count)
                {
                    this.isTopLevel = true;
                    qs.Queries[i] = this.Visit(qs.Queries[i]);
                    i++;
                }
                return qs;
            }
            /// <summary>
            /// Like VisitExists: the subquery's select sees the current select as its containing
            /// select.
            /// </summary>
            internal override SqlExpression VisitScalarSubSelect(SqlSubSelect ss)
            {
                Scope save = this.currentScope;
                this.currentScope = new Scope(this.currentScope, this.currentScope.DownstreamScope, null);
                SqlExpression result = base.VisitScalarSubSelect(ss);
                this.currentScope = save;
                return result;
            }
            internal override SqlStatement VisitCursor(SqlCursor c)
            {
                c.Select = this.VisitSelect(c.Select);
                return c;
            }
            /// <summary>
            /// Records the select in a new scope that keeps the current containing and downstream
            /// links, so collections beneath it can find it.
            /// </summary>
            internal override SqlSelect VisitSelect(SqlSelect select)
            {
                Scope save = this.currentScope;
                this.currentScope = new Scope(this.currentScope.ContainingScope, this.currentScope.DownstreamScope, select);
                select = base.VisitSelect(select);
                this.currentScope = save;
                return select;
            }
        }
    }
}
