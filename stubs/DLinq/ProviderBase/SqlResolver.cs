// Part of the stand-in for DLinq's provider base (System.Data.DLinq.ProviderBase), written from the
// provider's calls in Lorsafen.Data.Linq. Column references made valid, qualified and named.
using System;
using System.Collections.Generic;

namespace System.Data.DLinq.ProviderBase {
    /// <summary>
    /// Makes each column reference name a column that its select can see: one of a source in its FROM,
    /// or, in a subquery, in the FROM of an enclosing select. A reference to a column inside a derived
    /// table becomes a reference to the derived table's row column that refers to it, added when missing.
    /// </summary>
    internal class SqlResolver {
        internal SqlNode Resolve(SqlNode node) {
            return new Visitor().Visit(node);
        }

        private class Visitor : SqlVisitor {
            private Scope _scope;

            private class Scope {
                internal readonly SqlSelect Select;
                internal readonly Scope Outer;

                internal Scope(SqlSelect select, Scope outer) {
                    Select = select;
                    Outer = outer;
                }
            }

            /// <summary>Derived tables in FROM first, outside this select's scope; then the clauses within it.</summary>
            internal override SqlSelect VisitSelect(SqlSelect select) {
                select.From = (SqlSource)Visit(select.From);
                _scope = new Scope(select, _scope);
                VisitSelectClauses(select);
                _scope = _scope.Outer;
                return select;
            }

            internal override SqlExpression VisitColumnRef(SqlColumnRef cref) {
                for (Scope s = _scope; s != null; s = s.Outer) {
                    SqlColumn c = Find(s.Select.From, cref.Column);
                    if (c != null) return c == cref.Column ? cref : new SqlColumnRef(c);
                }
                return cref;
            }

            /// <summary>The column of source (a table's, or a derived table's row column) through which column is reached; null if none.</summary>
            private static SqlColumn Find(SqlSource source, SqlColumn column) {
                SqlJoin join = source as SqlJoin;
                if (join != null) return Find(join.Left, column) ?? Find(join.Right, column);
                SqlAlias alias = source as SqlAlias;
                if (alias == null) return null;
                SqlTable table = alias.Node as SqlTable;
                if (table != null) return table.Columns.Contains(column) ? column : null;
                SqlTableValuedFunctionCall fc = alias.Node as SqlTableValuedFunctionCall;
                if (fc != null) return fc.Columns.Contains(column) ? column : null;
                SqlSelect select = alias.Node as SqlSelect;
                if (select == null) return null;
                foreach (SqlColumn c in select.Row.Columns) {
                    if (RefersToColumn(c, column)) return c;
                }
                SqlColumn inner = Find(select.From, column);
                if (inner == null) return null;
                foreach (SqlColumn c in select.Row.Columns) {
                    if (RefersToColumn(c, inner)) return c;
                }
                SqlColumn added = new SqlColumn(inner.ClrType, inner.SqlType, null, new SqlColumnRef(inner), inner.SourceExpression);
                select.Row.Columns.Add(added);
                return added;
            }
        }
    }

    /// <summary>Sets SqlColumn.Alias on the row columns of aliased selects and on the columns of aliased tables.</summary>
    internal class SqlAliaser {
        private readonly Visitor _visitor = new Visitor();

        internal SqlNode AssociateColumnsWithAliases(SqlNode node) {
            return _visitor.Visit(node);
        }

        private class Visitor : SqlVisitor {
            internal override SqlAlias VisitAlias(SqlAlias alias) {
                SqlSelect select = alias.Node as SqlSelect;
                SqlTable table = alias.Node as SqlTable;
                SqlTableValuedFunctionCall fc = alias.Node as SqlTableValuedFunctionCall;
                List<SqlColumn> columns = select != null ? select.Row.Columns : table != null ? table.Columns : fc != null ? fc.Columns : null;
                if (columns != null) {
                    foreach (SqlColumn c in columns) {
                        c.Alias = alias;
                    }
                }
                return base.VisitAlias(alias);
            }
        }
    }

    /// <summary>
    /// Names unnamed aliases A0, A1 … in tree order, and the row columns of selects: a column keeps its
    /// name, or takes that of the column or member it reads, or C0, C1 …; names are made unique in a row
    /// (ignoring case, as Oracle does) by a number suffix.
    /// </summary>
    internal class SqlNamer {
        internal SqlNode AssignNames(SqlNode node) {
            return new Visitor().Visit(node);
        }

        private class Visitor : SqlVisitor {
            private int _aliases;
            private int _columns;

            internal override SqlAlias VisitAlias(SqlAlias alias) {
                if (alias.Name == null) alias.Name = "A" + _aliases++;
                return base.VisitAlias(alias);
            }

            internal override SqlSelect VisitSelect(SqlSelect select) {
                base.VisitSelect(select);
                HashSet<string> used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (SqlColumn c in select.Row.Columns) {
                    c.Ordinal = used.Count;
                    string name = c.Name ?? InferName(c.Expression) ?? "C" + _columns++;
                    string unique = name;
                    for (int i = 1; !used.Add(unique); i++) {
                        unique = name + i;
                    }
                    c.Name = unique;
                }
                return select;
            }

            private static string InferName(SqlExpression e) {
                SqlColumnRef cref = e as SqlColumnRef;
                if (cref != null) return cref.Column.Name;
                SqlMember m = e as SqlMember;
                return m != null ? m.Member.Name : null;
            }
        }
    }
}
