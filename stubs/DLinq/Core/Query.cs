// Part of the stand-in for the 2006 LINQ preview and its database layer (System.Data.DLinq),
// written from the provider's calls in Lorsafen.Data.Linq. Query operators and their tree factories.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.DLinq;
using System.Expressions;
using System.Reflection;
using Linq = global::System.Linq;

namespace System.Query {
    /// <summary>A sequence that is described by a query tree.</summary>
    public interface IQueryable : IEnumerable {
        Expression Expression { get; }
    }

    public interface IGrouping<TKey, TElement> : IEnumerable<TElement> {
        TKey Key { get; }
    }

    /// <summary>Declaring type of query operators over IQueryable; the provider checks it by typeof only.</summary>
    public static class Queryable {
    }

    /// <summary>
    /// The query operators over IEnumerable. They run for real in memory; query trees name them
    /// (see QueryExpression), and the provider translates those calls into SQL.
    /// </summary>
    public static class Sequence {
        /// <summary>
        /// Where and the other operators here are plain static methods, unlike the preview's
        /// Sequence, whose operators are extension methods on IEnumerable&lt;T&gt;; callers must
        /// pass the source as the first argument.
        /// </summary>
        public static IEnumerable<T> Where<T>(IEnumerable<T> source, Func<T, bool> predicate) {
            return Linq.Enumerable.Where(source, predicate);
        }

        public static IEnumerable<R> Select<T, R>(IEnumerable<T> source, Func<T, R> selector) {
            return Linq.Enumerable.Select(source, selector);
        }

        public static Linq.IOrderedEnumerable<T> OrderBy<T, K>(IEnumerable<T> source, Func<T, K> keySelector) {
            return Linq.Enumerable.OrderBy(source, keySelector);
        }

        public static Linq.IOrderedEnumerable<T> OrderByDescending<T, K>(IEnumerable<T> source, Func<T, K> keySelector) {
            return Linq.Enumerable.OrderByDescending(source, keySelector);
        }

        public static Linq.IOrderedEnumerable<T> ThenBy<T, K>(Linq.IOrderedEnumerable<T> source, Func<T, K> keySelector) {
            return Linq.Enumerable.ThenBy(source, keySelector);
        }

        public static Linq.IOrderedEnumerable<T> ThenByDescending<T, K>(Linq.IOrderedEnumerable<T> source, Func<T, K> keySelector) {
            return Linq.Enumerable.ThenByDescending(source, keySelector);
        }

        public static T First<T>(IEnumerable<T> source) { return Linq.Enumerable.First(source); }
        public static T First<T>(IEnumerable<T> source, Func<T, bool> predicate) { return Linq.Enumerable.First(source, predicate); }
        public static T FirstOrDefault<T>(IEnumerable<T> source) { return Linq.Enumerable.FirstOrDefault(source); }
        public static T FirstOrDefault<T>(IEnumerable<T> source, Func<T, bool> predicate) { return Linq.Enumerable.FirstOrDefault(source, predicate); }
        public static T Single<T>(IEnumerable<T> source) { return Linq.Enumerable.Single(source); }
        public static T Single<T>(IEnumerable<T> source, Func<T, bool> predicate) { return Linq.Enumerable.Single(source, predicate); }
        public static T SingleOrDefault<T>(IEnumerable<T> source) { return Linq.Enumerable.SingleOrDefault(source); }
        public static T SingleOrDefault<T>(IEnumerable<T> source, Func<T, bool> predicate) { return Linq.Enumerable.SingleOrDefault(source, predicate); }

        public static IEnumerable<T> Take<T>(IEnumerable<T> source, int count) {
            return Linq.Enumerable.Take(source, count);
        }

        public static IEnumerable<T> Distinct<T>(IEnumerable<T> source) {
            return Linq.Enumerable.Distinct(source);
        }

        public static int Count<T>(IEnumerable<T> source) { return Linq.Enumerable.Count(source); }
        public static int Count<T>(IEnumerable<T> source, Func<T, bool> predicate) { return Linq.Enumerable.Count(source, predicate); }
        public static bool Any<T>(IEnumerable<T> source) { return Linq.Enumerable.Any(source); }
        public static bool Any<T>(IEnumerable<T> source, Func<T, bool> predicate) { return Linq.Enumerable.Any(source, predicate); }
        public static T Max<T>(IEnumerable<T> source) { return Linq.Enumerable.Max(source); }
        public static R Max<T, R>(IEnumerable<T> source, Func<T, R> selector) { return Linq.Enumerable.Max(source, selector); }

        /// <summary>Sum of any numeric type (nullable or not; nulls are skipped), typed as the elements.</summary>
        public static T Sum<T>(IEnumerable<T> source) {
            // Sum is a single generic method in this stub, unlike the preview's Sequence, which
            // declares separate Sum overloads for each numeric type and its nullable form.
            Type t = TypeSystem.GetNonNullableType(typeof(T));
            bool real = t == typeof(double) || t == typeof(float);
            decimal dsum = 0;
            double fsum = 0;
            foreach (T v in source) {
                if (v == null) continue;
                if (real) fsum += Convert.ToDouble(v); else dsum += Convert.ToDecimal(v);
            }
            return (T)Convert.ChangeType(real ? (object)fsum : dsum, t);
        }

        public static R Sum<T, R>(IEnumerable<T> source, Func<T, R> selector) {
            return Sum(Linq.Enumerable.Select(source, selector));
        }

