/*
 * Lists why a circle can be refused; None is the zero value and the default.
 */
namespace EvraNix.Automation
{
    public enum CircleRefusal
    {
        None,
        NoCentre,
        NoStartPoint,
    }
}
