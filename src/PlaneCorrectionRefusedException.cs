using System;

namespace EvraNix.Automation.ProgramModel;

/// <summary>
/// The one exceptional case of the plane correction: correcting a point whose pose would
/// make its formula wrong. A distinct type so the operator sees its own
/// message; <see cref="Kind"/> lets a caller branch without parsing text.
/// </summary>
public sealed class PlaneCorrectionRefusedException(PlaneRefusal kind, string message) : InvalidOperationException(message)
{
    /// <summary>
    /// Kind is fixed at construction, so a caller can branch on it without reading the message
    /// text.
    /// </summary>
    public PlaneRefusal Kind { get; } = kind;
}
