namespace RALMEDEX.DAS.Concepts.DAS.Channel
{
    /// <summary>
    /// A channel that can trigger on a level.
    /// </summary>
    public interface ILevelTriggerable
    {
    }

    /// <summary>
    /// A channel that knows its engineering units.
    /// </summary>
    public interface IEngineeringUnitAware
    {
    }

    /// <summary>
    /// A channel whose values pass a linearization formula.
    /// </summary>
    public interface ILinearized
    {
    }

    /// <summary>
    /// A channel whose values may be inverted.
    /// </summary>
    public interface IInversionAware
    {
    }
}
