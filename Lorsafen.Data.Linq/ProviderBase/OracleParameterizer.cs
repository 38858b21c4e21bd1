/*
 * Replaces client-side expressions inside SQL statements with named parameters and records which
 * parameters each query uses. The nested visitor keeps a top-level flag: client expressions in a
 * query's final selection or projection are left alone, while those in FROM, WHERE, GROUP BY,
 * HAVING, ORDER BY, TOP, row columns, inserts, updates and user-query arguments go through
 * InsertLookup. _map is shared by all queries, so within one parameterizer the same client node
 * maps to the same parameter, while _parameters collects the parameters used by the current query.
 * After Parameterize, GetParameters returns one parameter list per query.
 */
using System;
using System.Collections.Generic;
using System.Data.DLinq.ProviderBase;
using System.Expressions;
using System.Collections.ObjectModel;

namespace Lorsafen.Data.Linq.ProviderBase
{
    internal class OracleParameterizer
    {
        private class Visitor : SqlVisitor
        {
            private readonly OracleParameterizer _parameterizer;
            /// <summary>
            /// True while the visitor is on a query's result shape; client expressions found there
            /// stay client-side instead of becoming parameters.
            /// </summary>
            private bool _topLevel;
            internal Visitor(OracleParameterizer parameterizer)
            {
                this._parameterizer = parameterizer;
                this._topLevel = true;
            }
            internal override SqlExpression VisitClientExpression(SqlUnary u)
            {
                SqlExpression e;
                if (this._topLevel)
                {
                    e = u;
                }
                else
                {
                    e = this._parameterizer.InsertLookup(u);
                }
                return e;
            }
            internal override SqlStatement VisitCursor(SqlCursor c)
            {
                this.Visit(c.Select);
                // The cursor's select is visited first, and then the cursor gets its own parameter
                // from InsertRefCursor in place of the one it carried.
                OracleRefCursor refCursor = (OracleRefCursor)c;
                refCursor.Parameter = this._parameterizer.InsertRefCursor(refCursor);
                return c;
            }
            internal override SqlStatement VisitInsert(SqlInsert sin)
            {
                bool topLevel = this._topLevel;
                this._topLevel = false;
                base.VisitInsert(sin);
                this._topLevel = topLevel;
                return sin;
            }
            internal override SqlQuerySet VisitQuerySet(SqlQuerySet qs)
            {
                int i = 0;
                int n = qs.Queries.Count;
                while (i < n)
                {
                    // For each query the used-parameter set is cleared and the flag reset, and the
                    // keys left after the visit become that query's list; _map is not cleared, so
                    // a node seen in an earlier query gets its earlier parameter again.
                    this._parameterizer._parameters.Clear();
                    this._topLevel = true;
                    qs.Queries[i] = this.Visit(qs.Queries[i]);
                    this._parameterizer._queryParameters.Add(this._parameterizer._parameters.Keys.ToReadOnlyCollection<SqlParameterInfo>());
                    i++;
                }
                return qs;
            }
            internal override SqlSelect VisitSelect(SqlSelect select)
            {
                // Every clause except Selection is visited with the flag cleared, and the flag is
                // restored before Selection, so client expressions there stay as they are only
                // when this select is top level; nested selects always see the flag cleared.
                bool topLevel = this._topLevel;
                this._topLevel = false;
                select.From = (SqlSource)this.Visit(select.From);
                select.Where = this.VisitExpression(select.Where);
                int i = 0;
                int n = select.GroupBy.Count;
                while (i < n)
                {
                    select.GroupBy[i] = this.VisitExpression(select.GroupBy[i]);
                    i++;
                }
                select.Having = this.VisitExpression(select.Having);
                i = 0;
                n = select.OrderBy.Count;
                while (i < n)
                {
                    select.OrderBy[i].Expression = this.VisitExpression(select.OrderBy[i].Expression);
                    i++;
                }
                select.Top = this.VisitExpression(select.Top);
                select.Row = (SqlRow)this.Visit(select.Row);
                this._topLevel = topLevel;
                select.Selection = this.VisitExpression(select.Selection);
                return select;
            }
            internal override SqlStatement VisitUpdate(SqlUpdate sup)
            {
                bool topLevel = this._topLevel;
                this._topLevel = false;
                base.VisitUpdate(sup);
                this._topLevel = topLevel;
                return sup;
            }
            internal override SqlUserQuery VisitUserQuery(SqlUserQuery suq)
            {
                // Arguments are parameterized, while the projection is visited with the caller's
                // flag.
                bool topLevel = this._topLevel;
                this._topLevel = false;
                int i = 0;
                int n = suq.Args.Count;
                while (i < n)
                {
                    suq.Args[i] = this.VisitExpression(suq.Args[i]);
                    i++;
                }
                this._topLevel = topLevel;
                suq.Projection = this.VisitExpression(suq.Projection);
                return suq;
            }
        }
        /// <summary>
        /// Serves as the set of parameters the current query references; only its keys are read.
        /// </summary>
        private readonly Dictionary<SqlParameterInfo, bool> _parameters;
        private readonly SqlEval _eval;
        /// <summary>
        /// Keyed by the client node or cursor object and never cleared, so its Count gives each new
        /// parameter a distinct index.
        /// </summary>
        private readonly Dictionary<object, SqlParameterInfo> _map;
        /// <summary>
        /// One list per visited query, in query order.
        /// </summary>
        private readonly List<ReadOnlyCollection<SqlParameterInfo>> _queryParameters;
        internal OracleParameterizer(SqlEval eval)
        {
            _map = new Dictionary<object, SqlParameterInfo>();
            _queryParameters = new List<ReadOnlyCollection<SqlParameterInfo>>();
            this._parameters = new Dictionary<SqlParameterInfo, bool>();
            this._eval = eval;
        }
        /// <summary>
        /// Index 0 gives ":p0" and 3 gives ":p3"; being virtual, the format can be overridden.
        /// </summary>
        internal virtual string CreateParameterName(int index)
        {
            return string.Format(":p{0}", index);
        }
        internal ReadOnlyCollection<ReadOnlyCollection<SqlParameterInfo>> GetParameters()
        {
            return _queryParameters.ToReadOnlyCollection<ReadOnlyCollection<SqlParameterInfo>>();
        }
        /// <summary>
        /// Returns the parameter for a client expression and creates it on first sight, with its
        /// value expression taken from the operand evaluated through SqlEval. With :p0 and :p1
        /// already made, a new node gets :p2, while a node seen in an earlier query keeps its name
        /// and is added to this query's set below.
        /// </summary>
        private SqlParameter InsertLookup(SqlUnary unary)
        {
            SqlParameterInfo pi;
            if (!_map.ContainsKey(unary))
            {
                pi = new SqlParameterInfo();
                pi.Expression = _eval.Visit(unary.Operand);
                pi.Parameter = new SqlParameter(unary.ClrType, unary.SqlType, CreateParameterName(_map.Count), unary.SourceExpression);

                _map.Add(unary, pi);
                _parameters.Add(pi, true);
            }
            else
            {
                pi = _map[unary];
            }
            // Needed for a reused entry, which _parameters may lack after being cleared for a new
            // query; a new entry was already added above.
            if (!_parameters.ContainsKey(pi))
            {
                _parameters.Add(pi, true);
            }
            return pi.Parameter;
        }
        /// <summary>
        /// Like InsertLookup but for a ref cursor: no value expression is stored, and the parameter
        /// takes the CLR and SQL types of the cursor's current parameter.
        /// </summary>
        private SqlParameter InsertRefCursor(OracleRefCursor cursor)
        {
            SqlParameterInfo pi;
            if (!_map.ContainsKey(cursor))
            {
                pi = new SqlParameterInfo();
                pi.Expression = null;
                pi.Parameter = new SqlParameter(cursor.Parameter.ClrType, cursor.Parameter.SqlType, CreateParameterName(_map.Count), cursor.SourceExpression);

                _map.Add(cursor, pi);
                _parameters.Add(pi, true);
            }
            else
            {
                pi = _map[cursor];
            }
            if (!_parameters.ContainsKey(pi))
            {
                _parameters.Add(pi, true);
            }
            return pi.Parameter;
        }
        internal void Parameterize(SqlNode node)
        {
            new Visitor(this).Visit(node);
            // When no query set was visited, no per-query lists were recorded, so the parameters
            // of the whole node become a single list.
            if (this._queryParameters.Count == 0)
            {
                this._queryParameters.Add(this._parameters.Keys.ToReadOnlyCollection<SqlParameterInfo>());
            }
        }

    }
}
