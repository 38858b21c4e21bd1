// Part of the stand-in for DLinq's provider base (System.Data.DLinq.ProviderBase), written from the
// provider's calls in 002_LorsafenDataLinq/src. The passes of OracleContext.BuildQuery; the plain ones
// return their input.
using System;
using System.Expressions;

namespace System.Data.DLinq.ProviderBase {
    /// <summary>Binds alias references and member access to the columns they name.</summary>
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
            return node;
        }
    }

    /// <summary>Makes column references valid across nested selects.</summary>
    internal class SqlResolver {
        internal SqlNode Resolve(SqlNode node) {
            return node;
        }
    }

    /// <summary>Sets SqlColumn.Alias to the alias each column is reached through.</summary>
    internal class SqlAliaser {
        internal SqlNode AssociateColumnsWithAliases(SqlNode node) {
            return node;
        }
    }

    /// <summary>Names aliases and columns.</summary>
    internal class SqlNamer {
        internal SqlNode AssignNames(SqlNode node) {
            return node;
        }
    }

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
