/*
 * Checks method arguments written as lambdas such as () => name. Each public check hands Helper a
 * predicate and an exception factory. Helper then runs the lambda and, when the predicate rejects
 * the value, throws an exception named after the referenced field or property.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;

namespace SELVARIX.Weld.Base
{
    [DebuggerNonUserCode()]
    public static class Enforce
    {
        private static void Helper<T>(Expression<Func<T>> expression, Func<T, bool> checkValue, Func<MemberExpression, Exception> getException)
        {
            MemberExpression body = expression.Body as MemberExpression;

            // A body that is not a plain field or property access, such as () => x + 1 or () =>
            // Get(), is rejected here before any value is read.
            if (null == body)
            {
                throw new ArgumentNullException("expression", "Argument must be a property or field expression.");
            }

            // The lambda is compiled and invoked on every call, so each check reads the member's
            // current value.
            Func<T> compiled = expression.Compile();
            T value = compiled();

            if (!checkValue(value))
            {
                throw getException(body);
            }
        }

        public static void NotNull<T>(Expression<Func<T>> expression)
        {
            Enforce.Helper(
                expression
                , val => ! object.ReferenceEquals(val, null)
                , body => new ArgumentNullException(body.Member.Name)
                );
        }

        public static void NotNullOrWhitespace(Expression<Func<string>> expression)
        {
            Enforce.Helper(
                expression
                , val => ! string.IsNullOrWhiteSpace(val)
                , body => new ArgumentNullException(body.Member.Name, "Argument must not be null, empty, or whitespace.")
                );
        }

        public static void NotEmpty<T>(Expression<Func<IEnumerable<T>>> expression)
        {
            // Null fails before Any runs. Any pulls only the first element, so a lazy sequence is
            // partly enumerated by the check.
            Enforce.Helper(
                expression
                , val => val != null && val.Any()
                , body => new ArgumentNullException(body.Member.Name, "Argument must not be null and must have one or more element.")
                );
        }

        public static void GreaterThanZero(Expression<Func<int>> expression)
        {
            // Zero and negative values both fail with ArgumentOutOfRangeException.
            Enforce.Helper(
                expression
                , val => val > 0
                , body => new ArgumentOutOfRangeException(body.Member.Name, "Argument must be greater than zero.")
                );
        }
    }
}
