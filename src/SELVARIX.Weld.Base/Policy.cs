/*
 * Holds settings as public instance fields and properties that reflection reads, fills and copies.
 * A configuration function maps each member name to text or null, and non-null text is converted
 * to the member's type with the invariant culture. ToString joins Name=value pairs with "; ".
 * Clone builds a new instance through the parameterless constructor, so subclasses need one, and
 * it copies member values by assignment only.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;

namespace SELVARIX.Weld.Base
{
    public class Policy : ICloneable
    {
        public Policy()
        {
            PathTemporary = Path.GetTempPath();
        }

        /// <summary>
        /// Defaults are set first by the parameterless constructor, and configuration then
        /// overrides them.
        /// </summary>
        public Policy(Func<string, string> configuration)
            : this()
        {
            Update(configuration);
        }

        public override string ToString()
        {
            var result = new StringBuilder();
            var members = GetType().Members(flags: BindingFlags.Public | BindingFlags.Instance, types: MemberTypes.Field | MemberTypes.Property);
            foreach (var member in members)
            {
                var value = member.GetMemberValue(this);
                if (result.Length > 0)
                {
                    result.Append("; ");
                }
                result.Append(member.Name);
                result.Append('=');
                result.Append(value);
            }
            return result.ToString();
        }

        /// <summary>
        /// A null lookup result keeps the member's current value. For example, returning "/tmp"
        /// only for "PathTemporary" changes just that property.
        /// </summary>
        protected void Update(Func<string, string> configuration)
        {
            var members = GetType().Members(flags: BindingFlags.Public | BindingFlags.Instance, types: MemberTypes.Field | MemberTypes.Property);
            foreach (var member in members)
            {
                var text = configuration(member.Name);
                if (text != null)
                {
                    var type = member.FindMemberType();
                    var value = text.ChangeType(type, CultureInfo.InvariantCulture);
                    member.SetMemberValue(this, value);
                }
            }
        }

        public string PathTemporary { get; set; }

        /// <summary>
        /// The file is opened asynchronous and unshared, and it is deleted when closed.
        /// </summary>
        public FileStream MakeTemporaryFile()
        {
            return FileSystem.MakeTemporaryFile(PathTemporary, FileOptions.Asynchronous | FileOptions.DeleteOnClose, FileShare.None);
        }

        /// <summary>
        /// Referenced values are shared between the original and the clone, not duplicated.
        /// </summary>
        public virtual object Clone()
        {
            var type = GetType();
            var result = Activator.CreateInstance(type);

            var members = type.Members(flags: BindingFlags.Public | BindingFlags.Instance, types: MemberTypes.Field | MemberTypes.Property);
            foreach (var member in members)
            {
                var value = member.GetMemberValue(this);
                member.SetMemberValue(result, value);
            }

            return result;
        }
    }
}
