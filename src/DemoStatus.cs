/*
 * Demo state is either available with seconds left, or locked until a time.
 */
namespace SYSALIX.Commercial.Core;

public abstract record DemoStatus
{
    /// <summary>
    /// Only Available allows features.
    /// </summary>
    public bool AllowsFeatures => this is Available;

    public sealed record Available(int RemainingSeconds, bool Started) : DemoStatus;

    public sealed record Locked(DateTimeOffset AvailableAt) : DemoStatus;
}
