// Part of the stand-in for DLinq's provider base (System.Data.DLinq.ProviderBase), written from the
// provider's calls in Lorsafen.Data.Linq. The bases of the query tree.
using System;
using System.Expressions;

namespace System.Data.DLinq.ProviderBase {
    /// <summary>A node of the SQL query tree. Nodes compare by reference (they are dictionary keys).</summary>
    internal abstract class SqlNode {
        internal SqlNode(SqlNodeType nodeType, Expression sourceExpression) {
            NodeType = nodeType;
            SourceExpression = sourceExpression;
        }

        internal SqlNodeType NodeType { get; }
        internal Expression SourceExpression { get; }

        public override string ToString() {
            return NodeType.ToString();
        }
    }

    /// <summary>A node with a value: a CLR type and a provider (SQL) type.</summary>
    internal abstract class SqlExpression : SqlNode {
        private Type _clrType;

        internal SqlExpression(SqlNodeType nodeType, Type clrType, Expression sourceExpression) : base(nodeType, sourceExpression) {
            _clrType = clrType;
        }

        /// <summary>Nodes that take their type from another node (references, wrappers) override both types.</summary>
        internal virtual Type ClrType { get { return _clrType; } }
        internal abstract ProviderType SqlType { get; }

        internal void SetClrType(Type type) {
            _clrType = type;
        }
    }

    /// <summary>An expression that carries its own provider type, given at construction or set later.</summary>
    internal abstract class SqlSimpleTypeExpression : SqlExpression {
        private ProviderType _sqlType;

        internal SqlSimpleTypeExpression(SqlNodeType nodeType, Type clrType, ProviderType sqlType, Expression sourceExpression)
            : base(nodeType, clrType, sourceExpression) {
            _sqlType = sqlType;
        }

        internal override ProviderType SqlType { get { return _sqlType; } }

        internal void SetSqlType(ProviderType type) {
            _sqlType = type;
        }
    }

    /// <summary>Selects, commands, blocks, cursors and user queries.</summary>
    internal abstract class SqlStatement : SqlNode {
        internal SqlStatement(SqlNodeType nodeType, Expression sourceExpression) : base(nodeType, sourceExpression) {
        }
    }

    /// <summary>What a FROM clause holds: an alias or a join of sources.</summary>
    internal abstract class SqlSource : SqlNode {
        internal SqlSource(SqlNodeType nodeType, Expression sourceExpression) : base(nodeType, sourceExpression) {
        }
    }
}
