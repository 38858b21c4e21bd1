// Part of the stand-in for DLinq's provider base (System.Data.DLinq.ProviderBase), written from the
// provider's calls in Lorsafen.Data.Linq. Binds alias references and member access to columns.
using System;
using System.Data.DLinq.Provider;
using System.Reflection;

namespace System.Data.DLinq.ProviderBase {
    /// <summary>
    /// Binds the converter's tree to columns. An alias reference used as a value becomes what the alias
    /// names: the default projection of a table (member access on the table's alias bound to its
    /// columns), or a copy of a select's selection. Member access on a projection takes the member's
    /// expression. A select that only projects (or limits) the rows of its one source is merged into it;
    /// in the select of an update or delete, one that only filters them too, so the statement names its table.
    /// Entity equality compares the identity members.
    /// </summary>
    internal class SqlBinder {
        private readonly Translator _translator;
        private readonly TypeSystemProvider _typeProvider;

        internal SqlBinder(Translator translator, TypeSystemProvider typeProvider) {
            _translator = translator;
            _typeProvider = typeProvider;
        }

        internal bool OptimizeLinkExpansions { get; set; }
        internal bool SimplifyCaseStatements { get; set; }

        /// <summary>Returns a SqlSelect when given one.</summary>
        internal SqlNode Bind(SqlNode node) {
            return new Visitor(_translator, new SqlFactory(_typeProvider)).Visit(node);
        }

        private class Visitor : SqlVisitor {
            private readonly Translator _translator;
            private readonly SqlFactory _sql;
            private bool _lift; // in the select chain of an update or delete: a Where merges into the select below

            internal Visitor(Translator translator, SqlFactory sql) {
                _translator = translator;
                _sql = sql;
            }

            internal override SqlStatement VisitUpdate(SqlUpdate update) {
                _lift = true;
                return base.VisitUpdate(update);
            }

            internal override SqlStatement VisitDelete(SqlDelete delete) {
                _lift = true;
                return base.VisitDelete(delete);
            }

            /// <summary>
            /// a = null is IS NULL (a &lt;&gt; null: IS NOT NULL). a = b of two entities: AND of a.Id = b.Id over the
            /// identity members (a &lt;&gt; b: OR of &lt;&gt;).
            /// </summary>
            internal override SqlExpression VisitBinaryOperator(SqlBinary bo) {
                base.VisitBinaryOperator(bo);
                if (bo.NodeType == SqlNodeType.EQ || bo.NodeType == SqlNodeType.NE) {
                    SqlExpression operand = IsNullLiteral(bo.Right) ? bo.Left : IsNullLiteral(bo.Left) ? bo.Right : null;
                    if (operand != null) return _sql.Unary(bo.NodeType == SqlNodeType.EQ ? SqlNodeType.IsNull : SqlNodeType.IsNotNull, operand, bo.SourceExpression);
                }
                SqlNew l = bo.Left as SqlNew, r = bo.Right as SqlNew;
                if ((bo.NodeType != SqlNodeType.EQ && bo.NodeType != SqlNodeType.NE) || l == null || r == null || l.MetaType == null || !l.MetaType.IsEntity) return bo;
                SqlExpression result = null;
                foreach (MetaDataMember id in l.MetaType.IdentityMembers) {
                    SqlExpression c = _sql.Binary(bo.NodeType, Access(_sql.Member(l, id.Member), l), Access(_sql.Member(r, id.Member), r));
                    result = result == null ? c : _sql.Binary(bo.NodeType == SqlNodeType.EQ ? SqlNodeType.And : SqlNodeType.Or, result, c);
                }
                return result ?? bo;
            }

            private static bool IsNullLiteral(SqlExpression e) {
                SqlLiteral literal = e as SqlLiteral;
                return literal != null && literal.Value == null;
            }

            /// <summary>SELECT [table alias ref] FROM [table] with no clause: the alias can name the table itself.</summary>
            internal override SqlAlias VisitAlias(SqlAlias alias) {
                SqlSelect s = alias.Node as SqlSelect;
                SqlAlias inner = s != null ? s.From as SqlAlias : null;
                SqlAliasRef aref = s != null ? s.Selection as SqlAliasRef : null;
                if (inner != null && inner.Node is SqlTable && aref != null && aref.Alias == inner && s.Where == null && s.GroupBy.Count == 0
                    && s.Having == null && s.OrderBy.Count == 0 && s.Top == null && !s.IsDistinct && s.Row.Columns.Count == 0) {
                    alias.Node = inner.Node;
                }
                return base.VisitAlias(alias);
            }

