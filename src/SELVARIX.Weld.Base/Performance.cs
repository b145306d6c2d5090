/*
 * Two attributes that describe performance counter categories and counters by name, help text and
 * Windows counter type. Each holds three read-only values set once in its constructor. Equality
 * compares all three values, while hashing uses the name alone, so equal instances hash alike.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;

namespace SELVARIX.Weld.Base
{
  /// <summary>
  /// Describes a counter category. Type chooses between single-instance and multi-instance
  /// categories.
  /// </summary>
  public sealed class CategoryAttribute : Attribute
  {
    private readonly string _name;
    private readonly string _help;
    private readonly PerformanceCounterCategoryType _type;

    public CategoryAttribute(string name, string help, PerformanceCounterCategoryType type)
    {
      _name = name;
      _help = help;
      _type = type;
    }

    public string Name
    {
      get { return _name; }
    }

    public string Help
    {
      get { return _help; }
    }

    public PerformanceCounterCategoryType Type
    {
      get { return _type; }
    }

    /// <summary>
    /// Equal only to another CategoryAttribute whose name, help and type all match. object.Equals
    /// treats two null strings as equal.
    /// </summary>
    public override bool Equals(object obj)
    {
      CategoryAttribute that = obj as CategoryAttribute;
      return that != null
        && object.Equals(this._name, that._name)
        && object.Equals(this._help, that._help)
        && object.Equals(this._type, that._type);
    }

    /// <summary>
    /// Hashes the name only, which stays consistent with Equals because equal attributes share a
    /// name.
    /// </summary>
    public override int GetHashCode()
    {
      return _name.GetHashCode();
    }
  }

  /// <summary>
  /// Describes one counter. Type is the PerformanceCounterType that decides how its samples are
  /// computed.
  /// </summary>
  public sealed class CounterAttribute : Attribute
  {
    private readonly string _name;
    private readonly string _help;
    private readonly PerformanceCounterType _type;

    public CounterAttribute(string name, string help, PerformanceCounterType type)
    {
      _name = name;
      _help = help;
      _type = type;
    }

    public string Name
    {
      get { return _name; }
    }

    public string Help
    {
      get { return _help; }
    }

    public PerformanceCounterType Type
    {
      get { return _type; }
    }

    /// <summary>
    /// Uses the same value equality as CategoryAttribute, over name, help and counter type.
    /// </summary>
    public override bool Equals(object obj)
    {
      CounterAttribute that = obj as CounterAttribute;
      return that != null
        && object.Equals(this._name, that._name)
        && object.Equals(this._help, that._help)
        && object.Equals(this._type, that._type);
    }

    public override int GetHashCode()
    {
      return _name.GetHashCode();
    }
  }
}
