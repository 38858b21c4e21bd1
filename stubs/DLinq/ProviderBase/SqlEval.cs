// Part of the stand-in for DLinq's provider base (System.Data.DLinq.ProviderBase, .Eval), written from
// the provider's calls in Lorsafen.Data.Linq. Client-side values of query parameters.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.DLinq.Eval;

namespace System.Data.DLinq.Eval {
    /// <summary>Builds evaluators for SqlEval.</summary>
    internal class EvalFactory {
    }

    /// <summary>A value computed on the client each time Eval is called (when a command is run).</summary>
    internal abstract class Evaluator {
        internal abstract object Eval();
    }
}

namespace System.Data.DLinq.ProviderBase {
    /// <summary>
    /// Turns a client-side expression (a SqlClientParameter, the arguments of Take, Skip, StartsWith …) into an
    /// evaluator: a Value (or ClientExpression) unary gives that of its operand, a client parameter or a
    /// literal its value.
    /// </summary>
    internal class SqlEval {
        private readonly EvalFactory _factory;

        internal SqlEval(EvalFactory factory) {
            _factory = factory;
        }

        internal Evaluator Visit(SqlExpression expr) {
            SqlUnary u = expr as SqlUnary;
            if (u != null && (u.NodeType == SqlNodeType.Value || u.NodeType == SqlNodeType.ClientExpression)) return Visit(u.Operand);
            SqlClientParameter p = expr as SqlClientParameter;
            if (p != null) return new Constant(p.Value);
            SqlLiteral l = expr as SqlLiteral;
            if (l != null) return new Constant(l.Value);
            throw new NotSupportedException("Not a value the client can compute: " + (expr != null ? expr.NodeType.ToString() : "null"));
        }

        private class Constant : Evaluator {
            private readonly object _value;

            internal Constant(object value) {
                _value = value;
            }

            internal override object Eval() {
                return _value;
            }
        }
    }

    /// <summary>A bind parameter of a command and how to compute its value (null for a ref-cursor output).</summary>
    internal class SqlParameterInfo {
        internal SqlParameter Parameter { get; set; }
        internal Evaluator Expression { get; set; }
    }

    /// <summary>One command of a built query: its tree, text and parameters.</summary>
    internal struct QueryInfo {
        internal SqlNode Query { get; set; }
        internal string CommandText { get; set; }
        internal ReadOnlyCollection<SqlParameterInfo> Parameters { get; set; }
    }

    internal static class ReadOnlyCollectionExtensions {
        internal static ReadOnlyCollection<T> ToReadOnlyCollection<T>(this IEnumerable<T> source) {
            return new List<T>(source).AsReadOnly();
        }
    }
}
