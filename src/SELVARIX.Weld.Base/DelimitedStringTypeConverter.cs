/*
 * A base TypeConverter that turns one string into a string array and back. The text is split on
 * any of the given delimiters and joined again using the first one.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;

namespace SELVARIX.Weld.Base {
    public abstract class DelimitedStringTypeConverter : TypeConverter {
        private readonly string[] _delimiters;

        protected DelimitedStringTypeConverter(string[] delimiters) {
            _delimiters = delimiters;
        }

        public override bool CanConvertFrom(ITypeDescriptorContext context, Type source_type) {
            return typeof(string).IsAssignableFrom(source_type);
        }

        public override bool CanConvertTo(ITypeDescriptorContext context, Type target_type) {
            return typeof(string).IsAssignableFrom(target_type);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value) {
            var text = (string)value;
            // StringSplitOptions.None keeps empty entries, so with "," the text "a,,b" becomes
            // ["a","","b"].
            return text.Split(_delimiters, StringSplitOptions.None);
        }

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type target_type) {
            Validation.Assert(CanConvertTo(target_type), "can only convert to string");
            var sequence = (System.Collections.IEnumerable)value;
            // Joins with the first delimiter only. With {";", ","} the array ["a","b"] becomes
            // "a;b". At least one delimiter is required, because First throws on an empty array.
            return string.Join(_delimiters.First(), sequence.Cast<string>());
        }
    }
}
