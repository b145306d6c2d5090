/*
 * Provides sources for ConfigSettings lookups: a dictionary-backed store, a composite that puts
 * one source in front of fallbacks, a wrapper that rewrites keys with a prefix, and an extension
 * that throws when a key is unset. Each lookup carries a default value down the chain, and a null
 * result is read as "not set". CompositeSettings relies on that default: it asks the fallback
 * first and passes the fallback's answer to the primary source as the default, so the primary wins
 * whenever it has the key.
 */
using System;
using System.Collections.Generic;

namespace SELVARIX.Weld.Base
{
    public static class ConfigSettingsExtensions
    {
        public static string SettingOrDie(this ConfigSettings settings, string key)
        {
            // A null result counts as missing, so a key whose stored value is null also throws.
            var setting = settings.Setting(key, null);
            if (setting == null)
            {
                throw new ArgumentException("Must provide setting for " + key);
            }

            return setting;
        }
    }

    public class DictionaryBasedSettings : ConfigSettings
    {
        public DictionaryBasedSettings(IDictionary<string, string> values)
        {
            // Copies the entries, so later changes to the caller's dictionary are not seen; keys
            // use the default case-sensitive string comparer, not the source dictionary's
            // comparer.
            BackingDictionary = new Dictionary<string, string>(values);
        }

        public IDictionary<string, string> BackingDictionary { get; set; }

        public string Setting(string key, string defaultValue = null)
        {
            return BackingDictionary.ContainsKey(key) ? BackingDictionary[key] : defaultValue;
        }

        public T Setting<T>(string key, Func<string, T> converter, T defaultValue = default(T))
        {
            // The converter runs only on a present value; a missing key returns defaultValue
            // without calling it.
            var raw_value = Setting(key, (string)null);
            return raw_value != null ? converter(raw_value) : defaultValue;
        }
    }

    public class CompositeSettings : ConfigSettings
    {
        private ConfigSettings _self;
        private ConfigSettings _parent;

        /// <summary>
        /// Several backups are folded left, so earlier ones take precedence: for [A, B, C] the
        /// lookup order is primary, A, B, C. Each single-element recursive call returns the backup
        /// itself on the first pass, and a null backup is skipped. With no backups the primary is
        /// returned, even if it is null.
        /// </summary>
        public static ConfigSettings BuildComposite(ConfigSettings primary, params ConfigSettings[] backups)
        {
            ConfigSettings composite = null;

            if (backups.Length > 1)
            {
                foreach (ConfigSettings backup in backups)
                {
                    composite = BuildComposite(composite, new[] { backup });
                }
            }
            else if (backups.Length == 1)
            {
                composite = backups[0];
            }

            if (composite == null)
            {
                return primary;
            }

            if (primary == null)
            {
                return composite;
            }

            return new CompositeSettings(primary, composite);
        }

        public CompositeSettings(ConfigSettings self, ConfigSettings parent)
        {
            _self = self;
            _parent = parent;
        }

        public string Setting(string key, string defaultValue = null)
        {
            // The parent is always queried, even when self has the key.
            return _self.Setting(key, _parent.Setting(key, defaultValue));
        }

        public T Setting<T>(string key, Func<string, T> converter, T defaultValue = default(T))
        {
            // The converter can run twice: once on the parent's value, then on self's value.
            return _self.Setting(key, converter, _parent.Setting(key, converter, defaultValue));
        }
    }

    public class PrefixedSettings : ConfigSettings
    {
        public const string PrefixKeyConnector = "_";

        private ConfigSettings _base;
        private string _prefix;

        public PrefixedSettings(ConfigSettings baseSettings, params string[] prefixes)
        {
            if (prefixes == null || prefixes.Length == 0)
            {
                throw new ArgumentException("Prefixes must be non-empty", "prefixes");
            }

            // Prefixes "a" and "b" with key "c" look up "a_b_c".
            _prefix = string.Join(PrefixKeyConnector, prefixes);
            _base = baseSettings;
        }

        public string Setting(string key, string defaultValue = null)
        {
            return _base.Setting(string.Join(PrefixKeyConnector, _prefix, key), defaultValue);
        }

        public T Setting<T>(string key, Func<string, T> converter, T defaultValue = default(T))
        {
            return _base.Setting(string.Join(PrefixKeyConnector, _prefix, key), converter, defaultValue);
        }
    }
}
