/*
 * Predicts the provider type of a SQL expression node from its operator and its operand types. For
 * binary operators it first picks the operand with higher precedence, or the right one on a tie.
 * Comparisons and logical operators map to application type 0, concatenation to the string type,
 * modulo to at least the Int32 type, and arithmetic, bitwise and coalesce operators to that chosen
 * operand. Unary aggregates, tests, counts and pass-through operators are mapped the same way, and
 * any operator not listed throws an Exception naming it.
 */
using System;
using System.Data.DLinq.ProviderBase;

namespace Lorsafen.Data.Linq.OracleClient
{
    internal static class OracleTypePredictor
    {
        static internal ProviderType PredictTypeForBinary(TypeSystemProvider typeProvider, SqlNodeType binary, ProviderType left, ProviderType right)
        {
            int c = left.ComparePrecedenceTo(right);
            // Only a strictly positive comparison picks left; when c is 0 the right operand's type
            // is used.
            ProviderType best = c > 0 ? left : right;
            ProviderType predicted = null;
            switch (binary)
            {
                case SqlNodeType.And:
                case SqlNodeType.Or:
                case SqlNodeType.EQ:
                case SqlNodeType.NE:
                case SqlNodeType.LT:
                case SqlNodeType.LE:
                case SqlNodeType.GT:
                case SqlNodeType.GE:
                    {
                        // Every predicate shares application type 0, which the type system
                        // provider creates once and caches.
                        predicted = typeProvider.GetApplicationType(0);
                        break;
                    }
                case SqlNodeType.Mod:
                    {
                        // If Int32 outranks the chosen operand, the result is Int32; if the
                        // operand already ranks at or above Int32, its own type is kept.
                        ProviderType intProvider = typeProvider.From(typeof(Int32));
                        if (intProvider.ComparePrecedenceTo(best) > 0)
                        {
                            predicted = intProvider;
                        }
                        else
                        {
                            predicted = best;
                        }
                        break;
                    }
                case SqlNodeType.Concat:
                    {
                        predicted = typeProvider.From(typeof(string));
                        break;
                    }
                case SqlNodeType.Add:
                case SqlNodeType.Sub:
                case SqlNodeType.Mul:
                case SqlNodeType.Div:
                case SqlNodeType.BitAnd:
                case SqlNodeType.BitOr:
                case SqlNodeType.BitXor:
                case SqlNodeType.Coalesce:
                    {
                        predicted = best;
                        break;
                    }
                // BitNot is handled only as a unary operator, so as a binary operator it falls
                // through to the exception.
                case SqlNodeType.BitNot:
                default:
                    {
                        throw new Exception("Unhandled operator: " + binary);
                    }
            }
            return predicted;
        }

        static internal ProviderType PredictTypeForUnary(TypeSystemProvider typeProvider, SqlNodeType unary, ProviderType operand)
        {
            ProviderType predicted = null;
            switch (unary)
            {
                case SqlNodeType.Avg:
                case SqlNodeType.Covar:
                case SqlNodeType.Stddev:
                case SqlNodeType.Sum:
                    {
                        // Aggregates widen to the most precise type in the operand's family; for
                        // example, a Float operand becomes the Decimal type.
                        predicted = typeProvider.MostPreciseTypeInFamily(operand);
                        break;
                    }
                case SqlNodeType.IsNotNull:
                case SqlNodeType.IsNull:
                case SqlNodeType.Not:
                    {
                        predicted = typeProvider.GetApplicationType(0);
                        break;
                    }
                case SqlNodeType.Count:
                    {
                        // Count is typed Decimal, while LongCount is typed Int64.
                        predicted = typeProvider.From(typeof(Decimal));
                        break;
                    }
                case SqlNodeType.LongCount:
                    {
                        predicted = typeProvider.From(typeof(Int64));
                        break;
                    }
                case SqlNodeType.BitNot:
                case SqlNodeType.Negate:
                    {
                        // Negation and bitwise not keep the operand's type unchanged.
                        predicted = operand;
                        break;
                    }
                case SqlNodeType.OuterJoinedValue:
                    {
                        predicted = operand;
                        break;
                    }
                case SqlNodeType.Max:
                case SqlNodeType.Min:
                    {
                        predicted = operand;
                        break;
                    }
                case SqlNodeType.Treat:
                    {
                        predicted = operand;
                        break;
                    }
                default:
                    {
                        throw new Exception("Unhandled operator: " + unary);
                    }
            }
            return predicted;
        }
    }
}
