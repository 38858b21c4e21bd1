// Part of the stand-in for DLinq's provider base (System.Data.DLinq.ProviderBase), written from the
// provider's calls in Lorsafen.Data.Linq. The plain passes of OracleContext.BuildQuery: they return
// their input (SqlBinder.cs and SqlResolver.cs hold the passes that work).
using System;
using System.Expressions;

namespace System.Data.DLinq.ProviderBase {
    internal class SqlRetyper {
        private readonly TypeSystemProvider _typeProvider;

        internal SqlRetyper(TypeSystemProvider typeProvider) {
            _typeProvider = typeProvider;
        }

        internal SqlNode Retype(SqlNode node) {
            return node;
        }
    }

    internal class SqlReorderer {
        private readonly TypeSystemProvider _typeProvider;

        internal SqlReorderer(TypeSystemProvider typeProvider) {
            _typeProvider = typeProvider;
        }

        internal SqlNode Reorder(SqlNode node) {
            return node;
        }
    }

    /// <summary>Translates Visual Basic runtime helper calls; the provider's queries have none, so the walk changes nothing.</summary>
    internal class SqlVbMethodCallConverter : SqlVisitor {
        private readonly SqlFactory _sql;
        private readonly SqlEval _eval;

        internal SqlVbMethodCallConverter(SqlFactory factory, SqlEval eval) {
            _sql = factory;
            _eval = eval;
        }
    }

    internal static class SqlStaticTreatResolver {
        internal static SqlNode Resolve(SqlNode node, TypeSystemProvider typeProvider) {
            return node;
        }
    }

    internal static class SqlBooleanizer {
        internal static SqlNode Rationalize(SqlNode node, TypeSystemProvider typeProvider) {
            return node;
        }
    }

    internal static class SqlLiftWhereClauses {
        internal static SqlNode Lift(SqlNode node, TypeSystemProvider typeProvider) {
            return node;
        }
    }

    internal static class SqlLiftIndependentRowExpressions {
        internal static SqlNode Lift(SqlNode node) {
            return node;
        }
    }

    internal static class SqlOuterApplyReducer {
        internal static SqlNode Reduce(SqlNode node, SqlFactory factory, SqlNodeAnnotations annotations) {
            return node;
        }
    }

    internal static class SqlCaseSimplifier {
        internal static SqlNode Simplify(SqlNode node) {
            return node;
        }
    }

    internal static class SqlRemoveConstantOrderBy {
        internal static SqlNode Remove(SqlNode node) {
            return node;
        }
    }

    internal static class SqlCrossApplyToCrossJoin {
        internal static SqlNode Reduce(SqlNode node, SqlNodeAnnotations annotations) {
            return node;
        }
    }

    /// <summary>Notes that passes leave for later passes of the same query.</summary>
    internal class SqlNodeAnnotations {
    }
}
