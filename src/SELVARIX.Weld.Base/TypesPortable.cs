/*
 * Reflection helpers for reading and writing fields and properties, finding the element type of
 * sequences, and converting values between runtime types. The Try variants report an unsupported
 * member with false. The plain variants pass that failure to ValidationPortable.Unhandled, which
 * throws NotImplementedException. FindIEnumerableGeneric feeds FindElementType,
 * ChangeEnumerableType and ForceEvaluation, and MakeInstance fills a new object through
 * SetMemberValue.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;

namespace SELVARIX.Weld.Base
{
    public static class TypesPortable
    {
        /// <summary>
        /// The lambda is only inspected and never run, so the null default(IEnumerable&lt;int&gt;)
        /// is never used. Stripping int leaves the open ToArray&lt;T&gt;, which ForceEvaluation
        /// closes over each sequence's element type.
        /// </summary>
        private static readonly MethodInfo _method_to_array = FindGenericMethodDefinition(() => (default(IEnumerable<int>).ToArray<int>()));

        /// <summary>
        /// Determines wether two types are related by inheritance.
        /// </summary>
        public static bool AreRelated(Type lhs, Type rhs)
        {
            // The check runs in both directions, so a class and its subclass, or an interface and
            // an implementer, relate in either argument order. Identical types relate too.
            return (lhs.IsAssignableFrom(rhs) || rhs.IsAssignableFrom(lhs));
        }

        /// <summary>
        /// Finds the <see cref="IEnumerable{T}"/> interface for a given type, or returns null.
        /// </summary>
        public static Type FindIEnumerableGeneric(Type type)
        {
            if (type.IsArray)
            {// special support for arrays
                // For string[], IEnumerable<string> is built straight from the element type
                // instead of searching interfaces.
                return (typeof(IEnumerable<>).MakeGenericType(type.GetElementType()));
            }
            else
            {// exhaustive type-tree search
                var types = type.GetInterfaces();

                // The first generic IEnumerable in the array returned by GetInterfaces wins. A
                // type implementing both IEnumerable<int> and IEnumerable<string> gets whichever
                // that array lists first.
                foreach (var it in types)
                {
                    if (IsIEnumerableGeneric(it))
                    {
                        return (it);
                    }
                }

                // This is reached only when no interface matched. The recursion climbs base types
                // and ends with null once BaseType runs out.
                if (type.BaseType != null)
                {
                    return (FindIEnumerableGeneric(type.BaseType));
                }
            }

            return (null);
        }

        public static Type FindElementType(Type type)
        {
            Type ienumerable_generic = FindIEnumerableGeneric(type);

            if (ienumerable_generic != null)
            {
                // IEnumerable<> has one type argument, so Single returns it, e.g. int for
                // List<int>.
                return (ienumerable_generic.GetGenericArguments().Single());
            }

            // Unhandled always throws, so a type with no generic IEnumerable ends in
            // NotImplementedException, not a null result.
            ValidationPortable.Unhandled(type);

            return (null);
        }

        public static bool IsIEnumerableGeneric(Type type)
        {
            if (type.IsGenericType)
            {
                var tdef = type.GetGenericTypeDefinition();

                // A closed IEnumerable<int> and the open IEnumerable<> both match because each
                // reduces to the same definition. The non-generic IEnumerable does not match.
                return (tdef.Equals(typeof(IEnumerable<>)));
            }

            return (false);
        }

        public static Type FindMemberType(MemberInfo member_info)
        {
            Type type;

            if (! TryFindMemberType(member_info, out type))
            {
                // Methods, events and other non-data members throw here. The message names the
                // MemberInfo subclass, not the member.
                ValidationPortable.Unhandled(member_info.GetType());
            }

            return (type);
        }

        public static bool TryFindMemberType(MemberInfo member_info, out Type type)
        {
            // Properties are tested before fields. Any other MemberInfo yields false with a null
            // type.
            PropertyInfo propertyInfo = member_info as PropertyInfo;

            if (null != propertyInfo)
            {
                type = propertyInfo.PropertyType;

                return (true);
            }

            FieldInfo fieldInfo = member_info as FieldInfo;

            if (null != fieldInfo)
            {
                type = fieldInfo.FieldType;

                return (true);
            }

            type = null;

            return (false);
        }

        public static object GetMemberValue(MemberInfo member_info, object target)
        {
            object value;

            if (! TryGetMemberValue(member_info, target, out value))
            {
                ValidationPortable.Unhandled(member_info.GetType());
            }

            return (value);
        }

        public static bool TryGetMemberValue(MemberInfo member_info, object target, out object value)
        {
            PropertyInfo propertyInfo = member_info as PropertyInfo;

            if (null != propertyInfo)
            {
                // A write-only property reports false instead of throwing. For static members,
                // target may be null.
                if (propertyInfo.CanRead)
                {
                    // The null index argument means only non-indexed properties are read this way.
                    value = propertyInfo.GetValue(target, null);

                    return (true);
                }

                value = null;

                return (false);
            }

            FieldInfo fieldInfo = member_info as FieldInfo;

            if (null != fieldInfo)
            {
                value = fieldInfo.GetValue(target);

                return (true);
            }

            value = null;

            return (false);
        }

        public static bool TrySetMemberValue(MemberInfo member_info, object target, object value)
        {
            PropertyInfo propertyInfo = member_info as PropertyInfo;

            if (null != propertyInfo)
            {
                // A read-only property reports false. Fields get no such check and are written
                // directly.
                if (propertyInfo.CanWrite)
                {
                    propertyInfo.SetValue(target, value, null);

                    return (true);
                }

                return (false);
            }

            FieldInfo fieldInfo = member_info as FieldInfo;

            if (null != fieldInfo)
            {
                fieldInfo.SetValue(target, value);

                return (true);
            }

            return (false);
        }

        public static void SetMemberValue(MemberInfo member_info, object target, object value)
        {
            if (! TrySetMemberValue(member_info, target, value))
            {
                ValidationPortable.Unhandled(member_info.GetType());
            }
        }

        public static bool IsData(MemberInfo member_info)
        {
            bool result = ((member_info is FieldInfo) || (member_info is PropertyInfo));

            return (result);
        }

        public static bool CanRead(MemberInfo member_info)
        {
            PropertyInfo propertyInfo = (member_info as PropertyInfo);

            if (null != propertyInfo)
            {
                return (propertyInfo.CanRead);
            }

            // Fields count as both readable and writable. Members that are neither a property nor
            // a field count as neither.
            return (member_info is FieldInfo);
        }

        public static bool CanWrite(MemberInfo member_info)
        {
            PropertyInfo propertyInfo = (member_info as PropertyInfo);

            if (null != propertyInfo)
            {
                return (propertyInfo.CanWrite);
            }

            return (member_info is FieldInfo);
        }

        /// <summary>
        /// Finds the reflection info for a property or field referenced in the given <paramref name="expression"/>.
        /// </summary>
        public static MemberInfo FindMember<T>(Expression<Func<T>> expression)
        {
            LambdaExpression le = expression;
            // The cast throws InvalidCastException when the body is not a member access, e.g. ()
            // => Load().
            MemberExpression member = (MemberExpression)le.Body;

            return (member.Member);
        }

        /// <summary>
        /// Finds the reflection info for a method referenced in the given <paramref name="expression"/>.
        /// </summary>
        public static MethodInfo FindMethod<T>(Expression<Func<T>> expression)
        {
            LambdaExpression le = expression;
            // The cast throws InvalidCastException unless the body is a method call such as () =>
            // list.ToArray().
            MethodCallExpression mce = (MethodCallExpression)le.Body;

            return (mce.Method);
        }

        public static MethodInfo FindGenericMethodDefinition<T>(Expression<Func<T>> expression)
        {
            return (FindMethod(expression).GetGenericMethodDefinition());
        }

        public static bool IsInstantiationOf(MethodInfo query, MethodInfo generic)
        {
            // generic must be an open definition such as ToArray<T>; a closed one throws
            // ArgumentException.
            ValidationPortable.AssertArgument(generic.IsGenericMethodDefinition, "! MethodInfo.IsGenericMethodDefinition");

            // A closed ToArray<int> matches ToArray<T>. A non-generic query never matches.
            if (query.IsGenericMethod)
            {
                var tdef = query.GetGenericMethodDefinition();

                return (tdef.Equals(generic));
            }

            return (false);
        }

        public static string MakePropertyPath(bool include_type_name, IEnumerable<MemberInfo> members)
        {
            StringBuilder text = new StringBuilder();

            foreach (MemberInfo member in members)
            {
                // With include_type_name, the first member's declaring type leads the path:
                // Ns.Order with members Customer then Name gives Ns.Order.Customer.Name. Without
                // it the result is Customer.Name. An empty sequence gives an empty string.
                if (include_type_name && (text.Length == 0))
                {
                    var type = member.DeclaringType;
                    text.Append(type.FullName);
                }

                if (text.Length > 0)
                {
                    text.Append('.');
                }

                text.Append(member.Name);
            }

            return (text.ToString());
        }

        public static object MakeInstance(Type type, IEnumerable<KeyValuePair<MemberInfo, object>> value_by_member)
        {
            // This needs a parameterless constructor. Pairs are applied in sequence order, so a
            // later pair for the same member overwrites an earlier one. An unwritable member
            // throws NotImplementedException through SetMemberValue.
            object instance = Activator.CreateInstance(type);

            foreach (var pair in value_by_member)
            {
                SetMemberValue(pair.Key, instance, pair.Value);
            }

            return (instance);
        }

        public static object ChangeType(object source, Type type, CultureInfo culture_info)
        {
            // Types that Convert.ChangeType does not handle are parsed from source.ToString()
            // first. Only TimeSpan and DateTime use culture_info here, and a null source throws on
            // ToString.
            if (type == typeof(Guid))
            {
                return Guid.Parse(source.ToString());
            }
            if (type == typeof(Uri))
            {
                return new Uri(source.ToString());
            }
            if (type == typeof(TimeSpan))
            {
                return TimeSpan.Parse(source.ToString(), culture_info);
            }
            if (type ==typeof(DateTime))
            {
                return DateTime.Parse(source.ToString(), culture_info);
            }
            if (type == typeof(System.Text.Encoding))
            {
                return Encoding.GetEncoding(source.ToString());
            }

            if (type.IsEnum)
            {
                // Names match case-insensitively, so "red" parses to Color.Red. Enum.Parse also
                // accepts numeric strings and comma-separated names.
                return Enum.Parse(type, source.ToString(), ignoreCase:true);
            }

            // Everything else, such as int or decimal from a string, goes through
            // Convert.ChangeType with the given culture.
            return Convert.ChangeType(source, type, culture_info);
        }

        public static object ChangeEnumerableType(IEnumerable<object> source, Type type)
        {
            // Non-array targets throw, so FindElementType only sees arrays and returns their
            // element type.
            if (! type.IsArray)
            {
                ValidationPortable.Unhandled(type);
            }

            var element_type = FindElementType(type);

            int count = source.Count();

            Array array = Array.CreateInstance(element_type, count);

            IList aslist = array;

            // For a source that is not a list, ElementAt walks from the start for every index,
            // making the copy quadratic. Assigning through IList throws when an item does not fit
            // the element type.
            for (int i = 0; (i < count); ++i)
            {
                aslist[i] = source.ElementAt(i);
            }

            return (array);
        }

        /// <summary>
        /// Forces immediate evaluation of a sequence.
        /// </summary>
        public static IEnumerable ForceEvaluation(IEnumerable enumerable)
        {
            var ienumerable_generic = TypesPortable.FindIEnumerableGeneric(enumerable.GetType());

            if (ienumerable_generic != null)
            {
                // For a List<int>, int closes ToArray<T> into ToArray<int>, giving an int[]. A
                // sequence with no generic IEnumerable, such as an ArrayList, falls to the
                // object[] path below.
                Type element_type = ienumerable_generic.GetGenericArguments().Single();

                var method = _method_to_array.MakeGenericMethod(element_type);

                Array result = (Array)method.Invoke(null, new object[] { enumerable });

                return (result);
            }

            return (from item in enumerable.Cast<object>() select item).ToArray();
        }
    }

}
