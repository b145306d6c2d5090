/*
 * Tests layered settings feeding a Policy, reflection and type conversion helpers in Types, binary
 * and JSON serialization, and the XML helpers. TestPolicy, CommaConverter and Sample are the
 * fixtures these tests reflect over, convert and serialize. Policy fills a subclass's public
 * fields and properties by member name through a lookup function. Sample's serialization routes
 * both directions through the reflection-based Serialization helpers, so only its public data
 * members need to round-trip.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using System.Web.Script.Serialization;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using SELVARIX.Weld.Base;
using Xunit;

namespace SELVARIX.Tests
{
	/// <summary>
	/// Mixes properties (Count, Day) and fields (Period, Site), so the tests show that Policy fills
	/// both kinds of member.
	/// </summary>
	public class TestPolicy : Policy
	{
		public TestPolicy() { }
		public TestPolicy(Func<string, string> configuration) : base(configuration) { }
		public int Count { get; set; }
		public TimeSpan Period;
		public DayOfWeek Day { get; set; }
		public Uri Site;
	}

	/// <summary>
	/// ConvertFrom splits on either separator, but ConvertTo joins with the comma alone, as the
	/// TypesReflectAndConvert assertions show.
	/// </summary>
	public sealed class CommaConverter : DelimitedStringTypeConverter
	{
		public CommaConverter() : base(new[] { ",", ";" }) { }
	}

	[Serializable]
	public class Sample : ISerializable
	{
		public int Number;
		public string Name { get; set; }
		[TypeConverter(typeof(CommaConverter))]
		public string[] Tags;
		/// <summary>
		/// Initialized here so that the collection initializer Items = { 1, 2 } in the tests can
		/// add to an existing list.
		/// </summary>
		public List<int> Items = new List<int>();

		public Sample() { }

		/// <summary>
		/// ISerializable deserialization calls this constructor; it restores the members that
		/// GetObjectData wrote by reflection.
		/// </summary>
		protected Sample(SerializationInfo info, StreamingContext context)
		{
			Serialization.DeserializeReflection(info, this);
		}

		public void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			Serialization.SerializeReflection(info, this);
		}
	}

	public class TypesTests
	{
		[Fact]
		public void PolicyReadsLayeredSettingsByMemberName()
		{
			// Both sources use the app_ prefix because PrefixedSettings prepends it. Count is 1
			// here and 3 in the overrides.
			var defaults = new DictionaryBasedSettings(new Dictionary<string, string> { { "app_Count", "1" }, { "app_Day", "monday" }, { "app_Period", "00:00:05" } });
			var overrides = new DictionaryBasedSettings(new Dictionary<string, string> { { "app_Count", "3" }, { "app_Site", "http://example.invalid/" } });
			// BuildComposite consults its sources in order, so the overrides win: Count reads 3,
			// while Day and Period come only from the defaults.
			var settings = new PrefixedSettings(CompositeSettings.BuildComposite(overrides, defaults), "app");
			var policy = new TestPolicy(name => settings.Setting(name));
			Assert.Equal(3, policy.Count);
			// The stored lowercase monday still parses to DayOfWeek.Monday, so enum parsing
			// ignores case.
			Assert.Equal(DayOfWeek.Monday, policy.Day);
			Assert.Equal(TimeSpan.FromSeconds(5), policy.Period);
			Assert.Equal(new Uri("http://example.invalid/"), policy.Site);
			// PathTemporary is never configured, so it keeps the system temp path, and
			// MakeTemporaryFile creates its file there.
			Assert.Equal(Path.GetTempPath(), policy.PathTemporary);
			Assert.Contains("Count=3", policy.ToString());
			Assert.Contains("Day=Monday", policy.ToString());
			var clone = (TestPolicy)policy.Clone();
			Assert.Equal(policy.ToString(), clone.ToString());
			using (var file = policy.MakeTemporaryFile())
				Assert.StartsWith(Path.GetTempPath(), file.Name);
		}

		[Fact]
		public void SettingsRules()
		{
			var a = new DictionaryBasedSettings(new Dictionary<string, string> { { "k", "a" } });
			var b = new DictionaryBasedSettings(new Dictionary<string, string> { { "k", "b" }, { "only_b", "b" }, { "n", "7" } });
			var c = new DictionaryBasedSettings(new Dictionary<string, string> { { "k", "c" }, { "only_c", "c" }, { "only_b", "c" } });
			var composite = CompositeSettings.BuildComposite(a, b, c);
			// The first source that holds a key wins: k comes from a. only_b comes from b even
			// though c also defines it.
			Assert.Equal("a", composite.Setting("k"));
			Assert.Equal("b", composite.Setting("only_b"));
			Assert.Equal("c", composite.Setting("only_c"));
			Assert.Equal("none", composite.Setting("missing", "none"));
			// The parsing overload applies int.Parse to a value that is present and returns the
			// fallback -1 for a missing key without parsing.
			Assert.Equal(7, composite.Setting("n", int.Parse, -1));
			Assert.Equal(-1, composite.Setting("missing", int.Parse, -1));
			// A composite of a single non-null source is that same instance, and null sources are
			// skipped before that rule is applied.
			Assert.Same(a, CompositeSettings.BuildComposite(a));
			Assert.Same(b, CompositeSettings.BuildComposite(null, b));
			// Several prefixes are joined with underscores, so the key k is looked up as x_y_k.
			Assert.Equal("v", new PrefixedSettings(new DictionaryBasedSettings(new Dictionary<string, string> { { "x_y_k", "v" } }), "x", "y").Setting("k"));
			Assert.Equal("a", a.SettingOrDie("k"));
			Assert.Throws<ArgumentException>(() => a.SettingOrDie("missing"));
			// PrefixedSettings requires at least one prefix.
			Assert.Throws<ArgumentException>(() => new PrefixedSettings(a));
		}

		[Fact]
		public void TypesReflectAndConvert()
		{
			var sample = new Sample { Number = 4, Name = "n" };
			var number = Types.FindMember(typeof(Sample), "Number", MemberTypes.Field, BindingFlags.Public | BindingFlags.Instance);
			// Extracts the MemberInfo from a lambda's member access instead of looking it up by
			// name.
			var name = Types.FindMember(() => sample.Name);
			MemberInfo missing;
			Assert.False(Types.TryFindMember(typeof(Sample), "Nothing", MemberTypes.All, BindingFlags.Public | BindingFlags.Instance, out missing));
			Assert.Throws<InvalidOperationException>(() => Types.FindMember(typeof(Sample), "Nothing", MemberTypes.All, BindingFlags.Public | BindingFlags.Instance));
			// Members lists Sample's public fields and properties. Both sides are sorted so that
			// reflection order does not matter.
			Assert.Equal(new[] { "Number", "Tags", "Items", "Name" }.OrderBy(n => n), typeof(Sample).Members().Select(m => m.Name).OrderBy(n => n));
			Assert.Equal(4, number.GetMemberValue(sample));
			name.SetMemberValue(sample, "m");
			Assert.Equal("m", sample.Name);
			Assert.Equal(typeof(string), name.FindMemberType());
			Assert.True(Types.IsData(name) && Types.CanRead(name) && Types.CanWrite(number));
			// GetMemberValue handles only data members, so a method throws
			// NotImplementedException.
			Assert.Throws<NotImplementedException>(() => typeof(Sample).GetMethod("GetObjectData").GetMemberValue(sample));
			// With true the path starts at the declaring type's full name. With false it starts at
			// the first member, and members are joined by dots.
			Assert.Equal("SELVARIX.Tests.Sample.Name", Types.MakePropertyPath(true, new[] { name }));
			Assert.Equal("Name.Length", Types.MakePropertyPath(false, new[] { name, typeof(string).GetProperty("Length") }));
			// MakeInstance constructs Sample and assigns each member/value pair, here Number = 9.
			var made = (Sample)Types.MakeInstance(typeof(Sample), new[] { new KeyValuePair<MemberInfo, object>(number, 9) });
			Assert.Equal(9, made.Number);
			var copy = Types.Clone(sample);
			Assert.NotSame(sample, copy);
			Assert.Equal("m", copy.Name);

			Assert.Equal(typeof(int), Types.FindElementType(typeof(int[])));
			Assert.Equal(typeof(string), Types.FindElementType(typeof(List<string>)));
			Assert.True(Types.IsIEnumerableGeneric(typeof(IEnumerable<int>)));
			// A type that does not implement IEnumerable<T> yields null here, while
			// FindElementType throws for the same type.
			Assert.Null(Types.FindIEnumerableGeneric(typeof(int)));
			Assert.Throws<NotImplementedException>(() => Types.FindElementType(typeof(int)));
			// AreRelated holds when one type is assignable from the other; int and string share no
			// such link.
			Assert.True(Types.AreRelated(typeof(object), typeof(string)) && !Types.AreRelated(typeof(int), typeof(string)));

			var guid = Guid.NewGuid();
			var culture = CultureInfo.InvariantCulture;
			// ChangeType parses strings into framework types with the given culture, including
			// Guid, Uri, TimeSpan, DateTime, Encoding and, ignoring case, enums.
			Assert.Equal(guid, guid.ToString().ChangeType(typeof(Guid), culture));
			Assert.Equal(new Uri("http://a.invalid/x"), "http://a.invalid/x".ChangeType(typeof(Uri), culture));
			Assert.Equal(TimeSpan.FromMinutes(90), "01:30:00".ChangeType(typeof(TimeSpan), culture));
			Assert.Equal(new DateTime(2020, 2, 3), "2020-02-03".ChangeType(typeof(DateTime), culture));
			Assert.Equal(Encoding.UTF8.WebName, ((Encoding)"utf-8".ChangeType(typeof(Encoding), culture)).WebName);
			Assert.Equal(DayOfWeek.Friday, "FRIDAY".ChangeType(typeof(DayOfWeek), culture));
			Assert.Equal(12.5, "12.5".ChangeType(typeof(double), culture));
			// Only array targets are supported; asking for a List<int> throws
			// NotImplementedException.
			Assert.Equal(new[] { 1, 2 }, (int[])Types.ChangeEnumerableType(new object[] { 1, 2 }, typeof(int[])));
			Assert.Throws<NotImplementedException>(() => Types.ChangeEnumerableType(new object[0], typeof(List<int>)));
			// A generic sequence is materialized as an array of its element type, and a
			// non-generic one as object[].
			Assert.IsType<int[]>(Types.ForceEvaluation(Enumerable.Range(0, 3).Select(i => i)));
			Assert.IsType<object[]>(Types.ForceEvaluation(new System.Collections.ArrayList { 1 }));

			// Taken from a call on int[], this yields the open generic definition of ToArray.
			var toArray = Types.FindGenericMethodDefinition(() => new int[0].ToArray());
			// ToArray on a string array instantiates the same definition, while ToList does not.
			// The second argument must be a generic method definition, or ArgumentException is
			// thrown.
			Assert.True(Types.IsInstantiationOf(Types.FindMethod(() => new string[0].ToArray()), toArray));
			Assert.False(Types.IsInstantiationOf(Types.FindMethod(() => new int[0].ToList()), toArray));
			Assert.Throws<ArgumentException>(() => Types.IsInstantiationOf(toArray, Types.FindMethod(() => sample.ToString())));

			// GetConverter reads the TypeConverter attribute on the member, so Tags gets
			// CommaConverter while the untagged Number gets null.
			var converter = Types.GetConverter(typeof(Sample).GetField("Tags"));
			Assert.IsType<CommaConverter>(converter);
			Assert.Null(Types.GetConverter(number));
			Assert.True(Types.CanConvert(converter, typeof(string), typeof(string)));
			Assert.Equal(new[] { "a", "b", "c" }, (string[])converter.ConvertFrom("a,b;c"));
			Assert.Equal("a,b", converter.ConvertTo(new[] { "a", "b" }, typeof(string)));
			// Converting to a target other than string throws a plain Exception.
			Assert.Throws<Exception>(() => converter.ConvertTo(new[] { "a" }, typeof(int)));
		}

		[Fact]
		public void SerializationRoundTrips()
		{
			var sample = new Sample { Number = 4, Name = "n", Tags = new[] { "t" }, Items = { 1, 2 } };
			var formatter = Serialization.MakeBinaryFormatter();
			using (var stream = new MemoryStream())
			{
				formatter.Serialize(stream, sample);
				stream.Position = 0;
				// The formatter's round trip goes through Sample's GetObjectData and its protected
				// constructor, so every member, including the list, must survive.
				var back = (Sample)formatter.Deserialize(stream);
				Assert.Equal(4, back.Number);
				Assert.Equal("n", back.Name);
				Assert.Equal(new[] { "t" }, back.Tags);
				Assert.Equal(new[] { 1, 2 }, back.Items);
			}
			var binder = new Serialization.VersionIndepedentBinder();
			// The binder resolves the type from its assembly and type names.
			Assert.Equal(typeof(Sample), binder.BindToType(typeof(Sample).Assembly.FullName, typeof(Sample).FullName));

			var selector = new SurrogateSelector();
			// The surrogate writes and restores nothing, so the object comes back with default
			// values: 0 and null.
			selector.AddSurrogate(typeof(Sample), new StreamingContext(StreamingContextStates.All), new Serialization.IgnoreSerializationSurrogate());
			var ignoring = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter { SurrogateSelector = selector };
			using (var stream = new MemoryStream())
			{
				ignoring.Serialize(stream, sample);
				stream.Position = 0;
				var back = (Sample)ignoring.Deserialize(stream);
				Assert.Equal(0, back.Number);
				Assert.Null(back.Name);
			}

			var serializer = Serialization.MakeJavaScriptSerializer();
			var json = serializer.Serialize(new object[] { CultureInfo.GetCultureInfo("fr-FR"), typeof(Sample) });
			// The configured serializer writes a CultureInfo as an object holding its name, and
			// can rebuild both a CultureInfo and a Type from what it writes.
			Assert.Contains("\"name\":\"fr-FR\"", json);
			Assert.Equal(CultureInfo.GetCultureInfo("fr-FR"), serializer.ConvertToType<CultureInfo>(serializer.DeserializeObject("{\"name\":\"fr-FR\"}")));
			Assert.Equal(typeof(Sample), serializer.ConvertToType<Type>(serializer.DeserializeObject(serializer.Serialize(typeof(Sample)))));

			var plain = new JavaScriptSerializer();
			// The callback wraps the JSON with spaces inside the parentheses and a trailing
			// semicolon; a whitespace-only callback yields the bare JSON.
			Assert.Equal("cb( {\"a\":1} );", plain.SerializeAsJsonp(new { a = 1 }, "cb"));
			Assert.Equal("[1]", plain.SerializeAsJsonp(new[] { 1 }, " "));
			// Both a null value and a null serializer throw ArgumentNullException.
			Assert.Throws<ArgumentNullException>(() => plain.SerializeAsJsonp(null));
			Assert.Throws<ArgumentNullException>(() => ((JavaScriptSerializer)null).SerializeAsJsonp(1));
		}

		[Fact]
		public void XmlHelpers()
		{
			var root = XElement.Parse("<root a='1'><old>x</old></root>");
			Assert.Equal("1", root.GetAttributeValueHandleMissing("a"));
			Assert.Null(root.GetAttributeValueHandleMissing("b"));
			// An existing child with the given name is replaced in place, and a missing one is
			// appended; the expected string below shows the resulting order.
			root.SetElementValueToElement("old", new XElement("new", "y"));
			root.SetElementValueToElement("added", new XElement("added", "z"));
			// EnsureElement returns an existing child instead of adding a second one, and adds an
			// empty child when none exists.
			Assert.Same(root.Element("added"), root.EnsureElement("added"));
			root.EnsureElement("ensured");
			Assert.Equal("<root a=\"1\"><new>y</new><added>z</added><ensured /></root>", root.ToString(SaveOptions.DisableFormatting));

			// MakeXML runs the writer action and returns the text. Null values skip the attribute
			// or element, and prefixed forms declare their namespace on the element.
			var written = XML.MakeXML(writer =>
			{
				writer.WriteStartElement("r");
				XML.WriteAttribute(writer, "a", "1");
				XML.WriteAttribute(writer, "skipped", null);
				XML.WriteAttribute(writer, "p", "b", "urn:p", "2");
				XML.WriteElement(writer, "e", "t");
				XML.WriteElement(writer, "none", null);
				XML.WriteElement(writer, "p", "f", "urn:p", "3");
				writer.WriteEndElement();
			});
			Assert.Equal("<r a=\"1\" p:b=\"2\" xmlns:p=\"urn:p\"><e>t</e><p:f>3</p:f></r>", written);

			var navigator = new XPathDocument(new StringReader("<top x='1' y='2'>text<child z='3'><leaf/></child></top>")).CreateNavigator();
			navigator.MoveToFirstChild();
			// Attributes are listed in document order.
			Assert.Equal(new[] { "x=1", "y=2" }, XML.Attributes(navigator).Select(a => a.Name + "=" + a.Value).ToArray());
			Assert.Equal("top", navigator.Name);
			var copy = new StringWriter();
			using (var writer = XmlWriter.Create(copy, new XmlWriterSettings { OmitXmlDeclaration = true }))
				XML.Copy(navigator, writer);
			Assert.Equal("<top x=\"1\" y=\"2\"><child z=\"3\"><leaf /></child></top>", copy.ToString());
			// Both Attributes and Copy leave the navigator on the element it started from.
			Assert.Equal("top", navigator.Name);

			Assert.Contains("<int>3</int>", XML.ToXml(new[] { 2, 3 }));
		}
	}
}
