/*
 * Throws exceptions for failed checks. Assert and AssertArgument format their message only when
 * the condition is false. Each Unhandled overload always throws NotImplementedException naming a
 * method, a type or a value.
 */
using System;
using System.Reflection;

namespace SELVARIX.Weld.Base
{
    public static class ValidationPortable
    {
        public static void Assert(bool condition, string format, params object[] arguments)
        {
            if (! (condition))
            {
                // If format has more placeholders than arguments, string.Format throws
                // FormatException in place of this exception.
                throw new Exception(string.Format(format, arguments));
            }
        }

        public static void AssertArgument(bool condition, string format, params object[] arguments)
        {
            if (!(condition))
            {
                throw new ArgumentException(string.Format(format, arguments));
            }
        }

        public static void Unhandled(MethodInfo methodInfo)
        {
            throw new NotImplementedException(string.Format("unhandled method {0}", methodInfo.Name));
        }

        public static void Unhandled(Type type)
        {
            throw new NotImplementedException(string.Format("unhandled type {0}", type.Name));
        }

        public static void Unhandled<T>(T value)
        {
            throw new NotImplementedException(string.Format("unhandled value {0}", value));
        }
    }
}
