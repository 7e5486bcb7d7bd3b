// Stand-in for BepInEx's acceptable-value checks (loader not available here)
using System;
using System.Linq;

namespace BepInEx.Configuration;

public abstract class AcceptableValueBase
{
    protected AcceptableValueBase(Type valueType) { ValueType = valueType; }

    public Type ValueType { get; }
    public abstract object Clamp(object value);
    public abstract bool IsValid(object value);
    // The "# Acceptable ..." comment line written to the .cfg file.
    public abstract string ToDescriptionString();
}

public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
{
    /// <summary>
    /// BepInEx throws when minValue is not below maxValue; this stub accepts any pair.
    /// </summary>
    public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
    {
        MinValue = minValue;
        MaxValue = maxValue;
    }

    public T MinValue { get; }
    public T MaxValue { get; }

    public override object Clamp(object value)
    {
        if (MinValue.CompareTo(value) > 0) return MinValue;
        if (MaxValue.CompareTo(value) < 0) return MaxValue;
        return value;
    }

    public override bool IsValid(object value) => value is T && MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;
    public override string ToDescriptionString() =>
        "# Acceptable value range: From " + TomlTypeConverter.ConvertToString(MinValue, typeof(T)) + " to " + TomlTypeConverter.ConvertToString(MaxValue, typeof(T));
}

public sealed class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
{
    /// <summary>
    /// An empty list is accepted here, where BepInEx throws for it.
    /// </summary>
    public AcceptableValueList(params T[] acceptableValues) : base(typeof(T))
    {
        AcceptableValues = acceptableValues;
    }

    public T[] AcceptableValues { get; }

    // A value not in the list falls back to the first item.
    public override object Clamp(object value) => IsValid(value) ? value : AcceptableValues[0];
    public override bool IsValid(object value) => value is T item && AcceptableValues.Any(x => x.Equals(item));
    public override string ToDescriptionString() =>
        "# Acceptable values: " + string.Join(", ", AcceptableValues.Select(x => TomlTypeConverter.ConvertToString(x, typeof(T))));
}
