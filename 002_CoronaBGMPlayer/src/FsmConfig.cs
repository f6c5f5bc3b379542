/*
 * Holds tuning values with defaults: an integer interval of 15 and three numeric thresholds, all
 * set only at initialization.
 */
namespace CoronaBGMPlayer;

public record FsmConfig
{
    public int Interval { get; init; } = 15;

    public double FightThreshold { get; init; } = 3;

    public double AdvantageThreshold { get; init; } = 2.5;

    public double DisadvantageThreshold { get; init; } = 2.5;
}
