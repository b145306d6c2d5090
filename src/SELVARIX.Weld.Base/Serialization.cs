/*
 * Builds preconfigured serializers and reflection helpers for persisting objects.
 * MakeBinaryFormatter attaches VersionIndepedentBinder, which rewrites each requested type and
 * assembly name through RemoveSignature, caches the result and resolves the type from it.
 * MakeJavaScriptSerializer registers converters that write CultureInfo and Type values as a single
 * name entry. SerializeReflection and DeserializeReflection copy members into and out of a
 * SerializationInfo, keyed by member name and chosen by the same member and binding filters.
 * IgnoreSerializationSurrogate lets a type take part in binary serialization without contributing
 * any data.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices.ComTypes;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Web.Script.Serialization;

namespace SELVARIX.Weld.Base
{
    public static class Serialization
    {
        /// <summary>
        /// Every call returns a new formatter with only Binder set, so surrogates, context and
        /// other settings stay at BinaryFormatter defaults.
        /// </summary>
        public static IFormatter MakeBinaryFormatter()
        {
            return new BinaryFormatter
            {
                Binder = new VersionIndepedentBinder(),
            };
        }

        public static JavaScriptSerializer MakeJavaScriptSerializer(
            JavaScriptTypeResolver type_resolver = null
        )
        {
            // type_resolver may be null, in which case no type ids are written or read.
            var serializer = new JavaScriptSerializer(type_resolver);
            // Lifts the default length limit so large JSON strings do not make Serialize or
            // Deserialize throw.
            serializer.MaxJsonLength = int.MaxValue;
            serializer.RegisterConverters(JAVA_SCRIPT_CONVERTERS);
            return serializer;
        }

        /// <summary>
        /// Adds one entry per member that Members returns, named after the member and typed by
        /// FindMemberType. instance must not be null, because GetType is called on it first.
        /// </summary>
        public static void SerializeReflection(
            SerializationInfo info,
            object instance,
            MemberTypes member_types =
                MemberTypes.Field
                    | MemberTypes.Property,
            BindingFlags binding_flags =
                BindingFlags.Instance
                    | BindingFlags.Public
        )
        {
            var instance_type = instance.GetType();
            foreach (var member in instance_type.Members(member_types, binding_flags))
                info.AddValue(member.Name, member.GetMemberValue(instance), member.FindMemberType());
        }

        /// <summary>
        /// Counterpart of SerializeReflection and must get the same member_types and binding_flags,
        /// because each value is looked up by member name and GetValue throws when an entry is
        /// missing.
        /// </summary>
        public static void DeserializeReflection(
            SerializationInfo info,
            object instance,
            MemberTypes member_types =
                MemberTypes.Field
                    | MemberTypes.Property,
            BindingFlags binding_flags =
                BindingFlags.Instance
                    | BindingFlags.Public
        )
        {
            var instance_type = instance.GetType();
            foreach (var member in instance_type.Members(member_types, binding_flags))
            {
                var value = info.GetValue(member.Name, member.FindMemberType());
                member.SetMemberValue(instance, value);
            }
        }

        #region HELPER TYPES

        /// <summary>
        /// The same converter instances are shared by every serializer made by
        /// MakeJavaScriptSerializer.
        /// </summary>
        private static JavaScriptConverter[] JAVA_SCRIPT_CONVERTERS = new JavaScriptConverter[]
        {
            new CultureInfoConverter(),
            new TypeConverter(),
        };

        public sealed class VersionIndepedentBinder : SerializationBinder
        {
            /// <summary>
            /// Shared by all binders in the process, so RemoveSignature runs once per distinct
            /// incoming name. GetOrAdd can still run the factory twice if two threads miss at the
            /// same time.
            /// </summary>
            private static readonly ConcurrentDictionary<string, string> _nameByType = new ConcurrentDictionary<string, string>();

            /// <summary>
            /// Unfortunately, .NET serialization includes more than just the
            /// typename - it also encodes the assembly version.
            ///
            /// This can make it impossible to serialize things in one version
            /// of the application and deserialize them in a different version.
            ///
            /// This is a huge disappointment, as serialization is so simple in
            /// .NET, but this problem appears in the Microsoft literature
            /// itself.
            ///
            /// http://msdn.microsoft.com/en-us/library/vstudio/ms229752.aspx
            /// </summary>
            public override Type BindToType(string assemblyName, string typeName)
            {
                var key = typeName + ", " + assemblyName;

                /// Remove bits of assembly names that commonly differ between
                /// versions of the same library.
                ///
                /// http://msdn.microsoft.com/en-us/library/t59yyxay.aspx
                System.Func<Assembly, bool> ShouldRemove = (assembly) => !assembly.GlobalAssemblyCache;
                // The predicate handed to RemoveSignature is true for assemblies outside the
                // global assembly cache.
                System.Func<string, string> FilterSignature = (n) => n.RemoveSignature(ShouldRemove);
                var result = _nameByType.GetOrAdd(key, FilterSignature);

                /// Load types from the current, rather than past,
                /// versions.
                var type = Type.GetType(result, true);
                // GetType was called with throwOnError true, so an unresolvable name fails
                // deserialization with an exception instead of yielding a null type.
                return type;
            }
        }

        /// <summary>
        /// A culture is written as just its Name and rebuilt with GetCultureInfo, which returns the
        /// shared read-only instance for that name, so changes made to the original's formats are
        /// not carried over.
        /// </summary>
        private sealed class CultureInfoConverter : JavaScriptConverter
        {
            private const string KEY_NAME = "name";

            public override object Deserialize(
                IDictionary<string, object> dictionary,
                Type type,
                JavaScriptSerializer serializer
            )
            {
                // A missing name entry throws KeyNotFoundException, and an unknown culture name
                // makes GetCultureInfo throw.
                var name = (string)dictionary[KEY_NAME];
                return CultureInfo.GetCultureInfo(name);
            }

            public override IDictionary<string, object> Serialize(
                object obj,
                JavaScriptSerializer serializer
            )
            {
                var info = (CultureInfo)obj;
                var result = new Dictionary<string, object>
                {
                    { KEY_NAME, info.Name },
                };

                return result;
            }

            public override IEnumerable<Type> SupportedTypes
            {
                get
                {
                    yield return typeof(CultureInfo);
                }
            }
        }

        private sealed class TypeConverter : JavaScriptConverter
        {
            private const string KEY_NAME = "name";

            public override object Deserialize(
                IDictionary<string, object> dictionary,
                Type type,
                JavaScriptSerializer serializer
            )
            {
                var name = (string)dictionary[KEY_NAME];
                // This overload returns null instead of throwing when the name cannot be resolved.
                return Type.GetType(name);
            }

            public override IDictionary<string, object> Serialize(
                object obj,
                JavaScriptSerializer serializer
            )
            {
                var instance_type = (Type)obj;
                var result = new Dictionary<string, object>
                {
                    { KEY_NAME, instance_type.AssemblyQualifiedName },
                };

                return result;
            }

            public override IEnumerable<Type> SupportedTypes
            {
                get
                {
                    yield return typeof(Type);
                }
            }
        }

        /// <summary>
        /// Because GetObjectData writes nothing and SetObjectData returns the object unchanged, a
        /// type bound to this surrogate is written with no data and comes back in whatever state
        /// the formatter created it in.
        /// </summary>
        public sealed class IgnoreSerializationSurrogate : ISerializationSurrogate
        {
            public void GetObjectData(
                object obj,
                SerializationInfo info,
                StreamingContext context
            )
            {
            }

            public object SetObjectData(
                object obj,
                SerializationInfo info,
                StreamingContext context,
                ISurrogateSelector selector
            )
            {
                return obj;
            }
        }

        #endregion
    }
}