            /// <summary>
            /// SELECT [DISTINCT] x FROM (T) A with no clause but Top is merged into T, which takes x, the Top and
            /// DISTINCT, when T has no Top (and no ORDER BY under a DISTINCT), and x only passes A's rows on or T
            /// has no clause that x would change the meaning of (DISTINCT, GROUP BY, HAVING, ORDER BY).
            /// </summary>
            internal override SqlSelect VisitSelect(SqlSelect select) {
                bool lift = _lift;
                select.From = (SqlSource)Visit(select.From);
                _lift = false;
                SqlAlias a = select.From as SqlAlias;
                SqlSelect inner = a != null ? a.Node as SqlSelect : null;
                SqlAliasRef aref = select.Selection as SqlAliasRef;
                bool passOn = aref != null && aref.Alias == a;
                bool filterOnly = select.Where == null || (lift && passOn && inner != null && inner.GroupBy.Count == 0 && inner.Having == null);
                if (inner != null && inner.Top == null && filterOnly && select.GroupBy.Count == 0 && select.Having == null
                    && select.OrderBy.Count == 0 && select.Row.Columns.Count == 0 && (!select.IsDistinct || inner.OrderBy.Count == 0)
                    && (passOn || (!inner.IsDistinct && inner.GroupBy.Count == 0 && inner.Having == null && inner.OrderBy.Count == 0 && inner.Row.Columns.Count == 0))) {
                    inner.Selection = VisitExpression(select.Selection);
                    if (select.Where != null) inner.Where = _sql.AndAccumulate(inner.Where, VisitExpression(select.Where));
                    inner.Top = select.Top;
                    inner.IsDistinct |= select.IsDistinct;
                    return inner;
                }
                return VisitSelectClauses(select);
            }

            internal override SqlExpression VisitAliasRef(SqlAliasRef aref) {
                SqlNode node = aref.Alias.Node;
                SqlTable table = node as SqlTable;
                if (table != null) {
                    return VisitExpression(_translator.BuildDefaultProjection(aref, table.RowType, table.RowType.GetPersistentDataMembers(), false, aref.SourceExpression));
                }
                SqlUnion union = node as SqlUnion;
                SqlSelect select = (union != null ? union.Left : node) as SqlSelect;
                if (select != null && select.Selection != null) {
                    return (SqlExpression)new SqlDuplicator().Duplicate(select.Selection);
                }
                return aref;
            }

            /// <summary>The alias ref a member is read from is not expanded: the member names one column of it.</summary>
            internal override SqlNode VisitMember(SqlMember m) {
                SqlExpression e = m.Expression as SqlAliasRef;
                if (e == null) return Access(m, VisitExpression(m.Expression));
                SqlTable table = ((SqlAliasRef)e).Alias.Node as SqlTable;
                if (table == null) return Access(m, VisitAliasRef((SqlAliasRef)e));
                MetaDataMember dm = table.RowType.GetDataMember(m.Member);
                SqlColumn column = dm != null ? table.Find(dm.MappedName) : null;
                return column != null ? new SqlColumnRef(column) : (SqlNode)m;
            }

            /// <summary>m.Member read from e: a member assignment or same-named constructor argument of a SqlNew, else m over e.</summary>
            private static SqlExpression Access(SqlMember m, SqlExpression e) {
                SqlNew sn = e as SqlNew;
                if (sn != null) {
                    foreach (SqlMemberAssign ma in sn.Members) {
                        if (MetaType.SameMember(ma.Member, m.Member)) return ma.Expression;
                    }
                    ParameterInfo[] ps = sn.Constructor != null ? sn.Constructor.GetParameters() : new ParameterInfo[0];
                    for (int i = 0; i < ps.Length && i < sn.Args.Count; i++) {
                        if (string.Equals(ps[i].Name, m.Member.Name, StringComparison.OrdinalIgnoreCase)) return sn.Args[i];
                    }
                }
                m.Expression = e;
                return m;
            }
        }
    }
}