        public static IEnumerable<R> Join<TOuter, TInner, K, R>(IEnumerable<TOuter> outer, IEnumerable<TInner> inner,
            Func<TOuter, K> outerKeySelector, Func<TInner, K> innerKeySelector, Func<TOuter, TInner, R> resultSelector) {
            return Linq.Enumerable.Join(outer, inner, outerKeySelector, innerKeySelector, resultSelector);
        }
    }

    /// <summary>
    /// Builds query trees the way the provider reads them: calls of static Sequence methods closed
    /// over the element type, with unquoted lambda arguments.
    /// </summary>
    public static class QueryExpression {
        public static LambdaExpression Lambda(Expression body, params ParameterExpression[] parameters) {
            return new LambdaExpression(body, parameters);
        }

        public static Expression Where(Expression source, LambdaExpression predicate) { return Call("Where", source, predicate); }
        public static Expression Select(Expression source, LambdaExpression selector) { return Call("Select", source, selector); }
        public static Expression OrderBy(Expression source, LambdaExpression keySelector) { return Call("OrderBy", source, keySelector); }
        public static Expression OrderByDescending(Expression source, LambdaExpression keySelector) { return Call("OrderByDescending", source, keySelector); }
        public static Expression ThenBy(Expression source, LambdaExpression keySelector) { return Call("ThenBy", source, keySelector); }
        public static Expression ThenByDescending(Expression source, LambdaExpression keySelector) { return Call("ThenByDescending", source, keySelector); }
        public static Expression First(Expression source) { return Call("First", source, null); }
        public static Expression First(Expression source, LambdaExpression predicate) { return Call("First", source, predicate); }
        public static Expression FirstOrDefault(Expression source) { return Call("FirstOrDefault", source, null); }
        public static Expression FirstOrDefault(Expression source, LambdaExpression predicate) { return Call("FirstOrDefault", source, predicate); }
        public static Expression Single(Expression source) { return Call("Single", source, null); }
        public static Expression Single(Expression source, LambdaExpression predicate) { return Call("Single", source, predicate); }
        public static Expression SingleOrDefault(Expression source) { return Call("SingleOrDefault", source, null); }
        public static Expression SingleOrDefault(Expression source, LambdaExpression predicate) { return Call("SingleOrDefault", source, predicate); }
        public static Expression Distinct(Expression source) { return Call("Distinct", source, null); }
        public static Expression Count(Expression source) { return Call("Count", source, null); }
        public static Expression Count(Expression source, LambdaExpression predicate) { return Call("Count", source, predicate); }
        public static Expression Any(Expression source) { return Call("Any", source, null); }
        public static Expression Any(Expression source, LambdaExpression predicate) { return Call("Any", source, predicate); }
        public static Expression Sum(Expression source) { return Call("Sum", source, null); }
        public static Expression Sum(Expression source, LambdaExpression selector) { return Call("Sum", source, selector); }
        public static Expression Max(Expression source) { return Call("Max", source, null); }
        public static Expression Max(Expression source, LambdaExpression selector) { return Call("Max", source, selector); }

        /// <summary>Take(source, n); count must be an int expression the client can evaluate, e.g. a constant.</summary>
        public static Expression Take(Expression source, Expression count) {
            return Make("Take", new Type[] { ElementType(source) }, source, count);
        }

        /// <summary>Inner join on equal keys; the key selectors' bodies must have the same type.</summary>
        public static Expression Join(Expression outer, Expression inner, LambdaExpression outerKeySelector,
            LambdaExpression innerKeySelector, LambdaExpression resultSelector) {
            Type[] typeArgs = { ElementType(outer), ElementType(inner), outerKeySelector.Body.Type, resultSelector.Body.Type };
            return Make("Join", typeArgs, outer, inner, outerKeySelector, innerKeySelector, resultSelector);
        }

        private static Type ElementType(Expression source) {
            if (source == null) throw new ArgumentNullException("source");
            return TypeSystem.GetElementType(source.Type);
        }

        /// <summary>An operator over source with an optional lambda; a lambda with a body of its own type adds a type argument (Select, OrderBy, Sum...).</summary>
        private static MethodCallExpression Call(string name, Expression source, LambdaExpression lambda) {
            Type elementType = ElementType(source);
            if (lambda == null) {
                return Make(name, new Type[] { elementType }, source);
            }
            bool keyed = name != "Where" && name != "Count" && name != "Any" && !name.StartsWith("First") && !name.StartsWith("Single");
            Type[] typeArgs = keyed ? new Type[] { elementType, lambda.Body.Type } : new Type[] { elementType };
            return Make(name, typeArgs, source, lambda);
        }

        private static MethodCallExpression Make(string name, Type[] typeArgs, params Expression[] args) {
            foreach (MethodInfo m in typeof(Sequence).GetMethods(BindingFlags.Public | BindingFlags.Static)) {
                if (m.Name != name || m.GetGenericArguments().Length != typeArgs.Length) continue;
                ParameterInfo[] ps = m.GetParameters();
                if (ps.Length != args.Length) continue;
                MethodInfo closed = m.MakeGenericMethod(typeArgs);
                ps = closed.GetParameters();
                for (int i = 0; i < ps.Length; i++) {
                    if (!ps[i].ParameterType.IsAssignableFrom(args[i].Type)) {
                        throw new ArgumentException(string.Format("Argument {0} of {1} must be {2}, not {3}.", i, name, ps[i].ParameterType, args[i].Type));
                    }
                }
                return new MethodCallExpression(ExpressionType.MethodCall, closed, null, args);
            }
            throw new InvalidOperationException("No query operator " + name + " with these arguments.");
        }
    }
}
