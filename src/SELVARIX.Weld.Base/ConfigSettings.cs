/*
 * Declares key-based configuration lookup, returning raw strings or values converted by a
 * caller-supplied function, with defaults.
 */
using System;
using System.Configuration;
using System.Collections.Concurrent;

namespace SELVARIX.Weld.Base
{
	public interface ConfigSettings
	{
		string Setting(string key, string defaultValue = null);

		T Setting<T>(string key, Func<string, T> converter, T defaultValue = default(T));
	}
}
