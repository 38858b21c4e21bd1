// Part of the stand-in for DLinq's provider base (System.Data.DLinq.ProviderBase), written from the
// provider's calls in Lorsafen.Data.Linq. Checks run between passes; here they only walk the tree.
using System;
using System.Collections.Generic;

namespace System.Data.DLinq.ProviderBase {
    /// <summary>Runs every validator added so far over the tree, on each Validate.</summary>
    internal class SqlSupersetValidator {
        private readonly List<SqlVisitor> _validators = new List<SqlVisitor>();

        internal void AddValidator(SqlVisitor validator) {
            _validators.Add(validator);
        }

        internal void Validate(SqlNode node) {
            foreach (SqlVisitor v in _validators) {
                v.Visit(node);
            }
        }
    }

    internal class ColumnTypeValidator : SqlVisitor {
    }

    internal class LiteralValidator : SqlVisitor {
    }

    internal class ClrBoolIsBitOrBooleanExpression : SqlVisitor {
        private readonly TypeSystemProvider _typeProvider;

        internal ClrBoolIsBitOrBooleanExpression(TypeSystemProvider typeProvider) {
            _typeProvider = typeProvider;
        }
    }

    internal class ExpectNoSubExpressions : SqlVisitor {
    }

    internal class ExpectNoFloatingColumns : SqlVisitor {
    }

    internal class ExpectNoMethodCalls : SqlVisitor {
    }

    internal class ValidateNoInvalidComparison : SqlVisitor {
    }
}
