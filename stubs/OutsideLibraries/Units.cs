// Stand-in for EvraNix.Drawing.Units of the geometry library, which no registry serves: the
// typed quantities the axis commands are given, each carrying its value in its unit.
using System.Numerics;

namespace EvraNix.Drawing.Units;

/// <summary>A share of an axis's top speed, in percent.</summary>
public readonly record struct Percentage(float Value);

/// <summary>Unit tag: millimetres.</summary>
public abstract class Millimetre<T> where T : INumber<T>;

/// <summary>Unit tag: millimetres per second.</summary>
public abstract class MillimetrePerSecond<T> where T : INumber<T>;

/// <summary>Unit tag: degrees per second.</summary>
public abstract class DegreePerSecond<T> where T : INumber<T>;

/// <summary>A length in <typeparamref name="TUnit"/>.</summary>
public readonly record struct Length<T, TUnit>(T Value) where T : INumber<T>;

/// <summary>A linear speed in <typeparamref name="TUnit"/>.</summary>
public readonly record struct Speed<T, TUnit>(T Value) where T : INumber<T>;

/// <summary>An angular speed in <typeparamref name="TUnit"/>.</summary>
public readonly record struct AngularSpeed<T, TUnit>(T Value) where T : INumber<T>;
