/*
 * Connects public PerformanceCounter fields and properties, tagged with CategoryAttribute and
 * CounterAttribute, to Windows performance counter categories. Create groups such members by
 * category attribute and rebuilds each category through CreateCategory. CreateCategory snapshots
 * raw values before deleting a category and writes them back into the recreated one. Initialize
 * fills an object's counter members through a factory, and Dispose later releases them and sets
 * them to null. Members can stay null when a category is missing, which is why the Try helpers
 * accept null counters.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace SELVARIX.Weld.Base
{
    // http://stackoverflow.com/questions/1530093/how-to-reset-a-performance-counter-category
    public static class PerformanceCounters
    {
        /// <summary>
        /// Selects public instance fields and properties whose type is PerformanceCounter or
        /// derives from it. Attributes are not checked here, so an untagged member only fails
        /// later, in CounterAttribute or CategoryAttribute.
        /// </summary>
        public static IEnumerable<MemberInfo> CounterMembers(Type type)
        {
            return type.Members(flags: BindingFlags.Public | BindingFlags.Instance, types: MemberTypes.Field | MemberTypes.Property).Where(m => typeof(PerformanceCounter).IsAssignableFrom(m.FindMemberType()));
        }

        /// <summary>
        /// The false argument skips inherited attributes, so only attributes declared directly on
        /// the provider are returned.
        /// </summary>
        public static IEnumerable<T> Attributes<T>(ICustomAttributeProvider provider)
        {
            return provider.GetCustomAttributes(typeof(T), false).Cast<T>();
        }

        /// <summary>
        /// An attribute on the member wins, and the declaring type's attribute is only the
        /// fallback. Single throws when neither the member nor its type has exactly one attribute,
        /// for example none at all or two on the same target.
        /// </summary>
        public static CategoryAttribute CategoryAttribute(MemberInfo member)
        {
            var result = Attributes<CategoryAttribute>(member);
            if (!result.Any())
            {
                result = Attributes<CategoryAttribute>(member.DeclaringType);
            }
            return result.Single();
        }

        /// <summary>
        /// Single throws unless the member carries exactly one CounterAttribute.
        /// </summary>
        public static CounterAttribute CounterAttribute(MemberInfo member)
        {
            return Attributes<CounterAttribute>(member).Single();
        }

        public static IEnumerable<PerformanceCounter> Counters<T>()
        {
            return Counters(typeof(T));
        }

        /// <summary>
        /// If GetInstanceNames throws InvalidOperationException, an empty sequence is returned
        /// instead, so the Counters methods yield nothing for that category rather than fail.
        /// </summary>
        public static IEnumerable<string> InstanceNames(PerformanceCounterCategory category)
        {
            try
            {
                return category.GetInstanceNames();
            }
            catch (InvalidOperationException)
            {
                return Enumerable.Empty<string>();
            }
        }

        /// <summary>
        /// Lazily yields one new counter per instance of each member's category, but only when both
        /// the category and the named counter exist. For a category with instances "a" and "b", one
        /// member yields two counters. The caller owns the returned counters and must dispose them.
        /// </summary>
        public static IEnumerable<PerformanceCounter> Counters(Type type)
        {
            foreach (var member in CounterMembers(type))
            {
                var categoryAttribute = CategoryAttribute(member);
                var counterAttribute = CounterAttribute(member);
                if (PerformanceCounterCategory.Exists(categoryAttribute.Name))
                {
                    var category = new PerformanceCounterCategory(categoryAttribute.Name);
                    foreach (var instanceName in InstanceNames(category))
                    {
                        if (category.CounterExists(counterAttribute.Name))
                        {
                            var counter = new PerformanceCounter(category.CategoryName, counterAttribute.Name, instanceName);
                            yield return counter;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Yields every counter of every instance in the named category, and nothing when the
        /// category does not exist.
        /// </summary>
        public static IEnumerable<PerformanceCounter> Counters(string categoryName)
        {
            if (PerformanceCounterCategory.Exists(categoryName))
            {
                var category = new PerformanceCounterCategory(categoryName);
                foreach (var instanceName in InstanceNames(category))
                {
                    foreach (var counter in category.GetCounters(instanceName))
                    {
                     yield return counter;
                 }
                }
            }
        }

        /// <summary>
        /// Builds counter path strings. Any category type other than SingleInstance gets the "(*)"
        /// instance wildcard. For category "Weld" and counter "Ops", MultiInstance gives
        /// \Weld(*)\Ops and SingleInstance gives \Weld\Ops.
        /// </summary>
        public static IEnumerable<string> CounterSpecifiers(Type type)
        {
            foreach (var member in CounterMembers(type))
            {
                var categoryAttribute = CategoryAttribute(member);
                var counterAttribute = CounterAttribute(member);
                var result = categoryAttribute.Type != PerformanceCounterCategoryType.SingleInstance ?
                    string.Format(@"\{0}(*)\{1}", categoryAttribute.Name, counterAttribute.Name) :
                    string.Format(@"\{0}\{1}", categoryAttribute.Name, counterAttribute.Name);
                yield return result;
            }
        }

        public static void Create(params Type[] types)
        {
            Create(types.AsEnumerable());
        }

        /// <summary>
        /// ToLookup keys on the CategoryAttribute objects through their Equals. Members whose
        /// category attributes compare equal therefore share one category, and all their counters
        /// are created together.
        /// </summary>
        public static void Create(IEnumerable<Type> types)
        {
            var counters = types.SelectMany(type => CounterMembers(type));
            var lookup = counters.ToLookup(m => CategoryAttribute(m), m => CounterAttribute(m));
            foreach (var group in lookup)
            {
                var key = group.Key;
                var attributes = group;
                var categoryName = key.Name;
                var categoryHelp = key.Help;
                var categoryType = key.Type;
                var creationData = new CounterCreationDataCollection(attributes.Select(c => new CounterCreationData(c.Name, c.Help, c.Type)).ToArray());

                CreateCategory(categoryName, categoryHelp, categoryType, creationData);
            }
        }

        /// <summary>
        /// Snapshots the RawValue of every counter in every instance, keyed by the counter object
        /// itself. The result is empty when the category does not exist.
        /// </summary>
        public static Dictionary<PerformanceCounter, long> ReadCategoryCounters(string categoryName)
        {
            var valueByCounter = Counters(categoryName).ToDictionary(c => c, c => c.RawValue);
            return valueByCounter;
        }

        /// <summary>
        /// Values are read before the category is deleted, because deleting it discards them. A
        /// caller-supplied snapshot skips that read, and an empty dictionary restores nothing.
        /// </summary>
        public static void CreateCategory(string categoryName, string categoryHelp, PerformanceCounterCategoryType categoryType, CounterCreationDataCollection creationData, Dictionary<PerformanceCounter, long> valueByCounter = null)
        {
            valueByCounter = valueByCounter ?? ReadCategoryCounters(categoryName);

            if (PerformanceCounterCategory.Exists(categoryName))
            {
                PerformanceCounterCategory.Delete(categoryName);
            }

            var category = PerformanceCounterCategory.Create(categoryName, categoryHelp, categoryType, creationData);
            // Each snapshotted counter is disposed by the using block. Values are restored only
            // for counters that the new category still defines and whose lifetime is Global.
            foreach (var kvp in valueByCounter)
            {
                var counter = kvp.Key;
                using (counter)
                {
                    if (category.CounterExists(counter.CounterName) && counter.InstanceLifetime == PerformanceCounterInstanceLifetime.Global)
                    {
                        using (var newCounter = new PerformanceCounter())
                        {
                            newCounter.BeginInit();
                            newCounter.CategoryName = category.CategoryName;
                            newCounter.CounterName = counter.CounterName;
                            // Single-instance categories take no instance name, so it is copied
                            // only for other category types.
                            if (category.CategoryType != PerformanceCounterCategoryType.SingleInstance)
                            {
                                newCounter.InstanceName = counter.InstanceName;
                            }
                            newCounter.ReadOnly = false;
                            newCounter.InstanceLifetime = PerformanceCounterInstanceLifetime.Global;
                            newCounter.EndInit();
                            // The value is assigned after EndInit, once the writable counter is
                            // bound to the recreated category.
                            newCounter.RawValue = kvp.Value;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Opens a writable counter without an instance name, or returns null when the category is
        /// absent.
        /// </summary>
        public static PerformanceCounter MakeCounterDefault(string categoryName, string counterName)
        {
            var exists = PerformanceCounterCategory.Exists(categoryName);
            if (exists)
            {
                return new PerformanceCounter(categoryName, counterName, false);
            }
            return null;
        }

        /// <summary>
        /// The returned factory captures the instance name, read-only flag and lifetime. Any
        /// exception during the existence check or initialization is traced as a warning and yields
        /// null, the same result as a missing category.
        /// </summary>
        public static Func<string, string, PerformanceCounter> MakeCounterFactory(string instanceName = "", bool readOnly = false, PerformanceCounterInstanceLifetime instanceLifetime = PerformanceCounterInstanceLifetime.Global)
        {
            return (categoryName, counterName) =>
            {
                try
                {
                    var exists = PerformanceCounterCategory.Exists(categoryName);
                    if (exists)
                    {
                        var counter = new PerformanceCounter();
                        counter.BeginInit();
                        counter.CategoryName = categoryName;
                        counter.CounterName = counterName;
                        counter.InstanceName = instanceName;
                        counter.ReadOnly = readOnly;
                        counter.InstanceLifetime = instanceLifetime;
                        counter.EndInit();
                        return counter;
                    }
                }
                catch (Exception ex)
                {
                    Trace.TraceWarning("Unable to create perf counter {0}.{1}.  Make sure performance counters have been registered.  {2}", categoryName, counterName, ex.Message);
                }
                return null;
            };
        }

        /// <summary>
        /// Assigns each counter member whatever the factory returns, null included. When no factory
        /// is given, MakeCounterDefault is used.
        /// </summary>
        public static void Initialize(object instance, Func<string, string, PerformanceCounter> MakeCounter = null)
        {
            MakeCounter = MakeCounter ?? MakeCounterDefault;
            var members = CounterMembers(instance.GetType());
            foreach (var member in members)
            {
                var category = CategoryAttribute(member);
                var counter = CounterAttribute(member);
                member.SetMemberValue(instance, MakeCounter(category.Name, counter.Name));
            }
        }

        /// <summary>
        /// Disposes each counter member and sets it to null. An exception thrown inside the loop
        /// ends it, so later members keep their values, and the exception goes to Swallow instead
        /// of propagating.
        /// </summary>
        public static void Dispose(object instance)
        {
            try
            {
                var members = CounterMembers(instance.GetType());
                foreach (var member in members)
                {
                    var counter = (PerformanceCounter)member.GetMemberValue(instance);
                    StackDisposable.DisposeNoThrow(counter);
                    member.SetMemberValue(instance, null);
                }
            }
            catch (Exception ex)
            {
                ex.Swallow();
            }
        }

        /// <summary>
        /// Returns false and does nothing when the counter is null, the value Initialize leaves
        /// when its category is missing.
        /// </summary>
        public static bool TrySetRawValue(PerformanceCounter counter, long value)
        {
            if (counter != null)
            {
                counter.RawValue = value;
                return true;
            }
            return false;
        }

        public static bool TryIncrement(PerformanceCounter counter)
        {
            if (counter != null)
            {
                counter.Increment();
                return true;
            }
            return false;
        }

        public static bool TryIncrementBy(PerformanceCounter counter, long value)
        {
            if (counter != null)
            {
                counter.IncrementBy(value);
                return true;
            }
            return false;
        }
    }
}
