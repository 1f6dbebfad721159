using System.Threading;
using RocketWelder.SDK.Devices.Motion;

namespace EvraNix.Automation.ProgramModel;

/// <summary>The holder behind <see cref="RunScope.Waits"/> — the blocks write it, readers take a <see cref="RunWait"/> from it.</summary>
public sealed class RunWaitSlot
{
    /// <summary>The block baseline; <see cref="TryRead"/> reads it first and answers nothing while no block is entered.</summary>
    volatile string? _block, _type;
    /// <summary>The call the run is waiting in and what it is about.</summary>
    volatile string? _call, _detail;
    /// <summary>The axis a call waits on; absent where it named none.</summary>
    volatile IMotionAxis? _axis;
    /// <summary>
    /// Not volatile; always written and read through Volatile.Write and Volatile.Read.
    /// </summary>
    long _blockAt;
    long _callAt;
    double _target;

    /// <summary>
    /// A block is being entered: the previous call is forgotten, then the block is recorded with its timestamp.
    /// </summary>
    public void EnterBlock(string id, string type, long ts)
    {
        // The call is cleared before the new block is set, so no reader pairs the new block with
        // the old call.
        ClearCall();                                    // the old call goes first
        Volatile.Write(ref _blockAt, ts);
        _type = type;
        // Written last, so a reader that sees the new block also sees its type and timestamp.
        _block = id;                                    // last, so a reader never takes the new block with the old timestamp
    }

    /// <summary>The run waits in a call: its caption, what it is about, when it began, and the axis and target it moves toward.</summary>
    public void NoteCall(string call, string? detail, long ts, IMotionAxis? axis = null, double target = 0d)
    {
        // The axis, target and timestamp go before the call, so a reader that sees the new call
        // also sees its details.
        _axis = axis;
        Volatile.Write(ref _target, target);
        Volatile.Write(ref _callAt, ts);
        _detail = detail;
        _call = call;
    }

    /// <summary>Forgets the current call.</summary>
    public void ClearCall()
    {
        // The call goes first, so a reader never sees the new call name with cleared details.
        _call = null;
        _detail = null;
        _axis = null;
    }

    /// <summary>The run has left its block.</summary>
    public void LeaveBlock()
    {
        // The block goes first, so readers stop answering before the call is cleared.
        _block = null;
        ClearCall();
    }

    /// <summary>Reads the wait the run is in; <c>false</c> while no block is entered.</summary>
    public bool TryRead(out RunWait wait)
    {
        // The block is read first, as the gate; the other fields are read after it.
        var block = _block;
        if (block is null)
        {
            wait = default;
            return false;
        }
        // A missing type reads as empty text.
        wait = new RunWait(block, _type ?? "", Volatile.Read(ref _blockAt), _call, _detail, Volatile.Read(ref _callAt), _axis, Volatile.Read(ref _target));
        return true;
    }
}
