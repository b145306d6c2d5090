/*
 * Reflection helpers for reading and writing members, finding types and members, and converting
 * values. Most members forward to TypesPortable. Member lookup by name, member enumeration,
 * TypeConverter discovery, cloning and assembly-name shortening are done here with
 * System.Reflection and System.ComponentModel.
 */
using System;
using System.Linq;
using System.Diagnostics.Contracts;
using System.Reflection;
using System.Globalization;
using System.ComponentModel;
using System.Collections;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace SELVARIX.Weld.Base {
    /// <summary>
    /// Extensions to make things easier to work with but which should only
    /// be used on the client or during testing, I believe. By convention
    /// the namespace has "Portable" in its name when it does not depend
    /// on any non-portable stuff. 
    /// </summary>
    public static class Types {
        /// <summary>
        /// Looked up once because MemberwiseClone is protected on object and can only be reached
        /// from here through reflection. Clone uses it for items that are not ICloneable.
        /// </summary>
        static readonly MethodInfo _method_memberwise_clone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.NonPublic | BindingFlags.Instance);

        /// <summary>
        /// Returns true if one of the types is a sub-type (same underlying type) as the other;
        /// </summary>
        static public bool AreRelated(Type lhs, Type rhs) {
            return TypesPortable.AreRelated(lhs, rhs);
        }
        /// <summary>
        /// Checks the interfaces of the type to see if it is IEnumerable<T>.  Returns typeof(T) if true, otherwise null.
        /// </summary>
        static public Type FindIEnumerableGeneric(Type type) {
            return TypesPortable.FindIEnumerableGeneric(type);
        }
        /// <summary>
        /// Returns the T from IEnumerable<T>, if the type is one, otherwise returns the type.
        /// </summary>
        static public Type FindElementType(Type type) {
            return TypesPortable.FindElementType(type);
        }

        /// <summary>
        /// returns true if the input type is assignable to an instance of IEnumerable{T} for some type T.
        /// </summary>
        static public bool IsIEnumerableGeneric(Type type) {
            return TypesPortable.IsIEnumerableGeneric(type);
        }
        /// <summary>
        /// This can merge the typeless MemberInfo into a Type[] of the appropriate class of MemberInfo.
        /// </summary>
        static public Type FindMemberType(this MemberInfo member_info) {
            return TypesPortable.FindMemberType(member_info);
        }

        static public object GetMemberValue(this MemberInfo member_info, object target) {
            return TypesPortable.GetMemberValue(member_info, target);
        }
        static public bool TryGetMemberValue(MemberInfo member_info, object target, out object value) {
            return TypesPortable.TryGetMemberValue(member_info, target, out value);
        }

        static public bool TrySetMemberValue(MemberInfo member_info, object target, object value) {
            return TypesPortable.TrySetMemberValue(member_info, target, value);
        }

        static public void SetMemberValue(this MemberInfo member_info, object target, object value) {
            TypesPortable.SetMemberValue(member_info, target, value);
        }

        static public bool IsData(MemberInfo member_info) {
            return TypesPortable.IsData(member_info);
        }
        static public bool CanRead(MemberInfo member_info) {
            return TypesPortable.CanRead(member_info);
        }
        static public bool CanWrite(MemberInfo member_info) {
            return TypesPortable.CanWrite(member_info);
        }

        static public bool TryFindMember(Type type, string name, MemberTypes member_types, BindingFlags binding_flags, out MemberInfo member_info) {
            // SingleOrDefault returns null when nothing matches, giving false, but throws
            // InvalidOperationException when several members share the name, such as overloaded
            // methods.
            var members = type.GetMember(name, member_types, binding_flags);
            member_info = members.SingleOrDefault();
            return member_info != null;
        }

        static public MemberInfo FindMember(Type type, string name, MemberTypes member_types, BindingFlags binding_flags) {
            MemberInfo info;
            // Turns a missing member into an InvalidOperationException naming both the member and
            // the type. An ambiguous name throws from TryFindMember instead.
            if (false == TryFindMember(type, name, member_types, binding_flags, out info)) {
                throw new InvalidOperationException(string.Format("member {0} does not exist on type {1}", name, type));
            }

            return info;
        }

        static public MemberInfo FindMember<T>(Expression<Func<T>> expression) {
            return TypesPortable.FindMember(expression);
        }

        static public MethodInfo FindMethod<T>(Expression<Func<T>> expression) {
            return TypesPortable.FindMethod(expression);
        }

        static public MethodInfo FindGenericMethodDefinition<T>(Expression<Func<T>> expression) {
            return TypesPortable.FindGenericMethodDefinition(expression);
        }

        static public bool IsInstantiationOf(MethodInfo query, MethodInfo generic) {
            return TypesPortable.IsInstantiationOf(query, generic);
        }

        static public string MakePropertyPath(bool include_type_name, IEnumerable<MemberInfo> members) {
            return TypesPortable.MakePropertyPath(include_type_name, members);
        }

        static public object MakeInstance(Type type, IEnumerable<KeyValuePair<MemberInfo, object>> value_by_member) {
            return TypesPortable.MakeInstance(type, value_by_member);
        }

        static public object ChangeType(this object source, Type type, CultureInfo culture_info) {
            return TypesPortable.ChangeType(source, type, culture_info);
        }

        static public object ChangeEnumerableType(IEnumerable<object> source, Type type) {
            return TypesPortable.ChangeEnumerableType(source, type);
        }

        static public IEnumerable ForceEvaluation(IEnumerable enumerable) {
            return TypesPortable.ForceEvaluation(enumerable);
        }

        static public IEnumerable<MemberInfo> Members(this Type type, MemberTypes types = MemberTypes.Field | MemberTypes.Property, BindingFlags flags = BindingFlags.Instance | BindingFlags.Public) {
            // Keeps members whose MemberType bit is set in types. With the defaults, only public
            // instance fields and properties remain, so methods, events and nested types are
            // dropped.
            return from member_info in type.GetMembers(flags)
                   where types.HasFlag(member_info.MemberType)
                   select member_info;
        }

        static public TypeConverter GetConverter(MemberInfo member_info) {
            // The converter type name is resolved with Type.GetType, which searches the calling
            // assembly and mscorlib unless the name is assembly-qualified. The type must have a
            // public parameterless constructor for Activator.CreateInstance. Members without the
            // attribute give null.
            var attribute = (TypeConverterAttribute)Attribute.GetCustomAttribute(member_info, typeof(TypeConverterAttribute));
            if (attribute != null) {
                var converter_type = Type.GetType(attribute.ConverterTypeName);
                var converter = (TypeConverter)Activator.CreateInstance(converter_type);
                return converter;
            }
            return null;
        }

        static public bool CanConvert(TypeConverter type_converter, Type source_type, Type target_type) {
            // A null converter gives false. Otherwise the converter must accept source_type as
            // input and produce target_type as output.
            return type_converter != null && type_converter.CanConvertFrom(source_type) && type_converter.CanConvertTo(target_type);
        }
        
        static public T Clone<T>(T item) {
            // An item's own Clone is preferred. Otherwise a shallow memberwise copy is made, so
            // the copy shares any referenced objects with the original.
            var cloneable = item as System.ICloneable;
            if (cloneable != null)
                return (T)cloneable.Clone();
            else
                return (T)_method_memberwise_clone.Invoke(item, null);
        }

        #region assembly/type manipulation

        static public string RemoveSignature(this string assemblyQualifiedName, Func<Assembly, bool> ShouldRemove) {
            var nameByFull = new Dictionary<string, string>();

            // The type name is parsed with resolver callbacks rather than textually, so every
            // assembly reference in it, including generic arguments, passes through the assembly
            // resolver. Each referenced assembly for which ShouldRemove is true has its full
            // display name mapped to its simple name.
            Type.GetType(assemblyQualifiedName,
                         (name) => {
                             Assembly assembly;
                             try {
                                 assembly = Assembly.Load(name);
                             } catch (System.IO.FileLoadException) {
                                 // If loading by full name throws FileLoadException, loading is
                                 // retried by simple name alone.
                                 assembly = Assembly.Load(name.Name);
                             }
                             if (ShouldRemove(assembly)) {
                                 nameByFull[name.FullName] = name.Name;
                             }
                             return assembly;
                         },
                         (assembly, name, ignoreCase) => {
                             // Passing false means a missing type makes this resolver return null
                             // instead of throwing, so the assembly names already recorded are
                             // still used below.
                             var type = assembly.GetType(name, false, ignoreCase);
                             return type;
                         },
                         false);

            foreach (var replacement in nameByFull) {
                // A plain text replacement: every occurrence of a recorded full assembly name
                // becomes its simple name. For example, "N.T, Lib, Version=…, Culture=neutral,
                // PublicKeyToken=…" becomes "N.T, Lib" when ShouldRemove accepts Lib.
                assemblyQualifiedName = assemblyQualifiedName.Replace(replacement.Key, replacement.Value);
            }

            // Throws if the shortened name no longer resolves to a type, so a caller never gets
            // back a name that cannot be loaded.
            Type.GetType(assemblyQualifiedName, true);

            return assemblyQualifiedName;
        }
        #endregion
    }
}
