using System;
using System.Collections.Generic;
using System.Data.DLinq.ProviderBase;

namespace Lorsafen.Data.Linq.ProviderBase
{
    /// <summary>
    /// Drops the columns of derived tables that nothing refers to. The flattener gives a nested select
    /// a column for every value its projection could yield, so a select over a whole row that the
    /// enclosing query reads one column of would otherwise still carry them all.
    /// </summary>
    internal class OracleDeflator
    {
        private readonly Collector _collector;
        private readonly Deflater _deflater;

        internal OracleDeflator()
        {
            _collector = new Collector();
            _deflater = new Deflater(_collector.Referenced);
        }

        /// <summary>
        /// Removing a column can leave the columns its expression referred to unused, so the walk is
        /// repeated until a pass removes nothing. The tree is changed in place and returned.
        /// </summary>
        internal SqlNode Deflate(SqlNode node)
        {
            do
            {
                _collector.Referenced.Clear();
                _collector.Visit(node);
                _deflater.Removed = 0;
                node = _deflater.Visit(node);
            }
            while (_deflater.Removed > 0);
            return node;
        }

        /// <summary>
        /// Records every column that a column reference points to, and every column met as an
        /// expression outside a row (a row's own columns are definitions, not uses).
        /// </summary>
        private class Collector : SqlVisitor
        {
            private readonly HashSet<SqlColumn> _referenced = new HashSet<SqlColumn>();

            internal HashSet<SqlColumn> Referenced
            {
                get { return _referenced; }
            }

            internal override SqlExpression VisitColumnRef(SqlColumnRef cref)
            {
                _referenced.Add(cref.Column);
                return cref;
            }

            internal override SqlExpression VisitColumn(SqlColumn col)
            {
                _referenced.Add(col);
                return base.VisitColumn(col);
            }
        }

        /// <summary>
        /// Only selects that are the node of an alias are derived tables; top-level queries, the sides
        /// of a union and subquery selects keep all their columns. A DISTINCT select keeps them too,
        /// since each column takes part in what DISTINCT compares, and at least one column always stays
        /// so that the select list is never empty.
        /// </summary>
        private class Deflater : SqlVisitor
        {
            private readonly HashSet<SqlColumn> _referenced;
            private int _removed;

            internal Deflater(HashSet<SqlColumn> referenced)
            {
                _referenced = referenced;
            }

            internal int Removed
            {
                get { return _removed; }
                set { _removed = value; }
            }

            internal override SqlAlias VisitAlias(SqlAlias a)
            {
                SqlSelect select = a.Node as SqlSelect;
                if (select != null && !select.IsDistinct)
                {
                    List<SqlColumn> columns = select.Row.Columns;
                    for (int i = columns.Count - 1; i >= 0 && columns.Count > 1; i--)
                    {
                        if (!_referenced.Contains(columns[i]))
                        {
                            columns.RemoveAt(i);
                            _removed++;
                        }
                    }
                }
                return base.VisitAlias(a);
            }
        }
    }
}
