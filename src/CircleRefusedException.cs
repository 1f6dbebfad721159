namespace EvraNix.Automation.ProgramModel;

/// <summary>
/// A full-circle move the host refused or could not determine the outcome of, with the commanded
/// extent in degrees and whether the arm may still be moving.</summary>
public sealed class CircleRefusedException : System.InvalidOperationException
{
    /// <summary>
    /// Holds the commanded extent as given; nothing here checks that the start and end are in any
    /// order.
    /// </summary>
    public CircleRefusedException(string blockId, double fromDeg, double toDeg, bool mayStillBeMoving,
                                  string message, System.Exception? innerException = null)
        : base(message, innerException)
    {
        BlockId = blockId; FromDeg = fromDeg; ToDeg = toDeg; MayStillBeMoving = mayStillBeMoving;
    }

    /// <summary>The block that refused.</summary>
    public string BlockId { get; }
    /// <summary>Commanded start, degrees.</summary>
    public double FromDeg { get; }
    /// <summary>Commanded end, degrees.</summary>
    public double ToDeg { get; }
    /// <summary>The host could not determine whether the arm is still moving.</summary>
    public bool MayStillBeMoving { get; }

    /// <summary>True when the commanded start and end coincide.</summary>
    public bool ExtentIsKnown => FromDeg == ToDeg;
}
