// Stand-in for the device SDK (RocketWelder.SDK), which no registry serves: run identity and
// device identity.
namespace RocketWelder.SDK.Abstractions;

/// <summary>Identifies one run; prints as its text.</summary>
public readonly record struct RunId(string Value)
{
    public override string ToString() => Value;
}

/// <summary>A device of the cell.</summary>
public interface IDevice
{
    string Id { get; }
}
